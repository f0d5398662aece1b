/*
 * Builds an FFmpeg video filter graph: the input size, pixel format, time base and aspect ratio
 * become the buffer source arguments, and the sink is restricted to the output pixel format.
 */
using FFmpeg.AutoGen;
using static FFmpeg.AutoGen.ffmpeg;

namespace ALBELOR.AV;

internal class VideoStreamFilter : StreamFilter
{
    private AVRational _InputTimeBase;

    private AVRational _InputSampleAspectRatio;

    private int _InputWidth;

    private int _InputHeight;

    private AVPixelFormat _InputPixelFormat;

    private AVPixelFormat _OutputPixelFormat;

    public unsafe VideoStreamFilter(System.Drawing.Size size, AVRational aspectRatio, AVRational timeBase, AVPixelFormat inputPixelFormat, AVPixelFormat outputPixelFormat, string graphDescription)
    {
        _InputTimeBase = timeBase;
        _InputSampleAspectRatio = aspectRatio;
        _InputWidth = size.Width;
        _InputHeight = size.Height;
        _InputPixelFormat = inputPixelFormat;
        _GraphDescription = graphDescription;
        _OutputPixelFormat = outputPixelFormat;
        ConfigureSimpleFilter("buffer", "buffersink", $"video_size={_InputWidth}x{_InputHeight}:pix_fmt={(int)_InputPixelFormat}:time_base={_InputTimeBase.num}/{_InputTimeBase.den}:pixel_aspect={_InputSampleAspectRatio.num}/{_InputSampleAspectRatio.den}", delegate (AVFilterContext* outContext)
        {
            AVPixelFormat aVPixelFormat = _OutputPixelFormat;
            // pix_fmts is set as a binary array holding one 4-byte pixel-format value.
            av_opt_set_bin(outContext, "pix_fmts", (byte*)(&aVPixelFormat), 4, 1);
        });
    }
}
