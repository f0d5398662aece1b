/*
 * Crossfades image B over image A into image C, using a percentage taken from the clock. A missing
 * A or B falls back to the base VideoEffect, and a B of different size or location is overlaid
 * rather than blended.
 */
using System.Diagnostics;
using Newtonsoft.Json;

namespace ALBELOR.AV
{
    [JsonObject(MemberSerialization.OptIn)]
    public class BlendVideo : VideoEffect
    {
        protected BlendVideo()
        {

        }

        public BlendVideo(double start, double length) : base(start, length, 2)
        {
        }

        protected override unsafe void Execute(double clock, AVImage imageA, AVImage imageB, AVImage imageC)
        {

            if (imageA == null || imageB == null)
            {
                base.Execute(clock, imageA, imageB, imageC);
                return;
            }

            // Progress through the effect, as 0 to 100.
            int percent = this.ClockInPercent(clock);

            // B of another size or place is laid over the destination, prefilled from A, at its
            // place relative to A, weighed by the percent.
            if (imageA.Size != imageB.Size || imageA.Location != imageB.Location)
            {
                VideoFilter.Overlay(imageC.Frame, imageB.Frame, imageC.Frame, imageB.Size.Width, imageB.Size.Height, imageB.Location.X - imageA.Location.X, imageB.Location.Y - imageA.Location.Y, percent);
                return;
            }

            // Mismatched pixel formats are only traced, and blending goes ahead anyway.
            if (IsNotCompatible(imageA.PixelFormat, imageB.PixelFormat))
                Trace.WriteLine($"A:{imageA.PixelFormat} B:{imageB.PixelFormat}");

            if (IsNotCompatible(imageA.PixelFormat, imageC.PixelFormat))
                Trace.WriteLine($"A:{imageA.PixelFormat} C:{imageC.PixelFormat}");

            // Blend is given the complement of the progress, so 30 percent passes 70.
            VideoFilter.Blend(imageA.Frame, imageB.Frame, imageC.Frame, imageA.Size.Width, imageA.Size.Height, 100-percent);
        }

        /// <summary>
        /// Returns false for identical formats or any pairing of YUV420P and YUVA420P, and true
        /// otherwise. For example, YUV420P with YUVA420P is compatible, while YUV420P with RGB24 is
        /// not.
        /// </summary>
        private static bool IsNotCompatible(FFmpeg.AutoGen.AVPixelFormat aVPixelFormat1, FFmpeg.AutoGen.AVPixelFormat aVPixelFormat2)
        {
            if (aVPixelFormat1 == aVPixelFormat2)
                return false;

            if (aVPixelFormat1 == FFmpeg.AutoGen.AVPixelFormat.AV_PIX_FMT_YUV420P || aVPixelFormat1 == FFmpeg.AutoGen.AVPixelFormat.AV_PIX_FMT_YUVA420P)
                if (aVPixelFormat2 == FFmpeg.AutoGen.AVPixelFormat.AV_PIX_FMT_YUV420P || aVPixelFormat2 == FFmpeg.AutoGen.AVPixelFormat.AV_PIX_FMT_YUVA420P)
                    return false;
            return true;
        }
    }
}
