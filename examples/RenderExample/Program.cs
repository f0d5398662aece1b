// Renders the media files given on the command line, one after the other with a short
// cross-fade, faded in from and out to black, into an H.264 .mp4 that fits the first file with a picture.
//   RenderExample output.mp4 input1 [input2 ...] [avlog=info]
using ALBELOR.AV;
using FFmpeg.AutoGen;

var files = args.Where(a => !a.StartsWith("avlog=", StringComparison.OrdinalIgnoreCase)).ToArray();
if (files.Length < 2)
{
    Console.Error.WriteLine("usage: RenderExample output.mp4 input1 [input2 ...] [avlog=info]");
    return 1;
}
ALBELOR.AV.Interop.Lib.Init(args);

var output = files[0];
var timeline = new ContainerClip();
RawClip first = null;
foreach (var path in files.Skip(1))
{
    var clip = new AVClip(path);
    if (!clip.Valid)
    {
        Console.Error.WriteLine($"cannot read {path}");
        return 1;
    }
    first ??= clip.Find(c => c is AVStreamClip { HasVideo: true }) is AVStreamClip s ? s.RawClip : null;
    timeline.Append(clip, 0.5);
}
// silence under the whole timeline, so that audio goes on past a file without it
timeline.AddSilence();
new FadeVideo(timeline, 1, FadeVideo.FaderTypes.FromBlack);
new FadeVideo(timeline, 1, FadeVideo.FaderTypes.ToBlack);
timeline.AudioFade(0, 1, 0, 100);
timeline.AudioFade(timeline.Length - 1, 1, 100, 0);

// fitted to the first file with a picture; files with sound alone give an .mp4 with sound alone
var target = first == null ? new Target(Target.H264) { VideoCodecId = AVCodecID.AV_CODEC_ID_NONE } : Target.H264.OptimizedFor(first.DecodedSize, first.FrameBase, 30, Target.HDTargetHeights);
var runner = new Runner();
var renderer = new Renderer(runner, () => timeline, target, () => new AVEncoder(output, target));

var render = Task.Run(renderer.Run);
while (!render.Wait(500))
    Console.WriteLine($"{renderer.PercentCompleted}%");
runner.Finish();
if (!render.Result)
{
    Console.Error.WriteLine($"render failed: {renderer.Error}");
    return 1;
}
Console.WriteLine($"100%\n{output}");
return 0;

/// <summary>
/// The caller's run state for the renderer: running until finished.
/// </summary>
class Runner : IRunner
{
    private readonly object _Lock = new object();
    public RunStates RunState { get; private set; } = RunStates.Run;
    public bool Running => RunState == RunStates.Run;
    public bool Stopped => RunState == RunStates.Finish || RunState == RunStates.Cancel;
    public Action Changed { get; set; }

    public void Finish()
    {
        lock (_Lock)
            RunState = RunStates.Finish;
        PulseAll();
    }

    public void WaitForChange()
    {
        lock (_Lock)
            Monitor.Wait(_Lock);
    }

    public void PulseAll()
    {
        lock (_Lock)
            Monitor.PulseAll(_Lock);
        Changed?.Invoke();
    }
}
