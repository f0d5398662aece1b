/*
 * Builds an AVSamples around a newly allocated FFmpeg audio frame and exposes the frame's format
 * and layout. The frame is freed on every failure path until SetSampleFrameWithLength takes it
 * over.
 */
using System;
using FFmpeg.AutoGen;

namespace ALBELOR.AV
{
    // allocation and format of the wrapped audio frame
    public partial class AVSamples
    {
        /// <summary>
        /// Allocates a frame for sampleCount sample frames in the given format and layout; the
        /// layout is copied.
        /// </summary>
        public unsafe AVSamples(AVSampleFormat sampleFormat, int sampleRate, AVChannelLayout* channelLayout, int sampleCount, AVRational timeBase)
        {
            var frame = ffmpeg.av_frame_alloc();
            if (frame == null)
                throw new Exception("cannot allocate frame for avsamples");
            try
            {
                // Format, nb_samples and ch_layout must be set before av_frame_get_buffer, which
                // sizes the buffer from them.
                frame->format = (int)sampleFormat;
                frame->sample_rate = sampleRate;
                frame->nb_samples = sampleCount;
                AVTools.CheckAVError(ffmpeg.av_channel_layout_copy(&frame->ch_layout, channelLayout), "cannot copy channel layout for avsamples");
                AVTools.CheckAVError(ffmpeg.av_frame_get_buffer(frame, 0), "cannot allocate buffer for avsamples");
                frame->time_base = timeBase;
                this.SetSampleFrameWithLength(frame);
                // Ownership has passed to this object, so the finally block must not free the
                // frame.
                frame = null;
            }
            finally
            {
                if (frame != null)
                    ffmpeg.av_frame_free(&frame);
            }
        }

        public unsafe AVSampleFormat SampleFormat => (AVSampleFormat)Frame->format;

        /// <summary>
        /// Points into the frame itself, so it is valid only while the frame lives.
        /// </summary>
        public unsafe AVChannelLayout* ChannelLayout => &Frame->ch_layout;
    }
}
