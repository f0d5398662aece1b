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
            Run("ffmpeg", $"-y -v error {Recipes[name]} \"{path}\"");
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
        var psi = new ProcessStartInfo(FFmpegBin + program, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        var stderr = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0)
            throw new Exception($"{program} {arguments}: {stderr.Result}");
        return output + stderr.Result;
    }
}
