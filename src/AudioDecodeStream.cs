using System;
using FFmpeg.AutoGen;

namespace ALBELOR.AV
{
    public unsafe class AudioDecodeStream : DecodeStream
    {
        private int _SampleRate;

        private AVSampleFormat _SampleFormat;

        private AVChannelLayout* _ChannelLayout;

        private AVChannelLayout _CorrectedChannelLayout;

        // Where the chunk before ends, in OutputTimeBase; long.MinValue when nothing came since
        // the filter was built (the start or a seek).
        private long _NextPosition = long.MinValue;

        /// <summary>
        /// Decodes to sampleFormat, sampleRate and channelLayout; NONE, 0 or null keep what the
        /// stream has. The layout is copied, so the caller's may live on its stack.
        /// </summary>
        public AudioDecodeStream(string info, StreamInfo stream, AVDecoder.Flags flags, AVSampleFormat sampleFormat, int sampleRate, AVChannelLayout* channelLayout, Func<IChunk, bool> filter) : base(info, stream, flags, filter)
        {
            _SampleFormat = sampleFormat == AVSampleFormat.AV_SAMPLE_FMT_NONE ? (AVSampleFormat)_CodecPar->format : sampleFormat;
            _SampleRate = sampleRate > 0 ? sampleRate : _CodecPar->sample_rate;
            SetChannelLayout(channelLayout != null && channelLayout->nb_channels > 0 ? channelLayout : &_CodecPar->ch_layout);
        }

        /// <summary>
        /// Chunks come out of the filter graph counted in samples of the output rate.
        /// </summary>
        public AVRational OutputTimeBase => new AVRational { num = 1, den = _SampleRate };

        /// <summary>
        /// The graph resamples to the output rate, which also puts positions in OutputTimeBase, and
        /// converts to the output format and layout. A layout of unknown order is taken as the
        /// default one for its channel count.
        /// </summary>
        protected override void InitFilter(AVFrame* frame)
        {
            _NextPosition = long.MinValue;
            var graph = $"aresample={_SampleRate}, aformat=sample_fmts={ffmpeg.av_get_sample_fmt_name(_SampleFormat)}:sample_rates={_SampleRate}:channel_layouts={(*_ChannelLayout).FilterText}";
            fixed (AVChannelLayout* layout = &_CorrectedChannelLayout)
            {
                ffmpeg.av_channel_layout_uninit(layout);
                if (frame->ch_layout.order == AVChannelOrder.AV_CHANNEL_ORDER_UNSPEC)
                    ffmpeg.av_channel_layout_default(layout, frame->ch_layout.nb_channels);
                else
                    ffmpeg.av_channel_layout_copy(layout, &frame->ch_layout);

                _StreamFilter = new AudioStreamFilter(frame->sample_rate, (AVSampleFormat)frame->format, layout, TimeBase,
                    _SampleFormat, _ChannelLayout, graph);
            }
        }

        /// <summary>
        /// The layout is freed with av_free to match its av_malloc allocation, after the base
        /// stream is disposed.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            if (_ChannelLayout != null)
            {//free all allocated data
                ffmpeg.av_free(_ChannelLayout);
                _ChannelLayout = null;
            }
        }

        public int Channels
        {
            get { return (int)_CodecPar->ch_layout.nb_channels; }
        }

        public int BytesPerSample
        {
            // Fixed at two bytes per channel, so this matches 16-bit samples only, whatever
            // SampleFormat holds.
            get { return Channels * 2; }
        }

        public int SampleRate
        {
            get { return _SampleRate; }
        }

        public AVSampleFormat SampleFormat
        {
            get { return _SampleFormat; }
        }

        /// <summary>
        /// The layout is allocated once with av_malloc and marked unspecified before the first
        /// copy, so av_channel_layout_copy has a valid destination; later calls overwrite it in
        /// place.
        /// </summary>
        private void SetChannelLayout(AVChannelLayout* channelLayout)
        {
            if (_ChannelLayout == null)
            {
                _ChannelLayout = (AVChannelLayout*)ffmpeg.av_malloc((ulong)sizeof(AVChannelLayout));
                _ChannelLayout->order = AVChannelOrder.AV_CHANNEL_ORDER_UNSPEC;
            }

            ffmpeg.av_channel_layout_copy(_ChannelLayout, channelLayout);
        }

        public AVChannelLayout* ChannelLayout
        {
            get { return _ChannelLayout; }
        }

        /// <summary>
        /// Size is in bits; planar and other formats throw.
        /// </summary>
        public int SampleSize
        {
            get
            {
                int sampleSize;
                switch (_SampleFormat)
                {
                    case AVSampleFormat.AV_SAMPLE_FMT_U8:
                        sampleSize = 8;
                        break;
                    case AVSampleFormat.AV_SAMPLE_FMT_S16:
                        sampleSize = 16;
                        break;
                    case AVSampleFormat.AV_SAMPLE_FMT_S32:
                        sampleSize = 32;
                        break;
                    case AVSampleFormat.AV_SAMPLE_FMT_FLT:
                        sampleSize = 32;
                        break;
                    case AVSampleFormat.AV_SAMPLE_FMT_DBL:
                        sampleSize = 64;
                        break;
                    default:
                        throw new Exception("Unknown sample size.");
                }
                return sampleSize;
            }
        }


        public override IChunk DecodeChunk()
        {
            AVFrame* frame = DecodeFrame();
            // A null frame means nothing more was decoded, and null is returned to the caller.
            if (frame != null)
            {
                // Positions rounded to a coarse stream time base (Matroska counts milliseconds)
                // stray from the running count; one within that rounding of the end of the chunk
                // before follows on from it.
                if (_NextPosition != long.MinValue && Math.Abs(frame->pts - _NextPosition) <= ffmpeg.av_rescale_q_rnd(1, TimeBase, frame->time_base, AVRounding.AV_ROUND_UP))
                    frame->pts = _NextPosition;
                _NextPosition = frame->pts + frame->nb_samples;
                // Each decoded frame is wrapped in a new AVSamples chunk.
                IChunk sample = new AVSamples(frame);
                return sample;
            }
            else
            {
                return null;
            }
        }

    }
}
