/*
 * Writes audio and video to an output container through FFmpeg. The constructor gets a format
 * context, either its own or one from an IOManager, and Init then sets it up: it adds a video
 * stream that is either encoded or copied from an input stream, adds audio when the target names
 * an audio codec, opens the output and writes the header with any movflags. Chunks come in through
 * AppendChunk, either on the caller's thread or through a background queue. Images are converted,
 * placed and timestamped, then encoded, and their packets go either to the interleaving muxer or
 * to OnPacketEncoded. WritePacket remuxes packets that are already encoded. Dispose runs Close,
 * which drains the queue and the encoders, writes the trailer and frees every native object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ALBELOR.Sys;
using FFmpeg.AutoGen;

namespace ALBELOR.AV
{
    public unsafe partial class AVEncoder : IAVEncoder, IDisposable
    {
        public bool DebugMode;
        private AVOutputFormat* _OutputFormat;
        private AVFormatContext* _FormatContext;
        /// <summary>
        /// Set only when Init opens the output file itself; it is closed with avio_close in Close
        /// or when the constructor fails.
        /// </summary>
        private AVIOContext* _IOContext;
        private AVCodecContext* _VideoCodecContext;
        private AVCodecContext* _AudioCodecContext;
        private AVStream* _VideoStream;
        private AVStream* _AudioStream;

        /// <summary>
        /// Init sets this from the target's audio codec ID, so any value set before construction is
        /// overwritten.
        /// </summary>
        public bool UseAudio;
        private Target _Target;
        private IOManager _Manager;
        private int FrameSize = 0;

        private AVSampleFormat SampleFormat;
        /// <summary>
        /// The last video pts, in codec time base, used when UseTimeStampsFromInputData is set. It
        /// starts at 0, so a first frame with pts 0 is moved to 1.
        /// </summary>
        private long _LastPTS;
        /// <summary>
        /// Created on the first image whose pixel format differs from the encoder's, then reused
        /// for later images and disposed in Close.
        /// </summary>
        private AVImageConverter _Converter;

        /// <summary>
        /// Read on each AppendChunk; when true, the first call starts the background queue.
        /// </summary>
        public bool Threaded;

        public const AVPixelFormat DefaultVideoPixelFormat = AVPixelFormat.AV_PIX_FMT_YUV420P;
        public const AVPixelFormat DefaultVideoWithAlphaPixelFormat = AVPixelFormat.AV_PIX_FMT_YUVA420P;

        /// <summary>
        /// Chosen by platform byte order, so the image format follows how 32-bit pixels are laid
        /// out in memory on this machine.
        /// </summary>
        public static readonly AVPixelFormat DefaultImagePixelFormat = BitConverter.IsLittleEndian
            ? AVPixelFormat.AV_PIX_FMT_BGRA : AVPixelFormat.AV_PIX_FMT_RGBA;

        /// <summary>
        /// Stays null until the first threaded AppendChunk. A null item dequeued from it ends the
        /// worker loop.
        /// </summary>
        private ProducerQueue<IChunk> _Queue;
        /// <summary>
        /// Becomes null once Close has run.
        /// </summary>
        public AVFormatContext* FormatContext
        {
            get { return _FormatContext; }
        }
        public AVCodecContext* VideoCodecContext
        {
            get { return _VideoCodecContext; }
        }

        public AVStream* VideoStream
        {
            get { return _VideoStream; }
        }

        public Target Target
        {
            get { return _Target; }
        }
        /// <summary>
        /// Opens an encoder writing to filePath, or through manager (an IOManager in write mode)
        /// when one is given; the container comes from target.Format or else from the file name.
        /// With rawInputVideoStream the video is not encoded but remuxed from that stream's
        /// packets (WritePacket), in outputTimeBase or, when that is default, the input's.
        /// </summary>
        public AVEncoder(string filePath, Target target, IOManager manager = null) : this(filePath, target, manager, null, default)
        {
        }

        /// <summary>
        /// MaxBytesAllowed is set before Init, because Init may lower it for VOB output. If opening
        /// or Init throws, the catch frees whatever was already created and rethrows.
        /// </summary>
        public AVEncoder(string filePath, Target target, IOManager manager, AVStream* rawInputVideoStream, AVRational outputTimeBase)
        {
            FilePath = filePath;
            _Target = target;
            _Manager = manager;
            MaxBytesAllowed = long.MaxValue;
            try
            {
                // With a manager, the format context comes from Open, so only the output format is
                // looked up (from the short name and the file name) and attached.
                if (_Manager != null)
                {
                    _FormatContext = _Manager.Open();
                    _OutputFormat = ffmpeg.av_guess_format(target.Format, filePath, null);
                    if (_OutputFormat == null)
                    {
                        throw new Exception($"{this}: no output format for {target.Format}");
                    }
                    _FormatContext->oformat = _OutputFormat;
                }
                else
                {
                    AVFormatContext* context = null;
                    // Without a manager, FFmpeg allocates the context and picks the format from
                    // target.Format or, if that is null, from the file name.
                    AVTools.CheckAVError(ffmpeg.avformat_alloc_output_context2(&context, null, target.Format, filePath), $"cannot create output context for {filePath}", true);
                    _FormatContext = context;
                    _OutputFormat = context->oformat;
                }

                Init(rawInputVideoStream, outputTimeBase);
            }
            catch
            {
                // CloseContext skips null pointers, so a failure before either codec context was
                // stored still cleans up without error.
                CloseContext(_VideoCodecContext, null);
                CloseContext(_AudioCodecContext, null);
                if (_IOContext != null)
                {
                    ffmpeg.avio_close(_IOContext);
                }
                // The manager owns the format context in this case, so it is disposed rather than
                // freed directly.
                if (_Manager != null)
                {
                    _Manager.Dispose();
                }
                else if (_FormatContext != null)
                {
                    ffmpeg.avformat_free_context(_FormatContext);
                }
                _FormatContext = null;
                throw;
            }
        }

        /// <summary>
        /// The order of steps matters: all streams must exist and have their codec parameters
        /// before the file is opened and the header is written, because avformat_write_header reads
        /// every stream.
        /// </summary>
        private void Init(AVStream* rawInputVideoStream, AVRational outputTimeBase)
        {
            // VOB files written straight to disk get the MAXVOBSIZE byte cap that LimitReached
            // checks; VOB output through a manager stays uncapped.
            if (_Target.FileExtension == ".vob" && _Manager == null)
            {
                MaxBytesAllowed = MAXVOBSIZE;
            }

            _VideoCodecContext = null;

            // In raw mode no video codec context is created, so EncodeAVideoFrame returns false
            // and video can only arrive through WritePacket.
            if (rawInputVideoStream != null)
            {
                InitRawOutputStream(rawInputVideoStream, outputTimeBase);
            }
            else
            {
                InitVideoContextNormal();
            }

            UseAudio = _Target.AudioCodecId != AVCodecID.AV_CODEC_ID_NONE;
            if (UseAudio)
            {
                InitAudioContext();
            }

            // Formats with AVFMT_NOFILE do their own I/O, and a pb that is already set (for
            // example by the manager) is kept. Otherwise the path is opened for writing.
            if ((_OutputFormat->flags & ffmpeg.AVFMT_NOFILE) == 0 && _FormatContext->pb == null)
            {
                AVIOContext* io;
                AVTools.CheckAVError(ffmpeg.avio_open(&io, FilePath, ffmpeg.AVIO_FLAG_WRITE), $"cannot open output file {FilePath}", true);
                _FormatContext->pb = _IOContext = io;
            }

            AVDictionary* options = null; // "create" an empty dictionary
            // The flags are joined with '+' into one movflags option. For example, KeyFrame with
            // FastStart gives "frag_keyframe+dash+global_sidx", and EveryFrame without FastStart
            // gives "frag_custom+empty_moov+default_base_moof+skip_trailer".
            var movFlags = new List<string>();
            {
                var fragMode = _Target.Fragment;
                if (fragMode == FragmentationMode.None)
                {
                    if (_Target.FastStart)
                    {
                        movFlags.Add("faststart");
                    }
                }
                else
                {
                    // A mode the switch does not match adds no mode name but still gets dash.
                    string modeName = null;
                    switch (fragMode)
                    {
                        case FragmentationMode.KeyFrame:
                            {
                                modeName = "frag_keyframe";
                                break;
                            }

                        case FragmentationMode.EveryFrame:
                            {
                                modeName = "frag_custom";
                                break;
                            }
                    }

                    if (modeName != null)
                    {
                        movFlags.Add(modeName);
                    }

                    if (fragMode != FragmentationMode.EveryFrame)
                    {
                        movFlags.Add("dash");
                    }
                    else
                    {
                        // With frag_custom a fragment is cut only when the muxer is flushed, which
                        // Flush does. empty_moov writes the moov box with no samples at the start.
                        movFlags.Add("empty_moov");
                        movFlags.Add("default_base_moof");
                        movFlags.Add("skip_trailer");
                    }

                    if (_Target.FastStart)
                    {
                        movFlags.Add("global_sidx");
                    }
                }
            }

            if (movFlags.Count > 0)
            {
                ffmpeg.av_dict_set(&options, "movflags", string.Join("+", movFlags), 0);
            }
            // bufsize and muxrate are passed as muxer options. Entries the muxer does not use stay
            // in the dictionary until it is freed.
            if (_Target.VideoBufferSizeInBits != 0)
            {
                ffmpeg.av_dict_set(&options, "bufsize", _Target.VideoBufferSizeInBits.ToString(), 0);
            }
            if (_Target.MuxRate != 0)
            {
                ffmpeg.av_dict_set(&options, "muxrate", _Target.MuxRate.ToString(), 0);
            }
            
            int ret = ffmpeg.avformat_write_header(_FormatContext, &options);

            // The dictionary is freed before the result is checked, so it is released whatever the
            // check does.
            ffmpeg.av_dict_free(&options);

            AVTools.CheckAVError(ret, "error writing header", true);
        }

        public string FilePath { get; }

        /// <summary>
        /// Reads the file length from disk on each call, so it counts only bytes that have already
        /// reached the file.
        /// </summary>
        public long BytesWritten
        {
            get
            {
                return new FileInfo(FilePath).Length;
            }
        }

        /// <summary>
        /// Sets up a stream that copies packets as they are, with no encoder. The codec tag is
        /// cleared so the muxer picks one that is valid for its own container, instead of keeping
        /// the input container's tag.
        /// </summary>
        private void InitRawOutputStream(AVStream* rawInputVideoStream, AVRational outputTimeBase)
        {
            AVStream* outputVideoStream = AddNewStream();

            AVTools.CheckAVError(ffmpeg.avcodec_parameters_copy(outputVideoStream->codecpar, rawInputVideoStream->codecpar), "error copying codec context", true);

            outputVideoStream->codecpar->codec_tag = 0;
            outputVideoStream->sample_aspect_ratio = rawInputVideoStream->sample_aspect_ratio;

            // The input's r_frame_rate is used for both the real and the average frame rate.
            var rate = rawInputVideoStream->r_frame_rate;
            outputVideoStream->r_frame_rate = rate;
            outputVideoStream->avg_frame_rate = rate;

            // A default AVRational means no time base was given, so the input stream's time base
            // is used.
            outputVideoStream->time_base = outputTimeBase.IsSameAs(new AVRational())
                ? rawInputVideoStream->time_base
                : outputTimeBase;

            _VideoStream = outputVideoStream;
        }

        /// <summary>
        /// Writes the codec extradata to the trace as hex bytes, such as "extra data [3] = 0A FF
        /// 00"; it writes nothing when the size is 0.
        /// </summary>
        public static void DumpExtraData(AVCodecContext* context)
        {
            int size = context->extradata_size;
            if (size == 0)
            {
                return;
            }

            var ba = new byte[size];
            Marshal.Copy((IntPtr)context->extradata, ba, 0, size);
            Trace.WriteLine($"extra data [{size}] = {string.Join(" ", ba.Select(b => b.ToString("X2")))}");
        }


        /// <summary>
        /// When the target has no video codec, InitCodec returns false and no video stream is
        /// added.
        /// </summary>
        private void InitVideoContextNormal()
        {
            var codecId = _Target.VideoCodecId;
            if (!InitCodec(codecId, out AVCodec* codec, out var codecCtx))
            {
                return;
            }

            var stream = AddNewStream();

            // The aspect ratio is set on both the stream and the codec context, because the muxer
            // reads the stream's value and the encoder reads the context's.
            var par = _Target.PixelAspectRatio;
            stream->sample_aspect_ratio = par;
            codecCtx->sample_aspect_ratio = par;

            if (codecCtx->codec_type != AVMediaType.AVMEDIA_TYPE_VIDEO)
            {
                codecCtx->codec_type = AVMediaType.AVMEDIA_TYPE_VIDEO;
            }

            codecCtx->bit_rate = _Target.VideoBitRate;
            {
                var s = _Target.Size;
                codecCtx->width = s.Width;
                codecCtx->height = s.Height;
            }

            // One time base is used for the encoder and for the stream. avformat_write_header may
            // still change the stream's time base, which is why OutputVideoFrame rescales every
            // packet.
            var targetFrameRate = _Target.FrameBase;
            codecCtx->time_base = targetFrameRate;
            stream->time_base = targetFrameRate;

            // A negative GOPSize means the target's default GOP size is used.
            var gop = _Target.GOPSize;
            if (gop < 0)
            {
                gop = _Target.DefaultGOPSize;
            }

            codecCtx->gop_size = gop;

            // A GOP size of 601 or more switches the context to experimental compliance; 600 does
            // not.
            if (gop > 600)
            {
                codecCtx->strict_std_compliance = ffmpeg.FF_COMPLIANCE_EXPERIMENTAL;
            }

            codecCtx->pix_fmt = _Target.EncoderPixelFormat;

            codecCtx->max_b_frames = _Target.BFrames;

            // The global header flag makes the encoder put its headers in extradata, either
            // because the container requires it or because the target forces it.
            if ((_FormatContext->oformat->flags & ffmpeg.AVFMT_GLOBALHEADER) != 0
                || Target.ForceGlobalHeader)
            {
                codecCtx->flags |= ffmpeg.AV_CODEC_FLAG_GLOBAL_HEADER;
            }


            AVDictionary* options = null;

            if (codecId != AVCodecID.AV_CODEC_ID_H264)
            {
                codecCtx->mb_decision = _Target.MacroBlockDecision;
                codecCtx->trellis = _Target.Trellis;
                // The target's codec flags replace the ones set so far, except the GLOBAL_HEADER
                // flag set just above, which the container needs.
                codecCtx->flags = _Target.CodecFlags | (codecCtx->flags & ffmpeg.AV_CODEC_FLAG_GLOBAL_HEADER);
                codecCtx->me_cmp = _Target.FullPixelMotionEstimationComparisonFunction;
                codecCtx->me_sub_cmp = _Target.SubPixelMotionEstimationComparisonFunction;
                codecCtx->rc_max_rate = _Target.VideoMaxBitRate;
                codecCtx->rc_min_rate = _Target.VideoMinBitRate;

                codecCtx->rc_buffer_size = _Target.VideoBufferSizeInBits;

                // A positive QualityScale switches to a fixed quantizer. For q = 2.5,
                // global_quality is (int)(FF_QP2LAMBDA * 2.5), truncated toward zero.
                if (_Target.QualityScale > 0)
                {
                    codecCtx->flags |= ffmpeg.AV_CODEC_FLAG_QSCALE;
                    codecCtx->global_quality = (int)(ffmpeg.FF_QP2LAMBDA * _Target.QualityScale);
                }
            }
            else // H264 options
            {
                // r_frame_rate is a rate in frames per second, while FrameBase serves as the time
                // base, so the rate is set from the reversed base.
                stream->r_frame_rate = _Target.FrameBase.Reverse();

                codecCtx->profile = ffmpeg.FF_PROFILE_H264_MAIN;

                // Options are set on the H264 encoder's private data; an unknown key or a bad
                // value throws.
                // A raw stream has no header of its own, so the global headers are also repeated
                // in-band, or the file cannot be decoded.
                if (Target.ForceGlobalHeader)
                {
                    AVTools.CheckAVError(ffmpeg.av_opt_set(codecCtx->priv_data, "x264-params", "repeat-headers=1", 0), "cannot repeat headers", true);
                }

                // Each pair is set by name on the encoder's private options, for example
                // ("preset", "fast").
                if (_Target.Options != null)
                {
                    foreach (var kv in _Target.Options)
                    {
                        var key = kv.Key;
                        var value = kv.Value;
                        AVTools.CheckAVError(ffmpeg.av_opt_set(codecCtx->priv_data, key, value, 0), $"cannot set {key} to {value}", true);
                    }
                }
            }

            // The encoder is opened before its parameters are copied to the stream, because
            // opening can fill in the extradata that the global header needs.
            int result = ffmpeg.avcodec_open2(codecCtx, codec, &options);
            ffmpeg.av_dict_free(&options);

            AVTools.CheckAVError(result, $"cannot open encoder codec {codecId}", true);

            Debug.Assert(codecCtx->codec == codec, "codecCtx->codec == codec");
            AVTools.CheckAVError(ffmpeg.avcodec_parameters_from_context(stream->codecpar, codecCtx), "cannot copy parameters from video context to stream", true);

            _VideoStream = stream;
            _VideoCodecContext = codecCtx;
        }

        /// <summary>
        /// Returns false only for AV_CODEC_ID_NONE. Any other failure throws, so a true result
        /// always means both outputs are non-null. AC3 is served by the encoder named "ac3_fixed".
        /// </summary>
        private bool InitCodec(AVCodecID codecId, out AVCodec* codec, out AVCodecContext* codecCtx)
        {
            if (codecId == AVCodecID.AV_CODEC_ID_NONE)
            {
                codec = null;
                codecCtx = null;
                return false;
            }

            if (codecId == AVCodecID.AV_CODEC_ID_AC3)
            {
                codec = ffmpeg.avcodec_find_encoder_by_name("ac3_fixed");
            }
            else
            {
                codec = ffmpeg.avcodec_find_encoder(codecId);
            }

            if (codec == null)
            {
                throw new Exception($"{Info}: cannot find encoder");
            }

            codecCtx = ffmpeg.avcodec_alloc_context3(codec);

            if (codecCtx == null)
            {
                throw new Exception($"{Info}: cannot alloc context");
            }

            if (codecCtx->codec_id != codec->id)
            {
                codecCtx->codec_id = codec->id;
            }

            return true;
        }

        /// <summary>
        /// The stream's id is set to its index, so the first stream added gets id 0, because
        /// nb_streams is 1 at that point.
        /// </summary>
        private AVStream* AddNewStream()
        {
            var stream = ffmpeg.avformat_new_stream(_FormatContext, null);
            if (stream == null)
            {
                throw new Exception($"{Info}: cannot create new stream");
            }

            stream->id = (int)_FormatContext->nb_streams - 1;
            return stream;
        }

        /// <summary>
        /// The steps run in a fixed order. The queue is finished and drained first, so the worker
        /// has encoded every chunk. Then the encoders are flushed, the trailer is written, and only
        /// after that are the codec contexts, the I/O and the format context freed. Returning early
        /// when _FormatContext is null keeps a second call from doing anything.
        /// </summary>
        private void Close()
        {
            if (_FormatContext == null)
            {
                return;
            }

            if (_Queue != null)
            {
                _Queue.FinishEnqueue();
                _Queue.WaitTilEmpty();
                _Queue.Dispose();
                _Queue = null;
            }

            if (_Converter != null)
            {
                _Converter.Dispose();
                _Converter = null;
            }

            while (EncodeAVideoFrame(null, default, false)) ;

            AppendAudioSamplesInternal(null, 0, _AudioSampleFormat);

            while (EncodeAudioFrame(null)) ;

            // The trailer is written while the I/O context is still open, because it writes final
            // data, such as the index, to the output.
            AVTools.CheckAVError(ffmpeg.av_write_trailer(_FormatContext), "error writing trailer", true);

            CloseContext(_VideoCodecContext, "error closing video codec context");
            CloseContext(_AudioCodecContext, "error closing audio codec context");

            if (_IOContext != null)
            {
                AVTools.CheckAVError(ffmpeg.avio_close(_IOContext), "error closing iocontext", true);
                _IOContext = null;
            }

            if (_Manager != null)
            {
                _Manager.Dispose();
                _Manager = null;
            }
            else
            {
                ffmpeg.avformat_free_context(_FormatContext);
            }

            _FormatContext = null;

            // av_frame_free needs the address of a pointer and sets it to null. A local is used
            // for this, and the null value is then stored back in the field.
            var frame = _AudioFrame;
            ffmpeg.av_frame_free(&frame);
            _AudioFrame = frame;

            ffmpeg.av_audio_fifo_free(_AudioFIFO);

            Trace.WriteLine($"encoder {FilePath} frames:{VideoFrameCount} fps:{FramesPerSecond}");
        }

        /// <summary>
        /// Only the local copy is set to null. The caller's field keeps its old pointer, and the
        /// _FormatContext check in Close stops it from being freed twice.
        /// </summary>
        private static void CloseContext(AVCodecContext* context, string message)
        {
            if (context != null)
            {
                ffmpeg.avcodec_free_context(&context);
            }
        }

        /// <summary>
        /// In threaded mode a clone is queued, so the caller may dispose its chunk right away. A
        /// null chunk is queued as null, which stops the worker. In direct mode a null chunk is
        /// ignored.
        /// </summary>
        public void AppendChunk(IChunk chunk)
        {
            if (Threaded)
            {
                if (_Queue == null)
                {
                    StartQueue();
                }

                if (chunk is AVImage image && image.Frame == null)
                {
                    Trace.WriteLine($"null image frame in appendchunk for {this}");
                }
                _Queue.Enqueue(chunk?.Clone());
            }
            else
            {
                if (chunk != null)
                {
                    AppendChunkInternal(chunk);
                }
            }
        }

        private void StartQueue()
        {
            _Queue = new ProducerQueue<IChunk>();
            Tools.StartBackgroundThread($"encoder start queue {this}", EncodeThreaded);
        }

        /// <summary>
        /// Blocks on Dequeue and encodes the chunks in arrival order. It disposes each clone after
        /// use and returns when it dequeues null.
        /// </summary>
        private void EncodeThreaded()
        {
            while (true)
            {
                IChunk chunk = null;
                chunk = _Queue.Dequeue();

                if (chunk == null)
                {
                    break;
                }

                AppendChunkInternal(chunk);
                chunk.Dispose();
            }
        }

        public string Info; // nice output info for exceptions
        /// <summary>
        /// Builds text such as "encoder &lt;hash&gt; &lt;Info&gt; &lt;path&gt; &lt;size&gt;
        /// &lt;aspect&gt;", leaving out each part that is null.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("encoder " + GetHashCode());
            if (Info != null)
            {
                sb.Append(" " + Info);
            }
            if (FilePath != null)
            {
                sb.Append(" " + FilePath);
            }
            if (_Target != null)
            {
                sb.Append(" " + _Target.Size + " " + _Target.PixelAspect);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Chunks that are neither images nor samples are silently ignored.
        /// </summary>
        private void AppendChunkInternal(IChunk chunk)
        {
            switch (chunk)
            {
                case AVImage image:
                    AppendImage(image);
                    break;

                case AVSamples samples:
                    // The length in units is used as the sample count, narrowed to int.
                    AppendAudioSamples(samples.Samples, (int)samples.LengthInUnits);
                    break;
            }
        }

        /// <summary>
        /// Turns the image into a frame the encoder accepts: it converts the pixel format, places
        /// the image on a frame of the target size, sets the pts, then encodes. Only the temporary
        /// images made here are disposed; the caller's image never is.
        /// </summary>
        private void AppendImage(AVImage image)
        {
            var needsDispose = false;
            var pixelFormat = image.PixelFormat;

            // YUVA420P has the same first three planes as YUV420P. When the target is yuv420p,
            // such an image is therefore encoded without conversion, and its alpha plane is not
            // read.
            if (pixelFormat == DefaultVideoWithAlphaPixelFormat)
            {
                // use yuv420p instead
                pixelFormat = DefaultVideoPixelFormat;
            }

            if (pixelFormat != _Target.EncoderPixelFormat)
            {
                if (_Converter == null)
                {
                    _Converter = new AVImageConverter();
                }

                var converted = new AVImage(image.Size, _Target.EncoderPixelFormat);
                _Converter.Convert(image, converted);
                CopyImportantMetaData(image, converted);
                converted.Location = image.Location;
                image = converted;
                needsDispose = true;
            }

            // An image that is smaller or offset is drawn at its Location onto a cleared frame of
            // the target size. For example, a 320x240 image at (10,20) lands inside a 720x576
            // frame.
            if (image.Size != _Target.Size || image.Location != Point.Empty)
            {
                var sameSize = new AVImage(_Target.Size, _Target.EncoderPixelFormat);
                sameSize.Clear();
                VideoFilter.Overlay(sameSize.Frame, image.Frame, sameSize.Frame, image.Size.Width, image.Size.Height, image.Location.X, image.Location.Y,
                    100);
                CopyImportantMetaData(image, sameSize);
                if (needsDispose)
                {
                    image.Dispose();
                }

                image = sameSize;
                needsDispose = true;
            }

            var frame = image.Frame;

            // An image that carries a codec ID holds data that is already encoded. It must match
            // the target codec, and it takes the raw path in EncodeAVideoFrame.
            if (image.CodecID != AVCodecID.AV_CODEC_ID_NONE && image.CodecID != _Target.VideoCodecId)
            {
                throw new Exception($"non matching image codec {image.CodecID} and encoder codec {_Target.VideoCodecId}");
            }

            if (frame == null)
            {
                throw new Exception("null frame in appendimage");
            }

            // The timestamp comes from the frame's pts or, if that is missing, from the image
            // position. It is rescaled from the image's time base to the codec's and kept strictly
            // increasing: with _LastPTS at 10, an incoming 10 becomes 11.
            if (UseTimeStampsFromInputData)
            {
                var ts = frame->pts;
                if (ts == ffmpeg.AV_NOPTS_VALUE)
                {
                    ts = image.PositionInUnits;
                }

                if (ts != ffmpeg.AV_NOPTS_VALUE)
                {
                    ts = _VideoCodecContext->time_base.RescaleWithoutRoundingFrom(ts, image.TimeBase);
                    if (ts <= _LastPTS)
                    {
                        Trace.WriteLine("  increasing pts to avoid duplicated pts");
                        ts = _LastPTS + 1;
                    }

                    _LastPTS = ts;
                    frame->pts = ts;
                }
            }

            EncodeAVideoFrame(frame, image.WallClock, image.CodecID != AVCodecID.AV_CODEC_ID_NONE);
            if (needsDispose)
            {
                image.Dispose();
            }
        }

        private static void CopyImportantMetaData(AVImage source, AVImage dest)
        {
            dest.CopyPositionFrom(source);
            dest.Frame->sample_aspect_ratio = source.Frame->sample_aspect_ratio;
        }

        public int VideoFrameCount
        {
            get { return _VideoFrameCount; }
        }

        /// <summary>
        /// Counts video packets written or handed to OnPacketEncoded, not frames sent to the
        /// encoder.
        /// </summary>
        private int _VideoFrameCount;
        /// <summary>
        /// The index of the next frame. It is used for generated timestamps and advances once per
        /// prepared frame, even when input timestamps are used.
        /// </summary>
        private long NextFrameNo;

        /// <summary>
        /// Set on the first call to EncodeAVideoFrame and used by FramesPerSecond.
        /// </summary>
        private DateTime StartTime;
        private DateTime LastTime;
        /// <summary>
        /// When set, each encoded video packet goes to this callback instead of the file, and the
        /// callback's Packet takes the native packet.
        /// </summary>
        public Action<Packet> OnPacketEncoded;
        public bool AutoChoosePictType;

        /// <summary>
        /// Averages over the time since the first frame: 250 frames in 10 seconds gives 25. Before
        /// any frame the count is 0, so it returns 0.
        /// </summary>
        public double FramesPerSecond
        {
            get
            {
                var unrounded = (DateTime.UtcNow - StartTime).TotalSeconds;
                if (unrounded != 0)
                {
                    return VideoFrameCount / unrounded;
                }
                return 1.0;
            }
        }

        /// <summary>
        /// Returns false when there is no codec context, when the encoder or muxer reaches EOF, or
        /// when an exception is thrown; exceptions are logged, not rethrown. In the raw path,
        /// linesize[0] is used as the byte length of the encoded data in data[0].
        /// </summary>
        private bool EncodeAVideoFrame(AVFrame* frame, DateTime wallClock, bool rawData = false)
        {
            try
            {
                var context = _VideoCodecContext;
                if (context == null)
                {
                    return false;
                }

                if (StartTime == DateTime.MinValue)
                {
                    StartTime = DateTime.UtcNow;
                }

                if (!rawData)
                {
                    if (frame != null)
                    {
                        PrepareFrameForOutput(frame);
                    }
                    return OutputVideoFrame(frame, wallClock);
                }
                else
                {
                    // packet is written raw, without any applying of the codec context
                    var packet = ffmpeg.av_packet_alloc();
                    // The raw packet is marked as a key frame, and dts is set equal to pts,
                    // because the raw path does no frame reordering.
                    try
                    {
                        var size = frame->linesize[0];
                        ffmpeg.av_new_packet(packet, size);
                        packet->flags |= ffmpeg.AV_PKT_FLAG_KEY;
                        packet->stream_index = _VideoStream->index;
                        AVTools.MemCopy(packet->data, frame->data[0], size);
                        // Run after the copy so the frame gets its pts and duration, and
                        // NextFrameNo advances, before the packet's timestamps are taken from it.
                        PrepareFrameForOutput(frame);
                        packet->pts = frame->pts;
                        packet->dts = frame->pts;
                        if (!WriteEncodedPacket(packet))
                        {
                            return false;
                        }

                        _VideoFrameCount++;
                    }
                    finally
                    {
                        AVExtensions.AVPacketFree(packet);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"error appending video frame: {ex}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends one frame, or null to drain, then takes packets until the encoder asks for more
        /// input. EAGAIN or EOF from sending is not an error. EOF while receiving means the encoder
        /// is fully drained, so it returns false.
        /// </summary>
        private bool OutputVideoFrame(AVFrame* frame, DateTime wallClock)
        {
            AVPacket* packet = ffmpeg.av_packet_alloc();
            try
            {
                var videoCodecContext = _VideoCodecContext;
                var outputVideoStream = _VideoStream;

                // Clearing the picture type lets the encoder choose it. With a GOP size of 0,
                // every frame is forced to be intra.
                if (AutoChoosePictType && frame != null)
                {
                    frame->pict_type = AVPictureType.AV_PICTURE_TYPE_NONE;

                    if (videoCodecContext->gop_size == 0)
                    {
                        frame->pict_type = AVPictureType.AV_PICTURE_TYPE_I;
                    }
                }

                int ret = ffmpeg.avcodec_send_frame(videoCodecContext, frame);
                if (!AVTools.ResultIsTryAgain(ret) && !AVTools.ResultIsEOF(ret))
                {
                    AVTools.CheckAVError(ret, Info + ": error sending video frame", true);
                }
                while (true)
                {
                    ret = ffmpeg.avcodec_receive_packet(videoCodecContext, packet);
                    if (AVTools.ResultIsTryAgain(ret))
                    {
                        break;
                    }
                    if (AVTools.ResultIsEOF(ret))
                    {
                        return false;
                    }
                    
                    AVTools.CheckAVError(ret, Info + ": error receiving video packet", true);

                    // Some encoders (libx264) leave the duration out; the muxer needs it for the
                    // last frame.
                    if (packet->duration <= 0)
                    {
                        packet->duration = videoCodecContext->time_base.RescaleFrom(1, _Target.FrameBase);
                    }
                    // The stream's time base may differ from the codec's. For example, going from
                    // 1/25 to 1/12800, a pts of 3 becomes 1536.
                    ffmpeg.av_packet_rescale_ts(packet, videoCodecContext->time_base, outputVideoStream->time_base);
                    packet->stream_index = outputVideoStream->index;
                    if (OnPacketEncoded != null)
                    {
                        OnPacketEncoded(new Packet(packet, _VideoStream->time_base, wallClock));
                        // The packet now belongs to the callback's Packet, so the next one is
                        // received into a new packet.
                        packet = ffmpeg.av_packet_alloc();
                    }
                    else
                    {
                        if (!WriteEncodedPacket(packet))
                        {
                            return false;
                        }
                    }

                    _VideoFrameCount++;
                }
            }
            finally
            {
                // Frees the current packet. After a callback this is the fresh, unused packet, not
                // the one the callback received.
                if (packet != null)
                {
                    AVExtensions.AVPacketFree(packet);
                }
            }

            return true;
        }

        /// <summary>
        /// With generated timestamps, the pts is the frame number rescaled from FrameBase to the
        /// codec time base. When the two are equal, the pts is simply 0, 1, 2 and so on.
        /// </summary>
        private void PrepareFrameForOutput(AVFrame* frame)
        {
            if (!UseTimeStampsFromInputData)
            {
                frame->pts = _VideoCodecContext->time_base.RescaleFrom(NextFrameNo, _Target.FrameBase);
            }

            // Each frame lasts one frame of the target; a decoded picture carries its source's
            // duration, in the source's time base.
            frame->duration = _VideoCodecContext->time_base.RescaleFrom(1, _Target.FrameBase);
            NextFrameNo++;
        }

        /// <summary>
        /// write a packet of data to the file
        /// </summary>
        /// <param name="packet">the packet to write</param>
        /// <returns>true if continuing, false for eof</returns>
        private bool WriteEncodedPacket(AVPacket* packet)
        {
            // av_interleaved_write_frame buffers the packet to order it among streams and takes
            // over its data, leaving the packet reset. EAGAIN is only logged and treated as a
            // reason to carry on.
            int ret = ffmpeg.av_interleaved_write_frame(_FormatContext, packet);
            if (AVTools.ResultIsEOF(ret))
            {
                return false;
            }
            if (AVTools.ResultIsTryAgain(ret))
            {
                Debug.WriteLine($"{Info}: eagain in encoder?");
            }
            else
            {
                AVTools.CheckAVError(ret, $"{Info}: error writing frame for stream {packet->stream_index} pts:{packet->pts} dts:{packet->dts} size:{packet->size} dur:{packet->duration}", true);
            }
            return true;
        }

        /// <summary>
        /// Assumes 2-byte S16 samples, so stereo gives 4 bytes. It needs the audio codec context to
        /// exist.
        /// </summary>
        public int BytesPerSampleWithChannels
        {
            get
            {
                return 2 * _AudioCodecContext->ch_layout.nb_channels;
            }
        }

        /// <summary>
        /// Passed in Close's final call that flushes audio samples.
        /// </summary>
        private AVSampleFormat _AudioSampleFormat = AVSampleFormat.AV_SAMPLE_FMT_S16;
        private AVAudioFifo* _AudioFIFO;
        private AVFrame* _AudioFrame;
        public long AudioFrameCount;
        private bool HasAudioData;
        private bool WroteAtLeastOneAudioPacket;

        /// <summary>
        /// Interleaved S16 data has one buffer, so the pointer is wrapped as a one-entry plane
        /// array. The local stays valid for the whole call.
        /// </summary>
        public void AppendAudioSamples(short* samples, int sampleCount)
        {
            void* abufs = samples;
            AppendAudioSamplesInternal(&abufs, sampleCount, AVSampleFormat.AV_SAMPLE_FMT_S16);
        }

        /// <summary>
        /// Planar float data has one pointer per channel.
        /// </summary>
        public void AppendAudioSamplesPlanar(float** samplesPlanar, int sampleCount)
        {
            AppendAudioSamplesInternal((void**)samplesPlanar, sampleCount, AVSampleFormat.AV_SAMPLE_FMT_FLTP);
        }

        /// <summary>
        /// Encoders with the delay capability hold frames back and release them only when sent
        /// null.
        /// </summary>
        private static bool HasCodecCapDelay(AVCodecContext* context)
        {
            return (context->codec->capabilities & ffmpeg.AV_CODEC_CAP_DELAY) != 0;
        }

        /// <summary>
        /// Dividing by 32767 maps 32767 to 1.0 and -32768 to slightly below -1.0.
        /// </summary>
        public static float S16ToFltSample(short sample)
        {
            return sample / 32767.0f;
        }

        private bool _Disposed;

        /// <summary>
        /// If Close throws, _Disposed stays false, so a later Dispose call runs Close again.
        /// </summary>
        public void Dispose()
        {
            if (!_Disposed)
            {
                Close();
                _Disposed = true;
            }
        }

        /// <summary>
        /// Decides whether timestamps come from the input or are generated, in AppendImage,
        /// PrepareFrameForOutput and WritePacket.
        /// </summary>
        public bool UseTimeStampsFromInputData;
        /// <summary>
        /// The next pts, in the video stream's time base, that WritePacket gives when it generates
        /// timestamps.
        /// </summary>
        private long GeneratedTimeStampInUnits;
        private const long MAXVOBSIZE = 1048576000L;
        private long MaxBytesAllowed;

        /// <summary>
        /// True only when a cap is set and the file on disk is already larger than it.
        /// </summary>
        public bool LimitReached
        {
            get
            {
                return MaxBytesAllowed != long.MaxValue && BytesWritten > MaxBytesAllowed;
            }
        }

        /// <summary>
        /// Writing null to av_interleaved_write_frame empties the interleaving buffer.
        /// av_write_frame with null flushes the muxer, which cuts a fragment under frag_custom.
        /// </summary>
        public void Flush()
        {
            AVTools.CheckAVError(ffmpeg.av_interleaved_write_frame(_FormatContext, null), $"{Info}: error flushing", true);
            ffmpeg.av_write_frame(_FormatContext, null);
        }

        public bool DebugPackets;

        /// <summary>
        /// Works on a clone, so the caller's packet keeps its own timestamps. When generating
        /// timestamps with a FrameBase of 1/25 and a stream time base of 1/90000, each duration is
        /// 3600, so the pts values run 0, 3600, 7200.
        /// </summary>
        public long WritePacket(Packet queuePacket)
        {
            var ap = queuePacket.AVPacket;
            var sourceTimeBase = queuePacket.TimeBase;
            var destTimeBase = _VideoStream->time_base;

            var dap = ffmpeg.av_packet_clone(ap);
            try
            {
                if (!UseTimeStampsFromInputData)
                {
                    var dur = destTimeBase.RescaleFrom(1, Target.FrameBase);
                    dap->pts = GeneratedTimeStampInUnits;
                    dap->dts = GeneratedTimeStampInUnits;
                    dap->duration = dur;
                    GeneratedTimeStampInUnits += dur;
                }
                else
                {
                    if (ap->pts != ffmpeg.AV_NOPTS_VALUE)
                    {
                        dap->pts = ffmpeg.av_rescale_q(ap->pts, sourceTimeBase, destTimeBase);
                    }

                    if (ap->dts != ffmpeg.AV_NOPTS_VALUE)
                    {
                        dap->dts = ffmpeg.av_rescale_q(ap->dts, sourceTimeBase, destTimeBase);
                    }

                    // A duration of 0 is counted as one source tick before rescaling. Going from
                    // 1/1000 to 1/90000, that gives 90.
                    long dur = (long)ap->duration;
                    if (dur != ffmpeg.AV_NOPTS_VALUE)
                    {
                        if (dur == 0)
                        {
                            dur = 1;
                        }
                        dap->duration = (int)ffmpeg.av_rescale_q(dur, sourceTimeBase, destTimeBase);
                    }
                }
                dap->stream_index = _VideoStream->index;

                if (DebugPackets)
                {
                    Trace.WriteLine($"{Info} writepacket pts:{ap->pts} dts:{ap->dts} dur:{ap->duration} tb:{sourceTimeBase} " +
                                    $"=> pts:{dap->pts} dts:{dap->dts} dur:{dap->duration} tb:{destTimeBase}");
                }
                // This returns the pts after rescaling, in the video stream time base, taken
                // before the muxer resets the packet.
                var pts = dap->pts;
                WriteEncodedPacket(dap);
                return pts;
            }
            finally
            {
                // Frees the clone, which the muxer has already emptied.
                AVExtensions.AVPacketFree(dap);
            }
        }
    }
}
