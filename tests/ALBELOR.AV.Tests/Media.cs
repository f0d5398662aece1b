using System.Diagnostics;
using NUnit.Framework;

namespace ALBELOR.AV.Tests;

/// <summary>
/// Starts the library once and makes the test media with FFmpeg's own program on first use.
/// </summary>
[SetUpFixture]
public class Media
{
    public const string FFmpegBin = "/opt/ffmpeg-7.1/bin/";
    static readonly string Dir = Path.Combine(Path.GetTempPath(), "albelor-av-tests");

    static readonly Dictionary<string, string> Recipes = new()
    {
        ["a.mp4"] = "-f lavfi -i testsrc2=size=320x240:rate=25 -f lavfi -i sine=frequency=440:sample_rate=44100 -t 4 -c:v libx264 -pix_fmt yuv420p -c:a aac",
        ["b.avi"] = "-f lavfi -i testsrc2=size=320x240:rate=25 -f lavfi -i sine=frequency=880:sample_rate=44100 -t 3 -c:v mjpeg -c:a pcm_s16le",
        ["c.mkv"] = "-f lavfi -i testsrc2=size=320x240:rate=25 -t 2 -c:v mpeg2video -flags +ildct+ilme",
        ["rot.mp4"] = "-display_rotation 180 -i {a.mp4} -c copy",
        ["tone.mp3"] = "-f lavfi -i sine=frequency=440:sample_rate=44100 -t 2 -ac 1",
        ["tone.m4a"] = "-f lavfi -i sine=frequency=440:sample_rate=44100 -t 2 -ac 1 -c:a aac",
        ["tone.wav"] = "-f lavfi -i sine=frequency=440:sample_rate=48000 -t 2 -ac 2",
        ["tone880.wav"] = "-f lavfi -i sine=frequency=880:sample_rate=48000 -t 2 -ac 2",
        ["tone.webm"] = "-f lavfi -i sine=frequency=370:sample_rate=48000 -t 2 -ac 2 -c:a libvorbis",
        ["tone.mkv"] = "-f lavfi -i sine=frequency=450:sample_rate=44100 -t 1.5 -c:a pcm_s16le",
        ["tone.ac3"] = "-f lavfi -i sine=frequency=440:sample_rate=48000 -t 2 -af pan=5.1|c0=c0|c1=c0|c2=c0|c3=c0|c4=c0|c5=c0 -c:a ac3",
        ["cam.mp4"] = "-f lavfi -i testsrc2=size=320x240:rate=25 -t 4 -c:v libx264 -bf 0 -g 25 -pix_fmt yuv420p",
        ["wide.mp4"] = "-f lavfi -i color=c=white:size=320x180:rate=25 -t 2 -c:v libx264 -pix_fmt yuv420p",
        ["narrow.mp4"] = "-f lavfi -i color=c=black:size=240x180:rate=25 -t 2 -c:v libx264 -pix_fmt yuv420p",
        ["nosar.mp4"] = "-f lavfi -i testsrc2=size=320x240:rate=25 -t 1 -vf setsar=0 -c:v libx264 -pix_fmt yuv420p",
    };

    [OneTimeSetUp]
    public void Init()
    {
        Directory.CreateDirectory(Dir);
        Interop.Lib.Init("avlog=error");
    }

    /// <summary>The path of a named test file, made first if it is not there yet.</summary>
    public static string Get(string name)
    {
        var path = Path.Combine(Dir, name);
        if (!File.Exists(path))
        {
            var recipe = Recipes[name];
            foreach (var input in Recipes.Keys.Where(k => recipe.Contains("{" + k + "}")).ToList())
                recipe = recipe.Replace("{" + input + "}", Get(input));
            Run("ffmpeg", $"-y -v error {recipe} \"{path}\"");
        }
        return path;
    }

    /// <summary>A path in the test folder for output, removed first.</summary>
    public static string Output(string name)
    {
        var path = Path.Combine(Dir, name);
        File.Delete(path);
        return path;
    }

    /// <summary>Runs one of FFmpeg's programs and returns what it printed.</summary>
    public static string Run(string program, string arguments)
    {
        var (output, error) = RunBytes(program, arguments);
        return System.Text.Encoding.UTF8.GetString(output) + error;
    }

    static (byte[], string) RunBytes(string program, string arguments)
    {
        var psi = new ProcessStartInfo(FFmpegBin + program, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        var stderr = p.StandardError.ReadToEndAsync();
        var output = new MemoryStream();
        p.StandardOutput.BaseStream.CopyTo(output);
        p.WaitForExit();
        if (p.ExitCode != 0)
            throw new Exception($"{program} {arguments}: {stderr.Result}");
        return (output.ToArray(), stderr.Result);
    }

    /// <summary>
    /// The luma of each frame of a file as FFmpeg's own program decodes it, after the filters vf.
    /// </summary>
    public static List<byte[]> ReferenceLuma(string path, int width, int height, string vf = "null")
    {
        var (raw, _) = RunBytes("ffmpeg", $"-v error -i \"{path}\" -vf {vf},scale={width}:{height},format=yuv420p -f rawvideo -");
        return raw.Chunk(width * height * 3 / 2).Select(f => f[..(width * height)]).ToList();
    }

    /// <summary>The streams of a file as ffprobe reads them, decoding each to count its frames.</summary>
    public static List<Dictionary<string, string>> Probe(string path) =>
        Run("ffprobe", $"-v error -count_frames -show_entries stream=index,codec_name,width,height,display_aspect_ratio,avg_frame_rate,nb_read_frames -of compact \"{path}\"")
            .Split('\n').Where(l => l.Contains("stream|"))
            .Select(l => l.Split('|').Select(kv => kv.Split('=')).Where(kv => kv.Length == 2).ToDictionary(kv => kv[0], kv => kv[1]))
            .DistinctBy(s => s["index"]).ToList();

    /// <summary>The visible luma of an image, line by line.</summary>
    public static unsafe byte[] Luma(AVImage image)
    {
        var w = image.Size.Width;
        var luma = new byte[w * image.Size.Height];
        for (int y = 0; y < image.Size.Height; y++)
            new ReadOnlySpan<byte>(image.Frame->data[0] + y * image.Frame->linesize[0], w).CopyTo(luma.AsSpan(y * w));
        return luma;
    }

    /// <summary>The mean absolute difference of two pictures' values.</summary>
    public static double Diff(byte[] a, byte[] b) => a.Zip(b, (x, y) => Math.Abs(x - y)).Average();
}
