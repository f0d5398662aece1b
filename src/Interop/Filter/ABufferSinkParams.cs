/*
 * Exposes the wrapped native audio sink parameters as an untyped pointer.
 */
namespace ALBELOR.AV.Interop.Filter;

public partial class ABufferSinkParams : IDisposable, ISinkParams
{
    unsafe AVABufferSinkParams* NativeParams;

    public unsafe void* Native => this.NativeParams;
}
