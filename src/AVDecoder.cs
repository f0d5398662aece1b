/*
 * Opens a media source with FFmpeg and decodes it into chunks. The source is either a path, with
 * an optional RTSP transport choice, or a context handed over by an IOManager. ParseStreams builds
 * a decode stream from the first video stream and the first audio stream that are kept. Packets
 * come straight from the format context, or from a queue that a thread-pool worker fills. Each
 * packet lowers its stream's MinPTS zero point and goes to the matching decode stream, and
 * ReadAndDecode returns the first decoded chunk the selector accepts. Seeks use the master
 * stream's time base and step back half a second until a chunk starts at or before the wanted
 * time; Lock serialises decode, seek and dispose, while ReadLock guards the format context against
 * concurrent reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ALBELOR.Sys;
using FFmpeg.AutoGen;


namespace ALBELOR.AV
{
    public unsafe partial class AVDecoder : IDisposable
    {
        /// <summary>
        /// When set, the format context comes from this manager's Open, and Dispose releases it by
        /// disposing the manager instead of calling avformat_close_input.
        /// </summary>
        private IOManager _Manager;
        public static bool ReadResultDebug = false;

        /// <summary>
        /// Each value is a single bit, so values combine freely. The shown code reads
        /// DecodeForPreview, IgnoreAudio, IgnoreVideo, ThrowOnError, PacketQueue, RtspMultiCast and
        /// RtspTcp; the whole set is also passed to every decode stream it builds.
        /// </summary>
        [Flags]
        public enum Flags
        {
            None = 0,
            DecodeForPreview = 1 << 1,
            IgnoreAudio = 1 << 2,
            IgnoreVideo = 1 << 3,
            Deinterlace = 1 << 5,
            DecodeForSlowmotion = 1 << 6,
            UpsideDown = 1 << 7,
            IgnoreMinPTS = 1 << 9,
            VidstabDetect = 1 << 10,
            VidstabTransform = 1 << 11,
            ThrowOnError = 1 << 12,
            PacketQueue = 1 << 13,
            NoBuffer = 1 << 14,
            AutoRotate = 1 << 16,
            RtspMultiCast = 1 << 17,
            RtspTcp = 1 << 18,
        }

        private bool _DebugMode;
        protected AVFormatContext* _FormatCtx;
        protected bool _Disposed;
        private AVSampleFormat _SampleFormat;
        /// <summary>
        /// Caller-owned pointer handed to the audio decode stream; this class does not free it, so
        /// it must outlive parsing.
        /// </summary>
        private AVChannelLayout* _ChannelLayout;
        private Flags _Flags;
        /// <summary>
        /// Taken from the ThrowOnError flag and passed to CheckAVError for seek and read results.
        /// When false, a failure to send a packet makes ReadAndDecode return null with ErrorMessage
        /// set instead of rethrowing.
        /// </summary>
        public readonly bool ThrowOnError;

        public bool DebugMode
        {
            get
            {
                return _DebugMode;
            }

            // Decode streams are built in the constructor while this is still false, so setting it
            // afterwards is how the existing streams get debug output.
            set
            {
                foreach (DecodeStream s in DecodeStreams)
                {
                    s.DebugMode = value;
                }

                _DebugMode = value;
            }
        }

        /// <summary>
        /// Holds at most one video and one audio stream, added in file order by ParseStreams and
        /// cleared in Dispose.
        /// </summary>
        readonly List<DecodeStream> DecodeStreams = new List<DecodeStream>();

        /// <summary>
        /// Given to each decode stream when it is built and again by SetSelector; ReadAndDecode
        /// drops chunks that the stream's selector returns false for.
        /// </summary>
        private Func<IChunk, bool> _Selector;

        /// <summary>
        /// Created only with the PacketQueue flag. ReadNextPacket then takes packets from it
        /// instead of the format context, and a null entry marks the end of the reader's work.
        /// </summary>
        private ThreadsafeQueue<Packet> _PacketQueue;

        /// <summary>
        /// Copied from the video decode stream in ParseVideoStream; left at its default when no
        /// video stream is parsed.
        /// </summary>
        public AVRational FrameBase;

        /// <summary>
        /// When set, ReadAndDecode skips any packet with a payload for which this returns false,
        /// before it reaches a decoder; the empty end packet always passes.
        /// </summary>
        public Func<Packet, bool> PacketFilter;

        /// <summary>
        /// True only when a video decode stream was kept, so IgnoreVideo makes this false even for
        /// a file with video.
        /// </summary>
        public bool HasVideo => GetFirstStream<VideoDecodeStream>() != null;

        public bool HasAudio => GetFirstStream<AudioDecodeStream>() != null;

        private T GetFirstStream<T>()
        {
            return DecodeStreams.OfType<T>().FirstOrDefault();
        }

        public AVRational AudioTimeBase { get; private set; }

        /// <summary>
        /// Also used as the time base of every packet made by ReadPacket, whatever stream the
        /// packet belongs to.
        /// </summary>
        public AVRational VideoTimeBase { get; private set; }

        /// <summary>
        /// Increased under StaticLock in the constructor, so each decoder gets a distinct ID for
        /// its log text.
        /// </summary>
        static int LastID = 0;
        private int ID;

        public Size DecodedSize { get; private set; }

        public double Rotation { get; private set; }

        /// <summary>
        /// Starts as the requested format; a request of AV_PIX_FMT_NONE is replaced by the video
        /// stream's own format.
        /// </summary>
        public AVPixelFormat PixelFormat { get; private set; }

        /// <summary>
        /// Starts as the requested size and is replaced by the video decode stream's output size
        /// once that stream is parsed.
        /// </summary>
        public Size OutputSize { get; private set; }

        public AVRational DecodedPixelAspect { get; private set; }

        /// <summary>
        /// Starts as the requested rate and becomes the audio decode stream's output rate after
        /// parsing.
        /// </summary>
        public int SampleRate { get; private set; }

        /// <summary>
        /// Replaces the selector on the decoder and on every current decode stream; null clears it.
        /// ReadAndDecode uses this to apply a selector for a single call.
        /// </summary>
        public void SetSelector(Func<IChunk, bool> selector)
        {
            _Selector = selector;
            foreach (DecodeStream s in DecodeStreams)
            {
                s.Selector = selector;
            }
        }

        /// <summary>
        /// Returns the value of one container-level tag, copied out of FFmpeg memory into a managed
        /// string, or null when the file has no such tag.
        /// </summary>
        public string GetMetaData(string tag)
        {
            AVDictionaryEntry* entry = ffmpeg.av_dict_get(_FormatCtx->metadata, tag, null, 0);
            if (entry != null)
            {
                return Marshal.PtrToStringAnsi((IntPtr)entry->value);
            }

            return null;
        }

        /// <summary>
        /// An empty key with AV_DICT_IGNORE_SUFFIX matches every entry, and passing the previous
        /// entry back makes av_dict_get return the next one, so the loop visits all container tags
        /// until it gets null.
        /// </summary>
        public Dictionary<string, string> GetMetaData()
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            AVDictionaryEntry* previous = null;
            while (true)
            {
                AVDictionaryEntry* entry = ffmpeg.av_dict_get(_FormatCtx->metadata, "", previous, ffmpeg.AV_DICT_IGNORE_SUFFIX);
                if (entry == null)
                {
                    break;
                }

                previous = entry;
                string key = Marshal.PtrToStringAnsi((IntPtr)entry->key);
                string value = Marshal.PtrToStringAnsi((IntPtr)entry->value);
                result.Add(key, value);
            }

            return result;
        }

        /// <summary>
        /// Set by ReadAndDecode when sending a packet fails and the error is not rethrown.
        /// </summary>
        public string ErrorMessage;

        DecodeStream _MasterStream;
        /// <summary>
        /// On a first decode, a wanted clock below this many seconds keeps the chunk already read
        /// instead of seeking.
        /// </summary>
        const double MinimalSeekPos = 0.5;
        /// <summary>
        /// Seconds taken off the seek target each time a seek lands on a chunk that starts after
        /// the wanted time.
        /// </summary>
        const double SeekBackStep = 0.5;
        private string _FileName;

        /// <summary>
        /// Chosen once and cached. Its time base and stream index drive every seek, and it throws
        /// when no decode stream was kept.
        /// </summary>
        internal DecodeStream MasterStream
        {
            get
            {
                if (_MasterStream == null)
                {
                    if (DecodeStreams == null || DecodeStreams.Count == 0)
                    {
                        throw new Exception($"{this} no decoderstream found for timebase calculation");
                    }

                    DecodeStream selectedStream = null;
                    if (DecodeStreams.Count > 1)
                    {
                        // in case of multiple decodestreams, prefer video
                        selectedStream = GetFirstStream<VideoDecodeStream>();
                    }

                    if (selectedStream == null)
                    {
                        selectedStream = DecodeStreams[0];
                    }

                    _MasterStream = selectedStream;
                }

                return _MasterStream;
            }
        }

        public string Info;

        readonly object Lock = new object();
        // Held by the packet queue's reader thread while it reads, and by Dispose and seeks, so
        // the format context is not closed or moved under a read.
        readonly object ReadLock = new object();
        /// <summary>
        /// SeekAndRead treats a last decoded clock at or below this value as meaning nothing has
        /// been decoded yet.
        /// </summary>
        const double NoDecodedClock = -double.MaxValue / 2;

        /// <summary>
        /// Under Lock, the decode streams are disposed and cleared on every call, but the source is
        /// released only once. ReadLock makes this wait for a queue reader that is in the middle of
        /// a read; the nulled context then stops that reader on its next pass.
        /// </summary>
        public void Dispose()
        {
            if (Lock == null)
            {
                Trace.WriteLine($"lock is null in avdecoder dispose for {this.GetHashCode()}");
                return;
            }
            lock (Lock)
            {
                foreach (DecodeStream i in DecodeStreams)
                {
                    i.Dispose();
                }

                DecodeStreams.Clear();

                if (!_Disposed)
                {
                    lock (ReadLock)
                    {
                        if (_Manager != null)
                        {
                            _Manager.Dispose();
                            _Manager = null;
                            // The manager owns the context, so only the pointer is dropped here.
                            _FormatCtx = null;
                        }
                        else
                        {
                            // avformat_close_input takes the address of the field so it can null
                            // it, which needs a fixed pointer to the field.
                            fixed (AVFormatContext** p = &_FormatCtx)
                            {
                                ffmpeg.avformat_close_input(p);
                                _FormatCtx = null;
                            }
                        }
                    }

                    StreamInfos.Dispose();
                    _Disposed = true;
                    // Everything the finalizer would do is done, so it is taken off the finalizer
                    // queue.
                    GC.SuppressFinalize(this);
                }
            }
        }

        ~AVDecoder()
        {
            Debug.WriteLine($"finalizer dispose for {this} {_Disposed}");
            if (!_Disposed)
            {
                Dispose();
            }
        }

        public override string ToString()
        {
            if (_FileName == null)
            {
                return $"avdecoder#{ID}";
            }

            return $"avdecoder#{ID} {Info} {DecodedSize}/{OutputSize}";
        }

        double _LastDecodedClock = NoDecodedClock;

        /// <summary>
        /// The container duration is in microseconds (AV_TIME_BASE), so dividing by 1,000,000 gives
        /// seconds; for example, 12,500,000 gives 12.5. After Dispose this returns 0.
        /// </summary>
        public double Duration
        {
            get
            {
                if (_FormatCtx != null)
                {
                    return (double)_FormatCtx->duration / 1000000.0;
                }

                return 0;
            }
        }

        /// <summary>
        /// Same microsecond units as Duration; a start time of 1,400,000 gives 1.4 seconds.
        /// </summary>
        public double StartTime
        {
            get
            {
                if (_FormatCtx != null)
                {
                    return (double)_FormatCtx->start_time / 1000000.0;
                }

                return 0;
            }
        }

        /// <summary>
        /// Converts seconds to master-stream units and adds the stream's first-position offset, so
        /// the time counts from the stream's first timestamp. For example, 2.0 s with a 1/1000 time
        /// base and an offset of 500 gives 2500. Every decode stream is then notified of the seek,
        /// and true means FFmpeg returned a non-negative result.
        /// </summary>
        public bool SeekToNearestClock(double time)
        {
            DecodeStream ms = MasterStream;
            long pos = ms.TimeBase.ScaleFromDouble(time);



            pos += ms.FirstPositionOffset;

            if (time <= 0)
            {
                // At or before zero the stream's first position is the target, so the seek lands
                // on the earliest position in the file (long.MinValue overflows in demuxers).
                pos = ms.FirstPositionOffset;
            }

            // With long.MinValue as the lower bound and pos as both target and upper bound, the
            // demuxer may only land at or before pos.
            int r = SeekFile(long.MinValue, pos, pos, 0);

            if (DebugMode)
            {
                Trace.WriteLine($"{this} seek to:{time}/{pos}/{ms.FirstPositionOffset} tb:{ms.TimeBase} res:{r}");
            }

            foreach (DecodeStream s in DecodeStreams)
            {
                s.NotifyAboutSeek();
            }

            return r >= 0;
        }

        /// <summary>
        /// Returns the first chunk whose span covers clock, or null after Dispose or when nothing
        /// more can be read. A seek loop first finds a chunk that starts at or before the wanted
        /// time, then a forward loop reads on until a chunk ends after it.
        /// </summary>
        public IChunk SeekAndRead(double clock)
        {
            lock (Lock)
            {
                if (_Disposed)
                {
                    return null;
                }

                // A seek can move back from the end, so the end flag is cleared before reading
                // again.
                EndOfStream = false;
                IChunk chunk = null;
                double duration = Duration;
                // A clock past the end is clamped; for example, asking for 30 s in a 20 s file
                // seeks to 20 s.
                if (clock > duration)
                {
                    clock = duration;
                }

                bool firstDecode = _LastDecodedClock <= NoDecodedClock;

                if (DebugMode)
                {
                    Trace.WriteLine($"{this} seek and read {clock} firstDecode:{firstDecode}");
                }

                // One chunk is read from the current position so that every stream sees packets
                // and lowers its MinPTS. Streams that saw none still hold long.MaxValue, and they
                // take the lowest MinPTS of all streams.
                if (firstDecode)
                {
                    chunk = ReadAndDecode();
                    if (StreamInfos.Count > 0)
                    {
                        long minpts = StreamInfos.Min(s => s.MinPTS);
                        foreach (StreamInfo si in StreamInfos)
                        {
                            if (si.MinPTS == long.MaxValue)
                            {
                                si.MinPTS = minpts;
                            }
                        }
                    }
                    else
                    {
                        Trace.WriteLine($"no streaminfos in decoder with flags {this._Flags} for file {this._FileName}");
                    }

                    // Past MinimalSeekPos the chunk is dropped and a seek follows. Below it, the
                    // chunk is kept and the loop accepts it if it does not start after the wanted
                    // time.
                    if (clock >= MinimalSeekPos && chunk != null)
                    {
                        chunk.Dispose();
                        chunk = null;
                    }
                }

                int sc = 0;
                double seekClock = clock;
                // For a wanted clock of 10.0, the loop seeks to 10.0. If the decoded chunk starts
                // after 10.0, it is dropped and the next pass seeks to 9.5, then 9.0, and so on.
                // The loop ends on a fitting chunk, on a null read, once the target drops below
                // zero, or at once in preview mode.
                while (true)
                {
                    // The counter is shared with the forward loop below, so the limit of 500
                    // passes covers both loops together.
                    if (++sc > 500)
                    {
                        throw new Exception($"max seekcount exceeded on seektonearest {this} for clock {clock}");
                    }

                    if (chunk != null)
                    {
                        // The wanted time is scaled into the chunk's own time base, because audio
                        // and video chunks can use different units.
                        long p = chunk.TimeBase.ScaleFromDouble(clock);

                        if (chunk.PositionInUnits > p)
                        {
                            chunk.Dispose();
                            chunk = null;
                        }
                        else
                        {
                            break;
                        }
                    }

                    // A failed seek leaves chunk null, and the pass just moves the target back one
                    // step.
                    if (SeekToNearestClock(seekClock))
                    {
                        chunk = ReadAndDecode();
                        if (chunk == null)
                        {
                            break;
                        }
                    }

                    // Below zero the last seek already went to the stream's first position, so
                    // there is nothing earlier to try. The chunk found there is used even if it
                    // starts after the wanted time.
                    if (seekClock < 0)
                    {
                        break; // nothing to do here
                    }

                    // Preview returns the chunk from the first successful seek without checking
                    // its start, and it skips the forward read and the Info text.
                    if (DecodeForPreview && chunk != null)
                    {
                        // in case of preview, accept chunk if it is closest
                        return chunk;
                    }

                    seekClock -= SeekBackStep;
                }


                // Reads forward from the earlier position until a chunk's end reaches the wanted
                // time. For example, with a wanted time of 90 units, a chunk at 80 with length 5
                // ends at 85 and is skipped, and so is one at 85 that ends at 90.
                while (chunk != null)
                {
                    if (++sc > 500)
                    {
                        throw new Exception($"max seekcount exceeded on readanddecode {this} for clock {clock}");
                    }

                    long begin = chunk.TimeBase.ScaleFromDouble(clock);
                    long end = chunk.PositionInUnits + chunk.LengthInUnits;

                    if (begin < end)
                    {
                        break;
                    }

                    chunk.Dispose();
                    chunk = ReadAndDecode();
                }

                if (chunk != null)
                {
                    // Records the asked-for clock and the decoder description on the chunk.
                    chunk.Info = $"{clock.ToString()} {ToString()}";
                }

                return chunk;
            }
        }

        /// <summary>
        /// Seeks to seekClock, then reads packets until the first key packet with a known clock.
        /// The seek is accepted if that packet is at or before wantedClock; otherwise the target
        /// moves back by SeekBackStep and the seek repeats. Every packet read here, the key packet
        /// included, is disposed without being decoded.
        /// </summary>
        bool SeekToNearestKeyPos(double seekClock, double wantedClock)
        {
            while (true)
            {
                bool result = SeekToNearestClock(seekClock);
                if (DebugMode)
                {
                    Trace.WriteLine($"seek to nearest keypos {seekClock}/{wantedClock} res:{result} {this.GetHashCode()}");
                }

                if (!result)
                {
                    return false;
                }

                while (true)
                {
                    using Packet p = ReadNextPacket();
                    if (p == null || p.IsEmpty)
                    {
                        if (DebugMode)
                        {
                            Trace.WriteLine($"no more current packets to read {this.GetHashCode()}");
                        }
                        break;
                    }

                    double pc = GetPacketClock(p.AVPacket);
                    // GetPacketClock gives -1 only for a stream missing from StreamInfos, so
                    // packets of such streams are passed over.
                    if (pc < 0)
                    {
                        continue;
                    }
                    else
                    {
                        if (p.IsKeyPacket)
                        {
                            bool ok = pc <= wantedClock;

                            if (DebugMode)
                            {
                                Trace.WriteLine($"got key packet at {pc} for seek clock {seekClock}/{wantedClock} ok:{ok} {this.GetHashCode()}");
                            }

                            if (ok)
                            {
                                return true;
                            }

                            // A key packet after the wanted time ends this pass, and the outer
                            // loop seeks further back.
                            break;
                        }
                        else
                        {
                            if (DebugMode)
                            {
                                Trace.WriteLine($"non key packet at {pc} for seek clock {seekClock}/{wantedClock} {this.GetHashCode()}");
                            }
                        }
                    }
                }

                // Once the target is below zero, this returns true even though no fitting key
                // packet was found, and the read position stays where the last pass stopped.
                if (seekClock < 0)
                {
                    if (DebugMode)
                    {
                        Trace.WriteLine($"did not find anything for {seekClock}/{wantedClock} {this.GetHashCode()}");
                    }

                    return true;
                }

                seekClock -= SeekBackStep;
            }
        }

        bool DecodeForPreview
        {
            get
            {
                return _Flags.HasFlag(Flags.DecodeForPreview);
            }
        }

        /// <summary>
        /// The seek is made on the master stream's index, so min, target and max are in that
        /// stream's time base. ReadLock keeps the queue reader out while the context moves.
        /// </summary>
        private int SeekFile(long min, long target, long max, int flags)
        {
            int si = MasterStream.StreamIndex;
            int r;
            lock (ReadLock)
            {
                r = ffmpeg.avformat_seek_file(_FormatCtx, si, min, target, max, flags);
            }
            AVTools.CheckAVError(r, $"seekfile min:{min} target:{target} max:{max} flags:{flags} si:{si} on {this}", ThrowOnError);
            return r;
        }
        static readonly object StaticLock = new object();

        void Init(Flags flags, AVPixelFormat pixelformat, Size size, int sampleRate, AVSampleFormat sampleFormat, AVChannelLayout channelLayout, Func<IChunk, bool> selector)
        {

        }

        /// <summary>
        /// When set, ReadPacket traces the pts and dts of each packet it reads, and any dts it
        /// fills in.
        /// </summary>
        public static bool DebugSetPacketPTS = false;

        /// <summary>
        /// True only when every bit of flag is set; Flags.None therefore always gives true.
        /// </summary>
        private bool HasFlag(Flags flag)
        {
            return (_Flags & flag) == flag;
        }

        /// <summary>
        /// One entry per stream kept by ParseStreams. Each entry's MinPTS is the zero point for
        /// packet clocks and only ever moves down as packets arrive.
        /// </summary>
        public StreamInfoList StreamInfos = new StreamInfoList();

        /// <summary>
        /// Probes the format, then walks the streams. With wantedStreamInfo set, only that index is
        /// looked at, and it inherits that entry's MinPTS. Streams that do not match streamflags
        /// are skipped. DoNotParseStreamDetails instead records every stream's info but builds no
        /// decode stream at all.
        /// </summary>
        private void ParseStreams(StreamInfo wantedStreamInfo, StreamFlags streamflags)
        {
            bool veryFastFile = (streamflags & StreamFlags.DoNotParseStreamDetails) == StreamFlags.DoNotParseStreamDetails;

            // The true argument makes a failed probe throw, which the constructor turns into a
            // dispose and rethrow.
            AVTools.CheckAVError(ffmpeg.avformat_find_stream_info(_FormatCtx, null),
                "Couldn't find stream info", true);

            int scount = TotalStreamCount;

            if (scount < 1)
            {
                throw new DecoderException($"No streams found");
            }

            int vc = 0;
            int ac = 0;

            for (int si = 0; si < scount; ++si)
            {
                if (wantedStreamInfo != null && si != wantedStreamInfo.Index)
                {
                    // skip this stream
                    continue;
                }

                AVStream* stream = _FormatCtx->streams[si];
                StreamInfo streamInfo = new StreamInfo
                {
                    AVStream = stream,
                    Index = si,
                    MediaType = stream->codecpar->codec_type,
                    CodecTag = stream->codecpar->codec_tag,
                    TimeBase = stream->time_base,
                    FilePath = _FileName
                };

                if (wantedStreamInfo != null)
                {
                    streamInfo.MinPTS = wantedStreamInfo.MinPTS;
                }

                // In the fast mode every stream is recorded, matching or not.
                if (!streamInfo.MatchesFlag(streamflags) && !veryFastFile)
                {
                    continue;
                }

                StreamInfos.Add(streamInfo);

                if (veryFastFile)
                {
                    continue;
                }

                switch (streamInfo.MediaType)
                {
                    // Subtitle streams stay in StreamInfos but get no decode stream, so their
                    // packets only move MinPTS.
                    case AVMediaType.AVMEDIA_TYPE_SUBTITLE:
                        break;
                    case AVMediaType.AVMEDIA_TYPE_VIDEO:
                        {
                            // Only the first kept video stream is decoded. Later ones remain in
                            // StreamInfos, and SendPacketToDecoderStream finds no decode stream
                            // for their packets.
                            if (vc++ == 0)
                            {
                                // the first one is master
                                ParseVideoStream(streamInfo);
                            }
                            break;
                        }
                    case AVMediaType.AVMEDIA_TYPE_AUDIO:
                        {
                            if (ac++ == 0)
                            {
                                // parse only first
                                ParseAudioStream(streamInfo);
                            }
                            break;
                        }

                    default:
                        Trace.WriteLine("unknown codec type " + stream->codecpar->codec_type.ToString());
                        break;
                }
            }
        }

        /// <summary>
        /// Builds the video decode stream from the requested pixel format and size. Its time base,
        /// rotation, sizes, aspect and frame base are copied onto the decoder before the
        /// IgnoreVideo check, so these properties describe the stream even when it is then
        /// disposed. An invalid time base throws.
        /// </summary>
        void ParseVideoStream(StreamInfo streamInfo)
        {
            VideoDecodeStream vds = new VideoDecodeStream(Info, streamInfo, _Flags, PixelFormat, OutputSize, _Selector);
            VideoTimeBase = vds.TimeBase;
            if (!VideoTimeBase.IsValid())
            {
                throw new Exception("no valid stream timebase");
            }

            Rotation = vds.Rotation;
            if (PixelFormat == AVPixelFormat.AV_PIX_FMT_NONE)
            {
                PixelFormat = vds.PixelFormat;
            }

            OutputSize = vds.OutputSize;
            DecodedPixelAspect = vds.DecodedPixelAspect;
            DecodedSize = vds.DecodedSize;
            FrameBase = vds.FrameBase;
            AddOrDisposeDecodeStream(vds, Flags.IgnoreVideo);
        }

        /// <summary>
        /// Like ParseVideoStream for the first audio stream: the stream is decoded to the wanted
        /// sample format, rate and layout, or to the stream's own where none was given.
        /// </summary>
        void ParseAudioStream(StreamInfo streamInfo)
        {
            // The sample format and rate are replaced by what the stream chose, but _ChannelLayout
            // keeps the caller's pointer.
            AudioDecodeStream ads = new AudioDecodeStream(Info, streamInfo, _Flags, _SampleFormat, SampleRate, _ChannelLayout, _Selector);
            _SampleFormat = ads.SampleFormat;
            SampleRate = ads.SampleRate;
            AudioTimeBase = ads.OutputTimeBase;
            AddOrDisposeDecodeStream(ads, Flags.IgnoreAudio);
        }

        /// <summary>
        /// The ignore flag is checked only after the stream was built, so its properties have
        /// already been copied onto the decoder. For example, IgnoreAudio disposes the audio stream
        /// but keeps SampleRate.
        /// </summary>
        void AddOrDisposeDecodeStream(DecodeStream decodeStream, AVDecoder.Flags flag)
        {
            if (this._Flags.HasFlag(flag))
            {
                decodeStream.Dispose();
            }
            else
            {
                DecodeStreams.Add(decodeStream);
            }
        }

        /// <summary>
        /// Counts every stream in the container, not only the kept ones. It reads the format
        /// context, so it is not usable after Dispose.
        /// </summary>
        public int TotalStreamCount => (int)_FormatCtx->nb_streams;

        /// <summary>
        /// Stores the requested formats and flags, opens the source, and parses the streams. It
        /// then starts the queue reader when PacketQueue is set. Any failure is traced, disposes
        /// what was opened, and is rethrown. A null fileName is only usable with a manager, and it
        /// shows as &lt;iomgr&gt; in the stored name.
        /// </summary>
        public AVDecoder(string fileName, StreamInfo streamInfo, StreamFlags streamFlags, Flags flags, AVPixelFormat pixelFormat, Size size, AVSampleFormat sampleFormat, int sampleRate, AVChannelLayout* channelLayout, Func<IChunk, bool> selector = null, IOManager manager = null)
        {

            lock (StaticLock)
            {
                // Incremented under StaticLock so decoders built at the same time on different
                // threads still get distinct IDs.
                this.ID = LastID = LastID + 1;
            }
            this.Info = $"{fileName} {streamInfo} {flags}";
            this._FileName = fileName ?? "<iomgr>";
            this._Selector = selector;
            this._Disposed = false;
            this.PixelFormat = pixelFormat;
            this.OutputSize = size;
            this.SampleRate = sampleRate;
            this._SampleFormat = sampleFormat;
            this._ChannelLayout = channelLayout;
            this._Flags = flags;
            this.ThrowOnError = this._Flags.HasFlag(Flags.ThrowOnError);


            try
            {
                this._Manager = manager;
                if (this._Manager != null)
                {
                    _FormatCtx = _Manager.Open();
                }
                else
                {
                    AVDictionary* options = null;

                    string rtspTransport = null;
                    // RtspMultiCast is checked first, so it wins when both RTSP flags are set.
                    if (flags.HasFlag(Flags.RtspMultiCast))
                    {
                        rtspTransport = "udp_multicast";
                    }
                    else if (flags.HasFlag(Flags.RtspTcp))
                    {
                        rtspTransport = "tcp";
                    }

                    if (rtspTransport != null)
                    {
                        ffmpeg.av_dict_set(&options, "rtsp_transport", rtspTransport, 0);
                    }

                    this._FormatCtx = null;
                    if (this.DebugMode)
                    {
                        Trace.WriteLine($"{this} opening {fileName}");
                    }

                    AVFormatContext* pFormatCtx = null;
                    int opened = ffmpeg.avformat_open_input(&pFormatCtx, fileName, null, &options);
                    // The entries that the open did not take are left in the dictionary.
                    ffmpeg.av_dict_free(&options);
                    // The true argument makes a failed open throw; the catch below then disposes
                    // while _FormatCtx is still null.
                    AVTools.CheckAVError(opened, $"{this} cannot open {fileName}", true);

                    this._FormatCtx = pFormatCtx;
                }

                // This is set before ParseStreams, because avformat_find_stream_info reads it
                // while probing.
                if (fileName != null && Path.GetExtension(fileName).ToLower() == ".wav")
                {

                    this._FormatCtx->max_analyze_duration = 0;
                }

                if (this.DebugMode)
                {

                    Trace.WriteLine($"{this} parse streams with analyze duration {this._FormatCtx->max_analyze_duration}");
                }

                ParseStreams(streamInfo, streamFlags);

                if (flags.HasFlag(Flags.PacketQueue))
                {
                    // The reader starts only after parsing, so the packets it makes already carry
                    // the video time base.
                    ReadPacketRealTimeThread();
                }
            }
            catch (Exception e1)
            {
                Trace.WriteLine($"avdecoder {fileName} constructor error: {e1.ToString()}");
                this.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Yields packets stamped with the wall-clock time of their read. Reading stops when
        /// ReadPacket returns null after an exception, or after an empty packet from the end of the
        /// file or an error; that empty packet is yielded too, so the consumer sees the end.
        /// </summary>
        private IEnumerable<Packet> ReadPacketsWithWallClock()
        {
            while (true)
            {
                Packet p;
                // A disposed decoder has no format context left, which ends the reading.
                lock (ReadLock)
                {
                    unsafe { p = _FormatCtx == null ? null : this.ReadPacket(); }
                }
                if (p == null)
                {
                    break;
                }

                p.WallClock = HighResolutionDateTime.UtcNow;
                bool isEmpty = p.IsEmpty;
                yield return p;
                if (isEmpty)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Reads one packet from the format context. On a read error or at the end, the payload
        /// pointer is cleared and an empty packet is still returned. Null comes back only when
        /// allocation or another step throws, and then the packet is freed. Every packet gets
        /// VideoTimeBase as its time base.
        /// </summary>
        public Packet ReadPacket()
        {
            AVPacket* packet = null;
            try
            {
                packet = ffmpeg.av_packet_alloc();
                if (packet == null)
                {
                    throw new Exception("cannot allocate packet for reading");
                }

                int err = ffmpeg.av_read_frame(_FormatCtx, packet);

                if (err < 0)
                {
                    // make sure no not free underlying payload if something weird
                    packet->data = null;

                    AVExtensions.AVPacketDone(packet);
                    if (!AVTools.ResultIsEOF(err))
                    {
                        AVTools.CheckAVError(err, $"{this} read frame result", ThrowOnError);


                        AVIOContext* pb = _FormatCtx->pb;
                        if (pb != null && pb->error != 0)
                        {
                            // https://github.com/FFmpeg/FFmpeg/commit/6e8fea27a67d57168e58e466713f60db09ca2d70 - pb io context portion
                            Trace.WriteLine($"{this} pb error code {pb->error}");
                        }
                    }
                    else
                    {
                        Trace.WriteLine($"{this} EOF");
                    }
                }

                if (DebugSetPacketPTS)
                {
                    Trace.WriteLine($"incoming packet pts:{packet->pts} dts:{packet->dts} vtb:{VideoTimeBase}");
                }

                // A missing dts takes the pts, so code that reads dts still gets a value; when
                // both are missing, dts stays AV_NOPTS_VALUE.
                if (packet->dts == ffmpeg.AV_NOPTS_VALUE)
                {
                    packet->dts = packet->pts;
                    if (DebugSetPacketPTS)
                    {
                        Trace.WriteLine($"set packet dts to {packet->pts} vtb:{VideoTimeBase}");
                    }
                }

                return new Packet(packet, VideoTimeBase, default(DateTime));
            }
            catch (Exception e)
            {
                AVExtensions.AVPacketFree(packet);
                Trace.WriteLine($"{this} readpacketthread exception: {e}");
            }

            return null;
        }

        /// <summary>
        /// Reads on a thread-pool thread until ReadPacketsWithWallClock ends. A final null is
        /// queued even after an exception, so the consumer always gets an end marker.
        /// </summary>
        private void ReadPacketRealTimeThread()
        {
            _PacketQueue = new ThreadsafeQueue<Packet>("readpacket");

            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    foreach (Packet p in ReadPacketsWithWallClock())
                    {
                        _PacketQueue.Enqueue(p);
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine($"error reading packets with wall clock: {e}");
                }
                _PacketQueue.Enqueue(null);
            });
        }

        public bool EndOfStream { get; private set; }

        /// <summary>
        /// Each pass first drains ready chunks from the decode streams, then reads one packet,
        /// filters it, checks for the end, and sends it. The result is null after Dispose, at the
        /// end of the stream, or when a send fails without ThrowOnError. A selector passed here
        /// applies to this call only, is cleared in finally, and throws if one is already set.
        /// </summary>
        public IChunk ReadAndDecode(Func<IChunk, bool> selector = null)
        {

            lock (Lock)
            {
                if (_Disposed)
                {
                    return null;
                }

                try
                {
                    if (selector != null)
                    {
                        if (_Selector != null)
                        {
                            throw new Exception("cannot set filter on top of existing filter");
                        }

                        this.SetSelector(selector);
                    }

                    while (true)
                    {

                        Packet p = null;
                        // Each stream is drained before the next, so chunks from streams earlier
                        // in DecodeStreams come back first.
                        foreach (DecodeStream s in DecodeStreams)
                        {
                            // Chunks that the stream's selector turns down are dropped.
                            IChunk f;
                            while ((f = s.DecodeChunk()) != null)
                            {
                                if (s.Selector == null || s.Selector(f))
                                {
                                    return f;
                                }
                                f.Dispose();
                            }
                        }

                        // The packet is disposed when this block ends, also on continue and on
                        // return.
                        using (p = ReadNextPacket())
                        {
                            // A read error, like the end of the file, gives a packet with no
                            // payload, which ends the stream once the decoders are flushed.
                            bool isEmpty = p != null && p.IsEmpty;

                            if (PacketFilter != null && !isEmpty)
                            {
                                if (!PacketFilter(p))
                                {
                                    // A filtered packet is never sent, and reading goes on with
                                    // the next one.
                                    continue;
                                }
                            }

                            // The empty packet ends reading only once every stream already reports
                            // its end. Until then it is sent below as a flush, and the next pass
                            // drains the remaining frames.
                            EndOfStream = (isEmpty && DecodeStreams.All(s => s.EndOfStream));
                            if (EndOfStream)
                            {
                                return null;
                            }

                            try
                            {
                                if (p != null)
                                {
                                    SendPacketToDecoderStream(p.AVPacket);
                                }
                            }
                            catch (Exception e)
                            {
                                Trace.WriteLine($"{this}: {e}");
                                ErrorMessage = $"{this}: {e.Message}";
                                if (ThrowOnError)
                                {
                                    throw;
                                }

                                return null;
                            }
                        }
                    }
                }
                finally
                {
                    if (selector != null)
                    {
                        this.SetSelector(null);
                    }
                }

            }
        }

        /// <summary>
        /// Returns the next packet from the queue when one exists, or reads one directly. In both
        /// paths the end comes back as an empty packet rather than null.
        /// </summary>
        Packet ReadNextPacket()
        {

            if (_PacketQueue != null)
            {
                Packet p = _PacketQueue.Dequeue();
                if (p == null)
                {
                    // The reader has ended the queue: an empty packet marks the end of the file.
                    return new Packet(ffmpeg.av_packet_alloc(), default(AVRational), default(DateTime));
                }

                return p; // we already have initialized wall clock on read thread
            }

            AVPacket* packet = ffmpeg.av_packet_alloc();

            int err = ffmpeg.av_read_frame(_FormatCtx, packet);

            if (err < 0)
            {
                // make sure no not free underlying payload if something weird
                packet->data = null;

                AVExtensions.AVPacketDone(packet);
                if (!AVTools.ResultIsEOF(err))
                {
                    AVTools.CheckAVError(err, $"{this} read frame result", ThrowOnError);
                }

                if (this.DebugMode)
                {
                    Debug.WriteLine($"{this} end of file");
                }
            }

            // At the end of the file, or after a read error, a packet with no payload is returned so
            // the decoders get a flush signal.
            return new Packet(packet, default(AVRational), default(DateTime));
        }

        /// <summary>
        /// Looks only at streams kept in StreamInfos, so a packet from a skipped stream gives
        /// false.
        /// </summary>
        public bool IsVideoPacket(Packet packet)
        {
            StreamInfo si = GetStreamInfoForPacket(packet.AVPacket);
            return (si != null && si.MatchesFlag(StreamFlags.Video));
        }

        public bool IsAudioPacket(Packet packet)
        {
            StreamInfo si = GetStreamInfoForPacket(packet.AVPacket);
            return (si != null && si.MatchesFlag(StreamFlags.Audio));
        }

        public double GetPacketClock(Packet packet)
        {
            return GetPacketClock(packet.AVPacket);
        }

        /// <summary>
        /// Gives seconds from the lowest timestamp seen on the packet's stream, returning -1 for an
        /// unknown stream and 0 for a packet without a timestamp. An earlier packet first lowers
        /// MinPTS, so the result is never negative. For example, a 1/90000 time base with MinPTS
        /// 9000 and a timestamp of 99000 gives 90000 units, or 1.0 s.
        /// </summary>
        public double GetPacketClock(AVPacket* packet)
        {
            StreamInfo si = GetStreamInfoForPacket(packet);
            if (si == null)
            {
                return -1;
            }

            long inUnits = AVExtensions.TimeStampInUnits(packet);
            if (inUnits == ffmpeg.AV_NOPTS_VALUE)
            {
                return 0;
            }

            if (si.MinPTS > inUnits)
            {
                si.MinPTS = inUnits;
            }

            inUnits -= si.MinPTS;

            double r = si.TimeBase.ScaleToDouble(inUnits);
            if (DebugMode)
            {
                Trace.WriteLine($"packet clock {r} pts:{packet->pts} dts:{packet->dts} minpts:{si.MinPTS}");
            }

            return r;
        }

        /// <summary>
        /// Linear search by stream index; returns null for streams that ParseStreams did not keep.
        /// </summary>
        private StreamInfo GetStreamInfoForPacket(AVPacket* packet)
        {
            int index = packet->stream_index;

            foreach (StreamInfo i in this.StreamInfos)
            {
                if (i.Index == index)
                {
                    return i;
                }
            }

            return null;
        }

        /// <summary>
        /// A packet without a payload goes to every decode stream as a flush. Otherwise the
        /// stream's MinPTS is lowered to the packet timestamp plus its skipped priming units, and
        /// the packet goes to the decode stream with the same index. Packets of streams without a
        /// decode stream only update MinPTS.
        /// </summary>
        protected void SendPacketToDecoderStream(AVPacket* packet)
        {
            int packetStreamIndex;
            if (packet->data == null)
            {
                // end of stream notify
                foreach (DecodeStream ds in DecodeStreams)
                {
                    ds.SendPacket(packet);
                }

                return;
            }

            packetStreamIndex = packet->stream_index;

            foreach (StreamInfo si in StreamInfos)
            {
                if (si.Index == packetStreamIndex)
                {
                    long units = AVExtensions.TimeStampInUnits(packet);
                    // The skipped units are added only when the timestamp is known, and MinPTS is
                    // lowered only when the sum is smaller. For example, pts 0 with 1024 skipped
                    // units gives a candidate of 1024.
                    if (units == ffmpeg.AV_NOPTS_VALUE || si.MinPTS <= (units += SkippedUnits(packet, si.AVStream)))
                    {
                        break;
                    }

                    si.MinPTS = units;   // global refernece bump
                    break;
                }
            }

            foreach (DecodeStream ds in DecodeStreams)
            {
                if (ds.StreamIndex == packetStreamIndex)
                {
                    ds.SendPacket(packet);
                    return;
                }
            }
        }

        /// <summary>
        /// The samples that the decoder drops from the start of this packet (mp3 and aac priming),
        /// in stream units: they are never shown, so they do not move the zero point.
        /// </summary>
        static long SkippedUnits(AVPacket* packet, AVStream* stream)
        {
            // The side data starts with the count of samples to skip at the start as a 32-bit
            // value, hence the size check of 4.
            ulong size;
            byte* skip = ffmpeg.av_packet_get_side_data(packet, AVPacketSideDataType.AV_PKT_DATA_SKIP_SAMPLES, &size);
            if (skip == null || size < 4 || stream == null || stream->codecpar->sample_rate <= 0)
            {
                return 0;
            }
            // Rescales samples to stream units with rounding; 1024 samples at 48000 Hz into a
            // 1/90000 time base give 1920, and at 44100 Hz they give 2090.
            return ffmpeg.av_rescale_q(*(uint*)skip, new AVRational { num = 1, den = stream->codecpar->sample_rate }, stream->time_base);
        }

        /// <summary>
        /// Requires the PacketQueue flag, since the queue exists only then. A null result is the
        /// reader's end marker, and packets taken here are no longer seen by ReadAndDecode.
        /// </summary>
        public Packet DequeuePacket()
        {
            return _PacketQueue.Dequeue();
        }
    }
}
