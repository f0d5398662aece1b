/*
 * Renders a clip from a producer into an encoder by walking separate video and audio copies of it
 * in time order. Run asks the producer for a clip, records its length and hands it to Render,
 * which by default runs RenderSingleThreaded. That loop pulls one image and one sample chunk at a
 * time and sends whichever has the earlier position to the encoder. It advances frame and sample
 * counters that also drive the progress figures. Errors are kept in Error rather than thrown, and
 * the Running check pauses the loop in the Suspend state and ends it on Abort.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using FFmpeg.AutoGen;

namespace ALBELOR.AV
{
    public class Renderer
        : IRenderer
    {
        /// <summary>
        /// Called once per Run; a null result makes Run return false without rendering anything.
        /// </summary>
        private readonly Func<Clip> ClipProducer;
        public Target Target;
        protected IRunner Runner;
        protected Func<IAVEncoder> EncoderFactory;
        /// <summary>
        /// Divisor for the clock-based progress; it starts at 1 so PercentCompleted can divide
        /// before any clip is known.
        /// </summary>
        public double TotalLength;
        /// <summary>
        /// Position of the last requested frame or chunk, derived from the frame or sample counter
        /// through the target time base.
        /// </summary>
        private double VideoClockInSeconds;
        private double AudioClockInSeconds;
        /// <summary>
        /// Created lazily inside the render loop and set back to null by CloseEncoder, so a closed
        /// encoder is replaced by a new one from EncoderFactory on the next pass.
        /// </summary>
        private IAVEncoder Encoder;

        public Renderer(IRunner runner, Func<Clip> clipProducer, Target target, Func<IAVEncoder> encoderFactory)
        {
            EncoderFactory = encoderFactory;
            Target = target;
            Runner = runner;
            ClipProducer = clipProducer;

            TotalLength = 1;
        }

        /// <summary>
        /// Takes the further of the two clocks, since video and audio advance in turns and either
        /// may lead.
        /// </summary>
        public double CompletedLength => Math.Max(VideoClockInSeconds, AudioClockInSeconds);

        /// <summary>
        /// Uses the frame range when VideoFrameStop is set, else the sample range, else the clock
        /// against TotalLength. For example, start 100, stop 300 and frame 150 give (50 * 100) /
        /// 200 = 25. A stop not above its start divides by 1, and a counter below its start counts
        /// as 0.
        /// </summary>
        public virtual int PercentCompleted =>
            (int)(
                VideoFrameStop < int.MaxValue
                    ? ((Math.Max(0, VideoFrameNo - VideoFrameStart)) * 100) /
                      ((VideoFrameStop > VideoFrameStart) ? (VideoFrameStop - VideoFrameStart) : 1)
                    : AudioSampleStop < int.MaxValue
                        ? ((Math.Max(0, AudioSampleNo - AudioSampleStart)) * 100) /
                          ((AudioSampleStop > AudioSampleStart) ? (AudioSampleStop - AudioSampleStart) : 1)
                        : (CompletedLength * 100) / TotalLength
            );

        /// <summary>
        /// A zero length is replaced by 1 so the ratio in PercentCompleted never divides by zero.
        /// </summary>
        private Clip InitClipFromProducer()
        {
            var clip = ClipProducer();
            if (clip == null)
            {
                Trace.WriteLine($"no clip for renderer {this}");
                return null;
            }
            double totalLength = clip.Length;
            if (totalLength == 0)
            {
                totalLength = 1;
            }
            TotalLength = totalLength;
            return clip;
        }

        protected virtual void Render(Clip clip)
        {
            RenderSingleThreaded(clip);
        }

        /// <summary>
        /// The clip is disposed when rendering ends, also on an exception, which is caught and
        /// stored in Error. The result is true only when no error was recorded and the runner is
        /// still running or has reached RunStates.Finish, so a runner stopped in any other state
        /// counts as failure.
        /// </summary>
        public bool Run()
        {
            try
            {
                using (Clip clip = InitClipFromProducer())
                {
                    if (clip == null)
                        return false;

                    Render(clip);
                }
            }
            catch (Exception exception)
            {
                Trace.WriteLine($"renderer exception in run: {exception}");
                Error = exception.Message;
                return false;
            }

            return (Error == null) && (Runner.Running || Runner.RunState == RunStates.Finish);
        }


        public enum States
        {
            Run,
            Suspend,
            Abort,
        }

        /// <summary>
        /// Guarded by _StateLock; every change wakes all threads waiting in the Running getter.
        /// </summary>
        private States _State;
        private readonly Object _StateLock = new Object();

        private void SetState(States state)
        {
            lock (_StateLock)
            {
                if (_State != state)
                {
                    _State = state;
                    Monitor.PulseAll(_StateLock);
                }
            }
        }

        /// <summary>
        /// Upper bound on one wait while suspended, so Runner.Running is rechecked at least this
        /// often even when no state change arrives.
        /// </summary>
        private const int StateWaitTimeoutInMs = 3000;

        /// <summary>
        /// Blocks while the state is Suspend, looping through timed waits. Returns false as soon as
        /// the runner stops or the state is Abort, and true otherwise.
        /// </summary>
        private bool Running
        {
            get
            {
                for (; ; )
                {
                    if (!Runner.Running)
                        return false;
                    lock (_StateLock)
                    {
                        switch (_State)
                        {
                        case States.Suspend:
                            Monitor.Wait(_StateLock, StateWaitTimeoutInMs);
                            continue;
                        case States.Abort:
                            return false;
                        }
                    }
                    break;
                }

                return true;
            }
        }

        /// <summary>
        /// Each pass fills whichever of the image and sample chunk is missing, encodes only the
        /// earlier one and keeps the other for the next pass. The loop ends when both sources are
        /// exhausted, Running turns false or an error is set. Everything still held, including the
        /// encoder and the retained image, is released in the finally block.
        /// </summary>
        private void RenderSingleThreaded(Clip clip)
        {
            using (Clip videoClip = BuildVideoClip(clip))
            using (Clip audioClip = BuildAudioClip(clip))
            {
                var renderStartTime = DateTime.UtcNow;
                var lastReport = DateTime.MinValue;

                Encoder = null;
                AVImage nextImage = null;
                AVSamples nextSamples = null;

                try
                {
                    AVDecoder.ReadResultDebug = true;
                    string encoderName = null;
                    while (Running && (Error == null))
                    {
                        #region encoding
                        if (Encoder == null)
                        {
                            Encoder = EncoderFactory();
                            // The encoder's text is kept for the progress log line.
                            encoderName = Encoder.ToString();
                        }
                        #endregion

                        if ((nextImage == null) && (videoClip != null))
                            nextImage = RenderVideoImage(videoClip);
                        if ((nextSamples == null) && (audioClip != null))
                            nextSamples = RenderAudioSamples(audioClip);

                        // Both render methods return null at their end or stop, so this is the
                        // normal end of the render.
                        if ((nextImage == null) && (nextSamples == null))
                            break;

                        #region encode
                        // A missing side gets double.MaxValue so the other side always wins the
                        // comparison below.
                        var imagePosition = (nextImage == null) ? double.MaxValue : nextImage.PositionInSeconds;
                        var samplePosition = (nextSamples == null) ? double.MaxValue : nextSamples.PositionInSeconds;

                        // Ties go to audio: with equal positions this branch is skipped, the
                        // samples are sent below and the image waits for the next pass. The second
                        // test uses the old imagePosition, so at most one chunk is encoded per
                        // pass.
                        if (imagePosition < samplePosition)
                        {
                            Encoder?.AppendChunk(nextImage);

#pragma warning disable 162
                            if (DebugRendererPictures)
                                DebugOutput(nextImage);
#pragma warning restore 162

                            // We need to keep last rendered video image for the GestureControls to work, there's no other (clean?) way to access it
                            if (_LastRenderedImage != nextImage)
                            {
                                // The encoded image is not released; it becomes the retained last
                                // image, and the one retained before it is released here.
                                AVImage.Release(ref _LastRenderedImage);
                                _LastRenderedImage = nextImage;
                            }

                            nextImage = null;
                        }

                        if (samplePosition <= imagePosition)
                        {
                            // Unlike images, sample chunks are not kept, so each is disposed right
                            // after encoding.
                            Encoder?.AppendChunk(nextSamples);
                            nextSamples.Dispose();
                            nextSamples = null;
                        }
                        #endregion

                        #region report
                        var now = DateTime.UtcNow;
                        var renderDuration = now - renderStartTime;
                        // Logs at most once every five seconds. The ETA scales elapsed time by the
                        // remaining share: 10 s rendered of 40 s in 5 s gives (40 - 10) * 5 / 10 =
                        // 15 s. Duration and the clock are moved off zero before they are used as
                        // divisors.
                        if ((now - lastReport).TotalMilliseconds > 5000)
                        {
                            var duration = (now - renderStartTime).TotalSeconds;
                            if (duration == 0)
                                duration = 0.00001;
                            var fps = (Encoder == null) ? 0 : Encoder.VideoFrameCount / duration;
                            var clockInSeconds = Math.Max(VideoClockInSeconds, AudioClockInSeconds);
                            var totalSeconds = clip.Length;
                            var percent = (int)((clockInSeconds * 100) / totalSeconds);
                            if (clockInSeconds == 0)
                                clockInSeconds = 1;
                            var eta = ((totalSeconds - clockInSeconds) * duration) / clockInSeconds;

                            Trace.WriteLine(
                                $"fps:{fps:0.0} {duration:0.0}/{eta:0.0}s {percent}% {clockInSeconds:0.0} v{VideoClockInSeconds} a{AudioClockInSeconds} {renderDuration.TotalSeconds:0.0}s {encoderName}");
                            lastReport = DateTime.UtcNow;
                        }
                        #endregion

                        // Closing here leaves Encoder null, so the next pass builds a fresh
                        // encoder from the factory and rendering continues into it.
                        if ((Encoder != null) && Encoder.LimitReached)
                            CloseEncoder();
                    }
                }
                catch (Exception exception)
                {
                    // The first error is kept, so a later failure does not hide the original
                    // cause.
                    if (Error == null)
                    {
                        string message = exception.Message;
                        Error = message;
                    }
                }
                finally
                {
                    try
                    {
                        // Runs on every exit path; a failure during this cleanup is traced and
                        // recorded only if no earlier error exists.
                        CloseEncoder();

                        if (DebugConverter != null)
                        {
                            DebugConverter.Dispose();
                            DebugConverter = null;
                        }

                        if (DebugImage != null)
                        {
                            DebugImage.Dispose();
                            DebugImage = null;
                        }

                        AVImage.Release(ref _LastRenderedImage);
                        AVImage.Release(ref nextImage);
                        if (nextSamples != null)
                        {
                            nextSamples.Dispose();
                            nextSamples = null;
                        }

                        Trace.WriteLine(Error == null
                            ? $"finished encoder thread for {clip}"
                            : $"finished encoder thread for {clip} with error: {Error}");
                    }
                    catch (Exception exception)
                    {
                        if (Error == null)
                        {
                            string message = exception.Message;
                            Error = message;
                        }
                        Trace.WriteLine($"error finishing encoder thread for {clip}: {exception}");
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the target's video codec is the enum default, which turns the video
        /// side off in the loop. Otherwise a clone keeps only children with video, takes the frame
        /// time base, and the frame counter restarts at VideoFrameStart.
        /// </summary>
        private Clip BuildVideoClip(Clip root)
        {
            if (Target.VideoCodecId == default(AVCodecID))
                return null;

            var clip = root.Clone();

            clip.Filter(
                delegate (Clip c)
                {
                    return c.HasVideo;
                });

            clip.TimeBase = Target.FrameBase;
            clip.Target = Target;
            VideoFrameNo = VideoFrameStart;

            return clip;
        }

        /// <summary>
        /// Mirrors BuildVideoClip for audio: the clone keeps children that pass HasUsableAudio, and
        /// the sample counter restarts at AudioSampleStart.
        /// </summary>
        private Clip BuildAudioClip(Clip root)
        {
            if (Target.AudioCodecId == default(AVCodecID))
                return null;

            var clip = root.Clone();

            clip.Filter(
                delegate (Clip c)
                {
                    return HasUsableAudio(c);
                });

            clip.TimeBase = Target.SampleBase;
            clip.Target = Target;
            AudioSampleNo = AudioSampleStart;

            return clip;
        }

        /// <summary>
        /// Does nothing when no encoder is open. A failure while disposing is traced and stored in
        /// Error, and the field is cleared either way.
        /// </summary>
        private void CloseEncoder()
        {
            if (Encoder != null)
            {
                try
                {
                    Encoder.Dispose();
                }
                catch (Exception exception)
                {
                    Trace.WriteLine($"error disposing encoder: {exception}");
                    Error = exception.Message;
                }
                Encoder = null;
            }
        }

        #region Debug

        /// <summary>
        /// Cleared after the first aspect-ratio mismatch, so the warning is traced once per
        /// renderer.
        /// </summary>
        private bool WarnOnSampleAspectRatioMismatch = true;
        /// <summary>
        /// Checked for each encoded image; when set, every image is also written to the temp folder
        /// as a JPEG.
        /// </summary>
        public static bool DebugRendererPictures = false;

        private AVImageEncoder DebugEncoder;
        private AVImageConverter DebugConverter;
        private AVImage DebugImage;

        /// <summary>
        /// The converter, the scaled image and the JPEG encoder are created on first use and
        /// reused, so the debug size comes from the first image seen. Files are named by position
        /// with six digits: position 42 gives debug.000042.jpg, and an equal position overwrites
        /// the earlier file.
        /// </summary>
        private void DebugOutput(AVImage image)
        {
            if (DebugConverter == null)
            {
                DebugConverter = new AVImageConverter();
            }

            if (DebugImage == null)
            {
                var size = new Size(512, 0).FitToRatio(image.Size);
                DebugImage = new AVImage(size, AVPixelFormat.AV_PIX_FMT_YUVJ420P);
            }

            DebugConverter.Convert(image, DebugImage);

            if (DebugEncoder == null)
            {
                DebugEncoder = new AVImageEncoder();
            }

            var folder = Path.GetTempPath();
            var position = image.PositionInUnits;
            var filename = "debug." + position.ToString("000000") + ".jpg";
            var path = Path.Combine(folder, filename);

            var data = DebugEncoder.Encode(DebugImage, 95);

            File.WriteAllBytes(path, data);
        }

        #endregion

        /// <summary>
        /// Frame and sample ranges to render. A stop of int.MaxValue means no limit, which also
        /// selects the fallback in PercentCompleted.
        /// </summary>
        public int AudioSampleStart = 0;
        public int AudioSampleStop = int.MaxValue;
        public int VideoFrameStart = 0;
        public int VideoFrameStop = int.MaxValue;
        public long MaxPosition = long.MaxValue;

        /// <summary>
        /// Next frame or sample to render. The Build methods reset these and the render methods
        /// advance them; a negative value stops that side.
        /// </summary>
        private int VideoFrameNo;
        private long AudioSampleNo;

        /// <summary>
        /// Retained by the render loop and released when the loop finishes.
        /// </summary>
        public virtual AVImage LastRenderedImage => _LastRenderedImage;

        private AVImage _LastRenderedImage;

        public string Error { get; set; }

        /// <summary>
        /// Rendering stops once the clock derived from the frame number reaches the clip length, or
        /// the frame number reaches VideoFrameStop. A returned image always has the target size: a
        /// missing image becomes a cleared frame, and an image of another size or with an offset is
        /// overlaid onto one, after which the original is disposed.
        /// </summary>
        private AVImage RenderVideoImage(Clip clip)
        {
            if (VideoFrameNo < 0)
                return null;
            VideoClockInSeconds = Target.FrameBase.ScaleToDouble(VideoFrameNo);
            if ((VideoClockInSeconds >= clip.Length) || (VideoFrameNo >= VideoFrameStop))
                return null;

            AVImage image = clip.RenderImage(VideoClockInSeconds);

            // convert AVImage to SourceSize & PixelFormat & aspect
            if ((image == null) || (image.Size != Target.Size) || (image.Location != Point.Empty))
            {
                var newImage = new AVImage(Target.Size, Target.PixelFormat, Target.PixelAspectRatio);
                newImage.Clear();

                if (image != null)
                {
                    newImage.Overlay(image, 100);
                    image.Dispose();
                }

                image = newImage;
            }

            // Time stamps come from the frame counter, not from whatever the clip set.
            image.TimeBase = Target.FrameBase;
            image.PositionInUnits = VideoFrameNo;

            if (WarnOnSampleAspectRatioMismatch)
            {
                if (!image.SampleAspectRatio.IsSameAs(Target.PixelAspectRatio))
                {
                    Trace.WriteLine(
                        $"mismatch on target pixelaspectratio {Target.PixelAspectRatio} and image sampleaspectratio {image.SampleAspectRatio} from {image}");
                    WarnOnSampleAspectRatioMismatch = false;
                }
            }

            FixImageFrameStuff(image);

            ++VideoFrameNo;

            return image;
        }

        /// <summary>
        /// The clock comes from the sample counter, and the counter then moves on by the chunk's
        /// length, so chunks follow each other without gaps. The end is reached when the clip
        /// returns null or the counter reaches AudioSampleStop.
        /// </summary>
        private AVSamples RenderAudioSamples(Clip clip)
        {
            if (AudioSampleNo < 0)
                return null;
            AudioClockInSeconds = Target.SampleBase.ScaleToDouble(AudioSampleNo);
            AVSamples samples = clip.RenderSamples(AudioClockInSeconds);
            if ((samples == null) || (AudioSampleNo >= AudioSampleStop))
            {
                samples?.Dispose();
                return null;
            }
            // The last chunk is cut at AudioSampleStop.
            if (samples.LengthInUnits > AudioSampleStop - AudioSampleNo)
                samples.LengthInUnits = AudioSampleStop - AudioSampleNo;

            // With stop 1000, counter 900 and a 1024-unit chunk, the length becomes 100 and the
            // counter ends at 1000, so the next call returns null.
            samples.PositionInUnits = AudioSampleNo;
            AudioSampleNo += samples.LengthInUnits;

            return samples;
        }

        /// <summary>
        /// Rate adapters without a child speed are left out of the audio clone even when they
        /// report audio.
        /// </summary>
        private static bool HasUsableAudio(Clip clip)
        {
            if (!clip.HasAudio)
                return false;
            if (clip is RateAdapterClip rate && !rate.HasChildSpeed)
                return false;
            return true;
        }

        /// <summary>
        /// Does nothing when there is no image or no native frame behind it.
        /// </summary>
        private unsafe void FixImageFrameStuff(AVImage image)
        {
            if (image == null)
                return;

            var frame = image.Frame;
            if (frame == null)
                return;

            // this frame is internally generated and it will always be I-Frame
            // but we are manually updating these info to let the individual codecs
            // themselves determine whether the frame is I-Frame or not
            (*frame).pict_type = default(AVPictureType); // Let encoder code decide
            (*frame).key_frame = 0; // we should let x264 codec decides whether this frame should be I-Frame no matter FFmpeg said it should be or not
        }
    }
}
