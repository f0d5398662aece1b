/*
 * Converts a.mp4's first decoded frame between sizes and pixel formats, and encodes it to JPEG
 * through pooled encoders, checking each JPEG with ffprobe. Also checks that an unset sample
 * aspect ratio reads as 1:1.
 */
using System.Drawing;
using FFmpeg.AutoGen;
using NUnit.Framework;
using static ALBELOR.AV.Tests.DecodingTests;

namespace ALBELOR.AV.Tests;

public unsafe class ImageTests
{
    /// <summary>a.mp4's first frame, 320x240 yuv420p.</summary>
    internal static AVImage FirstFrame()
    {
        using var decoder = Open(Media.Get("a.mp4"));
        // The decoder is disposed on return; the caller owns the image and disposes it.
        return (AVImage)decoder.ReadAndDecode();
    }

    [Test]
    public void ConvertBetweenSizesAndPixelFormats()
    {
        using var source = FirstFrame();
        using var converter = new AVImageConverter();
        using var bgra = new AVImage(new Size(160, 120), AVPixelFormat.AV_PIX_FMT_BGRA);
        converter.Convert(source, bgra);
        // testsrc2's first bar is red: B, G, R, A at the left, half way down
        var pixel = bgra.Frame->data[0] + 60 * bgra.Frame->linesize[0] + 5 * 4;
        Assert.That(new[] { pixel[0], pixel[1], pixel[2] }, Is.EqualTo(new byte[] { 0, 0, 255 }).Within(30));
        Assert.That(bgra.PositionInUnits, Is.EqualTo(source.PositionInUnits));

        using var jpeg = new AVImage(new Size(320, 240), AVPixelFormat.AV_PIX_FMT_YUVJ420P);
        using var back = new AVImage(new Size(320, 240), AVPixelFormat.AV_PIX_FMT_YUV420P);
        converter.Convert(source, jpeg);
        converter.Convert(jpeg, back);
        // The round trip through full-range YUV must come back within a mean of 1.
        Assert.That(Media.Diff(Media.Luma(back), Media.Luma(source)), Is.LessThan(1));
        Assert.That(Media.Diff(Media.Luma(jpeg), Media.Luma(source)), Is.GreaterThan(1)); // full range
    }

    static Size JpegSize(byte[] jpeg)
    {
        var path = Media.Output("frame.jpg");
        File.WriteAllBytes(path, jpeg);
        // ffprobe prints the codec name, width and height as one comma-separated line.
        var probe = Media.Run("ffprobe", $"-v error -show_entries stream=codec_name,width,height -of csv=p=0 {path}").Trim().Split(',');
        Assert.That(probe[0], Is.EqualTo("mjpeg"));
        return new Size(int.Parse(probe[1]), int.Parse(probe[2]));
    }

    [Test]
    public void EncodeJpegsThatFFmpegReadsBack()
    {
        using var frame = FirstFrame();
        using var small = new AVImage(new Size(160, 120), AVPixelFormat.AV_PIX_FMT_BGRA);
        using (var converter = new AVImageConverter())
            converter.Convert(frame, small);

        AVImageEncoder first;
        using (var lease = AVImageEncoderPool.GetEncoder())
        {
            first = lease.Encoder;
            Assert.That(JpegSize(lease.Encoder.Encode(frame, 90)), Is.EqualTo(new Size(320, 240)));
            Assert.That(JpegSize(lease.Encoder.Encode(small, 50)), Is.EqualTo(new Size(160, 120)));
            // Quality 90 must give more than 1.2 times the bytes of quality 50.
            Assert.That(lease.Encoder.Encode(frame, 90).Length, Is.GreaterThan(lease.Encoder.Encode(frame, 50).Length * 1.2));
        }
        using (var lease = AVImageEncoderPool.GetEncoder())
        {
            // Disposing a lease returns its encoder, so the next lease gets that same encoder. A
            // second lease taken while the first is still held gets a different one.
            Assert.That(lease.Encoder, Is.SameAs(first));
            using (var other = AVImageEncoderPool.GetEncoder())
                Assert.That(other.Encoder, Is.Not.SameAs(first));
        }
    }

    [Test]
    public void AnUnknownSampleAspectRatioCountsAsSquare()
    {
        using var decoder = Open(Media.Get("nosar.mp4"));
        // nosar.mp4 is made with setsar=0, yet the decoder and the decoded image must both report
        // 1:1.
        Assert.That(decoder.DecodedPixelAspect.IsSameAs(new AVRational { num = 1, den = 1 }));
        using var image = (AVImage)decoder.ReadAndDecode();
        Assert.That(image.SampleAspectRatio.IsSameAs(new AVRational { num = 1, den = 1 }));
    }
}
