/*
 * Encodes the output's audio. InitAudioContext opens the codec context, the stream, a sample FIFO
 * and one reusable frame. AppendAudioSamplesInternal converts incoming samples to the codec's
 * sample format and queues them in the FIFO. EncodeAudioFromFIFO cuts the FIFO into frames stamped
 * with a running sample count, and EncodeAudioFrame sends each frame and writes the packets or
 * hands them on. InitAudioContext must run first, since the append returns at once while the
 * context or FIFO is null. A call with null planes flushes the FIFO and frees the converter;
 * draining the encoder itself takes EncodeAudioFrame(null).
 */
using System;
using FFmpeg.AutoGen;

namespace ALBELOR.AV
{
    // audio half: the audio stream, sample conversion and framing, and encoding
    public unsafe partial class AVEncoder
    {
        /// <summary>
        /// Built on the first non-empty append and freed on flush, so the first append after a
        /// flush builds a new one.
        /// </summary>
        private SwrContext* _AudioConverter;
        /// <summary>
        /// Presentation time of the next frame, counted in samples because the codec time base is
        /// 1/sample rate. Each encoded frame advances it by its nb_samples, padding included.
        /// </summary>
        private long _NextAudioPTS;

        /// <summary>
        /// Opens the audio encoder from Target.AudioCodecId, AudioBitRate, SampleRate and
        /// ChannelLayoutName in the codec's first sample format, and the FIFO that cuts the
        /// appended samples into the encoder's frame size.
        /// </summary>
        private void InitAudioContext()
        {
            var codecId = _Target.AudioCodecId;
            if (!InitCodec(codecId, out AVCodec* codec, out var codecCtx))
            {
                return;
            }

            var stream = AddNewStream();
            codecCtx->codec_type = AVMediaType.AVMEDIA_TYPE_AUDIO;
            // An encoder lists its supported formats in sample_fmts, and the first one is taken;
            // when the list is null, _AudioSampleFormat is used.
            codecCtx->sample_fmt = codec->sample_fmts != null ? codec->sample_fmts[0] : _AudioSampleFormat;
            codecCtx->sample_rate = _Target.SampleRate;
            _Target.FillChannelLayout(&codecCtx->ch_layout);
            codecCtx->bit_rate = _Target.AudioBitRate;
            // One tick per sample, so frame pts further down is a plain sample count.
            codecCtx->time_base = new AVRational { num = 1, den = codecCtx->sample_rate };
            // Containers that want codec headers in the stream's extradata set AVFMT_GLOBALHEADER,
            // and the encoder must then be told to put them there.
            if ((_FormatContext->oformat->flags & ffmpeg.AVFMT_GLOBALHEADER) != 0)
            {
                codecCtx->flags |= ffmpeg.AV_CODEC_FLAG_GLOBAL_HEADER;
            }

            int result = ffmpeg.avcodec_open2(codecCtx, codec, null);
            // On failure the context is freed here before CheckAVError throws, because it is not
            // yet stored in _AudioCodecContext.
            if (result < 0)
            {
                ffmpeg.avcodec_free_context(&codecCtx);
            }
            AVTools.CheckAVError(result, $"cannot open encoder codec {codecId}", true);
            _AudioCodecContext = codecCtx;

            stream->time_base = codecCtx->time_base;
            // Copies the opened codec's parameters, extradata included, to the stream for the
            // muxer.
            AVTools.CheckAVError(ffmpeg.avcodec_parameters_from_context(stream->codecpar, codecCtx), "cannot copy parameters from audio context to stream", true);
            _AudioStream = stream;

            SampleFormat = codecCtx->sample_fmt;
            // A codec with a fixed frame size gets exactly that size. A frame_size of 0, or a
            // codec with variable frame size, gets 1024 samples per frame.
            FrameSize = (codecCtx->frame_size > 0 && (codec->capabilities & ffmpeg.AV_CODEC_CAP_VARIABLE_FRAME_SIZE) == 0) ? codecCtx->frame_size : 1024;
            // The FIFO starts with room for one frame and grows as av_audio_fifo_write needs.
            _AudioFIFO = ffmpeg.av_audio_fifo_alloc(SampleFormat, codecCtx->ch_layout.nb_channels, FrameSize);
            _AudioFrame = ffmpeg.av_frame_alloc();
            if (_AudioFIFO == null || _AudioFrame == null)
            {
                throw new Exception($"{Info}: cannot allocate audio buffers");
            }
        }

        /// <summary>
        /// Converts count samples in sampleFormat (in the encoder's layout and rate) to the
        /// encoder's sample format and encodes each full frame. Null planes flush: the rest is
        /// encoded as a last frame, padded with silence where the codec needs full frames.
        /// </summary>
        private void AppendAudioSamplesInternal(void** planes, int count, AVSampleFormat sampleFormat)
        {
            var context = _AudioCodecContext;
            if (context == null || _AudioFIFO == null)
            {
                return;
            }

            if (planes != null && count > 0)
            {
                HasAudioData = true;
                // The converter changes only the sample format: layout and rate are the codec's on
                // both sides, so count input samples give count output samples. It is built from
                // the sampleFormat of the first call after a flush, so callers keep that format
                // until the next flush.
                if (_AudioConverter == null)
                {
                    SwrContext* converter = null;
                    AVTools.CheckAVError(ffmpeg.swr_alloc_set_opts2(&converter, &context->ch_layout, context->sample_fmt, context->sample_rate,
                        &context->ch_layout, sampleFormat, context->sample_rate, 0, null), "cannot create audio converter", true);
                    _AudioConverter = converter;
                    AVTools.CheckAVError(ffmpeg.swr_init(converter), "cannot init audio converter", true);
                }

                byte** converted = null;
                // Allocates room for count samples in the codec's format; converted is an array of
                // plane pointers into one shared block.
                AVTools.CheckAVError(ffmpeg.av_samples_alloc_array_and_samples(&converted, null, context->ch_layout.nb_channels, count, context->sample_fmt, 0), "cannot allocate converted samples", true);
                try
                {
                    int n = ffmpeg.swr_convert(_AudioConverter, converted, count, (byte**)planes, count);
                    AVTools.CheckAVError(n, "cannot convert audio samples", true);
                    if (ffmpeg.av_audio_fifo_write(_AudioFIFO, (void**)converted, n) < n)
                    {
                        throw new Exception($"{Info}: cannot buffer audio samples");
                    }
                }
                finally
                {
                    // All planes share the block at converted[0], so that block is freed first and
                    // the pointer array after it.
                    ffmpeg.av_freep(&converted[0]);
                    ffmpeg.av_freep(&converted);
                }
            }

            // While data keeps coming, only whole frames are encoded. For example, FrameSize 1024
            // with 2500 buffered samples gives two frames and leaves 452 in the FIFO.
            while (ffmpeg.av_audio_fifo_size(_AudioFIFO) >= FrameSize)
            {
                EncodeAudioFromFIFO(FrameSize);
            }

            // On flush, whatever remains goes out as a last, possibly short, frame.
            if (planes == null)
            {
                int rest = ffmpeg.av_audio_fifo_size(_AudioFIFO);
                if (rest > 0)
                {
                    EncodeAudioFromFIFO(rest);
                }

                var converter = _AudioConverter;
                ffmpeg.swr_free(&converter);
                _AudioConverter = null;
            }
        }

        private void EncodeAudioFromFIFO(int count)
        {
            var context = _AudioCodecContext;
            var frame = _AudioFrame;
            ffmpeg.av_frame_unref(frame);
            // A codec that accepts a short last frame gets exactly count samples. Any other codec
            // gets FrameSize samples with the gap filled by silence: count 452 with FrameSize 1024
            // pads 572 samples.
            bool smallLastFrame = (context->codec->capabilities & (ffmpeg.AV_CODEC_CAP_SMALL_LAST_FRAME | ffmpeg.AV_CODEC_CAP_VARIABLE_FRAME_SIZE)) != 0;
            frame->nb_samples = smallLastFrame ? count : FrameSize;
            frame->format = (int)context->sample_fmt;
            frame->sample_rate = context->sample_rate;
            AVTools.CheckAVError(ffmpeg.av_channel_layout_copy(&frame->ch_layout, &context->ch_layout), "cannot copy audio layout", true);
            // The unref above released the previous buffer, so a fresh buffer sized for nb_samples
            // is allocated here.
            AVTools.CheckAVError(ffmpeg.av_frame_get_buffer(frame, 0), "cannot allocate audio frame", true);

            int read = ffmpeg.av_audio_fifo_read(_AudioFIFO, (void**)frame->extended_data, count);
            if (read < frame->nb_samples)
            {
                ffmpeg.av_samples_set_silence(frame->extended_data, read, frame->nb_samples - read, context->ch_layout.nb_channels, context->sample_fmt);
            }

            frame->pts = _NextAudioPTS;
            _NextAudioPTS += frame->nb_samples;
            EncodeAudioFrame(frame);
            AudioFrameCount++;
        }

        /// <summary>
        /// Encodes one frame and writes (or hands to OnPacketEncoded) the packets it gives; null
        /// drains the encoder. Returns false once the encoder is drained or there is no audio.
        /// </summary>
        private bool EncodeAudioFrame(AVFrame* frame)
        {
            var context = _AudioCodecContext;
            if (context == null)
            {
                return false;
            }

            AVPacket* packet = ffmpeg.av_packet_alloc();
            try
            {
                // EAGAIN and EOF from sending are not treated as errors; the loop below still
                // collects any pending packets.
                int ret = ffmpeg.avcodec_send_frame(context, frame);
                if (!AVTools.ResultIsTryAgain(ret) && !AVTools.ResultIsEOF(ret))
                {
                    AVTools.CheckAVError(ret, Info + ": error sending audio frame", true);
                }
                while (true)
                {
                    // Collects every packet the encoder has ready. EAGAIN means it needs more
                    // input; EOF means it has been fully drained.
                    ret = ffmpeg.avcodec_receive_packet(context, packet);
                    if (AVTools.ResultIsTryAgain(ret))
                    {
                        break;
                    }
                    if (AVTools.ResultIsEOF(ret))
                    {
                        return false;
                    }
                    AVTools.CheckAVError(ret, Info + ": error receiving audio packet", true);

                    // Packet times come in the codec's 1/sample-rate base and are rescaled to the
                    // stream's base, since the two need not be the same.
                    ffmpeg.av_packet_rescale_ts(packet, context->time_base, _AudioStream->time_base);
                    packet->stream_index = _AudioStream->index;
                    if (OnPacketEncoded != null)
                    {
                        // The handler takes the packet, so a new one is allocated for the next
                        // receive; the finally block frees only the packet still held here.
                        OnPacketEncoded(new Packet(packet, _AudioStream->time_base, default(DateTime)));
                        packet = ffmpeg.av_packet_alloc();
                    }
                    else if (!WriteEncodedPacket(packet))
                    {
                        return false;
                    }
                    WroteAtLeastOneAudioPacket = true;
                }
            }
            finally
            {
                AVExtensions.AVPacketFree(packet);
            }
            return true;
        }
    }
}
