using System.Drawing;
using NUnit.Framework;
using static ALBELOR.AV.Tests.DecodingTests;

namespace ALBELOR.AV.Tests;

public class DecoderFlagTests
{
    const AVDecoder.Flags Throw = AVDecoder.Flags.ThrowOnError;

    static double MaxDiff(List<byte[]> frames, List<byte[]> reference)
    {
        Assert.That(frames.Count, Is.EqualTo(reference.Count));
        return frames.Zip(reference, Media.Diff).Max();
    }

    static List<byte[]> Decode(string path, AVDecoder.Flags flags, Size size = default)
    {
        using var decoder = Open(path, Throw | flags, size);
        return ReadLuma(decoder);
    }

    [Test]
    public void DeinterlaceAndSlowmotionRunYadif()
    {
        var path = Media.Get("c.mkv");
        var plain = Decode(path, AVDecoder.Flags.None);
        var deinterlaced = Decode(path, AVDecoder.Flags.Deinterlace);
        Assert.That(MaxDiff(plain, Media.ReferenceLuma(path, 320, 240)), Is.LessThan(0.01));
        Assert.That(MaxDiff(deinterlaced, Media.ReferenceLuma(path, 320, 240, "yadif=0:-1:1")), Is.LessThan(0.01));
        Assert.That(MaxDiff(deinterlaced, plain), Is.GreaterThan(0.1));

        var fields = Decode(path, AVDecoder.Flags.DecodeForSlowmotion);
        Assert.That(fields.Count, Is.EqualTo(2 * plain.Count));
        Assert.That(MaxDiff(fields, Media.ReferenceLuma(path, 320, 240, "yadif=1:-1:1")), Is.LessThan(0.01));
    }

    [Test]
    public void UpsideDownAndAutoRotateFlipThePicture()
    {
        var flipped = Media.ReferenceLuma(Media.Get("a.mp4"), 320, 240, "hflip,vflip");
        Assert.That(MaxDiff(Decode(Media.Get("a.mp4"), AVDecoder.Flags.UpsideDown), flipped), Is.LessThan(0.01));

        using (var decoder = Open(Media.Get("rot.mp4")))
            Assert.That(decoder.Rotation, Is.EqualTo(180));
        Assert.That(MaxDiff(Decode(Media.Get("rot.mp4"), AVDecoder.Flags.AutoRotate), flipped), Is.LessThan(0.01));
        Assert.That(MaxDiff(Decode(Media.Get("rot.mp4"), AVDecoder.Flags.None), Frames), Is.LessThan(0.01));
        Assert.That(MaxDiff(Decode(Media.Get("rot.mp4"), AVDecoder.Flags.AutoRotate | AVDecoder.Flags.UpsideDown), Frames), Is.LessThan(0.01));
    }

    [Test]
    public void PreviewAndScalingGiveSmallerPictures()
    {
        var path = Media.Get("a.mp4");
        using (var preview = Open(path, Throw | AVDecoder.Flags.DecodeForPreview))
        {
            Assert.That(preview.OutputSize, Is.EqualTo(new Size(160, 120)));
            Assert.That(MaxDiff(ReadLuma(preview), Media.ReferenceLuma(path, 160, 120, "field=0")), Is.LessThan(0.5));
        }
        Assert.That(MaxDiff(Decode(path, AVDecoder.Flags.None, new Size(160, 120)), Media.ReferenceLuma(path, 160, 120)), Is.LessThan(0.5));
    }

    [Test]
    public void VidstabDetectWritesTheTransformsThatVidstabTransformApplies()
    {
        var path = Media.Output("shaky.mp4");
        File.Copy(Media.Get("a.mp4"), path);
        var trf = Path.ChangeExtension(path, ".trf");
        File.Delete(trf);

        Assert.That(Decode(path, AVDecoder.Flags.VidstabDetect).Count, Is.EqualTo(100));
        Assert.That(File.ReadAllText(trf), Does.Contain("Frame 100"));

        var stabilized = Decode(path, AVDecoder.Flags.VidstabTransform);
        Assert.That(MaxDiff(stabilized, Media.ReferenceLuma(path, 320, 240, $"vidstabtransform=input={trf}")), Is.LessThan(0.5));
    }
}
