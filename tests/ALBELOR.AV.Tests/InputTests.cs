/*
 * Reads media without a plain path: through a .NET Stream from OpenStreamForPath, from memory,
 * through AVStreamMapper over a file, from a stream whose reads start to throw, and packet by
 * packet, either directly or through the packet queue. Frames are checked against
 * DecodingTests.Frames. Reads that could hang run on a task bounded by a 20 second wait.
 */
using System.Drawing;
using FFmpeg.AutoGen;
using NUnit.Framework;
using static ALBELOR.AV.Tests.DecodingTests;

namespace ALBELOR.AV.Tests;

public unsafe class InputTests
{
    [Test]
    public void ReadThroughADotNetStream()
    {
        var opened = new List<string>();
        using (var clip = new AVClip(Media.Get("a.mp4")))
        {
            var video = VideoOf(clip, new Size(320, 240));
            // Records each path the clip asks to open, then hands back a file stream for it.
            video.OpenStreamForPath = path => { opened.Add(path); return File.OpenRead(path); };
            // Times are frame * 0.04 s at 25 frames per second, so frame 40 is requested at 1.6 s.
            foreach (var frame in new[] { 0, 40, 99 })
                using (var image = video.RenderImage(frame * 0.04))
                    Assert.That(Media.Diff(Media.Luma(image), Frames[frame]), Is.EqualTo(0));
            // a clone that is put away before it renders leaves the original's stream open
            video.Clone().Deactivate();
            using (var image = video.RenderImage(10 * 0.04))
                Assert.That(Media.Diff(Media.Luma(image), Frames[10]), Is.EqualTo(0));
        }
        // Across all renders and the clone, only one stream was opened.
        Assert.That(opened, Is.EqualTo(new[] { Media.Get("a.mp4") }));

        using var memory = new AVMemoryStream(File.ReadAllBytes(Media.Get("a.mp4")));
        // With no path given, the IOManager's factory supplies the input.
        using var decoder = Open(null, manager: new IOManager(IOModes.Read, _ => new AVReadMemoryStream(memory)));
        var frames = ReadLuma(decoder);
        Assert.That(frames.Count, Is.EqualTo(100));
        Assert.That(frames.Zip(Frames, Media.Diff).Max(), Is.EqualTo(0));
    }

    [Test]
    public void StreamInputEndsWhereTheFileEnds()
    {
        foreach (var name in new[] { "b.avi", "c.mkv" })
        {
            var path = Media.Get(name);
            var read = Task.Run(() =>
            {
                using var byPath = Open(path, streams: StreamFlags.All);
                using var file = File.OpenRead(path);
                using var byStream = Open(null, streams: StreamFlags.All, manager: new IOManager(IOModes.Read, _ => new AVStreamMapper(file)));
                // Both decoders read every stream, and the two counts returned by ReadAll must
                // match, with the stream's count as Item2.
                return (ReadAll(byPath), ReadAll(byStream));
            });
            Assert.That(read.Wait(TimeSpan.FromSeconds(20)), $"{name}: ReadAndDecode did not end");
            Assert.That(read.Result.Item2, Is.EqualTo(read.Result.Item1).And.GreaterThan(40), name);
        }

        // a stream whose reads fail from some point on ends there too
        var failing = Task.Run(() =>
        {
            using var file = File.OpenRead(Media.Get("c.mkv"));
            var stream = new FailingStream(file);
            using var decoder = Open(null, AVDecoder.Flags.None, manager: new IOManager(IOModes.Read, _ => stream));
            // Set after Open, so the header is read normally and only later reads throw.
            stream.Failing = true;
            return ReadAll(decoder);
        });
        Assert.That(failing.Wait(TimeSpan.FromSeconds(20)), "ReadAndDecode did not end after a read error");
        // c.mkv holds 50 frames (2 s at 25 per second), so the count must stop short of that.
        Assert.That(failing.Result, Is.LessThan(50));

        using var noMedia = new AVMemoryStream(System.Text.Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("no media here ", 300))));
        // 300 repeats of plain text hold no container, so Open must throw AVException.
        Assert.Throws<AVException>(() => Open(null, manager: new IOManager(IOModes.Read, _ => new AVReadMemoryStream(noMedia))));
        // Forces collection and pending finalizers to run now, inside this test.
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }

    /// <summary>A caller's stream whose reads throw once Failing is set.</summary>
    class FailingStream(Stream stream) : AVStreamMapper(stream), IAVStream
    {
        public bool Failing;
        /// <summary>
        /// Only reads made through IAVStream are covered. Once Failing is set, each of them throws
        /// IOException instead of calling the mapper's Read.
        /// </summary>
        int IAVStream.Read(byte* buf, int count) => Failing ? throw new IOException("read failed") : Read(buf, count);
    }

    [Test]
    public void ReadPacketsAndTheirClocks()
    {
        using var decoder = Open(Media.Get("a.mp4"), streams: StreamFlags.All);
        var videoClocks = new List<double>();
        int audio = 0, keys = 0;
        Packet packet;
        while ((packet = decoder.ReadPacket()) != null && !packet.IsEmpty)
            using (packet)
            {
                if (decoder.IsVideoPacket(packet))
                {
                    videoClocks.Add(decoder.GetPacketClock(packet));
                    keys += packet.IsKeyPacket ? 1 : 0;
                    // The first video packet must be a key packet.
                    if (videoClocks.Count == 1)
                        Assert.That(packet.IsKeyPacket);
                }
                if (decoder.IsAudioPacket(packet))
                    audio++;
            }
        // Disposes the final empty packet the loop stopped on, if there is one.
        packet?.Dispose();
        // packets come in decoding order; their clocks are the frames' times
        videoClocks.Sort();
        // After sorting, the 100 clocks must be i * 0.04 s, within a millisecond.
        Assert.That(videoClocks, Is.EqualTo(Enumerable.Range(0, 100).Select(i => i * 0.04)).Within(0.001));
        Assert.That(keys, Is.InRange(1, 10));
        // a.mp4 has 4 s of 44100 Hz AAC at 1024 samples per packet, which gives about 4 * 44100 /
        // 1024 = 172 packets.
        Assert.That(audio, Is.InRange(170, 175));
    }

    [Test]
    public void APacketQueueDecodesToTheEndOfTheFile()
    {
        var start = DateTime.UtcNow;
        var decoder = Open(Media.Get("a.mp4"), AVDecoder.Flags.ThrowOnError | AVDecoder.Flags.PacketQueue | AVDecoder.Flags.RtspTcp);
        var read = Task.Run(() => ReadLuma(decoder));
        Assert.That(read.Wait(TimeSpan.FromSeconds(20)), "ReadAndDecode did not end"); // a hung decoder is left behind
        using var _ = decoder;
        Assert.That(read.Result.Zip(Frames, Media.Diff).Max(), Is.EqualTo(0));
        Assert.That(read.Result.Count, Is.EqualTo(100));
        // Once the reader has reached the end, the queue stays empty.
        Assert.That(decoder.DequeuePacket(), Is.Null);

        using var queued = Open(Media.Get("a.mp4"), AVDecoder.Flags.ThrowOnError | AVDecoder.Flags.PacketQueue);
        using var first = queued.DequeuePacket();
        // The queued packet's WallClock must fall between the test's start and now.
        Assert.That(first.WallClock, Is.InRange(start, DateTime.UtcNow));
        Assert.That(queued.IsVideoPacket(first) || queued.IsAudioPacket(first));

        // decoders put away while their reader threads still read
        for (int i = 0; i < 30; i++)
            Open(Media.Get("a.mp4"), AVDecoder.Flags.PacketQueue, streams: StreamFlags.All).Dispose();
    }
}
