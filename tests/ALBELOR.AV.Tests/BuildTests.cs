using System.Drawing;
using FFmpeg.AutoGen;
using NUnit.Framework;

namespace ALBELOR.AV.Tests;

public class BuildTests
{
    [Test]
    public void InitLoadsFFmpegAndEncodesAJpeg()
    {
        Interop.Lib.Init("avlog=info");
        Assert.That(Interop.Lib.Initialized);
        using var image = new AVImage(new Size(64, 48), AVPixelFormat.AV_PIX_FMT_YUV420P);
        unsafe { VideoFilter.Clear(image.Frame, Point.Empty, image.Size, image.PixelFormat); }
        using var encoder = new AVImageEncoder();
        var jpeg = encoder.Encode(image, 90);
        Assert.That(jpeg.Take(2), Is.EqualTo(new byte[] { 0xFF, 0xD8 }));
    }
}
