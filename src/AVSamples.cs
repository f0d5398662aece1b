/*
 * Wraps a decoded FFmpeg audio frame as a chunk whose length in units is the frame's sample count
 * per channel. Samples reads data[0] as 16-bit values, and the value size is defined only for the
 * packed and planar signed 16-bit formats; any other format throws. The copy constructor clones
 * the frame with av_frame_clone and frees the clone if taking it over fails.
 */
using FFmpeg.AutoGen;
using System;

namespace ALBELOR.AV
{
    // wrapper for AVFrame pointer
    public partial class AVSamples : ChunkBase
    {
        public unsafe int SampleRate => Frame->sample_rate;

        /// <summary>
        /// Sample frames are always 16 bits
        /// </summary>
        public int BytesPerSample => this.ChannelsPerSample * this.SingleChannelValueSize;

        /// <summary>
        /// Stereo S16 gives BytesPerSample = 2 channels × 2 bytes = 4. Any format other than the
        /// two 16-bit ones throws here.
        /// </summary>
        private int SingleChannelValueSize
        {
            get
            {
                int size;
                switch (this.SampleFormat)
                {
                    case AVSampleFormat.AV_SAMPLE_FMT_S16: size = 2; break;
                    case AVSampleFormat.AV_SAMPLE_FMT_S16P: size = 2; break;
                    default: throw new Exception("invalid format for native short sample handling");
                }
                return size;
            }
        }

        public unsafe int ChannelsPerSample => Frame->ch_layout.nb_channels;

        public unsafe short* Samples { get { return (short*)Frame->data[0]; } }

        public unsafe AVSamples(AVFrame* frame)
        {
            this.SetSampleFrameWithLength(frame);
        }

        private unsafe void SetSampleFrameWithLength(AVFrame* frame)
        {
            this.Frame = frame;
            // nb_samples counts samples per channel, so LengthInUnits is in sample frames, not
            // individual values.
            this.LengthInUnits = frame->nb_samples;
        }

        public unsafe AVSamples(AVSamples original)
        {
            var frame = ffmpeg.av_frame_clone(original.Frame);
            if (frame == null)
                throw new Exception("cannot clone frame for avsamples");
            try
            {
                this.Frame = frame;
                this.LengthInUnits = original.LengthInUnits;
                // Clearing the local marks that ownership has passed to this chunk. The finally
                // block then frees the clone only if an assignment above threw.
                frame = null;
            }
            finally
            {
                if (frame != null)
                    ffmpeg.av_frame_free(&frame);
            }
        }

        public override IChunk Clone()
        {
            return new AVSamples(this);
        }
    }
}
