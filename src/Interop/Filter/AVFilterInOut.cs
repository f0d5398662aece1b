using ALBELOR.AV.Interop.Util;
using System.Runtime.InteropServices;
#pragma warning disable IDE1006 // Jmenné styly
namespace ALBELOR.AV.Interop.Filter;

/// <summary>
/// A linked-list of the inputs/outputs of the filter chain.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct AVFilterInOut
{
    public sbyte* name;
    /// <summary>
    /// filter_ctx and pad_idx together select one pad of one filter instance.
    /// </summary>
    public AVFilterContext* filter_ctx;
    public int pad_idx;
    public AVFilterInOut* next;

    /// <summary>
    /// Copies the native name on every read.
    /// </summary>
    public string Name => new(name);
}
