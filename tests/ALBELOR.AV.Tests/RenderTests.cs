/*
 * Tests Renderer, which takes a clip, encodes it through encoders from a factory and writes files
 * for a Target. Results are read back with ffprobe and ffmpeg through Media, and the sound is
 * checked through AudioTests. TestRunner stands in for the caller's run state and can stop a run
 * after a set number of checks. The tests cover the presets, a codec refusing its settings, a
 * mixed timeline, progress and early stop, frame and sample ranges, and moving on to new encoders
 * at a size limit.
 */
using System.Drawing;
using FFmpeg.AutoGen;
using NUnit.Framework;

namespace ALBELOR.AV.Tests;

/// <summary>The caller's run state for a renderer; StopAfter ends the run after that many checks.</summary>
public class TestRunner : IRunner
{
    /// <summary>
    /// int.MaxValue lets a run go on to its end.
    /// </summary>
    public int StopAfter = int.MaxValue;
    int _Checks;
    public RunStates RunState { get; set; } = RunStates.Run;
    /// <summary>
    /// Each read while RunState is Run counts one check, and reading Stopped counts one too. With
    /// StopAfter at 60, the 61st read is false. While RunState is anything other than Run, the
    /// count does not rise.
    /// </summary>
    public bool Running => RunState == RunStates.Run && ++_Checks <= StopAfter;
    public bool Stopped => !Running;
    public Action Changed { get; set; }
    /// <summary>
    /// Returns at once, so waiting for a change never blocks.
    /// </summary>
    public void WaitForChange() { }
    public void PulseAll() => Changed?.Invoke();
}

public class RenderTests
{
    internal static Renderer Render(Clip clip, Target target, string path, Action<Renderer> setup = null, IRunner runner = null)
    {
        var renderer = new Renderer(runner ?? new TestRunner(), () => clip, target, () => new AVEncoder(path, target));
        setup?.Invoke(renderer);
        // Run's result must be true exactly when Error is null; Error doubles as the failure
        // message.
        Assert.That(renderer.Run(), Is.EqualTo(renderer.Error == null), renderer.Error);
        return renderer;
    }

    static readonly Size Source = new Size(320, 240);

    /// <summary>
    /// The named H.264 presets are tuned for the 320x240 PAL source, and NoAudio maps to H264VGA.
    /// Any other name reads Target's public static field of that name by reflection.
    /// </summary>
    static Target Preset(string name) => name switch
    {
        "H264" => Target.H264.OptimizedFor(Source, Target.FrameBasePAL),
        "H264TS" => Target.H264TS.OptimizedFor(Source, Target.FrameBasePAL),
        "H264Raw" => Target.H264Raw.OptimizedFor(Source, Target.FrameBasePAL),
        "NoAudio" => Target.H264VGA,
        _ => (Target)typeof(Target).GetField(name).GetValue(null),
    };

    [TestCase("H264", ".mp4", "h264", "aac")]
    [TestCase("H264TS", ".ts", "h264", "aac")]
    [TestCase("PAL", ".vob", "mpeg2video", "ac3")]
    [TestCase("PALWide", ".vob", "mpeg2video", "ac3")]
    [TestCase("WebM", ".webm", "vp8", "vorbis")]
    [TestCase("H264Raw", ".h264", "h264", null)]
    [TestCase("NoAudio", ".mp4", "h264", null)]
    public void RenderATimelineToAFile(string preset, string extension, string videoCodec, string audioCodec)
    {
        var target = Preset(preset);
        var path = Media.Output("preset" + extension);
        using (var clip = new AVClip(Media.Get("a.mp4")))
        {
            var renderer = Render(clip, target, path);
            Assert.That(renderer.Error, Is.Null);
        }

        // The VOB outputs carry a DVD navigation stream, which is left out of the comparison.
        var streams = Media.Probe(path).Where(s => s["codec_name"] != "dvd_nav_packet").ToList();
        Assert.That(streams.Select(s => s["codec_name"]), Is.EqualTo(new[] { videoCodec, audioCodec }.Where(c => c != null)));
        // The video stream comes first, and it must have the target's size and all 100 frames.
        Assert.That((int.Parse(streams[0]["width"]), int.Parse(streams[0]["height"])), Is.EqualTo((target.Size.Width, target.Size.Height)));
        Assert.That(int.Parse(streams[0]["nb_read_frames"]), Is.EqualTo(100));
        if (extension != ".h264")
            Assert.That(streams[0]["avg_frame_rate"], Is.EqualTo("25/1"));
        if (audioCodec != null)
        {
            var audio = AudioTests.Decode(path);
            // Half the decoded length is compared with 4 s at 48000 per second, 192000, within
            // 3000.
            Assert.That(audio.Length / 2, Is.EqualTo(4 * 48000).Within(3000));
            Assert.That(AudioTests.Measure(audio, 0.5, 3.5).hz, Is.EqualTo(440).Within(2));
        }
    }

    [TestCase("Web", "4:3")]
    [TestCase("WebWide", "16:9")]
    public void TheWebPresetsRender(string preset, string aspect)
    {
        var target = Preset(preset);
        var path = Media.Output("web.avi");
        using (var clip = new AVClip(Media.Get("a.mp4")))
            Render(clip, target, path);
        var streams = Media.Probe(path);
        Assert.That(streams.Select(s => s["codec_name"]), Is.EqualTo(new[] { "h261", "mp3" }));
        // 60 frames is 4 s at 15 frames per second, at 352x288.
        Assert.That((streams[0]["width"], streams[0]["height"], streams[0]["display_aspect_ratio"], streams[0]["avg_frame_rate"], streams[0]["nb_read_frames"]), Is.EqualTo(("352", "288", aspect, "15/1", "60")));
    }

    [Test]
    public void ACodecThatRefusesItsSettingsEndsTheRun()
    {
        using var clip = new AVClip(Media.Get("a.mp4"));
        var target = new Target(Target.Web) { Size = new Size(336, 252) }; // H.261 takes only 176x144 and 352x288
        var renderer = new Renderer(new TestRunner(), () => clip, target, () => new AVEncoder(Media.Output("web.avi"), target));
        Assert.That(renderer.Run(), Is.False);
        Assert.That(renderer.Error, Does.Contain("H261"));
    }

    static Target Small => Target.H264.OptimizedFor(new Size(320, 240), Target.FrameBasePAL);

    /// <summary>The luma of the output's frame n, and the mean luma of a rectangle in it.</summary>
    static byte[] FrameOf(string path, int n, Size size) => Media.ReferenceLuma(path, size.Width, size.Height, $"select=eq(n\\,{n})")[0];

    /// <summary>
    /// Averages the luma over r, reading pixel (x, y) at y * width + x.
    /// </summary>
    static double Mean(byte[] luma, int width, Rectangle r) =>
        Enumerable.Range(r.Top, r.Height).SelectMany(y => Enumerable.Range(r.Left, r.Width).Select(x => (double)luma[y * width + x])).Average();

    [Test]
    public void RenderATimelineThatMixesSources()
    {
        var target = new Target(Target.H264) { Size = new Size(640, 480), DisplayAspectRatio = Target.DisplayAspectRatioNarrow };
        using var timeline = new ContainerClip();
        // a quarter-size picture in the bottom right corner, touching both edges
        timeline.Append(new TrimClip(new AVClip(Media.Get("a.mp4")), 0, 0, 2) { ScaleX = 0.5f, ScaleY = 0.5f, RelativeX = 0.5f, OffsetY = 240 });
        timeline.Append(new ColorSilenceClip(1));
        timeline.Append(new AVClip(Media.Get("tone.wav")));   // audio only
        timeline.Append(new AVClip(Media.Get("c.mkv")));      // video only
        timeline.Append(new ColorClip(0, 1));
        timeline.AddSilence();
        var path = Media.Output("mixed.mp4");
        Render(timeline, target, path);

        var streams = Media.Probe(path);
        Assert.That(int.Parse(streams[0]["nb_read_frames"]), Is.EqualTo(200));
        var first = FrameOf(path, 10, target.Size);
        // The quarter-size picture fills the bottom right 320x240 of the 640x480 frame.
        var corner = new Rectangle(320, 240, 320, 240);
        Assert.That(Media.Diff(Crop(first, 640, corner), DecodingTests.Frames[10]), Is.LessThan(3));
        Assert.That(Mean(first, 640, new Rectangle(0, 0, 640, 240)), Is.LessThan(5)); // cleared frames are black
        Assert.That(Mean(FrameOf(path, 60, target.Size), 640, new Rectangle(0, 0, 640, 480)), Is.LessThan(5)); // cleared frames are black
        Assert.That(Mean(FrameOf(path, 100, target.Size), 640, new Rectangle(0, 0, 640, 480)), Is.LessThan(5)); // cleared frames are black
        // Frame 160, at 6.4 s, falls in c.mkv's span, so it must not be black.
        Assert.That(Mean(FrameOf(path, 160, target.Size), 640, new Rectangle(0, 0, 640, 480)), Is.GreaterThan(60));

        var audio = AudioTests.Decode(path);
        // 8 s at 48000 per second is 384000, within 3000.
        Assert.That(audio.Length / 2, Is.EqualTo(8 * 48000).Within(3000));
        Assert.That(AudioTests.Measure(audio, 0.2, 1.8).hz, Is.EqualTo(440).Within(2));
        Assert.That(AudioTests.Measure(audio, 2.1, 2.9).peak, Is.LessThan(50));
        Assert.That(AudioTests.Measure(audio, 3.2, 4.8).hz, Is.EqualTo(440).Within(2));
        Assert.That(AudioTests.Measure(audio, 5.1, 7.9).peak, Is.LessThan(50));
    }

    static byte[] Crop(byte[] luma, int width, Rectangle r) =>
        Enumerable.Range(r.Top, r.Height).SelectMany(y => luma.Skip(y * width + r.Left).Take(r.Width)).ToArray();

    [Test]
    public void ProgressRisesToTheEndAndAStoppedRunnerEndsEarly()
    {
        using var clip = new AVClip(Media.Get("a.mp4"));
        var target = Small;
        var renderer = new Renderer(new TestRunner(), () => clip, target, () => new AVEncoder(Media.Output("progress.mp4"), target));
        var seen = new List<(int percent, double length, bool image)>();
        // Run goes on a task while this thread samples progress every 5 ms until it ends.
        var run = Task.Run(renderer.Run);
        while (!run.IsCompleted)
        {
            seen.Add((renderer.PercentCompleted, renderer.CompletedLength, renderer.LastRenderedImage != null));
            Thread.Sleep(5);
        }
        Assert.That(run.Result);
        Assert.That(renderer.PercentCompleted, Is.EqualTo(100));
        Assert.That(renderer.CompletedLength, Is.EqualTo(4.0).Within(0.05));
        // The percent must never fall between samples, and some sample taken mid-run must already
        // have a rendered image.
        Assert.That(seen.Select(s => s.percent), Is.Ordered);
        Assert.That(seen.Any(s => s.percent > 0 && s.percent < 100 && s.image));

        var stopped = Media.Output("stopped.mp4");
        // The runner reports a stop on its 61st check, so Run returns false with no error and
        // leaves a partial file.
        var runner = new TestRunner { StopAfter = 60 };
        var early = new Renderer(runner, () => clip, target, () => new AVEncoder(stopped, target));
        Assert.That(early.Run(), Is.False);
        Assert.That(early.Error, Is.Null);
        Assert.That(early.PercentCompleted, Is.InRange(1, 99));
        Assert.That(int.Parse(Media.Probe(stopped)[0]["nb_read_frames"]), Is.InRange(1, 99));

        // An empty timeline must still render without error.
        var empty = new Renderer(new TestRunner(), () => new ContainerClip(), target, () => new AVEncoder(Media.Output("empty.mp4"), target));
        Assert.That(empty.Run(), empty.Error);
    }

    [Test]
    public void RenderOnlyTheGivenRanges()
    {
        var path = Media.Output("range.mp4");
        using (var clip = new AVClip(Media.Get("a.mp4")))
            Render(clip, Small, path, r =>
            {
                // Frames 25 to 49 are written, 25 frames in all, along with samples 48000 to
                // 96000, one second at 48 kHz.
                r.VideoFrameStart = 25; r.VideoFrameStop = 50;
                r.AudioSampleStart = 48000; r.AudioSampleStop = 96000;
            });
        var frames = Media.ReferenceLuma(path, 320, 240);
        Assert.That(frames.Count, Is.EqualTo(25));
        Assert.That(Media.Diff(frames[0], DecodingTests.Frames[25]), Is.LessThan(3));
        Assert.That(Media.Diff(frames[24], DecodingTests.Frames[49]), Is.LessThan(3));
        Assert.That(AudioTests.Decode(path).Length / 2, Is.EqualTo(48000).Within(200)); // the last chunk is cut at the stop
    }

    [Test]
    public void AnEncoderAtItsSizeLimitIsFollowedByANewOne()
    {
        var paths = new List<string>();
        using var clip = new AVClip(Media.Get("a.mp4"));
        // The factory is called again for each new part, and paths.Count numbers the files.
        var renderer = new Renderer(new TestRunner(), () => clip, Target.PAL, () =>
        {
            var path = Media.Output($"part{paths.Count}.vob");
            paths.Add(path);
            var encoder = new AVEncoder(path, Target.PAL);
            // Sets each encoder's private MaxBytesAllowed to 300000 bytes so the output splits
            // into several parts.
            typeof(AVEncoder).GetField("MaxBytesAllowed", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(encoder, 300_000L);
            return encoder;
        });
        Assert.That(renderer.Run(), renderer.Error);
        Assert.That(paths.Count, Is.GreaterThan(2));
        var frames = paths.Select(p => int.Parse(Media.Probe(p).First(s => s["codec_name"] == "mpeg2video")["nb_read_frames"])).ToList();
        Assert.That(frames.Sum(), Is.EqualTo(100));
        // Every part but the last must have reached the limit, and none may exceed twice it.
        Assert.That(paths.Take(paths.Count - 1).Select(p => new FileInfo(p).Length), Is.All.InRange(300_000, 600_000));
    }
}
