/*
 * Mirrors a native byte I/O context in sequential layout, so every field, including the private
 * ones, must keep its native order and size. Callback pointers are stored as private nint values
 * and exposed through the typed delegate properties at the end.
 */
using ALBELOR.AV.Interop.Util;
using System.Runtime.InteropServices;
#pragma warning disable IDE1006 // Jmenné styly
namespace ALBELOR.AV.Interop.Format;

[StructLayout(LayoutKind.Sequential)]
public unsafe struct AVIOContext
{
    /// <summary>
    /// Private pointers still take up space so that the public fields after them keep their native
    /// offsets.
    /// </summary>
    nint av_class;
    public byte* buffer;
    public int buffer_size;
    public byte* buf_ptr;
    public byte* buf_end;
    public nint opaque;
    nint read_packet_ptr;
    nint write_packet_ptr;
    nint seek_ptr;
    public long pos; /**< position in the file of the current buffer */
    public int eof_reached; /**< true if was unable to read due to error or eof */
    public int write_flag; /**< true if open for writing */
    public int max_packet_size;
    public uint checksum;
    public byte* checksum_ptr;
    nint update_checksum_ptr;
    public int error; /**< contains the error code or 0 if no error happened */
    nint read_pause_ptr;
    nint read_seek_ptr;
    public int seekable;
    public long maxsize;
    public int direct;

    public long bytes_read;

    public int seek_count;
    public int writeout_count;
    public int orig_buffer_size;

    public int short_seek_threshold;

    public nint protocol_whitelist;
    public nint protocol_blacklist;

    public nint write_data_type;
    public int ignore_boundary_point;
    public int current_type;


    public long last_time;

    public nint short_seek_get;

    public long written;

    /// <summary>
    /// Declared as nint rather than byte*, unlike buf_ptr, so reading it needs an explicit cast.
    /// </summary>
    public nint buf_ptr_max;
    public int min_packet_size;

    /// <summary>
    /// Each read converts the stored native pointer into a new typed delegate through
    /// Utils.GetDelegate. Hold on to the result instead of reading the property repeatedly.
    /// </summary>
    public ReadBufferCallback? read_packet => Utils.GetDelegate<ReadBufferCallback>(read_packet_ptr);
    public WriteBufferCallback? write_packet => Utils.GetDelegate<WriteBufferCallback>(write_packet_ptr);
    public SeekCallback? seek => Utils.GetDelegate<SeekCallback>(seek_ptr);
    public UpdateChecksumCallback? update_checksum => Utils.GetDelegate<UpdateChecksumCallback>(update_checksum_ptr);
    public ReadPauseCallback? read_pause => Utils.GetDelegate<ReadPauseCallback>(read_pause_ptr);
    public ReadSeekCallback? read_seek => Utils.GetDelegate<ReadSeekCallback>(read_seek_ptr);
}
