using ALBELOR.AV.Interop.Util;
using System.Runtime.InteropServices;

#pragma warning disable IDE1006 // Jmenné styly
namespace ALBELOR.AV.Interop.Filter;

/// <summary>
/// Filter definition. This defines the pads a filter contains, and all the
/// callback functions used to interact with the filter.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct AVFilter
{
    /// <summary>
    /// Each read copies the native string into a new managed string.
    /// </summary>
    public string Name
    {
        get
        {
            return new string(name);
        }
    }
    public string Description
    {
        get
        {
            return new string(description);
        }
    }

    /// <summary>
    /// These private pointers keep their slots in the layout; read them through Name and
    /// Description.
    /// </summary>
    sbyte* name;
    sbyte* description;

    public AVFilterPad* inputs;
    public AVFilterPad* outputs;

    public AVClass* priv_class;
    int flags;

    public nint preinit;
    public nint init;
    public nint init_dict;
    public nint uninit;
    public nint query_formats;

    public int priv_size;

    public int flags_internal;
    public AVFilter* next;
    public nint process_command;

    public nint init_opaque;
    public nint activate;
}
