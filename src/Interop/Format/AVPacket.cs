using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

#pragma warning disable IDE1006 // Jmenné styly
namespace ALBELOR.AV.Interop.Format;

/// <summary>
/// The sequential layout must match the native packet. Fields are read and written through pointers
/// the library hands out.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct AVPacket
{
    public nint buf;

    /// <summary>
    /// Presentation timestamp in time_base units.
    /// This is the time at which the decompressed packet will be presented to the user.
    /// Can be AV_NOPTS_VALUE if it is not stored in the file.
    /// pts MUST be larger or equal to dts as presentation cannot happen before decompression,
    /// unless one wants to view hex dumps. Some formats misuse the terms dts and pts/cts to
    /// mean something different. Such timestamps must be converted to true pts/dts before they
    /// are stored in AVPacket.
    /// </summary>
    public long pts;

    /// <summary>
    /// Decompression timestamp in AVStream->time_base units; the time at which
    /// the packet is decompressed. Can be AV_NOPTS_VALUE if it is not stored in the file.
    /// </summary>
    public long dts;

    /// <summary>
    /// Pointer to packet data
    /// </summary>
    public nint data;

    /// <summary>
    /// Size of data in bytes
    /// </summary>
    public int size;

    public int stream_index;

    /// <summary>
    /// Packet flags
    /// </summary>
    public PacketFlags flags;

    /// <summary>
    /// Laid out like one native side-data entry; side_data points to side_data_elems of these in a
    /// row.
    /// </summary>
    [AlignmentChecks.Exclude]
    public struct PacketSideData
    {
        public nint data;
        public int size;
        public AVPacketSideDataType type;
    }
    public unsafe PacketSideData* side_data;
    public int side_data_elems;

    /// <summary>
    /// Duration of this packet in AVStream->time_base units, 0 if unknown.
    /// Equals next_pts - this_pts in presentation order.
    /// </summary>
    public long duration;

    /// <summary>
    /// Byte position in stream, -1 if unknown
    /// </summary>
    public long pos;
    /// <summary>
    ///  time difference in AVStream->time_base units from the pts of this
    ///  packet to the point at which the output from the decoder has converged
    ///  independent from the availability of previous frames. That is, the
    ///  frames are virtually identical no matter if decoding started from
    ///  the very first frame or from this keyframe.
    /// </summary>
    public long convergence_duration;

    /// <summary>
    /// True only when every bit of PacketFlags.Key is set in flags.
    /// </summary>
    public bool IsKeyPacket => (flags & PacketFlags.Key) == PacketFlags.Key;

    /// <summary>
    /// Only size is cleared. data, buf and the side data stay as they are, so nothing is released
    /// here.
    /// </summary>
    public void Done() => this.size = 0;

    /// <summary>
    /// Pravy smerník na data
    /// </summary>
    public unsafe byte* DataPtr
    {
        get
        {
            return (byte*)this.data;
        }
    }

    /// <summary>
    /// Casove znacky v jednotkach
    /// </summary>
    public long TimeStampInUnits
    {
        get
        {
            var tmp = this.pts;
            // long.MinValue is the library's "no timestamp" value, and in that case the decode
            // timestamp is used. Example: pts missing and dts 3000 gives 3000. If both are missing
            // the result is still long.MinValue.
            if (tmp == long.MinValue)
            {
                tmp = this.dts;
            }
            return tmp;
        }
    }

    public static unsafe void Free(AVPacket* packet)
    {
        // A null pointer is ignored. The references are dropped before av_free releases the packet
        // struct itself, because the struct holds the only handle to them. The caller's pointer is
        // not cleared and must not be used afterwards.
        var isalloc = (nint)packet != 0;

        if (isalloc)
        {   //Uvolni paket
            Lib.av_packet_unref(packet);
            Lib.av_free(packet);
        }
    }
}
