/*
 * Defines encoder targets, a blocking producer/consumer queue, a clock-shifting clip, a video
 * decode stream and a base class for video effects. Target holds codec, size, rate and quality
 * settings. Its static presets are built from one another through the copy constructor, and
 * OptimizedFor and WithOptions return adjusted copies. ThreadsafeQueue passes items between
 * threads under a lock on its inner queue, with default(T) or Close as the end signal.
 * VideoDecodeStream reads size, pixel aspect, rotation and frame base from the FFmpeg stream,
 * builds a filter chain in InitFilter from a decoded frame, and converts each decoded frame to its
 * output size and pixel format. VideoEffect chooses source images, picks an in-place or a new
 * destination and runs Execute on it.
 */
using FFmpeg.AutoGen;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace ALBELOR.AV
{

    /// <summary>
    /// With MemberSerialization.Fields, Json.NET serializes the instance fields, including the
    /// internal ForceGlobalHeader. Computed properties such as Options or PixelAspect are not
    /// written, and neither are the static presets.
    /// </summary>
    [Newtonsoft.Json.JsonObject(Newtonsoft.Json.MemberSerialization.Fields)]
    public class Target
    {
        public static readonly AVRational FrameBasePAL = new AVRational() { num = 1, den = 25 };
        public static readonly AVRational FrameBaseNTSC = new AVRational() { num = 1001, den = 30000 };

        /// <summary>
        /// Each height list is in ascending order. OptimizedFor relies on this order, because
        /// LastOrDefault must return the largest height that still fits.
        /// </summary>
        public static readonly int[] HDTargetHeights = { 180, 270, 360, 480, 540, 720, 960, 1080 };
        public static readonly int[] FourKTargetHeights = { 180, 270, 360, 480, 540, 720, 960, 1080, 2160 };
        public static readonly int[] SDTargetHeights = { 180, 270, 360, 480 };

        public static AVRational DisplayAspectRatioNarrow = new AVRational() { num = 4, den = 3 };
        public static AVRational DisplayAspectRatioWide = new AVRational() { num = 16, den = 9 };
        /// <summary>
        /// A 0/0 ratio serves as a marker value rather than a usable aspect, so code that divides
        /// by it must check it first.
        /// </summary>
        public static AVRational DisplayAspectRatioSource = new AVRational() { num = 0, den = 0 };

        /// <summary>
        /// The instance initializer reads FrameBasePAL, so that static field must be declared and
        /// initialized before any static preset below is constructed.
        /// </summary>
        public AVRational FrameBase = FrameBasePAL;
        public string FileExtension;

        public int Channels = 2;
        public string ChannelLayoutName = "stereo";
        public AVRational SampleBase = new AVRational() { num = 1, den = 48000 };

        public int VideoBitRate = 6000000;
        public int VideoMinBitRate;
        public int VideoMaxBitRate = 9000000;

        public int AudioBitRate = 224000;

        public AVRational DisplayAspectRatio = new AVRational() { num = 1, den = 1 };
        /// <summary>
        /// A value of -1 leaves the GOP size unset. ParseOptions can overwrite it with the "gop"
        /// option.
        /// </summary>
        public int GOPSize = -1;
        public int BFrames;

        public string Format;
        public int PacketSize;
        public int MuxRate;
        public int VideoBufferSizeInBits;

        public AVCodecID VideoCodecId;
        public AVCodecID AudioCodecId;
        public int MacroBlockDecision;
        public AVSampleFormat SampleFormat = AVSampleFormat.AV_SAMPLE_FMT_S16;
        public AVPixelFormat PixelFormat;
        public AVPixelFormat EncoderPixelFormat;
        /// <summary>
        /// This raw flag word is not copied by the copy constructor, so derived targets start again
        /// from 9. The same holds for Trellis, MacroBlockDecision, SampleFormat and the
        /// motion-estimation fields.
        /// </summary>
        public int CodecFlags = 9;
        public int Trellis;
        public int FullPixelMotionEstimationComparisonFunction;
        public int SubPixelMotionEstimationComparisonFunction;

        public bool NoEncoding;

        public string Name;
        public string DestinationAddress;
        public Size Size;

        public override string ToString()
        {
            return $"{Name} {Size} {DisplayAspectRatio} {FrameBase} {ChannelLayoutName}";
        }

        #region quality scale parameters
        public int ConstantRateFactor = -1;
        public Presets Preset = Presets.VeryFast;
        public Tunes Tune;
        /// <summary>
        /// The entries are produced lazily on each enumeration from the current field values. A crf
        /// of -1 emits nothing, and Preset or Tune set to None are skipped. Combined tunes are
        /// written as a comma list: ZeroLatency|FastDecode gives the string "ZeroLatency,
        /// FastDecode", which becomes "zerolatency,fastdecode" once spaces are removed and the text
        /// is lowercased.
        /// </summary>
        public IEnumerable<OptionEntry> Options
        {
            get
            {
                if (ConstantRateFactor >= 0) yield return new OptionEntry(OptionEntry.ConstantRateFactor, this.ConstantRateFactor.ToString());
                if (Preset != Presets.None) yield return new OptionEntry(OptionEntry.Preset, this.Preset.ToString().ToLower());
                if (Tune != Tunes.None) yield return new OptionEntry(OptionEntry.Tune, this.Tune.ToString().Replace(" ", string.Empty).ToLower());
            }

        }
        public class OptionEntry
        {
            public const string ConstantRateFactor = "crf";
            public const string Preset = "preset";
            public const string Tune = "tune";

            public string Key;
            public string Value;
            public OptionEntry(string key, string value)
            {
                Key = key; Value = value;
            }
        }


        public double QualityScale;
        public bool FastStart;
        public FragmentationMode Fragment;
        #endregion


        /// <summary>
        /// This fills the channel layout struct that the caller provides, using the layout name
        /// (for example "stereo"). The caller owns the memory behind the pointer.
        /// </summary>
        public unsafe void FillChannelLayout(AVChannelLayout* channelLayout)
        {
            ffmpeg.av_channel_layout_from_string(channelLayout, this.ChannelLayoutName);
        }

        /// <summary>
        /// The result is computed as (Width·DAR.den)/(Height·DAR.num). For example, 720x576 at 4:3
        /// gives 2160/2304 before Reduce.
        /// </summary>
        public AVRational PixelAspect
        {
            get
            {
                var pa = new AVRational()
                {
                    num = Size.Width * DisplayAspectRatio.den,
                    den = Size.Height * DisplayAspectRatio.num
                };

                return pa.Reduce();
            }
        }

        public Size DisplayAspectRatioSize
        {
            get
            {
                return new Size(DisplayAspectRatio.num, DisplayAspectRatio.den);
            }
        }


        /// <summary>
        /// This puts the denominator and numerator of PixelAspectRatio into a Size in swapped
        /// order.
        /// </summary>
        public Size InversPixelRatioSize
        {
            get
            {
                var pr = this.PixelAspectRatio;
                return new Size(pr.den, pr.num);
            }
        }

        /// <summary>
        /// This divides the display aspect by the frame's own Width/Height ratio, using
        /// AVExtensions.Div.
        /// </summary>
        public AVRational PixelAspectRatio
        {
            get
            {
                return AVExtensions.Div(this.DisplayAspectRatio, new AVRational() { num = Size.Width, den = Size.Height });
            }
        }

        /// <summary>
        /// The setter always stores a 1/rate base. The getter uses integer division, so the base
        /// 1/48000 reads back as 48000.
        /// </summary>
        public int SampleRate
        {
            set
            {
                SampleBase = new AVRational() { num = 1, den = value };
            }
            get
            {
                return SampleBase.den / SampleBase.num;
            }
        }

        internal bool ForceGlobalHeader;

        /// <summary>
        /// Tokens are split on whitespace, and each token is then split once on '='. Consecutive
        /// separators produce empty tokens, which fall into the default case and are traced. A
        /// failed int.TryParse sets its target to 0, so "crf=abc" sets ConstantRateFactor to 0. A
        /// failed Enum.TryParse sets Preset or Tune to None. Enum parsing ignores case, so
        /// "preset=ultrafast" matches UltraFast.
        /// </summary>
        public void ParseOptions(string options)
        {
            var p = options.Split(new char[] { ' ', '\t', '\r', '\n' });
            foreach (var par in p)
            {
                var t = par.Split(new char[] { '=' });
                var name = t.ElementAtOrDefault(0);
                var value = t.ElementAtOrDefault(1);
                switch (name)
                {
                    case "crf":
                        int.TryParse(value, out ConstantRateFactor);
                        break;

                    case "preset":
                        Enum.TryParse(value, true, out Preset);
                        break;

                    case "tune":
                        // Tunes is a [Flags] enum, so a value such as "zerolatency,fastdecode"
                        // parses into both flags.
                        Enum.TryParse(value, true, out Tune);
                        break;

                    case "bframes":
                        int.TryParse(value, out BFrames);
                        break;

                    case "gop":
                        int.TryParse(value, out GOPSize);
                        break;

                    default:
                        System.Diagnostics.Trace.WriteLine($"invalid option {par}");
                        break;
                }
            }

        }

        // https://trac.ffmpeg.org/wiki/Encode/H.264#ffmpegencodingsettingsforh.264(ffmpegissilentondecode+displayissilent)
        public enum Presets
        {
            None,
            UltraFast,
            SuperFast,
            VeryFast,
            Faster,
            Fast,
            Medium,
            Slow,
            Slower,
            VerySlow,
            Placebo,
        }

        [Flags]
        public enum Tunes
        {
            None = 0,
            ZeroLatency = 1,
            FastDecode = 2,
        }

        /// <summary>
        /// Static fields are initialized in textual order, and every preset below is copied from
        /// one declared before it. Moving a derived preset above its base would hand the copy
        /// constructor a null reference.
        /// </summary>
        private static readonly Target DVD = new Target()
        {
            Size = new Size(720, 576),
            DisplayAspectRatio = DisplayAspectRatioNarrow,
            GOPSize = 12,
            Format = "dvd",
            PacketSize = 2048,
            MuxRate = 10080000,
            VideoBufferSizeInBits = 1835008,
            VideoCodecId = AVCodecID.AV_CODEC_ID_MPEG2VIDEO,
            AudioCodecId = AVCodecID.AV_CODEC_ID_AC3,
            FileExtension = ".vob"
        };



        /// <summary>
        /// PAL is an unchanged copy of DVD: 720x576 at 4:3 with the default 1/25 frame base.
        /// </summary>
        public static readonly Target PAL = new Target(DVD);

        public static readonly Target PALWide = new Target(PAL)
        {
            DisplayAspectRatio = DisplayAspectRatioWide,
        };

        /// <summary>
        /// This overrides DVD's size, frame base and GOP size for the 720x480 variant.
        /// </summary>
        public static readonly Target NTSC = new Target(DVD)
        {
            Size = new Size(720, 480),
            FrameBase = FrameBaseNTSC,
            GOPSize = 15,
        };

        public static readonly Target NTSCWide = new Target(NTSC)
        {
            DisplayAspectRatio = DisplayAspectRatioWide,
        };

        public static readonly Target Web = new Target()
        {
            // FFmpeg's H.261 encoder takes only 176x144 and 352x288, and no max rate without a buffer size.
            Size = new Size(352, 288),
            DisplayAspectRatio = DisplayAspectRatioNarrow,
            FrameBase = new AVRational() { num = 1, den = 15 },
            VideoMaxBitRate = 0,
            VideoCodecId = AVCodecID.AV_CODEC_ID_H261,
            AudioCodecId = AVCodecID.AV_CODEC_ID_MP3,
        };

        public static readonly Target WebWide = new Target(Web)
        {
            DisplayAspectRatio = DisplayAspectRatioWide,
        };

        public static readonly Target H264VGA = new Target()
        {
            Size = new Size(640, 480),
            DisplayAspectRatio = DisplayAspectRatioNarrow,
            VideoCodecId = AVCodecID.AV_CODEC_ID_H264,
            AudioCodecId = AVCodecID.AV_CODEC_ID_NONE,
        };



        /// <summary>
        /// DecorateFilePath compares against this preset's crf (18), BFrames (0) and Preset
        /// (VeryFast). Changing these values changes the generated file names.
        /// </summary>
        public static readonly Target H264 = new Target()
        {
            DisplayAspectRatio = DisplayAspectRatioWide,
            VideoCodecId = AVCodecID.AV_CODEC_ID_H264,
            AudioCodecId = AVCodecID.AV_CODEC_ID_AAC,
            SampleRate = 48000,
            Format = "mp4",
            VideoBitRate = 24000000,
            ConstantRateFactor = 18,
            Preset = Presets.VeryFast,
            FileExtension = ".mp4"
        };

        public static readonly Target H264TS = new Target(H264)
        {
            Format = "mpegts",
            FileExtension = ".ts"
        };

        /// <summary>
        /// ForceGlobalHeader is internal and is copied by the copy constructor, so targets derived
        /// from this one keep it.
        /// </summary>
        public static readonly Target H264Raw = new Target(H264)
        {
            Format = "h264",
            FileExtension = ".h264",
            AudioCodecId = AVCodecID.AV_CODEC_ID_NONE,
            ForceGlobalHeader = true
        };


        public static readonly Target WebM = new Target()
        {
            Format = "webm",
            GOPSize = +320,
            Size = new Size(480, 270),
            DisplayAspectRatio = DisplayAspectRatioWide,
            VideoCodecId = AVCodecID.AV_CODEC_ID_VP8,
            AudioCodecId = AVCodecID.AV_CODEC_ID_VORBIS,
            VideoBitRate = 1200000,
            SampleRate = 48000,
        };




        /// <summary>
        /// A GOP size of 0 is set explicitly here, which differs from the unset value of -1.
        /// </summary>
        public static readonly Target H264Preview = new Target(H264)
        {
            Preset = Presets.UltraFast,
            Size = new Size(480, 270),
            DisplayAspectRatio = DisplayAspectRatioWide,
            GOPSize = 0,
        };

        public Target()
        {
        }

        /// <summary>
        /// This copies the listed settings one field at a time. A field that is not listed here
        /// keeps its initializer value in the copy.
        /// </summary>
        public Target(Target baseTarget)
        {
            this.NoEncoding = baseTarget.NoEncoding;
            this.FrameBase = baseTarget.FrameBase;
            this.Size = baseTarget.Size;
            this.ChannelLayoutName = baseTarget.ChannelLayoutName;
            this.Channels = baseTarget.Channels;
            this.SampleBase = baseTarget.SampleBase;
            this.VideoBitRate = baseTarget.VideoBitRate;
            this.VideoMaxBitRate = baseTarget.VideoMaxBitRate;
            this.VideoMinBitRate = baseTarget.VideoMinBitRate;
            this.AudioBitRate = baseTarget.AudioBitRate;
            this.DisplayAspectRatio = baseTarget.DisplayAspectRatio;
            this.GOPSize = baseTarget.GOPSize;
            this.BFrames = baseTarget.BFrames;
            this.Format = baseTarget.Format;
            this.PacketSize = baseTarget.PacketSize;
            this.MuxRate = baseTarget.MuxRate;
            this.VideoBufferSizeInBits = baseTarget.VideoBufferSizeInBits;
            this.VideoCodecId = baseTarget.VideoCodecId;
            this.AudioCodecId = baseTarget.AudioCodecId;
            this.PixelFormat = baseTarget.PixelFormat;
            this.EncoderPixelFormat = baseTarget.EncoderPixelFormat;
            this.QualityScale = baseTarget.QualityScale;
            this.FileExtension = baseTarget.FileExtension;
            this.ConstantRateFactor = baseTarget.ConstantRateFactor;
            this.Preset = baseTarget.Preset;
            this.Tune = baseTarget.Tune;
            this.FastStart = baseTarget.FastStart;
            this.Fragment = baseTarget.Fragment;
            this.ForceGlobalHeader = baseTarget.ForceGlobalHeader;
        }

        /// <summary>
        /// This divides 0.5 by FrameBase.ScaleToDouble(1) and rounds the result. Math.Round rounds
        /// halves to even by default, so a quotient of 12.5 gives 12.
        /// </summary>
        public int DefaultGOPSize
        {
            get
            {
                return (int)Math.Round(0.5 / this.FrameBase.ScaleToDouble(1));
            }
        }


        /// <summary>
        /// The method picks the largest allowed height that does not exceed the source height, or
        /// the source height itself when no list is given or no entry fits. It then scales the
        /// width in long arithmetic and rounds an odd width up to an even one. For example,
        /// 1280x544 with HDTargetHeights picks 540, computes a width of 691200/544 = 1270, and sets
        /// the display aspect to 1270/540 reduced.
        /// </summary>
        public Target OptimizedFor(Size size, AVRational frameBase, int maxFPS = 0, int[] possibleHeights = null)
        {
            int height = (possibleHeights == null) ? 0 : possibleHeights.LastOrDefault(t => t <= size.Height);
            if (height == 0) height = size.Height;

            int width = (int)((long)height * (long)size.Width / (long)size.Height);
            if (width % 2 != 0) width++; // make even

            var t = new Target(this)
            {
                Size = new Size(width, height),
                FrameBase = CapFrameBase(frameBase, maxFPS),
                DisplayAspectRatio = new AVRational() { num = width, den = height }.Reduce()
            };

            return t;
        }

        /// <summary>
        /// While ScaleToDouble(maxFPS) is below 1, each pass doubles the numerator, which doubles
        /// the frame duration. The sequence 1/50 therefore becomes 2/50, then 4/50, and so on, and
        /// the result is reduced. A maxFPS of 0 or less returns the base unchanged.
        /// </summary>
        public static AVRational CapFrameBase(AVRational frameBase, int maxFPS)
        {
            if (maxFPS > 0)
            {
                while (frameBase.ScaleToDouble(maxFPS) < 1)
                    frameBase = new AVRational() { num = frameBase.num * 2, den = frameBase.den };
                frameBase = frameBase.Reduce();
            }
            return frameBase;
        }

        /// <summary>
        /// This keeps only the uppercase letters and lowercases them, so VeryFast gives "vf",
        /// UltraFast gives "uf" and Medium gives "m".
        /// </summary>
        static string GetShortPresetName(Presets preset)
        {
            return string.Join(string.Empty, preset.ToString().Where(t => char.IsUpper(t))).ToLower();
        }

        /// <summary>
        /// The size and frame base are always appended, while the q, b and p suffixes are added
        /// only where the value differs from the H264 preset. For example, "clip" with 480x270, a
        /// 1/25 base, crf 18 and UltraFast becomes "clip.480x270#1-25puf".
        /// </summary>
        public string DecorateFilePath(string path)
        {
            path += $".{this.Size.Width}x{this.Size.Height}#{this.FrameBase.num}-{this.FrameBase.den}";
            if (ConstantRateFactor != H264.ConstantRateFactor) path += $"q{this.ConstantRateFactor}"; //  -crf (0-51)
            if (BFrames != H264.BFrames) path += $"b{this.BFrames}"; //  -bf (0-16)
            if (Preset != H264.Preset) path += $"p{GetShortPresetName(this.Preset)}";

            return path;
        }

        public Target WithOptions(string videoOptions)
        {
            // With no options, the same instance is returned rather than a copy, so changes made
            // to the result also affect this target.
            if (string.IsNullOrEmpty(videoOptions)) return this;

            var res = new Target(this);
            res.ParseOptions(videoOptions);
            return res;
        }
    }


    /// <summary>
    /// All access locks on the inner Queue, and Monitor.Wait and Pulse use that same object.
    /// default(T) cannot travel as data: enqueuing it ends the queue, and Consume treats it as the
    /// end.
    /// </summary>
    public class ThreadsafeQueue<T>
    {
        private string Info;
        private bool Active = true;

        private Queue<T> _Queue = new Queue<T>();
        /// <summary>
        /// This holds the count seen by the previous Dequeue. The length trace uses it to report
        /// only when the queue has grown.
        /// </summary>
        private int _LastCount;
        public bool DebugQueueLength;

        public ThreadsafeQueue(string info = null)
        {
            this.Info = info;
        }

        public void Enqueue(T entry)
        {
            lock (_Queue)
            {
                // Only a transition from empty can have a waiter, so the pulse goes out only then.
                // It is sent even for a default(T) entry, which wakes one waiting Dequeue with
                // nothing to take and ends the queue; Consume then ends. Pulsing before the enqueue is fine because
                // the waiter cannot resume until this lock is released.
                if (_Queue.Count == 0) Monitor.Pulse(_Queue);
                if (!EqualityComparer<T>.Default.Equals(entry, default(T)))
                    _Queue.Enqueue(entry);
                else
                    Active = false; // the end: Dequeue no longer waits once the queue is empty
            }
        }

        /// <summary>
        /// Waits at most once. If the wake-up finds the queue still empty (a default(T) enqueue or
        /// Close), this returns default(T). After Close or a default(T) enqueue it never blocks.
        /// </summary>
        public T Dequeue()
        {
            lock (_Queue)
            {
                var count = _Queue.Count;

                if (count == 0)
                {
                    if (Active) Monitor.Wait(_Queue);
                    if (_Queue.Count == 0) return default(T);
                }
                else
                {
                    // The trace fires only when debugging is enabled, an Info label is set, and
                    // the queue holds more than one entry and more than at the previous dequeue.
                    if (this.DebugQueueLength && this.Info != null && count > _LastCount && count > 1) System.Diagnostics.Trace.WriteLine($"{Info} queue count {count}");
                }

                _LastCount = count;

                return _Queue.Dequeue();
            }
        }

        public int Count { get { lock (_Queue) return _Queue.Count(); } }

        /// <summary>
        /// Entries are taken unconditionally while the count exceeds maxCount. Once the count is at
        /// or below maxCount, the method stops at the first head that satisfies the condition, and
        /// it also stops on an empty queue. For example, with maxCount 2 and five entries, three
        /// are taken; then the head is tested at a count of 2 and, if it fails, again at 1. The
        /// lock is held while the caller processes each yielded entry.
        /// </summary>
        public IEnumerable<T> DequeueUntil(int maxCount, Func<T, bool> condition)
        {
            while (true)
            {
                lock (_Queue)
                {
                    var count = _Queue.Count();
                    if (count <= 0) break;
                    if (count <= maxCount && condition(_Queue.Peek())) break;
                    yield return _Queue.Dequeue();
                }
            }
        }

        /// <summary>
        /// This blocks in Dequeue between items and ends when a wake-up finds the queue empty,
        /// which happens after a default(T) enqueue or after Close.
        /// </summary>
        public IEnumerable<T> Consume()
        {
            while (true)
            {
                var t = Dequeue();
                if (EqualityComparer<T>.Default.Equals(t, default(T))) break; // Thread was awakened to terminate
                yield return t;
            }
        }

        public void Clear()
        {
            lock (_Queue)
                _Queue.Clear();
        }

        /// <summary>
        /// The action runs on every entry still queued, for example to release it, before the queue
        /// is cleared. Because Active is then false, later Dequeue calls return default(T) without
        /// waiting.
        /// </summary>
        public void Close(Action<T> action)
        {
            lock (_Queue)
            {
                Active = false;
                foreach (T t in _Queue) action(t);

                _Queue.Clear();
                Monitor.Pulse(_Queue);
            }
        }

    }

    /// <summary>
    /// The clip time is shifted by Offset relative to the wrapped clip's mapping, so the two
    /// conversions below are inverses of each other.
    /// </summary>
    public class TrimClip : ClipWrapper
    {
        public double Offset;

        public override string ToString()
        {
            return base.ToString() + " >" + PosString(Offset);
        }

        protected TrimClip() { } // for serialisation

        public TrimClip(Clip child, double start, double offset, double length) : base(child, start, length)
        {
            Offset = offset;
        }

        /// <summary>
        /// The offset is subtracted before the base mapping. With an Offset of 2, child time 5 is
        /// mapped as base time 3.
        /// </summary>
        public override double ClipToParent(double childClock)
        {
            return base.ClipToParent(childClock - Offset);
        }

        public override double ParentToClip(double parentClock)
        {
            // The offset is added after the base mapping, which reverses ClipToParent.
            return base.ParentToClip(parentClock) + Offset;
        }

    }

    public class VideoDecodeStream : DecodeStream
    {

        private const string DebugDir = "debug.tmp";

        public override string ToString()
        {
            return $"{base.ToString()} size:{DecodedSize}";
        }

        AVPixelFormat _PixelFormat;
        AVRational _DecodedPixelAspect = new AVRational() { num = 0, den = 0 };

        private AVImageConverter _Converter;

        /// <summary>
        /// This value is set to -1 and is not read in this class.
        /// </summary>
        long LastDecodedPos = -1;

        public Size OutputSize;

        /// <summary>
        /// AV_PIX_FMT_NONE means the output keeps the decoded pixel format. An unknown decoded size
        /// falls back to 16x9 so that only its ratio is used. An empty size means the decoded size
        /// is requested.
        /// </summary>
        public unsafe VideoDecodeStream(string info, StreamInfo stream, AVDecoder.Flags flags, AVPixelFormat pixelformat, Size size, Func<IChunk, bool> filter) : base(info, stream, flags, filter)
        {
            if (pixelformat == AVPixelFormat.AV_PIX_FMT_NONE)
                pixelformat = this.DecodedPixelFormat;

            _PixelFormat = pixelformat;

            var decSize = this.DecodedSize;
            if (decSize.Width == 0 || decSize.Height == 0) decSize = new Size(16, 9);

            bool wantdfltsize = size.IsEmpty;
            if (wantdfltsize) size = decSize; // use input size if nothing specified

            // Multiplying by the pixel aspect turns storage size into display shape. For example,
            // 720x576 with a pixel aspect of 16/15 becomes 11520x8640, which is 4:3; that shape is
            // then passed to FitToRatio.
            var opar = this.DecodedPixelAspect;
            if (opar.num != 0 && opar.den != 0)
            {
                decSize.Width *= opar.num;
                decSize.Height *= opar.den;
            }

            OutputSize = size.FitToRatio(decSize);

            // The output is halved only when the size was not requested explicitly and the preview
            // flag is set.
            if (wantdfltsize && (flags & AVDecoder.Flags.DecodeForPreview) != 0)
                OutputSize = new Size(OutputSize.Width / 2, OutputSize.Height / 2);

            Rotation = GetRotationFromSideData(stream.AVStream);
        }

        public double Rotation { get; }

        /// <summary>
        /// This reads the display-matrix side data, if present, as nine ints. FFmpeg reports the
        /// angle counterclockwise, so the sign is flipped here. The angle is then wrapped into
        /// about [-0.9, 359.1): -90 becomes 270, 180 stays 180, and 359.5 becomes -0.5. Streams
        /// without a matrix return 0.
        /// </summary>
        public unsafe static double GetRotationFromSideData(AVStream* st)
        {
            var codecpar = st->codecpar;
            var sd = ffmpeg.av_packet_side_data_get(codecpar->coded_side_data, codecpar->nb_coded_side_data, AVPacketSideDataType.AV_PKT_DATA_DISPLAYMATRIX);
            double angle = 0;
            if (sd != null)
            {
                var matrix = Unsafe.AsRef<int_array9>(sd->data);
                angle = -ffmpeg.av_display_rotation_get(ref matrix);
                angle -= 360 * Math.Floor(angle / 360 + 0.0025);
            }
            return angle;
        }

        public AVPixelFormat PixelFormat { get { return _PixelFormat; } }
        unsafe AVPixelFormat DecodedPixelFormat { get { return (AVPixelFormat)(_CodecPar->format); } }
        public Size DecodedSize { get { return new Size(Width, Height); } }
        public unsafe AVRational DecodedPixelAspect
        {
            get
            {
                // A denominator of 0 means the value has not been cached yet. If FixInvalid still
                // leaves the denominator at 0, the value is read again on every call.
                if (_DecodedPixelAspect.den == 0)
                {
                    var r = _CodecPar->sample_aspect_ratio;
                    r.FixInvalid();
                    _DecodedPixelAspect = r;
                }
                return _DecodedPixelAspect;
            }
        }

        public unsafe int Width { get { return (_CodecPar->width); } }
        public unsafe int Height { get { return (_CodecPar->height); } }

        /// <summary>
        /// The stream's r_frame_rate is preferred whenever IsValid accepts it. Otherwise the codec
        /// time base is used, multiplied by 2 when the codec descriptor has the fields property;
        /// for example, 1/50 becomes 2/50 through Mul. Differences between the two sources are only
        /// traced in debug mode.
        /// </summary>
        public unsafe AVRational FrameBase
        {
            get
            {
                var codecfb = _CodecCtx->time_base;
                var fd = _CodecCtx->codec_descriptor;
                var ticks = (fd != null && ((fd->props & ffmpeg.AV_CODEC_PROP_FIELDS) != 0)) ? 2 : 1;
                var cfb = AVExtensions.Mul(codecfb, new AVRational() { num = (int)ticks, den = 1 });

                var r = this._AVStream->r_frame_rate;

                if (r.IsValid())
                {
                    var rfb = r.Reverse();

                    if (DebugMode && !rfb.IsSameAs(cfb))
                        System.Diagnostics.Trace.WriteLine($"{this} differing frame base in stream:{rfb} and codec:{cfb} tb:{codecfb} ticks:{ticks}");

                    return rfb;
                }
                else
                {
                    if (DebugMode)
                        System.Diagnostics.Trace.WriteLine($"{this} invalid r_frame_rate {r}, falling back to frame base of codec:{cfb} tb:{codecfb} ticks:{ticks}");

                    return cfb;
                }
            }
        }

        /// <summary>
        /// The struct is boxed once into actx, and each public instance field is read from that
        /// boxed copy by reflection.
        /// </summary>
        private static void DumpAVCodecContext(AVCodecContext ctx)
        {
            object actx = ctx;

            foreach (var f in ctx.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
                System.Diagnostics.Trace.WriteLine($"{f.Name} = \t{f.GetValue(actx)}");
        }

        #region special purpose output converter

        public override void Dispose()
        {
            base.Dispose();
            AVImageConverter.Release(ref _Converter);
        }

        /// <summary>
        /// The input image is returned unchanged when its size and pixel format already match the
        /// output. Otherwise the input is always disposed, even if conversion throws, so the caller
        /// must not use it after this call. The converter is created on first use and is released
        /// in Dispose.
        /// </summary>
        private AVImage ConvertForOutput(AVImage image)
        {
            if (image.Size == this.OutputSize && image.PixelFormat == this.PixelFormat)
                return image;

            AVImage output = null;
            try
            {
                if (_Converter == null)
                    _Converter = new AVImageConverter();

                output = new AVImage(this.OutputSize, this.PixelFormat, image.SampleAspectRatio);
                output.Info = $"converted image from videodecodestream {GetHashCode()}";
                _Converter.Convert(image, output);

                output.CopyPositionFrom(image);
            }
            finally
            {
                image.Dispose();
            }
            return output;
        }
        #endregion


        /// <summary>
        /// This returns true only when every bit of the given flag is set.
        /// </summary>
        private bool HasFlag(AVDecoder.Flags flag)
        {
            return (_Flags & flag) == flag;
        }


        /// <summary>
        /// The method collects optional filter pieces for field or deinterlace handling, scaling,
        /// sample aspect ratio, flipping, pixel format and stabilisation. It hands them to
        /// BuildFilterGraph in the order d, t, v, s, vd, p and builds the stream filter from the
        /// codec's size, aspect ratio, time base and formats.
        /// </summary>
        unsafe protected override void InitFilter(AVFrame* frame)
        {
            string p = null;
            string d = null;
            string s = null;
            string t = null;
            string v = null;
            string vd = null;


            var iopar = DecodedPixelAspect;
            var codecid = _CodecPar->codec_id;

            var oiopar = _CodecPar->sample_aspect_ratio;
            var oiresolution = new Size(_CodecPar->width, _CodecPar->height);
            var oframe = *frame;

            bool forpreview = HasFlag(AVDecoder.Flags.DecodeForPreview);
            bool interlaced = (oframe.flags & ffmpeg.AV_FRAME_FLAG_INTERLACED) != 0;


            if (this.DebugMode)
                System.Diagnostics.Trace.WriteLine($"{this} filter {(forpreview ? "forpreview " : "")}{(interlaced ? "interlaced " : "")}size:{oframe.width}x{oframe.height} codec:{codecid} aspect:{oiopar}");

            // Preview of a codec other than MJPEG keeps one field, scales to the output size and
            // sets the decoded pixel aspect.
            if (forpreview && codecid != AVCodecID.AV_CODEC_ID_MJPEG && codecid != AVCodecID.AV_CODEC_ID_MJPEGB)
            {
                t = "field=0";
                s = GetScaleFilterForSize();
                p = $"setsar={iopar.num}/{iopar.den}";
            }
            else if (interlaced)
            {
                // yadif mode 1 emits one frame per field, which suits slow motion; mode 0 emits
                // one frame per frame. Neither runs unless the frame is flagged as interlaced.
                if (HasFlag(AVDecoder.Flags.DecodeForSlowmotion))
                    t = "yadif=1:-1:1";
                else if (HasFlag(AVDecoder.Flags.Deinterlace))
                    t = "yadif=0:-1:1";
            }

            if (this.OutputSize != oiresolution)
                s = GetScaleFilterForSize();

            bool rot180 = false;
            // Only a rotation of exactly 180 is applied. Any other non-zero angle is traced and
            // ignored.
            if (HasFlag(AVDecoder.Flags.AutoRotate) && Rotation != 0)
            {
                if (Rotation == 180) rot180 = true;
                else
                    System.Diagnostics.Trace.WriteLine($"unknown value for rotation: {Rotation}");
            }

            // UpsideDown toggles the flip, so a stream rotated by 180 degrees with this flag also
            // set ends up without a flip.
            if (HasFlag(AVDecoder.Flags.UpsideDown))
                rot180 = !rot180;

            if (rot180) d = "hflip, vflip";

            if (this.DecodedPixelFormat != this.PixelFormat)
                vd = $"format=pix_fmts={(int)this.PixelFormat}";

            if (HasFlag(AVDecoder.Flags.VidstabDetect))
            {
                // Detection analyses frames at the decoded size, which is why any scale step is
                // dropped here.
                s = null; // do not scale twice
                v = "vidstabdetect=result='" + this.VidStabTransformFilePath + "'";
            }
            else if (HasFlag(AVDecoder.Flags.VidstabTransform))
            {
                v = "vidstabtransform=input='" + this.VidStabTransformFilePath + "'";
            }

            var filter = DecodeStream.BuildFilterGraph(d, t, v, s, vd, p);

            // When no piece is set, FFmpeg's null filter passes frames through unchanged.
            if (string.IsNullOrEmpty(filter))
                filter = "null";

            this._StreamFilter = new VideoStreamFilter(new Size(_CodecPar->width, _CodecPar->height),
                _CodecPar->sample_aspect_ratio,
                this.TimeBase,
                this.DecodedPixelFormat,
                this.PixelFormat,
                filter);
        }


        private string GetScaleFilterForSize()
        {
            return $"scale=w={this.OutputSize.Width}:h={this.OutputSize.Height}";
        }

        /// <summary>
        /// Detect writes and transform reads the same file, named after the source with a .trf
        /// extension (movie.mp4 becomes movie.trf). A detect pass therefore has to run before
        /// transform can use it.
        /// </summary>
        public string VidStabTransformFilePath
        {
            get
            {
                return System.IO.Path.ChangeExtension(this.StreamInfo.FilePath, ".trf");
            }
        }



        /// <summary>
        /// A missing frame aspect is filled from the stream, and an exception is thrown if none is
        /// available. A null frame from DecodeFrame produces a null chunk.
        /// </summary>
        unsafe public override IChunk DecodeChunk()
        {
            var frame = DecodeFrame();
            if (frame != null)
            {
                if (frame->sample_aspect_ratio.num == 0)
                {
                    frame->sample_aspect_ratio = DecodedPixelAspect;
                    if (frame->sample_aspect_ratio.num == 0)
                        throw new Exception("invalid sampleaspectratio on decoded frame");
                }
            }

            if (frame != null)
                return ConvertForOutput(new AVImage(frame));
            else
                return null;
        }
    }


    public abstract class VideoEffect : Effect
    {
        protected VideoEffect() { }
        public VideoEffect(double start, double length, int neededChunks) : base(start, length, neededChunks, 100, 100)
        {
        }

        public VideoEffect(double start, double length, int neededChunks, int startValue, int stopValue) : base(start, length, neededChunks, startValue, stopValue)
        {
        }


        /// <summary>
        /// The method returns without changes when GetSourceData finds no usable sources. Otherwise
        /// it either writes into sourceA after making it writable, or allocates a destination with
        /// sourceA's geometry, runs Execute, and lets InsertResultData place the result.
        /// </summary>
        public void RenderFrame(List<AVImage> images, double clock)
        {
            AVImage sourceA;
            AVImage sourceB;
            long pos;

            if (!this.GetSourceData<AVImage>(images, out sourceA, out sourceB, out pos)) return;
            AVImage destination;

            if (SourceCanBeDestination)
            {
                destination = (AVImage)sourceA;
                destination.MakeWritable();
            }
            else
            {
                destination = new AVImage(sourceA.Size, sourceA.PixelFormat, sourceA.SampleAspectRatio);
                if (sourceB != null)
                {
                    // When sourceB differs from sourceA in size or location, the new destination
                    // is first filled with sourceA's pixels.
                    if (sourceA.Size != sourceB.Size || sourceA.Location != sourceB.Location)
                        destination.CopyPixelsFrom(sourceA);
                }
            }

            Execute(clock, sourceA, sourceB, destination);
            this.InsertResultData<AVImage>(images, sourceA, sourceB, destination);
        }

        public override bool HasVideo
        {
            get
            {
                return true;
            }
        }
        public override bool HasAudio
        {
            get
            {
                return false;
            }
        }

        protected virtual bool SourceCanBeDestination
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// By default this copies imageA into a separate destination. When the effect works in
        /// place, imageA and imageC are the same object and nothing happens.
        /// </summary>
        protected virtual void Execute(double clock, AVImage imageA, AVImage imageB, AVImage imageC)
        {
            if (imageA != imageC)
            {
                if (imageA != null && imageC != null)
                    imageC.CopyPixelsFrom(imageA);
            }
        }
    }
}
