using System;
using FFmpeg.AutoGen.Abstractions;

namespace ALBELOR.AV
{
    public unsafe class AudioDecodeStream : DecodeStream
    {
        private int _SampleRate;

        private AVSampleFormat _SampleFormat;

        private AVChannelLayout* _ChannelLayout;

        private AVChannelLayout _CorrectedChannelLayout;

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
