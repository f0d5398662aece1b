using ALBELOR.AV.Interop.Format;
using ALBELOR.AV.Interop.Hw;
using ALBELOR.AV.Interop.Util;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace ALBELOR.AV.Interop.Codec;

/// <summary>
/// main external API structure.
/// New fields can be added to the end with minor version bumps.
/// Removal, reordering and changes to existing fields require a major
/// version bump.
/// sizeof(AVCodecContext) must not be used outside libav*.
/// </summary>

[StructLayout(LayoutKind.Sequential)]
public unsafe struct AVCodecContext
{
    /// <summary>
    /// Every field, public or private, holds its native slot, and only order and size matter to the
    /// mapping. A removed, moved or resized field shifts all later offsets and corrupts every read
    /// after it.
    /// </summary>
    public nint av_class;
    public int log_level_offset;

    public AVMediaType codec_type; /* see AVMEDIA_TYPE_xxx */
    /// <summary>
    /// The codec this context uses. The HasCodecCap properties at the end dereference this pointer.
    /// </summary>
    public AVCodec* codec;
    /// <summary>
    /// See AV_CODEC_ID_xxx
    /// </summary>
    public AVCodecID codec_id;
    /* see CODEC_TAG_xxx */
    public uint codec_tag;

    /// <summary>
    /// Codec-specific data owned by the library. Its layout depends on the codec, so it stays an
    /// opaque pointer.
    /// </summary>
    public nint priv_data;

    /**
     * Private context used for internal data.
     *
     * Unlike priv_data, this is not codec-specific. It is used in general
     * libavcodec functions.
     */
    public nint @internal;

    /**
     * Private data of the user, can be used to carry app specific stuff.
     * - encoding: Set by user.
     * - decoding: Set by user.
     */
    public nint opaque;

    /// <summary>
    /// the average bitrate
    /// - encoding: Set by user; unused for constant quantizer encoding.
    /// - decoding: Set by libavcodec. 0 or some bitrate if this info is available in the stream(in bits/s)
    /// </summary>
    public long bit_rate;

    /**
     * number of bits the bitstream is allowed to diverge from the reference.
     *           the reference can be CBR (for CBR pass1) or VBR (for pass2)
     * - encoding: Set by user; unused for constant quantizer encoding.
     * - decoding: unused
     */
    public int bit_rate_tolerance;

    /**
     * Global quality for codecs which cannot change it per frame.
     * This should be proportional to MPEG-1/2/4 qscale.
     * - encoding: Set by user.
     * - decoding: unused
     */
    public GlobalQuality global_quality;

    /**
     *
     * - encoding: Set by user.
     * - decoding: unused
     */
    public int compression_level;


    /// <summary>
    /// AV_CODEC_FLAG_*.
    /// - encoding: Set by user.
    /// - decoding: Set by user.
    /// </summary>
    public CODEC_FLAG flags;

    /// <summary>
    /// AV_CODEC_FLAG2_*
    /// - encoding: Set by user.
    /// - decoding: Set by user.
    /// </summary>
    public AV_CODEC_FLAG2 flags2;

    /// <summary>
    /// some codecs need / can use extradata like Huffman tables.
    /// MJPEG: Huffman tables
    /// rv10: additional flags
    /// MPEG-4: global headers (they can be in the bitstream or here)
    /// The allocated memory should be AV_INPUT_BUFFER_PADDING_SIZE bytes larger
    /// than extradata_size to avoid problems if it is read with the bitstream reader.
    /// The bytewise contents of extradata must not depend on the architecture or CPU endianness.
    /// - encoding: Set/allocated/freed by libavcodec.
    /// - decoding: Set/allocated/freed by user.
    /// </summary>
    public nint extradata;

    /// <summary>
    /// Byte count for extradata. Keep the two in step whenever either one is set.
    /// </summary>
    public int extradata_size;

    /// <summary>
    /// This is the fundamental unit of time (in seconds) in terms
    /// of which frame timestamps are represented. For fixed-fps content,
    /// timebase should be 1/framerate and timestamp increments should be
    /// identically 1.
    /// - encoding: MUST be set by user.
    /// - decoding: the use of this field for decoding is deprecated.
    /// Use framerate instead.
    /// </summary>
    [AlignmentChecks.Include("time_base")]
    public int time_base_num;
    /// <summary>
    /// The native time_base is one rational stored as two ints, numerator first, so this pair must
    /// stay adjacent and in this order. The layout check counts the pair under the name time_base,
    /// which is why the denominator is excluded. Read and write both through the time_base
    /// property.
    /// </summary>
    [AlignmentChecks.Exclude]
    public int time_base_den;    //UNION, HERE IS THE DENOMINATOR

    /// <summary>
    /// For some codecs, the time base is closer to the field rate than the frame rate.
    /// Most notably, H.264 and MPEG-2 specify time_base as half of frame duration
    /// if no telecine is used ...
    /// Set to time_base ticks per frame. Default 1, e.g., H.264/MPEG-2 set it to 2
    /// </summary>
    public int ticks_per_frame;

    /// <summary>
    /// Codec delay.
    /// Encoding: Number of frames delay there will be from the encoder input to
    ///           the decoder output. (we assume the decoder matches the spec)
    ///           Set by libavcodec
    ///           Decoding:
    ///           Number of frames the decoded output will be delayed relative to the
    ///           encoded input. Set by libavcodec. This value is important for viewers
    ///           to properly decode and display the input.
    /// </summary>
    public int delay;

    /// <summary>
    /// picture width / height
    /// - encoding: MUST be set by user
    /// - decoding: may be set by the user before opening the decoder if known e.g
    /// from the container.Some decoders will require the dimensions
    /// to be set by the caller. If not, they will exit with an error.
    /// </summary>
    public int width, height;

    /**
     * Bitstream width / height, may be different from width/height e.g. when
     * the decoded frame is cropped before being output.
     * - encoding: unused
     * - decoding: May be set by the user before opening the decoder if known
     *             e.g. from the container. The decoder can read these values
     *             after opening and if necessary correct the values and set
     *             lowres accordingly so that it outputs frames using the
     *             coded dimensions.
     */
    public int coded_width, coded_height;

    /**
     * the number of pictures in a group of pictures, or 0 for intra_only
     * - encoding: Set by user.
     * - decoding: unused
     */
    public int gop_size;

    public AVPixelFormat pix_fmt;
    /**
     * Draw horizontal band.
     * - encoding: unused
     * - decoding: set by user
     */
    public nint draw_horiz_band;
    /// <summary>
    /// callback to negotiate the pixelFormat
    /// </summary>
    public nint get_format;

    #region Dekodér MB

    /**
     * maximum number of B-frames between non-B-frames
     * Note: The output will be delayed by max_b_frames+1 relative to the input.
     * - encoding: Set by user.
     * - decoding: unused
    */
    public int max_b_frames;

    public float b_quant_factor;
    public int b_frame_strategy;
    public float b_quant_offset;
    public bool has_b_frames;
    public MpegQuant mpeg_quant;
    public float i_quant_factor;
    public float i_quant_offset;
    public float lumi_masking;
    public float temporal_cplx_masking;
    public float spatial_cplx_masking;
    public float p_masking;
    public float dark_masking;
    public int slice_count;

    public FF_PRED prediction_method;
    public nint slice_offset;
    /// <summary>
    /// Split the same way as time_base: numerator then denominator. Both are private and reached
    /// only through the sample_aspect_ratio property.
    /// </summary>
    [AlignmentChecks.Include("sample_aspect_ratio")]
    int sample_aspect_ratio_num;
    [AlignmentChecks.Exclude]
    int sample_aspect_ratio_den;

    /// <summary>
    /// motion estimation comparison function
    /// - encoding: Set by user.
    /// - decoding: unused
    /// </summary>
    public int me_cmp;

    /// <summary>
    /// subpixel motion estimation comparison function
    /// - encoding: Set by user.
    /// - decoding: unused
    /// </summary>
    public int me_sub_cmp;

    /// <summary>
    /// macroblock comparison function (not supported yet)
    /// - encoding: Set by user.
    /// - decoding: unused
    /// </summary>
    public int mb_cmp;

    /// <summary>
    /// interlaced DCT comparison function
    /// - encoding: Set by user.
    /// - decoding: unused
    /// </summary>
    public FF_CMP ildct_cmp;
    public int dia_size;
    public int last_predictor_count;

    /// <summary>
    /// prepass for motion estimation
    /// - encoding: Set by user.
    /// - decoding: unused
    /// </summary>
    public int pre_me;

    /// <summary>
    /// motion estimation prepass comparison function
    /// - encoding: Set by user.
    /// - decoding: unused
    /// </summary>
    public int me_pre_cmp;
    public int pre_dia_size;

    /// <summary>
    /// subpel ME quality
    /// - encoding: Set by user.
    /// - decoding: unused
    /// </summary>
    public int me_subpel_quality;

    /// <summary>
    /// maximum motion estimation search range in subpel unit
    /// If 0 then no limit.
    ///
    /// - encoding: Set by user.
    /// - decoding: unused
    /// </summary>
    public int me_range;

    /// <summary>
    /// slice flags
    /// - encoding: unused
    /// - decoding: Set by user.
    /// </summary>
    public SLICE_FLAG slice_flags;

    /// <summary>
    /// macroblock decision mode
    /// - encoding: Set by user.
    /// - decoding: unused
    /// </summary>
    public FF_MB_DECISION mb_decision;

    /// <summary>
    /// custom intra quantization matrix
    /// - encoding: Set by user, can be NULL.
    /// - decoding: Set by libavcodec.
    /// </summary>
    public nint intra_matrix;

    /// <summary>
    /// custom inter quantization matrix
    /// - encoding: Set by user, can be NULL.
    /// - decoding: Set by libavcodec.
    /// </summary>
    public nint inter_matrix;

    /// <summary>
    /// scene change detection threshold.
    /// 0 is default, larger means fewer detected scene changes.
    /// - encoding: Set by user.
    /// - decoding: unused
    /// </summary>
    public int scenechange_threshold;

    /// <summary>
    /// noise reduction strength
    /// - encoding: Set by user.
    /// - decoding: unused
    /// </summary>
    public int noise_reduction;

    /// <summary>
    /// precision of the intra DC coefficient - 8
    /// - encoding: Set by user.
    /// - decoding: Set by libavcodec
    /// </summary>
    public int intra_dc_precision;

    /// <summary>
    /// Number of macroblock rows at the top which are skipped.
    /// - encoding: unused
    /// - decoding: Set by user.
    /// </summary>
    public int skip_top;

    /// <summary>
    /// Number of macroblock rows at the bottom which are skipped.
    /// - encoding: unused
    /// - decoding: Set by user.
    /// </summary>
    public int skip_bottom;

    /// <summary>
    /// minimum MB Lagrange multiplier
    /// - encoding: Set by user.
    /// - decoding: unused
    /// </summary>
    public int mb_lmin;

    /// <summary>
    /// maximum MB Lagrange multiplier
    /// - encoding: Set by user.
    /// - decoding: unused
    /// </summary>
    public int mb_lmax;

    /// <summary>
    /// - encoding: Set by user.
    /// - decoding: unused
    /// </summary>
    public int me_penalty_compensation;

    /// <summary>
    /// - encoding: Set by user.
    /// - decoding: unused
    /// </summary>
    public int bidir_refine;

    /// <summary>
    /// - encoding: Set by user.
    /// - decoding: unused
    /// </summary>
    public int brd_scale;

    /// <summary>
    /// minimum GOP size
    /// - encoding: Set by user.
    /// - decoding: unused
    /// </summary>
    public int keyint_min;

    /// <summary>
    /// number of reference frames
    /// - encoding: Set by user.
    /// - decoding: Set by lavc.
    /// </summary>
    public int refs;

    public int chromaoffset;
    /// <summary>
    /// Note: Value depends upon the compare function used for fullpel ME.
    /// - encoding: Set by user.
    /// - decoding: unused
    /// </summary>
    public int mv0_threshold;
    public int b_sensitivity;

    #endregion

    /// <summary>
    /// Chromaticity coordinates of the source primaries.
    /// - encoding: Set by user
    /// - decoding: Set by libavcodec
    /// </summary>
    public AVColorPrimaries color_primaries;

    /// <summary>
    /// Color Transfer Characteristic.
    /// - encoding: Set by user
    /// - decoding: Set by libavcodec
    /// </summary>
    public AVColorTransferCharacteristic color_trc;

    public AVColorSpace colorspace;


    /// <summary>
    /// MPEG vs JPEG YUV range.
    /// - encoding: Set by user to override the default output color range value,
    ///            If not specified, libavcodec sets the color range depending on the
    ///            output format.
    /// - decoding: Set by libavcodec, can be set by the user to propagate the color range to the
    ///            output when doing range conversion, for example setting the output to jpeg
    ///            will reset the color range to pc even if no range conversion happened.
    /// </summary>
    public AVColorRange color_range;

    /// <summary>
    /// Location of chroma samples.
    /// - encoding: Set by user
    /// - decoding: Set by libavcodec
    /// </summary>
    public AVChromaLocation chroma_sample_location;

    /// <summary>
    /// Number of slices.
    /// Indicates number of picture subdivisions. Used for parallelized encoding
    /// decoding: unused
    /// </summary>
    public int slices;

    /// <summary>
    /// Field order
    /// - encoding: set by libavcodec
    /// - decoding: Set by user
    /// </summary>
    public AVFieldOrder field_order;

    /// <summary>
    /// sample rate in samples per second
    /// - encoding: set by user
    /// - decoding: set by libavcodec
    /// </summary>
    public int sample_rate;

    /// <summary>
    /// Audio channels
    /// - encoding: set by user
    /// - decoding: set by libavcodec
    /// </summary>
    public int channels;

    /// <summary>
    /// audio sample format
    /// - encoding: Set by user.
    /// - decoding: Set by libavcodec.
    /// </summary>
    public AVSampleFormat sample_fmt;

    /// <summary>
    /// number of audio samples per frame
    /// - encoding: Set by libavcodec. May be 0 which means that frame_size is variable.
    /// - decoding: unused except setting it to AV_CODEC_CAP_VARIABLE_FRAME_SIZE.
    /// </summary>
    public int frame_size;

    /// <summary>
    /// Frame counter, set by libavcodec.
    /// decoding: total number of frames returned from the decoder so far.
    /// </summary>
    public int frame_number;

    /// <summary>
    /// number of bytes per packet if constant and known or 0
    /// Used by some WAV based audio codecs.
    /// - encoding: Set by user.
    /// - decoding: Set by libavcodec.
    /// </summary>
    public int block_align;

    /// <summary>
    /// Audio cutoff bandwidth (0 means "automatic")
    /// - encoding: Set by user.
    /// - decoding: unused
    /// </summary>
    public int cutoff;

    /// <summary>
    /// Audio channel layout.
    /// - encoding: set by user.
    /// - decoding: set by libavcodec.
    /// </summary>
    public AVChannelLayout channel_layout;

    /// <summary>
    /// Request decoder to use this channel layout if it can (0 for default)
    /// - encoding: unused
    /// - decoding: Set by user.
    /// </summary>
    public AVChannelLayout request_channel_layout;

    /// <summary>
    /// Type of service that the audio stream conveys.
    /// - encoding: Set by user.
    /// - decoding: Set by libavcodec.
    /// </summary>
    public AVAudioServiceType audio_service_type;
    /// <summary>
    /// desired sample format
    /// - encoding: Not used.
    /// - decoding: Set by user.
    /// Decoder will decode to this format if it can.
    /// </summary>
    public AVSampleFormat request_sample_fmt;


    /// <summary>
    /// Raw callback pointer with no delegate wrapper here; any call into it has to marshal the
    /// pointer itself.
    /// </summary>
    public nint get_buffer2;

    /// <summary>
    /// If non-zero, the decoded audio and video frames returned from avcodec_decode_video2 and avcodec_decode_audio4 are reference-counted and are 
    /// valid indefinitely. The caller must free them with av_frame_unref when they are not needed anymore. Otherwise, the decoded frames must not be 
    /// freed by the caller and are only valid until the next decode call.
    /// This is always automatically enabled if avcodec_receive_frame is used.
    /// - encoding: unused
    ///- decoding: set by the caller before avcodec_open2()
    /// </summary>
    public int refcounted_frames;


    /// <summary>
    /// amount of qscale change between easy & hard scenes(0.0-1.0) 
    /// </summary>
    public float qcompress;
    /// <summary>
    /// amount of qscale smoothing over time (0.0-1.0)
    /// </summary>
    public float qblur;

    /// <summary>
    /// minimum quantizer
    /// - encoding: Set by user.
    /// - decoding: unused
    /// </summary>
    public int qmin;

    /// <summary>
    /// maximum quantizer 
    /// - encoding: Set by user.
    /// - decoding: unused
    /// </summary>
    public int qmax;

    /// <summary>
    /// maximum quantizer difference between frames
    /// - encoding: Set by user.
    /// - decoding: unused
    /// </summary>
    public int max_qdiff;

    /// <summary>
    /// decoder bitstream buffer size
    /// - encoding: Set by user.
    /// - decoding: May be set by libavcodec.
    /// </summary>
    public int rc_buffer_size;

    /// <summary>
    /// number of RC Override fields
    /// </summary>
    public int rc_override_count;
    /// <summary>
    /// Points to rc_override_count entries; the count and the pointer must change together.
    /// </summary>
    public nint rc_override;

    /**
     * internal maximum bitrate
     * - encoding: Set by user.
     * - decoding: Set by user, may be overwritten by libavcodec. */
    public long rc_max_rate;

    /// <summary>
    /// minimum bitrate
    /// - encoding: Set by user.
    /// - decoding: unused
    /// </summary>
    public long rc_min_rate;

    public float rc_max_available_vbv_use;
    public float rc_min_vbv_overflow_use;
    public int rc_initial_buffer_occupancy;
    public FF_CODER_TYPE coder_type;
    /// <summary>
    /// context model
    /// - encoding: Set by user.
    /// - decoding: unused
    /// </summary>
    public int context_model;
    public int frame_skip_threshold;
    public int frame_skip_factor;
    public int frame_skip_exp;

    /// <summary>
    /// frame skip comparison function
    /// - encoding: Set by user.
    /// - decoding: unused
    /// </summary>
    public int frame_skip_cmp;

    /// <summary>
    /// trellis RD quantization
    /// - encoding: Set by user.
    /// - decoding: unused
    /// </summary>
    public int trellis;

    /// <summary>
    /// - encoding: Set by user.
    /// - decoding: unused
    /// </summary>
    public int min_prediction_order;
    public int max_prediction_order;

    /**
     * GOP timecode frame start number
     * - encoding: Set by user, in non drop frame format
     * - decoding: Set by libavcodec (31 first bits) and user (Last bit)
     */
    public long timecode_frame_start;

    /* The RTP callback: This function is called    */
    /* every time the encoder has a packet to send. */
    /* It depends on the encoder if the data starts */
    /* with a Start Code (it should). H.263 does.   */
    /* mb_nb contains the number of macroblocks     */
    /* encoded in the RTP payload.                  */
    public nint rtp_callback;

    public int rtp_payload_size;   /* The size of the RTP payload: the coder will  */
                                   /* do its best to deliver a chunk with size     */
                                   /* below rtp_payload_size, the chunk will start */
                                   /* with a start code on some codecs like H.263. */
                                   /* This doesn't take account of any particular  */
                                   /* headers inside the transmitted RTP payload.  */


    public int mv_bits;
    public int header_bits;
    public int i_tex_bits;
    public int p_tex_bits;
    public int i_count;
    public int p_count;
    public int skip_count;
    public int misc_bits;

    /// <summary>
    /// number of bits used for the previously encoded frame
    /// - encoding: Set by libavcodec.
    /// - decoding: unused
    /// </summary>
    public int frame_bits;

    /// <summary>
    /// Private; read them through StatsOut and StatsIn, which copy the text on each access.
    /// </summary>
    sbyte* stats_out; /* pass1 encoding statistics output buffer */
    sbyte* stats_in; /* pass2 encoding statistics input buffer */

    public FF_BUG workaround_bugs;

    public FF_COMPLIANCE strict_std_compliance;

    /**
     * error resilience higher = more resilience
     * - encoding: Set by user.
     * - decoding: Set by user.
     */
    public FF_EC error_concealment;

    /**
     * debug
     * Code outside libavcodec should access this field using AVOptions
     * - encoding: Set by user.
     * - decoding: Set by user.
     */
    public FF_DEBUG debug;
    public int err_recognition;
    public long reordered_opaque;

    /// <summary>
    /// Kept private as a raw pointer. Only hwaccel_context below is exposed.
    /// </summary>
    nint hwaccel;                  //Struct AVHWAccel

    /// <summary>
    /// Hardware accelerator context.
    /// For some hardware accelerators, a global context needs to be
    /// provided by the user. In that case, this holds display-dependent
    /// data FFmpeg cannot instantiate itself. Please refer to the
    /// FFmpeg HW accelerator documentation to know how to fill this
    /// is. e.g. for VA API, this is a struct vaapi_context.
    /// </summary>
    public IntPtr hwaccel_context;

    /// <summary>
    /// Obsolenta polozka error
    /// error[] contain the PSNR of the last decoded frame if CODEC_FLAG_PSNR
    /// - encoding: MUST be set by user.
    /// - decoding: unused
    /// </summary>
    public fixed ulong error[8];

    public FF_DCT dct_algo;
    public FF_IDCT idct_algo;

    public int bits_per_coded_sample;
    public int bits_per_raw_sample;
    public int lowres;

    /// <summary>
    /// Library-owned frame pointer; this struct holds no ownership of it.
    /// </summary>
    public AVFrame* coded_frame;

    /**
     * thread count
     * is used to decide how many independent tasks should be passed to execute()
     * - encoding: Set by user.
     * - decoding: Set by user.
     */
    public int thread_count;

    /**
     * Which multithreading methods to use.
     * Use of FF_THREAD_FRAME will increase decoding delay by one frame per thread,
     * so clients which cannot provide future frames should not use it.
     *
     * - encoding: Set by user, otherwise the default is used.
     * - decoding: Set by user, otherwise the default is used.
     */
    public ThreadType thread_type;

    public ThreadType active_thread_type;

    public int thread_safe_callbacks;

    /// <summary>
    /// Reached only through execute_callback. execute2 stays a raw pointer with no wrapper.
    /// </summary>
    nint execute;
    public nint execute2;

    /// <summary>
    ///Note: Value depends upon the compare function used for fullpel ME.
    /// - encoding: Set by user.
    ///- decoding: unused
    /// </summary>
    public int nsse_weight;

    public FF_PROFILE profile;

    /**
     * - encoding: unused
     * - decoding: Set by user.
     */
    public int level;

    /**
     * Skip loop filtering for selected frames.
     * - encoding: unused
     * - decoding: Set by user.
     */
    public AVDiscard skip_loop_filter;

    /**
     * Skip IDCT/dequantization for selected frames.
     * - encoding: unused
     * - decoding: Set by user.
     */
    public AVDiscard skip_idct;

    /**
     * Skip decoding for selected frames.
     * - encoding: unused
     * - decoding: Set by user.
     */
    public AVDiscard skip_frame;
    /// <summary>
    /// Points to subtitle_header_size bytes.
    /// </summary>
    public nint subtitle_header;
    public int subtitle_header_size;

    /**
     * VBV delay coded in the last frame (in periods of a 27 MHz clock).
     * Used for compliant TS muxing.
     * - encoding: Set by libavcodec.
     * - decoding: unused.
     * @deprecated this value is now exported as a part of
     * AV_PKT_DATA_CPB_PROPERTIES packet side data
     */
    public ulong vbv_delay;

    /// <summary>
    /// Private fields that keep pkt_timebase and everything after it at their native offsets.
    /// </summary>
    int side_data_only_packets;
    int initial_padding;
    AVRational framerate;
    AVPixelFormat sw_pix_fmt;
    /// <summary>
    /// Unlike time_base, this rational is stored as a single AVRational field, so it is read
    /// directly without a wrapper property.
    /// </summary>
    public AVRational pkt_timebase;
    public nint codec_descriptor;

    /* PTS correction fields Certain AVOption fields need these defined in AVCodecContext; 
     * Moved from encoding-specific AVCodecInternal.
     */
    public ulong pts_correction_num_faulty_pts; /// Number of incorrect PTS values so far
    public ulong pts_correction_num_faulty_dts; /// Number of incorrect DTS values so far
    public ulong pts_correction_last_pts;       /// PTS of the last frame
    public ulong pts_correction_last_dts;       /// DTS of the last frame

    sbyte* sub_charenc;
    public int sub_charenc_mode;

    public int skip_alpha;
    public int seek_preroll;

    public FF_DEBUG debug_mv;

    /// <summary>
    /// Private pointers that hold their slots so properties and the fields below stay aligned.
    /// </summary>
    ushort* chroma_intra_matrix;

    byte* dump_separator;
    char* codec_whitelist;

    /// <summary>
    /// A bit set tested with the two constants below. For example, (properties &amp;
    /// FF_CODEC_PROPERTY_CLOSED_CAPTIONS) != 0; a value of 3 means both bits are set.
    /// </summary>
    public uint properties;

    /**
     * - decoding: If no lossless codecs are included, this may be set to
     *             FF_CODEC_PROPERTY_LOSSLESS to inform the caller that the
     *             lossless information is not relevant.
     */
    public const uint FF_CODEC_PROPERTY_LOSSLESS = 0x00000001;
    /**
     * - The following properties may be set by encoders:
     *   - decoding: If set, CC packets are always present in the codec's packet
     *               stream. Otherwise, CC packets only appear on keyframe packets.
     */
    public const uint FF_CODEC_PROPERTY_CLOSED_CAPTIONS = 0x00000002;

    /**
     * Additional data associated with the entire coded stream.
     *
     * - decoding: may be set by user before calling avcodec_open2().
     */
    public nint coded_side_data;
    /// <summary>
    /// Number of entries at coded_side_data.
    /// </summary>
    public int nb_coded_side_data;

    /// <summary>
    /// A private block that keeps apply_cropping and extra_hw_frames at their native offsets.
    /// </summary>
    nint hw_frames_ctx;
    int sub_text_format;
    int trailing_padding;
    long max_pixels;
    nint hw_device_ctx;
    int hwaccel_flags;
    public int apply_cropping;
    public int extra_hw_frames;


    /// <summary>
    /// Each of these dereferences codec, so codec must be non-null before they are read. Each tests
    /// one bit, and other capability bits do not matter: capabilities with AV_CODEC_CAP_DELAY set
    /// makes HasCodecCapDelay true whatever else is set.
    /// </summary>
    public bool HasCodecCapDelay => ((*(this.codec)).capabilities & AV_CODEC_CAP.AV_CODEC_CAP_DELAY) != 0;
    public bool HasCodecCapSmallLastFrame => ((*(this.codec)).capabilities & AV_CODEC_CAP.AV_CODEC_CAP_SMALL_LAST_FRAME) != 0;
    public bool HasCodecCapVariableFrameSize => ((*(this.codec)).capabilities & AV_CODEC_CAP.AV_CODEC_CAP_VARIABLE_FRAME_SIZE) != 0;

    public AVRational time_base
    {
        // A new rational is built from the two stored ints on each read. Changing the returned
        // value does not write back; assign a whole rational through the setter.
        get => new(this.time_base_num, this.time_base_den);
        set
        {
            // Writes both halves together, so the stored pair always comes from one rational.
            this.time_base_num = value.Nominator;
            this.time_base_den = value.Denominator;
        }
    }
    /// <summary>
    /// Each read builds a delegate from the stored pointer, and the result is nullable; check it
    /// before invoking.
    /// </summary>
    public DrawhorizBandCallback? draw_horiz_band_callback => Utils.GetDelegate<DrawhorizBandCallback>(this.draw_horiz_band);
    public GetFormatCallback? get_format_callback => Utils.GetDelegate<GetFormatCallback>(this.get_format);

    public AVRational sample_aspect_ratio
    {
        // Built and written the same way as time_base: both halves together, and a new value on
        // each read.
        get => new(this.sample_aspect_ratio_num, this.sample_aspect_ratio_den);
        set
        {
            this.sample_aspect_ratio_num = value.Nominator;
            this.sample_aspect_ratio_den = value.Denominator;
        }
    }

    public RtpCallback? rtp_callback_function => Utils.GetDelegate<RtpCallback>(this.rtp_callback);

    /// <summary>
    /// Each access copies the native text into a new string.
    /// </summary>
    public unsafe string StatsOut => new(this.stats_out);
    public unsafe string StatsIn => new(this.stats_in);

    /// <summary>
    /// Wraps the private execute pointer; the delegate is rebuilt on every read.
    /// </summary>
    public ExecuteCallback? execute_callback => Utils.GetDelegate<ExecuteCallback>(this.execute);
}
