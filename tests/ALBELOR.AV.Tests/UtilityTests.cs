/*
 * Checks the runtime helpers around the media code: frame pacing and clocks, the chunked byte
 * buffer, the owner-counted native AVBuffer, waveform generation, saving a capture profile to a
 * file and loading it back, the lookup table for 16-bit samples, the release and dispose helpers,
 * and the routing of FFmpeg log lines to Trace. The timing checks compare the ratio of two
 * measured spans within ±0.4, so a fixed overhead or a slow machine matters less than it would
 * with absolute times. Reflection reaches members that are not public. The log test changes
 * FFmpeg's global log level and the Trace listeners, and puts both back in a finally block.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using NUnit.Framework;
using Rational = ALBELOR.AV.Interop.Util.AVRational;

namespace ALBELOR.AV.Tests;

public class UtilityTests
{
    /// <summary>
    /// Measures the wall-clock time an action takes.
    /// </summary>
    static double Seconds(Action action)
    {
        var watch = Stopwatch.StartNew();
        action();
        return watch.Elapsed.TotalSeconds;
    }

    [Test]
    public void PacingHoldsFramesAndTicksToTheirTimes()
    {
        var scheduler = new Interop.FrameScheduler();
        var tb = new Rational(1, 25);
        // Eleven calls for frames 0 to 10 span ten intervals of 0.04 s, about 0.4 s of waiting.
        var ten = Seconds(() => { for (int i = 0; i <= 10; i++) scheduler.OnFrame(i, 1, tb); });
        // Sync resets the scheduler's reference. Without it, jumping from frame 10 to frame 100
        // would wait another 90·0.04 = 3.6 s and spoil the ratio.
        scheduler.Sync();
        var five = Seconds(() => { for (int i = 100; i <= 105; i++) scheduler.OnFrame(i, 1, tb); });
        Assert.That(ten / five, Is.EqualTo(2).Within(0.4)); // ten frames take twice as long as five, after Sync too

        var fast = new Interop.IntervalClock(20.0);
        // Ticks at 1/25 are 40 ms apart. The expected 2:1 ratio makes the double 20.0 an interval
        // of 20 ms.
        var slow = new Interop.IntervalClock(new Rational(1, 25));
        var fastTime = Seconds(() => { for (int i = 0; i < 10; i++) fast.Tick(); });
        var slowTime = Seconds(() => { for (int i = 0; i < 10; i++) slow.Tick(); });
        Assert.That(slowTime / fastTime, Is.EqualTo(2).Within(0.4));

        var timer = new SystemTimer();
        timer.Start();
        Thread.Sleep(100);
        // InstantCounter is read while the timer runs, after about 100 ms. Duration after Stop
        // should be about twice that.
        var running = timer.InstantCounter;
        Thread.Sleep(100);
        timer.Stop();
        Assert.That(timer.Duration / running, Is.EqualTo(2).Within(0.4));
    }

    [Test]
    public void ChunkedBufferReadsAndDeletesAcrossChunks()
    {
        // Runs a private static self-test. If the method is not found, GetMethod returns null and
        // the Invoke call throws a NullReferenceException.
        typeof(ChunkedBuffer).GetMethod("DeleteTest", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, null);

        var buffer = new ChunkedBuffer();
        // Only the first 3 bytes are appended, so 99 never enters the buffer. The content becomes
        // 1 to 8, spread over chunks [1,2,3] [4,5] [6,7,8].
        buffer.Append(new byte[] { 1, 2, 3, 99 }, 3);
        buffer.Append(new byte[] { 4, 5 }, 2);
        buffer.Append(new byte[] { 6, 7, 8 }, 3);
        var read = new byte[10];
        // Reading 5 bytes from position 2 into read[1..5] gives 3,4,5,6,7, crossing all three
        // chunks.
        Assert.That(buffer.Read(2, read, 1, 5), Is.EqualTo(5));
        Assert.That(read.Take(7), Is.EqualTo(new byte[] { 0, 3, 4, 5, 6, 7, 0 }));
        // Only 2 bytes are left after position 6 of 8, so fewer than the 10 asked for come back.
        Assert.That(buffer.Read(6, read, 0, 10), Is.EqualTo(2));
        Assert.That(buffer.Read(8, read, 0, 1), Is.EqualTo(0));
        // Deleting 5 bytes from position 1 removes 2 to 6 across chunk boundaries.
        buffer.Delete(1, 5);
        Assert.That(buffer.GetBytes(), Is.EqualTo(new byte[] { 1, 7, 8 }));
        buffer.Clear();
        Assert.That((buffer.Length, buffer.GetBytes().Length), Is.EqualTo((0L, 0)));

        // chunks appended from several threads at once follow each other
        Parallel.For(0, 20000, i => buffer.Append(new[] { (byte)i, (byte)i }, 2));
        var pairs = buffer.GetBytes().Chunk(2).ToList();
        // Each pair staying equal shows that no two concurrent appends interleaved inside a chunk.
        Assert.That(pairs.Count(p => p[0] == p[1]), Is.EqualTo(20000));
        // 20000 = 256·78 + 32, so 32 byte values occur 79 times and the rest 78 times.
        Assert.That(pairs.GroupBy(p => p[0]).Select(g => g.Count()), Is.All.InRange(78, 79)); // 20000 values over 256
    }

    [Test]
    public void AVBufferCopiesAndFreesWithItsLastOwner()
    {
        var first = new object();
        var second = new object();
        var a = new AVBuffer(8, first);
        var b = new AVBuffer(8, first);
        // The count is taken after both buffers exist, so only the later release should lower it.
        var count = AVBuffer.TotalCount;
        var data = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
        var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
        try
        {
            // The arguments are source, source offset, destination offset and count, so bytes 3 to
            // 8 land in a[0..5].
            a.CopyFrom(handle.AddrOfPinnedObject(), 2, 0, 6);
            // A destination offset of 4 plus 6 bytes runs past the 8-byte buffer.
            Assert.Throws<Exception>(() => a.CopyFrom(handle.AddrOfPinnedObject(), 0, 4, 6));
        }
        finally { handle.Free(); }
        // a[1..4] holds 4,5,6,7, which is copied to b[4..7].
        AVBuffer.Copy(a, 1, b, 4, 4);
        Assert.Throws<Exception>(() => AVBuffer.Copy(a, 6, b, 0, 4));
        var copied = new byte[8];
        // b is passed where Marshal.Copy takes an IntPtr.
        Marshal.Copy(b, copied, 0, 8);
        Assert.That(copied.Skip(4), Is.EqualTo(new byte[] { 4, 5, 6, 7 }));

        a.Length = 16;
        // Growing the length to 16 does not change the number of live buffers.
        Assert.That((a.Length, AVBuffer.TotalCount), Is.EqualTo((16, count)));
        a.AddOwner(second);
        a.RemoveOwner(first);
        // Adding the second owner before removing the first keeps the memory alive.
        Assert.That(a.Buffer, Is.Not.EqualTo(IntPtr.Zero));
        a.RemoveOwner(second);
        // Removing the last owner frees the memory, zeroes Buffer and lowers TotalCount by one.
        Assert.That((a.Buffer, AVBuffer.TotalCount), Is.EqualTo((IntPtr.Zero, count - 1)));
        b.RemoveOwner(first);
    }

    [Test]
    public void SignalGeneratorShapes()
    {
        var g = new SignalGenerator();
        // A default generator is a sine, which peaks at a quarter cycle.
        Assert.That(g.GetValue(0.25f), Is.EqualTo(1).Within(1e-5));
        g.SignalType = SignalType.Square;
        Assert.That((g.GetValue(0.25f), g.GetValue(0.75f)), Is.EqualTo((1f, -1f)));
        g.SignalType = SignalType.Triangle;
        // A triangle wave peaks at 0.25, bottoms at 0.75 and crosses zero at 0.5.
        Assert.That((g.GetValue(0.25f), g.GetValue(0.75f), g.GetValue(0.5f)), Is.EqualTo((1f, -1f, 0f)));
        g = new SignalGenerator(SignalType.Sawtooth) { Frequency = 2, Phase = 0.25f, Amplitude = 2, Offset = 1, Invert = true };
        Assert.That(g.Invert);
        Assert.That(g.GetValue(0f), Is.EqualTo(-2 * 0.5f + 1));  // a quarter cycle in: sawtooth 0.5
        // At frequency 2, 0.125 is a quarter cycle. With the 0.25 phase that reaches half a cycle,
        // where the sawtooth is at -1, so inverted, doubled and offset it gives 3.
        Assert.That(g.GetValue(0.125f), Is.EqualTo(-2 * -1f + 1)); // half a cycle: the jump
        var sine = new SignalGenerator { Frequency = 0.01f };
        Thread.Sleep(200);
        sine.Reset();
        // GetValue with no argument uses time since Reset. At 0.01 Hz the sine barely moves from 0
        // right after Reset.
        Assert.That(sine.GetValue(), Is.EqualTo(0).Within(0.01));
    }

    [Test]
    public void CaptureProfileRoundTripsThroughAFile()
    {
        var path = Media.Output("profile.xml");
        // A file that does not exist yet loads as null.
        Assert.That(CaptureProfile.FromFile(path), Is.Null);
        new CaptureProfile { Name = "cam", CaptureFormat = CaptureFormat.I420, Width = 640, Height = 480, Gamma = 5, TVFormat = "PAL" }.ToFile(path);
        var profile = CaptureProfile.FromFile(path);
        // Gamma keeps its set value and Saturation, never set, comes back null, so the nullable
        // members survive the round trip.
        Assert.That((profile.Name, profile.CaptureFormat, profile.Width, profile.Height, profile.Gamma, profile.Saturation, profile.TVFormat),
            Is.EqualTo(("cam", CaptureFormat.I420, 640, 480, (int?)5, (int?)null, "PAL")));
    }

    /// <summary>
    /// Records that Dispose ran and can throw from it, to check that one failing item does not stop
    /// the rest.
    /// </summary>
    class Disposable : IDisposable
    {
        public bool Disposed;
        public bool Throw;
        public void Dispose() { Disposed = true; if (Throw) throw new Exception("dispose failed"); }
    }

    [Test]
    public void ShortToFloatMapperAndComToolsOnPlainObjects()
    {
        // Reads the static Map table of an internal type through reflection, indexed by the raw
        // 16-bit pattern of a sample.
        var map = (double[])typeof(AVTools).Assembly.GetType("ALBELOR.AV.ShortToFloatMapper")!.GetField("Map")!.GetValue(null)!;
        Assert.That((map[0], map[0x8000], map[0xffff]), Is.EqualTo((0.0, -32767.0, -32767 / 32768.0)));

        var items = new List<object> { new Disposable { Throw = true }, "plain", new Disposable() };
        new object().Release();
        items.ReleaseAll();
        items.DisposeReleaseAll();
        // Neither call may let the first item's exception escape, and the second Disposable must
        // still be disposed.
        Assert.That(items.OfType<Disposable>().All(d => d.Disposed));
    }

    class Lines : TraceListener
    {
        public readonly List<string> Text = new();
        /// <summary>
        /// Writes and reads both lock Text, so log lines from other threads do not race the test's
        /// reads.
        /// </summary>
        public override void Write(string message) { lock (Text) Text.Add(message); }
        public override void WriteLine(string message) => Write(message);
    }

    [Test]
    public void FFmpegLogLinesReachTraceAtTheSetLevel()
    {
        // The key is matched regardless of case, and arguments without it are skipped.
        Assert.That(Interop.Lib.ParseLogLevel(new[] { "x", "AVLOG=debug" }), Is.EqualTo(Interop.Lib.AVLog.AV_LOG_DEBUG));
        // The expected ERROR shows that the unreadable first value is not passed over in favour of
        // the later "info".
        Assert.That(Interop.Lib.ParseLogLevel(new[] { "avlog=loud", "avlog=info" }), Is.EqualTo(Interop.Lib.AVLog.AV_LOG_ERROR));
        // With no arguments at all, the level falls back to ERROR.
        Assert.That(Interop.Lib.ParseLogLevel(null), Is.EqualTo(Interop.Lib.AVLog.AV_LOG_ERROR));

        var lines = new Lines();
        Trace.Listeners.Add(lines);
        try
        {
            List<string> OpenX264(Interop.Lib.AVLog level)
            {
                Interop.Lib.SetLogLevel(level);
                lock (lines.Text) lines.Text.Clear();
                // Opening and disposing a tiny H264 encoder is enough for libx264 to log its
                // setup.
                new AVEncoder(Media.Output("log.mp4"), new Target(Target.H264) { Size = new System.Drawing.Size(64, 48) }).Dispose();
                lock (lines.Text) return lines.Text.Where(l => l.Contains("libx264 @")).ToList();
            }
            Assert.That(OpenX264(Interop.Lib.AVLog.AV_LOG_INFO), Has.Some.Contains("profile"));
            // SetLogLevel sets FFmpeg's global level, which av_log_get_level reads back.
            Assert.That(Interop.Lib.av_log_get_level(), Is.EqualTo(Interop.Lib.AVLog.AV_LOG_INFO));
            // At ERROR level the setup lines from libx264 are filtered out.
            Assert.That(OpenX264(Interop.Lib.AVLog.AV_LOG_ERROR), Is.Empty);
        }
        finally
        {
            // The listener and the level are restored even on failure, so later tests keep the
            // default ERROR output.
            Trace.Listeners.Remove(lines);
            Interop.Lib.SetLogLevel(Interop.Lib.AVLog.AV_LOG_ERROR);
        }
    }
}
