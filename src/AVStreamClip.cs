/*
 * Plays one stream of a source file as a clip. The first render opens an AVDecoder, seeks once to
 * the requested clock and then reads decoded chunks forward to serve RenderImage and
 * RenderSamples. Both render paths use _CurrentChunk as the decoder's read cursor. RenderImage
 * also caches the last frame in _LastImage, and RenderSamples converts the chunk that covers the
 * clock to the target channel count. An image clock earlier than the previous one drops the
 * cursor, so the next call seeks again. ReleaseDecoder, reached from Deactivate, disposes the
 * decoder, input stream and chunks, and Clone clears them so each copy opens its own decoder.
 */
using System;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using FFmpeg.AutoGen;

namespace ALBELOR.AV
{
    [JsonObject(MemberSerialization.OptIn)]
    public class AVStreamClip : SimpleClip, IStreamProvidable
    {
        /// <summary>
        /// When set, OpenDecoder builds an IOManager that reads the raw clip's path through the
        /// Stream this function returns. When it is null, no IOManager is passed.
        /// </summary>
        [IgnoreInTypeCheck]
        [JsonIgnore]
        public Func<string, Stream> OpenStreamForPath { private get; set; }

        [IgnoreInTypeCheck]
        private AVDecoder _Decoder;

        [IgnoreInTypeCheck]
        public RawClip RawClip;

        [IgnoreInTypeCheck]
        private StreamInfo StreamInfo;

        [IgnoreInTypeCheck]
        [JsonIgnore]
        private Stream InputStream;

        /// <summary>
        /// The chunk the decoder returned most recently. Null means no seek has happened yet, or a
        /// reset has occurred, and the next render calls InitialSeek.
        /// </summary>
        [IgnoreInTypeCheck]
        private IChunk _CurrentChunk;

        /// <summary>
        /// Together with LastErrorInSeconds, this carries state between calls to
        /// GetErrorAdjustedClockInUnits.
        /// </summary>
        [IgnoreInTypeCheck]
        private double LastClockInSeconds;

        [IgnoreInTypeCheck]
        private double LastErrorInSeconds;



        /// <summary>
        /// The clock of the last delivered image. Its initial 0 turns off backward-seek detection
        /// on the first call.
        /// </summary>
        [IgnoreInTypeCheck]
        private double _LastClock = 0;

        [IgnoreInTypeCheck]
        private double _LastPosInSeconds;

        [IgnoreInTypeCheck]
        private long _LastPosInUnits;

        [IgnoreInTypeCheck]
        private AVImage _LastImage;

        /// <summary>
        /// The rounding difference between the requested clock and the time-base position used for
        /// the initial seek. It is added to later image clocks so they line up with that seek.
        /// </summary>
        [IgnoreInTypeCheck]
        private double ClockOffsetToParentInSeconds;

        public bool FieldsAsFrames = false;

        public bool UpsideDown;

        /// <summary>
        /// Makes backward seeks trace only once, unless DebugMode is on.
        /// </summary>
        private bool FirstBackward = true;

        [IgnoreInTypeCheck]
        public override bool HasVideo => this.StreamInfo.MediaType == AVMediaType.AVMEDIA_TYPE_VIDEO;

        [IgnoreInTypeCheck]
        public override bool HasAudio => this.StreamInfo.MediaType == AVMediaType.AVMEDIA_TYPE_AUDIO;

        /// <summary>
        /// The clip spans 0 to the raw clip's length, and a null streamInfo throws.
        /// </summary>
        public AVStreamClip(RawClip rawclip, StreamInfo streamInfo) : base(0, rawclip.LengthInSeconds)
        {
            this.RawClip = rawclip;
            this.StreamInfo = streamInfo ?? throw new ArgumentNullException("streamInfo");
        }

        private bool NextChunk(Func<IChunk, bool> selector)
        {
            this._CurrentChunk = this._Decoder.ReadAndDecode(selector);
            return this._CurrentChunk != null;
        }

        /// <summary>
        /// Idempotent, because an open decoder is returned as-is. A missing Target is created with
        /// the raw clip's decoded size, and a pixel format of NONE falls back to YUV420P.
        /// </summary>
        public unsafe AVDecoder OpenDecoder()
        {
            if (this._Decoder != null)
                return this._Decoder;

            if (this.Target == null)
                this.Target = new Target() { Size = this.RawClip.DecodedSize };

            var format = this.Target.PixelFormat;

            if (format == AVPixelFormat.AV_PIX_FMT_NONE)
                format = AVPixelFormat.AV_PIX_FMT_YUV420P;

            var flags = AVDecoder.Flags.ThrowOnError;
            flags |= AVDecoder.Flags.Deinterlace;
            if (this.FieldsAsFrames)
                flags |= AVDecoder.Flags.DecodeForSlowmotion;
            if (this.UpsideDown)
                flags |= AVDecoder.Flags.UpsideDown;

            var path = this.RawClip.FilePath;

            // The lambda stores the stream it opens in InputStream, so ReleaseDecoder can dispose
            // it later.
            var ioManager = this.OpenStreamForPath == null ? null : new IOManager(IOModes.Read, (_) => new AVStreamMapper(this.InputStream = this.OpenStreamForPath(path)));

            // The layout lives on the stack and is handed to the decoder by pointer.
            var channelLayout = new AVChannelLayout();
            this.Target.FillChannelLayout(&channelLayout);

            this._Decoder = new AVDecoder(path, this.StreamInfo, StreamFlags.All
                 , flags, format, this.Target.Size, this.Target.SampleFormat, this.Target.SampleRate,
                 &channelLayout
                 , null, ioManager);

            // Debug mode is copied upward from the decoder to the clip.
            if (this._Decoder.DebugMode)
                this.DebugMode = true;

            return this._Decoder;
        }

        public override string ToString()
        {
            return $"{base.ToString()} {this.RawClip?.FileName} {this.StreamInfo?.MediaType}";
        }

        public override unsafe AVSamples RenderSamples(double clock)
        {
            // Clocks outside the clip return null without touching the decoder.
            if (clock < 0 || clock >= this.Length)
            {
                return null;
            }

            var seeked = _CurrentChunk == null;
            if (seeked)
            {
                if (!InitialSeek(clock))
                {
                    return null;
                }
            }

            // Uses the rounding-compensated clock rather than a plain conversion, so that
            // consecutive calls land on consecutive sample positions.
            var sampleclock = this.GetErrorAdjustedClockInUnits(clock);

            // snr tracks the position just after the last samples delivered, used to tolerate
            // overlapping chunks. Right after the initial seek nothing is delivered yet, so a first
            // chunk that starts after the clock leaves a gap that is bridged like any other.
            var snr = seeked ? Math.Min(sampleclock, this._CurrentChunk.PositionInUnits) : this._CurrentChunk.PositionInUnits;

            while (true)
            {
                var sample = (AVSamples)_CurrentChunk;

                var snp = sample.PositionInUnits;
                var snl = sample.LengthInUnits;

                var minpos = Math.Min(snr, snp);

                var maxpos = snp + snl;
                // A clock before both the delivered end and the chunk start has no data, so the
                // method returns null.
                if (sampleclock < minpos)
                    return null;

                // The chunk covers the clock. With snp 1000, snl 1024 and sampleclock 1500,
                // startoffset is 500 and count is 524. snr then moves to 2024, the chunk end.
                if (sampleclock < maxpos)
                {
                    var startoffset = sampleclock - snp;
                    int count = (int)(snl - startoffset);

                    // The clock lies before the chunk start, in a gap after snr. The samples from
                    // the chunk start up to the gap's size are delivered: clock 990 against snp
                    // 1000 gives 10 samples, capped at snl.
                    if (startoffset < 0)
                    {
                        count = (int)-startoffset;
                        if (count > 1)
                            Trace.WriteLine($"audio overlap @{sampleclock} [{snp}:{snl}] {count}");
                        if (count > snl)
                            count = (int)snl;
                        startoffset = 0;
                        snr = snp;
                    }
                    else
                        snr = sampleclock + count;

                    // Samples are interleaved, so the frame offset is multiplied by the channel
                    // count to give a value offset.
                    var offset = startoffset * sample.ChannelsPerSample;
                    var source = sample.Samples + offset;
                    return RechannelSamples(source, count, sample);
                }

                // The clock is past this chunk. The delivered end moves to the chunk's end, and
                // the next chunk is decoded with no selector.
                snr = maxpos;
                this.ReleaseCurrentChunk();
                this._CurrentChunk = this._Decoder.ReadAndDecode(null);
                if (this._CurrentChunk == null)
                    return null;
            }
        }

        /// <summary>
        /// If the chunk is also the cached image, the cache is cleared first, so the same object is
        /// not disposed again later through _LastImage.
        /// </summary>
        private void ReleaseCurrentChunk()
        {
            if (_CurrentChunk != null)
            {
                if (this._LastImage == this._CurrentChunk)
                {
                    this._LastImage = null;
                }
                _CurrentChunk.Dispose();
                _CurrentChunk = null;
            }
        }

        /// <summary>
        /// Converts count interleaved 16-bit frames into a new AVSamples in the target format.
        /// Equal channel counts are copied as bytes, mono becomes stereo by duplicating each value,
        /// and extra input channels are dropped per frame. Any other upmix throws.
        /// </summary>
        private unsafe AVSamples RechannelSamples(short* source, int count, AVSamples samples)
        {
            if (count < 0)
                return null;

            var outChannels = this.Target.Channels;
            // Two bytes per value, matching the 16-bit samples this class reads.
            var outChannelsBytes = outChannels * 2;

            AVChannelLayout channelLayout = default(AVChannelLayout);
            this.Target.FillChannelLayout(&channelLayout);

            var outSample = new AVSamples(this.Target.SampleFormat, this.Target.SampleRate, &channelLayout, count, this.TimeBase);
            var dest = outSample.Samples;
            var inChannels = samples.ChannelsPerSample;
            if (inChannels == outChannels)
            {
                AVTools.MemCopy((byte*)dest, (byte*)source, count * outChannelsBytes);
            }
            else if (inChannels < outChannels)
            {
                if (inChannels == 1 && outChannels == 2)
                {
                    while (count-- > 0)
                    {
                        var sample = *source++;
                        *dest++ = sample;
                        *dest++ = sample;
                    }
                }
                else
                {
                    throw new Exception($"unsupported channel transform {samples.ChannelsPerSample}->{outChannels}");
                }
            }
            else
            {
                // Keeps the first outChannels values of each frame and skips the rest. For 6
                // inputs and 2 outputs, 4 values are skipped after each pair.
                var skip = inChannels - outChannels;
                while (count-- > 0)
                {
                    var ch = outChannels;
                    while (ch-- > 0)
                    {
                        *dest++ = *source++;
                    }

                    source += skip;
                }
            }

            return outSample;
        }

        /// <summary>
        /// Converts a clock in seconds to time-base units and feeds the rounding error of the
        /// previous conversion into this one, so steady steps do not drift. The step since the
        /// previous clock is multiplied by 100 and converted. A backward step, or a result above
        /// 120, resets the error that is carried forward.
        /// </summary>
        private long GetErrorAdjustedClockInUnits(double clock)
        {
            var clockDiff = (clock - this.LastClockInSeconds) * 100;
            var timeDiff = this.TimeBase.ScaleFromDouble(clockDiff);
            if (timeDiff < 0 || timeDiff > 120)
                this.LastErrorInSeconds = 0;

            // The previous error is subtracted before rounding, and the new error is the
            // difference between the clock and the rounded value converted back.
            var sampleclock = this.TimeBase.ScaleFromDouble(clock - this.LastErrorInSeconds);
            var recalclock = this.TimeBase.ScaleToDouble(sampleclock);
            var error = clock - recalclock;
            this.LastErrorInSeconds = error;
            this.LastClockInSeconds = clock;
            return sampleclock;
        }

        /// <summary>
        /// Opens the decoder if needed and rounds the clock to the clip's time base. It records the
        /// rounding difference and seeks to the rounded time, which also returns the first chunk
        /// read.
        /// </summary>
        private bool InitialSeek(double clock)
        {
            this.OpenDecoder();
            if (this.DebugMode)
                this._Decoder.DebugMode = true;
            var clockunits = this.TimeBase.ScaleFromDouble(clock);
            var initialseek = this.TimeBase.ScaleToDouble(clockunits);
            this.ClockOffsetToParentInSeconds = initialseek - clock;
            if (this.DebugMode)
                Trace.WriteLine($"initial seek:{clock} clipclock:{initialseek} {this}");
            this._CurrentChunk = this._Decoder.SeekAndRead(initialseek);
            return this._CurrentChunk != null;
        }

        public override unsafe AVImage RenderImage(double clock)
        {

            // An invalid time base is replaced by the raw clip's frame base before any conversion
            // that needs it.
            if (!this.TimeBase.IsValid())
            {
                this.TimeBase = this.RawClip.FrameBase;
                Trace.WriteLine($"invalid timebase in {this}, corrected to framebase {TimeBase}");
            }

            // backward seek?
            if (this._LastClock > 0 && clock < this._LastClock)
            {
                if (this.FirstBackward || this.DebugMode)
                {
                    Trace.WriteLine($"backward seek detected in {this}: {clock} < {this._LastClock}, resetting");
                    this.FirstBackward = false;
                }
                ReleaseCurrentChunk();

                // Clearing these makes the error-adjusted clock start fresh after the re-seek.
                this.LastErrorInSeconds = 0;
                this.LastClockInSeconds = 0;
            }

            if (_CurrentChunk == null)
            {
                if (!InitialSeek(clock))
                {
                    Trace.WriteLine($"no initial seek to {clock}/{Length} {ToString()}");
                    return null;
                }
            }

            // The target is expressed in the chunk's own time base and shifted by the initial-seek
            // offset.
            var wantedSeconds = clock + this.ClockOffsetToParentInSeconds;
            var wantedTimeBase = this._CurrentChunk.TimeBase;
            var wantedPosInUnits = wantedTimeBase.ScaleFromDouble(wantedSeconds);
            PositionChunk wantedPosChunk = new PositionChunk(wantedPosInUnits, wantedTimeBase);


            while (true)
            {
                var bounds = this._CurrentChunk as AVImage;
                if (bounds == null)
                    throw new Exception($"expected an image in {this} but got {_CurrentChunk}");

                // Stops at the first image that has data and does not start before the target.
                if (bounds.HasData && bounds.ComparePositionTo(wantedPosChunk) >= 0)
                    break;

                ReleaseCurrentChunk();

                // The selector lets the decoder skip chunks that start before the target. The
                // method returns null when decoding ends.
                if (!NextChunk((chunk) => (chunk.ComparePositionTo(wantedPosChunk) >= 0)))
                    return null;
            }

            if (_DebugMode)
            {
                Trace.WriteLine($"clock:{clock} inunits:{TimeBase.ScaleFromDouble(clock)}");
            }



            // Disposes the previous cached frame unless it is the very frame being kept.
            if (this._LastImage != null && this._LastImage != this._CurrentChunk)
            {
                this._LastImage.Dispose();
            }

            this._LastImage = (AVImage)this._CurrentChunk;
            this._LastClock = clock;
            this._LastPosInSeconds = this._CurrentChunk.PositionInSeconds;
            this._LastPosInUnits = this._CurrentChunk.PositionInUnits;
            // Hands out a separate AVImage object built from the cached one and tagged with its
            // Id.
            return new AVImage(this._LastImage) { Info = $"ref:{this._LastImage.Id} {this}" };

        }

        /// <summary>
        /// Releases the decoder before the input stream that feeds it, then the chunks.
        /// </summary>
        public void ReleaseDecoder()
        {
            if (this._Decoder != null)
            {
                this._Decoder.Dispose();
                this._Decoder = null;
            }

            if (this.InputStream != null)
            {
                this.InputStream.Dispose();
                this.InputStream = null;
            }

            this.ReleaseCurrentChunk();

            if (this._LastImage != null)
            {
                this._LastImage.Dispose();
                this._LastImage = null;
            }
        }

        public override Clip Clone()
        {
            // The base clone copies every field, so all native handles are cleared here. Otherwise
            // the copy and the original would share, and both dispose, one decoder and frame.
            var clone = (AVStreamClip)base.Clone();
            clone._LastImage = null;
            clone._CurrentChunk = null;
            clone._Decoder = null;
            clone.InputStream = null;
            return clone;
        }

        public override void Deactivate()
        {
            base.Deactivate();
            ReleaseDecoder();
        }
    }
}
