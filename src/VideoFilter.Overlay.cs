using FFmpeg.AutoGen;
using static FFmpeg.AutoGen.ffmpeg;

namespace ALBELOR.AV;

public unsafe partial class VideoFilter
{
    /// <summary>
    /// Mixes a width-by-height window of one plane of overlay, from (overlayX, overlayY), over
    /// source at (destX, destY) and writes it to dest at the same place. alpha is a percentage
    /// (MaxScale); where the overlay has an alpha plane, its value (MaxAlpha is opaque) weighs
    /// each pixel as well, read at full resolution for the subsampled chroma planes.
    /// </summary>
    private static void OverlayPlane(AVFrame* source, AVFrame* overlay, AVFrame* dest, uint plane, int width, int height, int destX, int destY, int overlayX, int overlayY, int alpha)
    {
        int sourceLine = source->linesize[plane];
        int overlayLine = overlay->linesize[plane];
        int destLine = dest->linesize[plane];
        if (sourceLine == 0 || overlayLine == 0 || width <= 0 || height <= 0)
        {
            return;
        }

        byte* src = source->data[plane] + destY * sourceLine + destX;
        byte* ovl = overlay->data[plane] + overlayY * overlayLine + overlayX;
        byte* dst = dest->data[plane] + destY * destLine + destX;
        byte* alphaPlane = overlay->data[AlphaPlane];

        if (alphaPlane == null && alpha >= MaxScale)
        {
            av_image_copy_plane(dst, destLine, ovl, overlayLine, width, height);
            return;
        }

        int sub = plane == 0 ? 1 : 2;
        int alphaLine = overlay->linesize[AlphaPlane];
        for (int y = 0; y < height; y++)
        {
            byte* alphaRow = alphaPlane == null ? null : alphaPlane + (overlayY + y) * sub * alphaLine + overlayX * sub;
            for (int x = 0; x < width; x++)
            {
                int weight = (alphaRow == null ? MaxAlpha : alphaRow[x * sub]) * alpha / MaxScale;
                dst[x] = (byte)((ovl[x] * weight + src[x] * (MaxAlpha - weight) + MaxAlpha / 2) / MaxAlpha);
            }

            src += sourceLine;
            ovl += overlayLine;
            dst += destLine;
        }
    }
}
