/*
 * Mirrors the native AVFormatContext with sequential layout, so a pointer from the native library
 * can be read and written through this struct. Every field's order and size must match that native
 * build. Most members are raw fields, and a few wrap access: FileName goes through a 1024-byte
 * inline buffer, Url converts a C string, io_open and io_close store delegates as function
 * pointers, and GetStreamByMediaType scans the stream array.
 */
using ALBELOR.AV.Interop.Codec;
using ALBELOR.AV.Interop.Util;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ALBELOR.AV.Interop.Format
{
    // changes every version
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct AVFormatContext
    {
        public IntPtr av_class;
        public AVInputFormat *iformat;
        public AVOutputFormat *oformat;
        public IntPtr priv_data;
        public AVIOContext *pb;
        public FormatSpecificFlags ctx_flags;
        public uint nb_streams;
        public AVStream **streams;

        private const int fileNameLength = 1024;

        /// <summary>
        /// Size forces 1024 inline bytes while only the first byte is declared. Its address is the
        /// start of the buffer that FileName pins.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size=fileNameLength)]
        public struct bn
        {
            public sbyte FixedElementField;
        }

        bn filename;

        /// <summary>
        /// Conversion is bounded to the 1024-byte buffer. Because this is a struct member, setting
        /// it on a copy leaves native memory unchanged.
        /// </summary>
        public string FileName {
            get {
                fixed (sbyte* fnPtr = &filename.FixedElementField)
                    return Utils.GetString(fnPtr, fileNameLength);
            }
            set {
                fixed (sbyte* fnPtr = &filename.FixedElementField)
                   Utils.SetString(fnPtr, fileNameLength, value);
            }
        }

        sbyte *url;

        public string Url {
            get => new string(url);
        }

        public long start_time;
        public long duration;

        public long bit_rate;
        public uint packet_size;
        public int max_delay;

        public AVFMT_FLAG flags;

        public long probesize;
        public long max_analyze_duration;

        public byte *key;
        public int keylen;

        public uint nb_programs;
        IntPtr programs;
        public ALBELOR.AV.Interop.Codec.AVCodecID video_codec_id;
        public ALBELOR.AV.Interop.Codec.AVCodecID audio_codec_id;
        public ALBELOR.AV.Interop.Codec.AVCodecID subtitle_codec_id;
        public uint max_index_size;
        public uint max_picture_buffer;
        public uint nb_chapters;
        public IntPtr chapters;
        public IntPtr metadata;
        public long start_time_realtime;
        public int fps_probe_size;
        public int error_recognition;
        public AVIOInterruptCB interrupt_callback;
        public int debug;

        public long max_interleave_delta;
        int strict_std_compliance;

        public const int AVFMT_EVENT_FLAG_METADATA_UPDATED = 0x0001 ;
        int event_flags;

        int max_ts_probe;

        public const int AVFMT_AVOID_NEG_TS_AUTO           = -1;  ///< Enabled when required by target format
        public const int AVFMT_AVOID_NEG_TS_MAKE_NON_NEGATIVE = 1; ///< Shift timestamps so they are non negative
        public const int AVFMT_AVOID_NEG_TS_MAKE_ZERO         = 2; ///< Shift timestamps so that they start at 0
        int avoid_negative_ts;

        public int ts_id;
        public int audio_preload;
        public int max_chunk_duration;
        public int max_chunk_size;
        public int use_wallclock_as_timestamps;
        public int avio_flags;

        public AVDurationEstimationMethod duration_estimation_method;
        long skip_initial_bytes;
        public uint correct_ts_overflow;
        public int seek2any;
        public int flush_packets;
        int probe_score;
        int format_probesize;
        char *codec_whitelist;
        char *format_whitelist;
        void *@internal;
        int io_repositioned;
        AVCodec *video_codec;
        AVCodec *audio_codec;
        AVCodec *subtitle_codec;
        AVCodec *data_codec;
        public int metadata_header_padding;
        public void *opaque;
        IntPtr control_message_cb;
        public long output_ts_offset;
        byte *dump_separator;
        AVCodecID data_codec_id;
        public IntPtr open_cb;

        public IntPtr protocol_whitelist;

        IntPtr io_open_ptr;

        /// <summary>
        /// Write-only: it stores the delegate's native function pointer. The struct keeps only the
        /// pointer, so the delegate must stay referenced elsewhere for as long as native code may
        /// call it.
        /// </summary>
        public IOOpenCallback io_open { set{ io_open_ptr = Marshal.GetFunctionPointerForDelegate(value); } }

        IntPtr io_close_ptr;

        public IOCloseCallback io_close { set{ io_close_ptr = Marshal.GetFunctionPointerForDelegate(value); } }

        public char *protocol_blacklist;

        public int max_streams;

        /// <summary>
        /// Returns the first of nb_streams streams whose codec's codec_type equals mediaType, or
        /// null if none matches. Each stream's codec pointer is dereferenced, so it must be
        /// non-null.
        /// </summary>
        public AVStream *GetStreamByMediaType(AVMediaType mediaType)
        {
            // cast: (((AVStream *) (*(c.streams + i))))
            for (int i = 0; i < nb_streams; ++i)
            {
                // Reads element i of the pointer array and reinterprets it as a stream pointer.
                AVStream *st = ((AVStream*)(*(IntPtr*)(streams+i)));

                if(st->codec->codec_type == mediaType)
                    return st;
            }

            return null;
        }
    }
}
