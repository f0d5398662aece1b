/*
 * Checks the Target encoding presets and what is derived from them: how a preset is copied, fitted
 * to a source, turned into encoder options and into a decorated file name, plus the
 * rational-number helpers these rest on. Presets are compared field by field. Copies made with the
 * copy constructor or WithOptions are checked so that the shared static presets stay unchanged.
 * OptimizedFor and CapFrameBase are traced with sizes and frame bases worked out by hand. The
 * rational checks cover both the FFmpeg AVRational extension methods and the
 * Interop.Util.AVRational type, aliased here as Rational.
 */
using System.Drawing;
using FFmpeg.AutoGen;
using NUnit.Framework;
using Rational = ALBELOR.AV.Interop.Util.AVRational;

namespace ALBELOR.AV.Tests;

public unsafe class TargetTests
{
    /// <summary>
    /// Builds an FFmpeg AVRational from its two fields, so Q(1, 25) is a frame base of one
    /// twenty-fifth of a second.
    /// </summary>
    static AVRational Q(int num, int den) => new AVRational { num = num, den = den };

    [Test]
    public void PresetsAndTheirCopies()
    {
        Assert.That((Target.PAL.Size, Target.PAL.Format, Target.PAL.FileExtension, Target.PAL.VideoCodecId, Target.PAL.AudioCodecId),
            Is.EqualTo((new Size(720, 576), "dvd", ".vob", AVCodecID.AV_CODEC_ID_MPEG2VIDEO, AVCodecID.AV_CODEC_ID_AC3)));
        Assert.That(Target.PALWide.DisplayAspectRatio.IsSameAs(Q(16, 9)) && Target.PALWide.Size == Target.PAL.Size);
        Assert.That((Target.NTSC.Size, Target.NTSC.GOPSize, Target.NTSC.FrameBase.IsSameAs(Q(1001, 30000))), Is.EqualTo((new Size(720, 480), 15, true)));
        Assert.That(Target.NTSCWide.DisplayAspectRatio.IsSameAs(Q(16, 9)) && Target.NTSCWide.Size == Target.NTSC.Size);
        Assert.That((Target.Web.VideoCodecId, Target.Web.AudioCodecId, Target.WebWide.Size), Is.EqualTo((AVCodecID.AV_CODEC_ID_H261, AVCodecID.AV_CODEC_ID_MP3, new Size(352, 288))));
        Assert.That((Target.H264VGA.Size, Target.H264VGA.AudioCodecId), Is.EqualTo((new Size(640, 480), AVCodecID.AV_CODEC_ID_NONE)));
        Assert.That((Target.H264.Format, Target.H264.AudioCodecId, Target.H264.ConstantRateFactor, Target.H264.SampleRate), Is.EqualTo(("mp4", AVCodecID.AV_CODEC_ID_AAC, 18, 48000)));
        Assert.That((Target.H264TS.Format, Target.H264TS.FileExtension, Target.H264TS.ConstantRateFactor), Is.EqualTo(("mpegts", ".ts", 18)));
        Assert.That((Target.H264Raw.Format, Target.H264Raw.AudioCodecId), Is.EqualTo(("h264", AVCodecID.AV_CODEC_ID_NONE)));
        Assert.That((Target.WebM.VideoCodecId, Target.WebM.AudioCodecId, Target.WebM.Size), Is.EqualTo((AVCodecID.AV_CODEC_ID_VP8, AVCodecID.AV_CODEC_ID_VORBIS, new Size(480, 270))));
        Assert.That((Target.H264Preview.Preset, Target.H264Preview.GOPSize, Target.H264Preview.Format), Is.EqualTo((Target.Presets.UltraFast, 0, "mp4")));

        // The copy constructor starts from H264, so the object initializer only overrides the
        // listed members.
        var named = new Target(Target.H264) { Name = "mine", CodecFlags = 1, Fragment = FragmentationMode.KeyFrame, FastStart = true };
        var copy = new Target(named);
        // Fragment, FastStart, Format and ConstantRateFactor must follow the source through a
        // second copy.
        Assert.That((copy.Fragment, copy.FastStart, copy.Format, copy.ConstantRateFactor), Is.EqualTo((FragmentationMode.KeyFrame, true, "mp4", 18)));
        // The copy keeps Name null and CodecFlags at 9, not the 1 set on the source.
        Assert.That((copy.Name, copy.CodecFlags), Is.EqualTo(((string)null, 9))); // not copied
    }

    [Test]
    public void OptimizedForFitsTheSource()
    {
        // The 1/50 source base is capped at 25 frames per second, giving 1/25. A 1920x1080 source
        // with square pixels gives 1920/1080 = 16/9 as the display aspect.
        var hd = Target.H264.OptimizedFor(new Size(1920, 1080), Q(1, 50), 25, Target.HDTargetHeights);
        Assert.That(hd.Size, Is.EqualTo(new Size(1920, 1080)));
        Assert.That(hd.FrameBase.IsSameAs(Q(1, 25)));
        Assert.That(hd.DisplayAspectRatio.IsSameAs(Q(16, 9)));
        Assert.That(Target.H264.OptimizedFor(new Size(1920, 1080), Q(1, 25), 0, Target.SDTargetHeights).Size, Is.EqualTo(new Size(854, 480))); // 853.3, made even
        // The expected size implies that a height of 180 was picked for a 200-line source.
        // 320·180/200 = 288 keeps the source's 16:10 shape.
        Assert.That(Target.H264.OptimizedFor(new Size(320, 200), Q(1, 25), 0, Target.HDTargetHeights).Size, Is.EqualTo(new Size(288, 180)));
        // With no list of target heights passed, the source size is kept as it is.
        Assert.That(Target.H264.OptimizedFor(new Size(320, 100), Q(1, 25)).Size, Is.EqualTo(new Size(320, 100)));

        Assert.That(Target.CapFrameBase(Q(1, 50), 25).IsSameAs(Q(1, 25)));
        // Sixty frames per second is over the cap of 25. The expected 1/15 is a quarter of the
        // rate, not the nearest rate of 20.
        Assert.That(Target.CapFrameBase(Q(1, 60), 25), Is.EqualTo(Q(1, 15)));
        // A cap of 0 leaves the frame base untouched.
        Assert.That(Target.CapFrameBase(Q(1, 60), 0), Is.EqualTo(Q(1, 60)));
        // 60000/1001 ≈ 59.94 fps is halved to 29.97, which fits under 30, so the 1001 numerator is
        // kept.
        Assert.That(Target.CapFrameBase(Q(1001, 60000), 30), Is.EqualTo(Q(1001, 30000)));
    }

    [Test]
    public void DerivedValuesOfATarget()
    {
        // PixelAspect is the reciprocal of PixelAspectRatio.
        Assert.That(Target.PAL.PixelAspect, Is.EqualTo(Q(15, 16)));
        // PAL frames are 720x576 and shown at 4:3, so the pixel ratio is (4/3)/(720/576) =
        // (4/3)/(5/4) = 16/15.
        Assert.That(Target.PAL.PixelAspectRatio.IsSameAs(Q(16, 15)));
        // At 16:9 the same size gives (16/9)/(5/4) = 64/45.
        Assert.That(Target.PALWide.PixelAspectRatio.IsSameAs(Q(64, 45)));
        var t = new Target { SampleRate = 44100 };
        // SampleBase is one sample period, 1/SampleRate.
        Assert.That((t.SampleBase, t.SampleRate), Is.EqualTo((Q(1, 44100), 44100)));
        Assert.That((Target.PAL.DefaultGOPSize, Target.NTSC.DefaultGOPSize), Is.EqualTo((12, 15)));

        var layout = new AVChannelLayout();
        // FillChannelLayout writes through the pointer into a layout on the stack. The FFmpeg
        // "5.1" layout has six channels.
        new Target { ChannelLayoutName = "5.1" }.FillChannelLayout(&layout);
        Assert.That(layout.nb_channels, Is.EqualTo(6));

        var small = new Target(Target.H264) { Size = new Size(480, 270) };
        // The decorated name adds the frame size and the frame base, so a preset at 1/25 ends in
        // "#1-25".
        Assert.That(small.DecorateFilePath("a"), Is.EqualTo("a.480x270#1-25"));
        // Options given through WithOptions add a further suffix after the frame base.
        Assert.That(small.WithOptions("crf=20 preset=slow bframes=2").DecorateFilePath("a"), Is.EqualTo("a.480x270#1-25q20b2ps"));
    }

    [Test]
    public void OptionsParseAndGoToTheEncoder()
    {
        // WithOptions parses space-separated key=value pairs into a new Target.
        var t = Target.H264.WithOptions("crf=20 preset=slow tune=zerolatency bframes=2 gop=50 volume=3");
        Assert.That(t, Is.Not.SameAs(Target.H264));
        Assert.That((t.ConstantRateFactor, t.Preset, t.Tune, t.BFrames, t.GOPSize), Is.EqualTo((20, Target.Presets.Slow, Target.Tunes.ZeroLatency, 2, 50)));
        // The static preset keeps its CRF of 18 after the copy was changed.
        Assert.That(Target.H264.ConstantRateFactor, Is.EqualTo(18));
        // Options holds only the entries passed to the encoder by name. bframes and gop land in
        // properties instead, and volume does not appear.
        Assert.That(t.Options.Select(o => o.Key + "=" + o.Value), Is.EqualTo(new[] { "crf=20", "preset=slow", "tune=zerolatency" }));
        // An empty option string returns the preset instance itself, not a copy.
        Assert.That(Target.H264.WithOptions(""), Is.SameAs(Target.H264));

        var both = new Target { Tune = Target.Tunes.ZeroLatency | Target.Tunes.FastDecode, Preset = Target.Presets.None };
        // Combined tune flags are joined by commas into one entry. Preset None adds no preset
        // entry.
        Assert.That(both.Options.Select(o => o.Key + "=" + o.Value), Is.EqualTo(new[] { "tune=zerolatency,fastdecode" }));
    }

    [Test]
    public void RationalHelpersGiveTheValuesTheirCommentsState()
    {
        Assert.That(Q(1, 25).IsSameAs(Q(2, 50)));
        // Two ticks at 1/25 are 0.08 s, which is 0.08·90000 = 7200 ticks at 1/90000.
        Assert.That(Q(1, 90000).RescaleFrom(2, Q(1, 25)), Is.EqualTo(7200));
        // Three frames at 1/30 are 0.1 s, which is 100 ms.
        Assert.That(Q(1, 1000).RescaleWithoutRoundingFrom(3, Q(1, 30)), Is.EqualTo(100));
        // A zero numerator or a zero denominator both count as invalid.
        Assert.That(Q(0, 1).IsValid() || Q(1, 0).IsValid(), Is.False);
        var unknown = Q(0, 1);
        // FixInvalid changes the value in place, which is why a local variable is used.
        unknown.FixInvalid();
        Assert.That(unknown, Is.EqualTo(Q(1, 1)));
        Assert.That(Q(2, 50).Reduce(), Is.EqualTo(Q(1, 25)));
        Assert.That(Q(1000, 30000).Reduce(), Is.EqualTo(Q(1, 30)));
        Assert.That(Q(1, 25).Reverse(), Is.EqualTo(Q(25, 1)));
        // 50 units of 1/25 are 2.0.
        Assert.That(Q(1, 25).ScaleToDouble(50), Is.EqualTo(2.0));
        // 2.5 divided by 1/1000 is 2500 units.
        Assert.That(Q(1, 1000).ScaleFromDouble(2.5), Is.EqualTo(2500));
        // Div(1/2, 1/4) is 2/1, and Add(1/2, 1/3) is 3/6 + 2/6 = 5/6.
        Assert.That((AVExtensions.Mul(Q(1, 2), Q(2, 3)), AVExtensions.Div(Q(1, 2), Q(1, 4)), AVExtensions.Add(Q(1, 2), Q(1, 3)), AVExtensions.Sub(Q(1, 2), Q(1, 3))),
            Is.EqualTo((Q(1, 3), Q(2, 1), Q(5, 6), Q(1, 6))));

        // The Rational type has its own operators and a num/den ToString.
        var a = new Rational(1, 2);
        var b = new Rational(1, 3);
        Assert.That(new[] { a * b, a / b, a + b, a - b }.Select(r => r.ToString()), Is.EqualTo(new[] { "1/6", "3/2", "5/6", "1/6" }));
        Assert.That(Rational.Parse("1/25").ToString(), Is.EqualTo("1/25"));
        // An empty string gives back the default passed as the second argument.
        Assert.That(Rational.Parse("", new Rational(1, 50)).ToString(), Is.EqualTo("1/50"));
        // The message of the exception names the text that failed to parse.
        Assert.That(Assert.Throws<Exception>(() => Rational.Parse("x")).Message, Does.Contain("x"));
        Assert.That(new Rational(10, 250).Reduce().ToString(), Is.EqualTo("1/25"));
        Assert.That(new Rational(1, 90000).RescaleFrom(2, new Rational(1, 25)), Is.EqualTo(7200));
        // A source base with a zero numerator makes RescaleFrom throw.
        Assert.Throws<Exception>(() => new Rational(1, 90000).RescaleFrom(2, new Rational(0, 25)));
        // 0.0404 s is 40.4 ms, and 40 is expected.
        Assert.That(new Rational(1, 1000).ScaleFromDouble(0.0404), Is.EqualTo(40));
        // Given 0.04 and 100 as the second argument, FromDouble yields 1/25.
        Assert.That(Rational.FromDouble(0.04, 100).ToString(), Is.EqualTo("1/25"));
        Assert.That((double)new Rational(1, 4), Is.EqualTo(0.25));
        var zero = new Rational(0, 0);
        zero.FixInvalid();
        Assert.That(zero.ToString(), Is.EqualTo("1/1"));
    }
}
