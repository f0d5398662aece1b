using ALBELOR.AV.Interop.Util;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

#pragma warning disable IDE1006 // Jmenné styly
#pragma warning disable IDE0060 // Remove unused parameter
namespace ALBELOR.AV.Interop.Codec;

/// <summary>
/// New fields can be added to the end of AVFRAME with minor version
/// bumps. Removal, reordering and changes to existing fields require
/// a major version bump. []
/// sizeof(AVFrame) must not be used outside libav*
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct AVFrame
{
    /// <summary>
    /// pointer to the picture/channel planes.
    /// This might be different from the first allocated byte
    /// - encoding: Set by user
    /// - decoding: set by AVCodecContext.get_buffer()
    /// </summary>
    public IntPtrArray8 data;

    /// <summary>
    /// For video, size in bytes of each picture line.
    /// For audio, size in bytes of each plane.
    /// For video, linesize should be multiple of 8 and
    /// can exceed buffer of width &amp; height.
    /// </summary>
    public IntArray8 linesize;

    /// <summary>
    /// pointers to the data planes/channels.
    /// For video, this should simply point to data[].
    /// For planar audio, each channel has a separate data pointer, and
    /// linesize[0] contains the size of each channel buffer.
    /// For packed audio, there is just one data pointer, and linesize[0]
    /// contains the total size of the buffer for all channels.
    /// Note: Both data and extended_data should always be set by the decoder
    ///       within the AVFrame. From libavcodec, applications should use the
    ///       av_get_audio_frame_duration() API instead of accessing this field.
    /// </summary>
    public byte** extended_data;

    /// <summary>
    /// picture width / height
    /// - encoding: MUST be set by user
    /// - decoding: Set by libavcodec
    /// </summary>
    public int width, height;

    /// <summary>
    /// number of audio samples (per channel) described by this frame
    /// </summary>
    public int nb_samples;

    /// <summary>
    /// 32bit format especially for video
    /// - encoding: Set by user
    /// - decoding: Set by libavcodec
    /// </summary>
    //tato podivna konverze je kvuli video dekoderu kdyz je vitual method
    public AVPixelFormat PixelFormat
    {
        get => (AVPixelFormat)this.format;
        set => this.format = (int)value;
    }
    /// <summary>
    /// No setter; audio frames are written through format directly.
    /// </summary>
    public AVSampleFormat SampleFormat => (AVSampleFormat)this.format;

    /// <summary>
    /// One native int that holds a pixel format for video frames and a sample format for audio
    /// frames. Neither cast checks which kind of frame this is, so choose PixelFormat or
    /// SampleFormat by media type.
    /// </summary>
    public int format;

    /// <summary>
    /// 1 -> keyframe, 0-> not
    /// - encoding: Set by libavcodec.
    /// - decoding: Set by libavcodec.
    /// </summary>
    public int key_frame;

    /// <summary>
    /// Picture type of the frame.
    /// - encoding: Set by libavcodec.
    /// - decoding: Set by libavcodec.
    /// </summary>
    public AVPictureType pict_type;

    /// <summary>
    /// Sample aspect ratio for the video frame, 0/1 if unknown/unspecified.
    /// - encoding: unused
    /// - decoding: Set by libavcodec.
    /// </summary>
    public AVRational sample_aspect_ratio;

    /**
     * Presentation timestamp in time_base units (time when frame should be shown to user). 
     * If AV_NOPTS_VALUE then frame_rate = 1/time_base will be assumed.
     * - encoding: MUST be set by user.
     * - decoding: Set by libavcodec.
     * </summary>
     */
    public long pts;

    /// <summary>
    /// PTS copied from the AVPacket that was decoded to produce this frame.
    /// - encoding: unused
    /// - decoding: Set by libavcodec.
    /// </summary>
    public long pkt_pts;
    /// <summary>
    /// DTS copied from the AVPacket that triggered returning this frame. (if frame threading isnt used)
    /// This is also the Presentation time of this AVFrame calculated from only AVPacket.dts values without pts set.
    /// - encoding: unused
    /// - decoding: Set by libavcodec
    /// </summary>
    public long pkt_dts;

    public int coded_picture_number;
    public int display_picture_number;
    public int quality;
    public nint opaque;
    /// <summary>
    /// Eight unsigned longs stored inline, 64 bytes, not a pointer.
    /// </summary>
    public fixed ulong error[8];
    public int repeat_pict;
    public int interlaced_frame;
    public int top_field_first;
    public int palette_has_changed;
    public long reordered_opaque;

    /// <summary>
    /// Sample rate of the audio data
    /// </summary>
    public int sample_rate;
    /// <summary>
    /// Channel layout of the audio data
    /// </summary>
    public AVChannelLayout channel_layout;

    /// <summary>
    /// For each data plane, AVBuffer reference
    /// </summary>
    public IntPtrArray8 buf;

    /// <summary>
    /// Private fields kept for the layout; extended_buf holds nb_extended_buf entries and side_data
    /// holds nb_side_data.
    /// </summary>
    nint extended_buf;
    /// <summary>
    /// Number of elements in extended_buf
    /// </summary>
    int nb_extended_buf;

    /// <summary>
    /// A list of pointers to additional data associated with this frame
    /// </summary>
    nint side_data;

    /// <summary>
    /// Number of elements in side_data
    /// </summary>
    int nb_side_data;

    /// <summary>
    /// A bit in flags; test it with (flags &amp; AV_FRAME_FLAG_CORRUPT) != 0.
    /// </summary>
    public const int AV_FRAME_FLAG_CORRUPT = 0x0001;

    /// <summary>
    /// Frame flags
    /// AV_FRAME_FLAG_CORRUPT The frame data may be corrupted
    /// </summary>
    public int flags;


    /// <summary>
    /// MPEG vs JPEG YUV range.
    /// It must be accessed using av_frame_get_color_range() and
    /// av_frame_set_color_range().
    /// - encoding: Set by user
    /// - decoding: Set by libavcodec
    /// </summary>
    public AVColorRange color_range;

    public AVColorPrimaries color_primaries;

    public AVColorTransferCharacteristic color_trc;

    /// <summary>
    /// Private, but it still holds its slot between color_trc and chroma_location.
    /// </summary>
    AVColorSpace colorspace;

    public AVChromaLocation chroma_location;

    public long best_effort_timestamp;

    public long pkt_pos;

    public long pkt_duration;

    public AVDictionary* metadata;

    /// <summary>
    /// A bit set matching the two private constants below. Compare against 1 and 2 directly; a
    /// value of 3 means both are set.
    /// </summary>
    public int decode_error_flags;
    //decoding error flags
    const int FF_DECODE_ERROR_INVALID_BITSTREAM = 1;
    const int FF_DECODE_ERROR_MISSING_REFERENCE = 2;

    /// <summary>
    /// number of audio channels, only used for audio.
    /// - encoding: unused
    /// - decoding: Read by user.
    /// </summary>
    public int channels;

    /// <summary>
    /// size of the corresponding packet containing the compressed
    /// frame.
    /// It must be accessed using av_frame_get_pkt_size() and
    /// av_frame_set_pkt_size().
    /// - encoding: unused
    /// - decoding: Set by libavcodec.
    /// </summary>
    public int pkt_size;

    /// <summary>
    /// QP table
    /// </summary>
    public byte* qscale_table;
    /// <summary>
    /// QP store stride
    /// </summary>
    public int qstride;
    public int qscale_type;
    /// <summary>
    /// Holds its slot so that hw_frames_ctx and the fields after it stay at their native offsets.
    /// </summary>
    nint qp_table_buf;     // Struct av_buffer, Pravdepodobne neni v avformat.dll exportovana a neda se sem fukcne napojit. Mozna jesti dll is ffmpeg build

    public nint hw_frames_ctx;

    /**
     * AVBufferRef for internal use by a single libav* library.
     * Must not be used to transfer data between libraries.
     * Has to be NULL when ownership of the frame leaves the respective library.
     *
     * Code outside the FFmpeg libs should never check or change the contents of the buffer ref.
     *
     * FFmpeg calls av_buffer_unref() on it when the frame is unreferenced.
     * av_frame_copy_props() calls create a new reference with av_buffer_ref()
     * for the target frame's opaque_ref field.
     *
     * This is unrelated to the opaque field, although it serves a similar
     * purpose.
     */
    public nint opaque_ref;

    /*
     * Number of pixels to crop from the top/bottom/left/right sides of the frame.
     */
    public nuint crop_top;
    /// <summary>
    /// nuint follows pointer width, 8 bytes each on 64-bit and 4 on 32-bit. Visible width is width
    /// - crop_left - crop_right; for example 1920 - 0 - 8 = 1912.
    /// </summary>
    public nuint crop_bottom;
    public nuint crop_left;
    public nuint crop_right;

    /*
     * For hwaccel-format frames, this should be a reference to the
     * AVHWFramesContext describing the frame.
     */
    nint private_ref;
}
