using Newtonsoft.Json;
using System;
using System.Drawing;
using FFmpeg.AutoGen;

namespace ALBELOR.AV
{
    /// <summary>
    /// Abstract base class for clips whose frames are produced by RenderFrame for a given
    /// frame position. Each produced frame is converted into a compositing image that
    /// this class owns.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class AnimationClip : SimpleClip
    {
        [IgnoreInTypeCheck]
        private AVImageConverter _Converter;
        [IgnoreInTypeCheck]
        private AVImage _CurrentImage;

        public override bool HasAudio
        {
            get { return false; }
        }
        public override bool HasVideo
        {
            get { return true; }
        }

        /// <summary>The render size of the animation.</summary>
        public Size VideoSize
        {
            get { return Target.Size; }
        }

        public bool UseAlpha = true;

        /// <summary>Frame at a normalized position (0..total).</summary>
        public abstract AVImage RenderFrame(int pos, int total);

        public AnimationClip(double start, double length)
            : base(start, length)
        {
        }

        protected AnimationClip()
            : base()
        {
        }

        /// <summary>
        /// Releases the converter and cached image; the next RenderImage recreates both.
        /// </summary>
        public override void Deactivate()
        {
            base.Deactivate();
            if (_Converter != null)
            {
                _Converter.Dispose();
                _Converter = null;
            }
            if (_CurrentImage != null)
            {
                _CurrentImage.Dispose();
                _CurrentImage = null;
            }
        }

        /// <summary>
        /// Renders the frame at 'clock' (internal seconds) to a compositing image.
        /// </summary>
        public override AVImage RenderImage(double clock)
        {
            // Clock is scaled to frame units and clamped to 0..total, so RenderFrame never sees a
            // position outside the clip; a clock past the end yields the last frame.
            int frame = (int)TimeBase.ScaleFromDouble(clock);
            int total = (int)LengthInUnits;
            if (frame < 0)
            {
                frame = 0;
            }
            if (frame > total)
            {
                frame = total;
            }

            // RenderFrame may return null; then a cleared image of VideoSize is used instead of
            // failing.
            AVImage decoded = RenderFrame(frame, total);
            try
            {
                bool ok = decoded != null;

                // Frame size can change, and a missing frame shows cleared; recreate the
                // compositing image each time.
                if (_CurrentImage != null)
                {
                    _CurrentImage.Dispose();
                    _CurrentImage = null;
                }
                if (_CurrentImage == null)
                {
                    AVPixelFormat fmt = UseAlpha ? AVPixelFormat.AV_PIX_FMT_YUVA420P : AVPixelFormat.AV_PIX_FMT_YUV420P;
                    _CurrentImage = new AVImage(ok ? decoded.Size : VideoSize, fmt,
                        Target.PixelAspectRatio, ok ? decoded.Location : Point.Empty);
                    if (!ok)
                    {
                        _CurrentImage.Clear();
                    }
                }

                if (ok)
                {
                    if (_Converter == null)
                    {
                        _Converter = new AVImageConverter();
                    }
                    _Converter.Convert(decoded, _CurrentImage);
                }

                // A copy is returned so callers never hold the image this class owns and disposes
                // in Deactivate.
                AVImage ret = new AVImage(_CurrentImage);
                // Info identifies the animation and frame.
                ret.Info = $"{{{this}}}#{frame}";
                ret.PositionInUnits = frame;
                ret.TimeBase = TimeBase;
                return ret;
            }
            finally
            {
                // The decoded frame is always disposed here, on success or exception, since its
                // pixels have already been converted.
                decoded?.Dispose();
            }
        }
    }
}
