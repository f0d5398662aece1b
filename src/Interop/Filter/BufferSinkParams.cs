/*
 * Exposes the wrapped native sink parameters as an untyped pointer.
 */
namespace ALBELOR.AV.Interop.Filter;

public partial class BufferSinkParams : IDisposable, ISinkParams
{
    public unsafe void* Native => this.NativeParams;

    unsafe AVBufferSinkParams* NativeParams;
}
