/*
 * Mirrors a native codec description in sequential layout, so field order and sizes fix the offset
 * of every later field. Reordering or resizing any member, private ones included, would shift the
 * public fields after it. Native function pointers are held as opaque nint values. Private
 * byte-string pointers are read only through the string properties.
 */
using System.Runtime.InteropServices;
using ALBELOR.AV.Interop.Hw;
using ALBELOR.AV.Interop.Util;

#pragma warning disable IDE1006 // Jmenné styly
namespace ALBELOR.AV.Interop.Codec;

[StructLayout(LayoutKind.Sequential)]
public unsafe struct AVCodec
{
    /// <summary>
    /// Kept private and read through Name. Each read builds a new managed string from the native
    /// null-terminated bytes.
    /// </summary>
    sbyte* name;
    sbyte* long_name;

    public AVMediaType type;
    public AVCodecID id;
    public AV_CODEC_CAP capabilities;
    nint supported_framerates;
    nint pix_fmts;
    public int* supported_samplerates;
    public AVSampleFormat* sample_fmts;
    public long* channel_layouts;
    public byte max_lowres;
    public AVClass* priv_class;
    public nint profiles;
    sbyte* wrapper_name;
    public int priv_data_size;
    nint next;
    nint init_thread_copy;
    nint update_thread_context;
    nint defaults;
    nint init_static_data;
    nint init;
    nint encode_sub;
    nint encode2;
    nint decode;
    nint close;
    nint send_frame;
    nint receive_packet;
    nint receive_frame;
    nint flush;
    int caps_internal;
    sbyte* bsfs;
    nint hw_configs;


    /// <summary>
    /// Copies the text again on every read, so cache the result when it is used often.
    /// </summary>
    public string? Name
    {
        get
        {
            return new string(this.name);
        }
    }
    public string? LongName
    {
        get
        {
            return new string(this.long_name);
        }
    }
    
    public string? WrapperName
    {
        get
        {
            return new string(this.wrapper_name);
        }
    }
    public string? Bsfs
    {
        get
        {
            return new string(this.bsfs);
        }
    }
}
