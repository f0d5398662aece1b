using System.Drawing;
using FFmpeg.AutoGen;
using NUnit.Framework;
using static ALBELOR.AV.Tests.DecodingTests;

namespace ALBELOR.AV.Tests;

public class ClipTests
{
    [Test]
    public void NestedContainersMapTimesAsClipRunTestsAsserts()
    {
        var clip1 = new DummyClip(2, 10);
        var clip2 = new DummyClip(4, 15);
        var clip3 = new DummyClip(6, 23);
        var container = new ContainerClip();
        container.Append(clip1, 0);
        container.Append(clip2, 2.0);
        container.Append(clip3, 3.0);
        Assert.That(container.Length, Is.EqualTo(10 + 15 + 23 - 2 - 3));

        var trim = new TrimClip(container, 10, 12, container.Length - 12 - 6);
        var outer = new ContainerClip(trim) { StartInParent = 20 };
        Assert.That(clip3.AbsoluteStart, Is.EqualTo(clip2.AbsoluteStart + clip2.Length - 3));
        Assert.That(clip2.AbsoluteStart, Is.EqualTo(clip1.AbsoluteStart + clip1.Length - 2));
        Assert.That(clip3.AbsoluteStop, Is.EqualTo(container.AbsoluteStop));
        Assert.That(trim.AbsoluteStop, Is.EqualTo(container.AbsoluteStop - 6));
        Assert.That(outer.AbsoluteStop, Is.EqualTo(container.AbsoluteStop - 6));
        Assert.That(trim.AbsoluteStart, Is.EqualTo(container.AbsoluteStart + 12));

        var rate = new RateAdapterClip(outer);
        rate.AddSection(rate.Length, 2);
        var trimRate = new TrimClip(rate, 30, 10, 50);
        Assert.That(trimRate.AbsoluteStop, Is.EqualTo(30 + 50));
        Assert.That(rate.AbsoluteStart, Is.EqualTo(-10 + 30));
        Assert.That(rate.AbsoluteStop, Is.EqualTo(rate.AbsoluteStart + rate.Length * 2));
        Assert.That(outer.AbsoluteStart, Is.EqualTo(rate.AbsoluteStart + outer.StartInParent * 2));
        Assert.That(rate.StopInParent, Is.EqualTo(rate.AbsoluteToParent(rate.AbsoluteStop)));
        Assert.That(clip3.AbsoluteToClip(clip3.ClipToAbsolute(3.5)), Is.EqualTo(3.5));
        Assert.That(clip2.AbsoluteToParent(clip2.ParentToAbsolute(4.5)), Is.EqualTo(4.5));
        Assert.That(clip1.AbsoluteEffectiveRegion, Is.EqualTo(new ClipRegion(trim.AbsoluteStart, trim.AbsoluteStop).Intersection(new ClipRegion(clip1.AbsoluteStart, clip1.AbsoluteStop))));
    }

    [Test]
    public void ContainersAddFindFilterAndClone()
    {
        var container = new ContainerClip();
        var a = new DummyClip(0, 9);
        var b = new DummyClip(0, 4.5);
        container.Append(a);
        Assert.That(container.Append(b, 3), Is.EqualTo(1.5)); // capped at a third of the shorter
        Assert.That(b.StartInParent, Is.EqualTo(7.5));
        var effects = new List<Clip>();
        container.ForEach(c => { if (c is Effect) effects.Add(c); });
        Assert.That(effects.Select(e => e.GetType()), Is.EquivalentTo(new[] { typeof(BlendVideo), typeof(BlendAudio) }));

        var c2 = new DummyClip(0, 3);
        Assert.That(container.Append(c2, -1), Is.EqualTo(1));
        Assert.That(c2.StartInParent, Is.EqualTo(11));
        effects.Clear();
        container.ForEach(c => { if (c is Effect) effects.Add(c); });
        Assert.That(effects, Has.Count.EqualTo(2)); // a negative overlap does not blend

        Assert.That(container.Find(c => c == b), Is.SameAs(b));
        Assert.Throws<Exception>(() => new ContainerClip().Add(b));
        var copy = (ContainerClip)container.Clone();
        var bCopy = copy.Find(c => c is DummyClip && c.Length == 4.5);
        Assert.That(bCopy, Is.Not.SameAs(b));
        Assert.That(bCopy.Parent, Is.SameAs(copy));
        copy.Filter(c => c.Length != 4.5);
        Assert.That(copy.Find(c => c.Length == 4.5), Is.Null);
        Assert.That(container.Find(c => c == b), Is.SameAs(b));

        container.Remove(c2);
        Assert.That(c2.Parent, Is.Null);
        Assert.That(container.Length, Is.EqualTo(12));
        b.Parent = null;
        container.WireChildren();
        Assert.That(b.Parent, Is.SameAs(container));
    }

    static AVClip Video() => new AVClip(new RawClip(Media.Get("a.mp4"), null), StreamFlags.Video, null);

    static void Prepare(Clip clip, Size size)
    {
        clip.Target = new Target { Size = size };
        clip.TimeBase = Target.FrameBasePAL;
    }

    static byte[] LumaAt(Clip clip, double clock)
    {
        using var image = clip.RenderImage(clock);
        return image == null ? null : Media.Luma(image);
    }

    [Test]
    public void TrimReverseAndSpeedShowTheChildsFrames()
    {
        // a parent maps its time into a wrapper's, as the renderer's timeline does
        using var trim = new ContainerClip(new TrimClip(Video(), 0, 1.0, 2.0));
        Prepare(trim, new Size(320, 240));
        foreach (var k in new[] { 0, 1, 30, 49 })
            Assert.That(Media.Diff(LumaAt(trim, k * 0.04), Frames[25 + k]), Is.EqualTo(0), $"trim {k}");

        using var reverse = new ContainerClip(new ReverseClip(Video()));
        Prepare(reverse, new Size(320, 240));
        foreach (var k in new[] { 0, 1, 50, 99 })
            Assert.That(Media.Diff(LumaAt(reverse, k * 0.04), Frames[99 - k]), Is.EqualTo(0), $"reverse {k}");

        using var slow = new ContainerClip(new RateAdapterClip(Video()));
        var rate = (RateAdapterClip)slow.Find(c => c is RateAdapterClip);
        Assert.That(rate.HasChildSpeed);
        rate.AddSection(4, 2);
        Assert.That(rate.HasChildSpeed, Is.False);
        Assert.That(slow.Length, Is.EqualTo(8));
        Prepare(slow, new Size(320, 240));
        // each frame shows twice as long; between two frames the later one is shown
        foreach (var k in new[] { 0, 1, 2, 3, 101, 197 })
            Assert.That(Media.Diff(LumaAt(slow, k * 0.04), Frames[(k + 1) / 2]), Is.EqualTo(0), $"slow {k}");
    }

    [Test]
    public void RendererDropsTheAudioOfAClipPlayedAtAnotherSpeed()
    {
        foreach (var speed in new[] { 1.0, 2.0 })
        {
            var rate = new RateAdapterClip(new AVClip(Media.Get("a.mp4")));
            rate.AddSection(4, speed);
            using var timeline = new ContainerClip(rate);
            var path = Media.Output("speed.mp4");
            RenderTests.Render(timeline, Target.H264.OptimizedFor(new Size(320, 240), Target.FrameBasePAL), path);
            var streams = Media.Probe(path);
            Assert.That(int.Parse(streams[0]["nb_read_frames"]), Is.EqualTo(100 * speed));
            Assert.That(streams.Count, Is.EqualTo(speed == 1 ? 2 : 1));
        }
    }

    [Test]
    public void AspectRatioClipPadsOrCropsAndCentres()
    {
        var source = new Size(320, 240);
        var target = new Size(640, 360);
        Assert.That(AspectRatioTransformer.DetectMode(source, target), Is.EqualTo(AspectRatioTransformer.TransformMode.AutoDetect));
        Assert.That(AspectRatioTransformer.DetectMode(new Size(1920, 1080), target), Is.EqualTo(AspectRatioTransformer.TransformMode.ForcePad));
        Assert.That(AspectRatioTransformer.DetectMode(new Size(960, 1080), target), Is.EqualTo(AspectRatioTransformer.TransformMode.ForceCrop));
        Assert.That(AspectRatioTransformer.IsCropPreferred(new Size(1080, 1920), target, AspectRatioTransformer.TransformMode.AutoDetect));
        Assert.That(AspectRatioTransformer.IsCropPreferred(source, target, AspectRatioTransformer.TransformMode.AutoDetect), Is.False);
        Assert.That(AspectRatioTransformer.Calculate(source, target, AspectRatioTransformer.TransformMode.AutoDetect), Is.EqualTo((false, new Size(480, 360), new Point(80, 0))));
        Assert.That(AspectRatioTransformer.Calculate(source, target, AspectRatioTransformer.TransformMode.ForceCrop), Is.EqualTo((true, new Size(640, 480), new Point(0, -60))));

        var wide = new Target(Target.H264) { Size = target, AudioCodecId = AVCodecID.AV_CODEC_ID_NONE };
        foreach (var mode in new[] { AspectRatioTransformer.TransformMode.ForcePad, AspectRatioTransformer.TransformMode.ForceCrop })
        {
            var path = Media.Output("aspect.mp4");
            RenderTests.Render(new AspectRatioClip(Video(), 0, 4) { Mode = mode }, wide, path);
            var frame = Media.ReferenceLuma(path, 640, 360, "select=eq(n\\,10)")[0];
            double Column(int x) => Enumerable.Range(0, 360).Average(y => frame[y * 640 + x]);
            var reference = Media.ReferenceLuma(Media.Get("a.mp4"), 640, 480, "select=eq(n\\,10)")[0];
            if (mode == AspectRatioTransformer.TransformMode.ForcePad)
            {
                Assert.That(new[] { Column(10), Column(629) }, Is.All.LessThan(5)); // black bars
                Assert.That(Column(100), Is.GreaterThan(40));
            }
            else
            {
                // the middle 360 lines of the picture scaled to 640x480
                var middle = reference.Skip(60 * 640).Take(360 * 640).ToArray();
                Assert.That(Media.Diff(frame, middle), Is.LessThan(4));
            }
        }
    }

    [Test]
    public void AWrapperScalesItsChildAndPlacesTheImage()
    {
        using var wrapper = new TrimClip(Video(), 0, 0, 4) { ScaleX = 0.5f, ScaleY = 0.25f, RelativeX = 0.25f, RelativeY = 0.5f, OffsetX = 3, OffsetY = -2 };
        Prepare(wrapper, new Size(640, 480));
        Assert.That(wrapper.Child.Target.Size, Is.EqualTo(new Size(320, 120)));
        using var image = wrapper.RenderImage(0.4);
        Assert.That(image.Size, Is.EqualTo(new Size(160, 120))); // the child keeps its 4:3 shape
        Assert.That(image.Location, Is.EqualTo(new Point(160 + 3, 240 - 2)));
    }
}
