using System.Drawing;
using FFmpeg.AutoGen;
using NUnit.Framework;

namespace ALBELOR.AV.Tests;

/// <summary>The caller's run state for a renderer; StopAfter ends the run after that many checks.</summary>
public class TestRunner : IRunner
{
    public int StopAfter = int.MaxValue;
    int _Checks;
    public RunStates RunState { get; set; } = RunStates.Run;
    public bool Running => RunState == RunStates.Run && ++_Checks <= StopAfter;
    public bool Stopped => !Running;
    public Action Changed { get; set; }
    public void WaitForChange() { }
    public void PulseAll() => Changed?.Invoke();
}

public class RenderTests
{
    internal static Renderer Render(Clip clip, Target target, string path, Action<Renderer> setup = null, IRunner runner = null)
    {
        var renderer = new Renderer(runner ?? new TestRunner(), () => clip, target, () => new AVEncoder(path, target));
        setup?.Invoke(renderer);
        Assert.That(renderer.Run(), Is.EqualTo(renderer.Error == null), renderer.Error);
        return renderer;
    }

    static readonly Size Source = new Size(320, 240);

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

        var streams = Media.Probe(path).Where(s => s["codec_name"] != "dvd_nav_packet").ToList();
        Assert.That(streams.Select(s => s["codec_name"]), Is.EqualTo(new[] { videoCodec, audioCodec }.Where(c => c != null)));
        Assert.That((int.Parse(streams[0]["width"]), int.Parse(streams[0]["height"])), Is.EqualTo((target.Size.Width, target.Size.Height)));
        Assert.That(int.Parse(streams[0]["nb_read_frames"]), Is.EqualTo(100));
        if (extension != ".h264")
            Assert.That(streams[0]["avg_frame_rate"], Is.EqualTo("25/1"));
        if (audioCodec != null)
        {
            var audio = AudioTests.Decode(path);
            Assert.That(audio.Length / 2, Is.EqualTo(4 * 48000).Within(3000));
            Assert.That(AudioTests.Measure(audio, 0.5, 3.5).hz, Is.EqualTo(440).Within(2));
        }
    }

    [Test]
    public void ACodecThatRefusesItsSettingsEndsTheRun()
    {
        using var clip = new AVClip(Media.Get("a.mp4"));
        var renderer = new Renderer(new TestRunner(), () => clip, Target.Web, () => new AVEncoder(Media.Output("web.avi"), Target.Web));
        Assert.That(renderer.Run(), Is.False);
        Assert.That(renderer.Error, Does.Contain("H261"));
    }
}
