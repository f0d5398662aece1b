using ALBELOR.AV.Interop.Codec;
using ALBELOR.AV.Interop.Util;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ALBELOR.AV.Interop.Format;

/// <summary>
/// The layout mirrors the native stream. Every field, private or public, keeps its place so that
/// the offsets of later fields stay right.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct AVStream
{
    /// <summary>
    /// poradove cislo streamu v kontejneri
    /// stream-&gt;index identifies the stream in the AVFormatContext.
    /// </summary>
    public int index;
    /// <summary>
    /// Format-specific stream ID.
    /// decoding: set by libavformat
    /// encoding: set by the user, replaced by libavformat if left unset
    /// </summary>
    public int id;

    public AVCodecContext* codec;

    public nint priv_data;

    public AVRational time_base;

    /// <summary>
    /// Casove údaje decodéru MP4, startovací čas. Neplati a neni inicializován v AVCodecContext
    /// </summary>
    public long start_time;
    /// <summary>
    /// Casove udaje decoderu MP4
    /// </summary>
    public long duration;

    public long nb_frames;

    public int disposition;

    public AVDiscard discard;

    public AVRational sample_aspect_ratio;

    public nint metadata;

    public AVRational avg_frame_rate;

    /// <summary>
    /// attached_pic is embedded by value, so any change to AVPacket's layout moves every field
    /// after it.
    /// </summary>
    public AVPacket attached_pic;

    public nint side_data;
    public int nb_side_data;

    public int event_flags;
    public const int AVSTREAM_EVENT_FLAG_METADATA_UPDATED = 1;

    public AVRational r_frame_rate;

    unsafe char* recommended_encoder_configuration;

    /// <summary>
    /// codecpar is a separate pointer from codec above; the two point to different struct types.
    /// </summary>
    public AVCodecParameters* codecpar;

    /// <summary>
    /// Evaluates to 373.
    /// </summary>
    public const int MAX_STD_TIMEBASES = (30 * 12 + 7 + 6);
    public nint info;

    public int pts_wrap_bits;

    public long first_dts;
    public long cur_dts;
    public long last_IP_pts;
    public int last_IP_duration;

    /*
     * Number of packets to buffer for codec probing
     */
    public int probe_packets;

    int codec_info_nb_frames;

    /* av_read_frame() support */

    public AVStreamParseType need_parsing;
    public nint parser;

    /* internal data to code-copy bsf / extradata parsing */
    nint last_in_packet_buffer;
    AVProbeData probe_data;

    /// <summary>
    /// A fixed buffer is stored inline, 17 × 8 = 136 bytes, not as a pointer. The count must match
    /// the native array.
    /// </summary>
    public fixed long pts_buffer[17];

    public nint index_entries; /**< Only used if the format does not
                                support seeking natively. */
    public int nb_index_entries;
    public uint index_entries_allocated_size;

    public int stream_identifier;

    public long interleaver_chunk_size;
    public long interleaver_chunk_duration;

    public int request_probe;
    /* position of the frame we want to decode without decode skip
     * - i.e. AV_NOPTS_VALUE if we’re not currently skipping up to the
     *   frame we want, or the DTS of the earliest packet we received
     *   after that of that frame otherwise */
    public int skip_to_keyframe;

    public int skip_samples;
    public long start_skip_samples;
    public long first_discard_sample;
    public long last_discard_sample;

    public int nb_decoded_frames;

    public long mux_ts_offset;

    public long pts_wrap_reference;

    public int pts_wrap_behavior;

    public int update_initial_durations_done;

    public fixed long pts_reorder_error[17];

    /// <summary>
    /// These are 17 single bytes inline. The sequential layout then adds 7 bytes of padding so the
    /// following long lands on an 8-byte boundary.
    /// </summary>
    public fixed byte pts_reorder_error_count[17];

    long last_dts_for_order_check;
    /*
     * Indicates order of timestamps for each stream, so far only used for PTS
     * we allow max 1 per stream.
     * pts_ordered: 0 no evidence either way, +1 increasing, -1 decreasing
     * pts_misordered: 0 no evidence either way, +1 ordered,-1 misordered in some way
     */
    public byte dts_ordered;
    public byte dts_misordered;

    public int inject_global_side_data;
    public AVRational display_aspect_ratio;

    public nint @internal;

    /// <summary>
    /// Debug text only. The timestamps are printed raw, in time_base units.
    /// </summary>
    public override string ToString() => $"{this.index} firstdts:{this.first_dts} duration:{this.duration} starttime:{this.start_time} tb:{time_base}";
}
