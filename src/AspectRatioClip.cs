/*
 * Wraps a child clip and fits its picture into a target size. Setting Target reads the decoded
 * size of a video stream clip found in the child. AspectRatioTransformer then chooses cover or fit
 * scaling, the scaled size is stored, and ScaleX/ScaleY are set relative to the target.
 * RenderImage centres the already scaled child frame on a canvas of the content size and adds the
 * wrapper's own offsets. AspectRatioTransformer picks crop or pad from the explicit mode or the
 * source ratio, then computes the scaled size and centring offset.
 */
using Newtonsoft.Json;
using System;
using System.Drawing;
using System.Linq;

namespace ALBELOR.AV
{
    public class AspectRatioClip : ClipWrapper
    {
        /// <summary>
        /// With AutoDetect, Calculate chooses crop or pad from the source ratio.
        /// </summary>
        public AspectRatioTransformer.TransformMode Mode = AspectRatioTransformer.TransformMode.AutoDetect;
        /// <summary>
        /// When empty, the Target's size is used as the fit box.
        /// </summary>
        public Size TargetSize = Size.Empty;

        private Size _childRenderSize = Size.Empty;
        private bool _childShouldCover = false;

        public AspectRatioClip() { }
        public AspectRatioClip(Clip child, double start, double length)
            : base(child, start, length) { }

        public override Target Target
        {
            set
            {
                base.Target = value;

                Size target = TargetSize.IsEmpty ? value.Size : TargetSize;

                // Try to get source size from child clip if possible
                Size source = GetSourceSizeFromChild();
                // With no usable video size, the child renders at target size with no cropping,
                // and ScaleX/ScaleY keep their earlier values.
                if (source.IsEmpty)
                {
                    _childRenderSize = target;
                    _childShouldCover = false;
                    return;
                }

                // A 1080x1920 source in a 1920x1080 target has ratio 0.5625. That is near neither
                // standard ratio, so AutoDetect applies, and portrait means crop. The scale is
                // max(1.778, 0.5625), which gives 1920x3413.
                var (shouldCover, scaled, _) = AspectRatioTransformer.Calculate(source, target, Mode);
                _childRenderSize = scaled;
                _childShouldCover = shouldCover;

                // This guards against dividing by a zero-sized target.
                if (value.Size.Width > 0 && value.Size.Height > 0)
                {
                    // Continuing the example, 1920x3413 over 1920x1080 gives ScaleX 1 and ScaleY
                    // about 3.16.
                    ScaleX = (float)((double)_childRenderSize.Width / (double)value.Size.Width);
                    ScaleY = (float)((double)_childRenderSize.Height / (double)value.Size.Height);
                }
                else
                {
                    ScaleX = ScaleY = 1.0f;
                }

                base.Target = value; // 再次设置 Target，确保 Offset 计算正确
            }
        }

        /// <summary>
        /// 优先尝试获取子片段实际视频尺寸
        /// </summary>
        private Size GetSourceSizeFromChild()
        {
            try
            {
                // Any exception during the search is swallowed, so failure falls back to
                // Size.Empty.
                var avClip = _Child.Find(c => c is AVStreamClip avStream && avStream.HasVideo) as AVStreamClip;
                if (avClip?.RawClip != null)
                {
                    return avClip.RawClip.DecodedSize;
                }
            }
            catch
            {
                // ignore and fallback
            }
            return Size.Empty;
        }

        public override AVImage RenderImage(double clock)
        {
            // The child renders at its own clock, converted from this clip's clock.
            AVImage ret = _Child.RenderImage(_Child.ParentToClip(clock));
            if (ret == null) return null;

            // Canvas size comes from TargetSize first, then Target's size, then the frame's own
            // size.
            Size contentSize = TargetSize.IsEmpty ? (Target?.Size ?? ret.Size) : TargetSize;
            int childWidth = ret.Size.Width;
            int childHeight = ret.Size.Height;

            // 计算居中偏移（这里不再做 scaling，AVStreamClip 已缩放）
            int offsetX = (contentSize.Width - childWidth) / 2;
            // Integer division truncates toward zero. A 3413-high frame on a 1080 canvas gives
            // (1080-3413)/2 = -1166.
            int offsetY = (contentSize.Height - childHeight) / 2;

            // 设置 CanvasSize 并偏移 Location
            if (_childShouldCover)
            {
                // （Cropped）设置 CanvasSize 并偏移
                ret.CanvasSize = contentSize;
                // With cover, the offsets are negative on the overflowing side, so the canvas cuts
                // the excess evenly.
                ret.Location = new Point(ret.Location.X + offsetX, ret.Location.Y + offsetY);
            }
            else
            {
                // （Padded）同样设置 CanvasSize 并偏移
                ret.CanvasSize = contentSize;
                // With pad, the offsets are positive, leaving equal bars on each side.
                ret.Location = new Point(ret.Location.X + offsetX, ret.Location.Y + offsetY);
            }

            // 应用额外偏移
            ret.Location = new Point(
                ret.Location.X + OffsetX + (int)(RelativeX * Target!.Size.Width + 0.5),
                ret.Location.Y + OffsetY + (int)(RelativeY * Target!.Size.Height + 0.5)
            );

            return ret;
        }
    }

    public static class AspectRatioTransformer
    {
        // 常见宽高比
        private const double Aspect8_9 = 8.0 / 9;   // ≈0.888...
        /// <summary>
        /// DetectMode matches a source within 0.06 of either ratio.
        /// </summary>
        private const double Aspect16_9 = 16.0 / 9;  // ≈1.777... 横屏 16:9

        /// <summary>
        /// DetectMode returns Unknown only when a side is zero.
        /// </summary>
        public enum TransformMode
        {
            Unknown,
            AutoDetect,
            ForceCrop,
            ForcePad
        }

        public static TransformMode DetectMode(Size source, Size target)
        {
            if (source.Width == 0 || source.Height == 0 || target.Width == 0 || target.Height == 0)
                return TransformMode.Unknown;

            double sourceRatio = (double)source.Width / source.Height;

            // 智能判断：如果 source 本身接近标准横/竖比，则使用特定模式
            if (Math.Abs(sourceRatio - Aspect8_9) < 0.06)
                return TransformMode.ForceCrop;  // 竖屏、推荐裁剪

            // For example, 1280x720 has ratio 1.778 and is padded.
            if (Math.Abs(sourceRatio - Aspect16_9) < 0.06)
                return TransformMode.ForcePad;   // 横屏、推荐加边

            // 否则按 AutoDetect
            return TransformMode.AutoDetect;
        }

        /// <summary>
        /// Apart from the forced modes, only the source ratio decides: portrait crops and landscape
        /// pads. An exactly square source crops only when the target is taller than wide.
        /// </summary>
        public static bool IsCropPreferred(Size source, Size target, TransformMode explicitMode)
        {
            if (explicitMode == TransformMode.ForceCrop) return true;
            if (explicitMode == TransformMode.ForcePad) return false;

            // Zero sizes must be rejected first, as Calculate does.
            double sourceRatio = (double)source.Width / source.Height;
            double targetRatio = (double)target.Width / target.Height;

            // 如果 source 是竖屏（ratio < 1）→ crop
            if (sourceRatio < 1.0)
                return true;

            // 如果 source 是横屏（ratio > 1）→ pad
            if (sourceRatio > 1.0)
                return false;

            // 否则与目标比例比较
            return sourceRatio > targetRatio;
        }

        public static (bool shouldCover, Size renderSize, Point offset) Calculate(
            Size source, Size target, TransformMode explicitMode)
        {
            // With any zero side, the result is a fit at target size with no offset.
            if (source.Width == 0 || source.Height == 0 || target.Width == 0 || target.Height == 0)
            {
                return (false, target, Point.Empty);
            }

            // 模式可微调：先智能检测
            var mode = DetectMode(source, target);

            // 如果指定模式为 AutoDetect，则采用智能检测
            if (explicitMode == TransformMode.AutoDetect)
            {
                // Sizes are nonzero here, so this yields ForceCrop, ForcePad or AutoDetect.
                explicitMode = mode == TransformMode.Unknown ? TransformMode.AutoDetect : mode;
            }

            bool cover = IsCropPreferred(source, target, explicitMode);

            double scale;
            // Cover takes the larger ratio to fill the target and overflow one side. Fit takes the
            // smaller ratio to keep the whole picture inside.
            if (cover)
            {
                scale = Math.Max(
                    (double)target.Width / source.Width,
                    (double)target.Height / source.Height
                );
            }
            else
            {
                scale = Math.Min(
                    (double)target.Width / source.Width,
                    (double)target.Height / source.Height
                );
            }

            // The result never drops below one pixel per side.
            int newWidth = Math.Max(1, (int)Math.Round(source.Width * scale));
            int newHeight = Math.Max(1, (int)Math.Round(source.Height * scale));

            // These offsets are negative when cover overflows. AspectRatioClip discards this
            // offset and recentres in RenderImage.
            int x = (target.Width - newWidth) / 2;
            int y = (target.Height - newHeight) / 2;

            return (cover, new Size(newWidth, newHeight), new Point(x, y));
        }
    }
}
