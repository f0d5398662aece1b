/*
 * Checks AVEncoder by decoding a.mp4 and handing its chunks or packets to an encoder that writes
 * into memory, a file, a packet callback or a Renderer. The output is read back with FFmpeg's own
 * programs through Media and compared frame by frame, on luma, with DecodingTests.Frames.
 * Fragmented and fast-start MP4 layouts are checked by searching the written bytes for box names.
 */
using System.Drawing;
using System.Text;
using FFmpeg.AutoGen;
using NUnit.Framework;
using static ALBELOR.AV.Tests.DecodingTests;

namespace ALBELOR.AV.Tests;

public unsafe class EncoderTests
{
    /// <summary>
    /// A new Target is built on each read, so tests can derive their own from it; setting the audio
    /// codec to none means only a video stream is written.
    /// </summary>
    static Target VideoOnly => new Target(Target.H264.OptimizedFor(new Size(320, 240), Target.FrameBasePAL)) { AudioCodecId = AVCodecID.AV_CODEC_ID_NONE };

    /// <summary>Appends a.mp4's frames to the encoder, calling after for each.</summary>
    static void AppendFrames(AVEncoder encoder, Action after = null)
    {
        using var decoder = Open(Media.Get("a.mp4"));
        // Chunks are appended in read order, and after runs once per chunk; the EveryFrame case
        // passes Flush here so the encoder flushes after every frame.
        ReadAll(decoder, c => { encoder.AppendChunk(c); after?.Invoke(); });
    }

    /// <summary>
    /// Counts every offset where four bytes spell box in ASCII, whether or not it is a real box
    /// header. Comparing the first byte first avoids building a string at most offsets.
    /// </summary>
    static int Count(byte[] data, string box) =>
        Enumerable.Range(0, data.Length - 4).Count(i => data[i] == box[0] && Encoding.ASCII.GetString(data, i, 4) == box);

    [TestCase(FragmentationMode.None, true)]
    [TestCase(FragmentationMode.KeyFrame, false)]
    [TestCase(FragmentationMode.EveryFrame, false)]
    public void WriteAPlayableMp4IntoAStream(FragmentationMode fragment, bool fastStart)
    {
        using var memory = new AVMemoryStream();
        var target = new Target(VideoOnly) { Fragment = fragment, FastStart = fastStart };
        // The factory's flag picks the stream: true hands out the memory stream for writing, and
        // false wraps that same memory for reading back what was written.
        var manager = new IOManager(IOModes.Write, write => write ? memory : new AVReadMemoryStream(memory));
        // The encoder is disposed at the end of this statement, before the bytes are taken from
        // memory.
        using (var encoder = new AVEncoder(null, target, manager))
            AppendFrames(encoder, fragment == FragmentationMode.EveryFrame ? encoder.Flush : null);

        var bytes = memory.GetBytes();
        var path = Media.Output("stream.mp4");
        File.WriteAllBytes(path, bytes);
        Assert.That(Media.ReferenceLuma(path, 320, 240).Zip(DecodingTests.Frames, Media.Diff).ToList(), Has.Count.EqualTo(100).And.All.LessThan(3));
        if (fastStart)
            Assert.That(Encoding.ASCII.GetString(bytes).IndexOf("moov"), Is.LessThan(Encoding.ASCII.GetString(bytes).IndexOf("mdat")));
        if (fragment == FragmentationMode.KeyFrame)
            Assert.That(Count(bytes, "moof"), Is.InRange(2, 20));
        if (fragment == FragmentationMode.EveryFrame)
            Assert.That(Count(bytes, "moof"), Is.GreaterThan(80)); // one a flush, once the encoder gives packets
        if (fragment == FragmentationMode.None) // a codec other than H.264 gives the container its headers too
            using (var mpeg4 = new AVEncoder(Media.Output("mpeg4.mp4"), new Target(target) { VideoCodecId = AVCodecID.AV_CODEC_ID_MPEG4, VideoMaxBitRate = 0 }))
                Assert.That(mpeg4.VideoCodecContext->extradata_size, Is.GreaterThan(0));
    }

    [Test]
    public void EncodedPacketsGoToTheCallback()
    {
        var packets = new List<(long dts, bool key)>();
        var path = Media.Output("callback.mp4");
        using (var encoder = new AVEncoder(path, VideoOnly))
        {
            // Each packet is disposed inside the callback once its dts and key flag have been
            // copied out.
            encoder.OnPacketEncoded = p => { using (p) packets.Add((p.AVPacket->dts, p.IsKeyPacket)); };
            AppendFrames(encoder);
        }
        // These checks run after the encoder's Dispose: there must be 100 packets, one per frame,
        // with rising and distinct dts, and the first must be a key packet.
        Assert.That(packets, Has.Count.EqualTo(100));
        Assert.That(packets.Select(p => p.dts), Is.Ordered.And.Unique);
        Assert.That(packets[0].key);
    }

    [TestCase("a.mp4", true)]
    [TestCase("cam.mp4", false)]
    public void RemuxPacketsWithoutEncoding(string name, bool useInputTimeStamps)
    {
        var input = Media.Get(name);
        var path = Media.Output("remux.mp4");
        var written = new List<long>();
        using (var decoder = Open(input))
        using (var encoder = new AVEncoder(path, VideoOnly, null, decoder.StreamInfos.VideoStream.AVStream, default))
        {
            encoder.UseTimeStampsFromInputData = useInputTimeStamps;
            Packet packet;
            // The loop stops on a null or empty packet. That last one stays in packet and is
            // disposed after the loop, if it is not null.
            while ((packet = decoder.ReadPacket()) != null && !packet.IsEmpty)
                using (packet)
                    if (decoder.IsVideoPacket(packet))
                        written.Add(encoder.WritePacket(packet));
            packet?.Dispose();
        }
        // the returned pts, in presentation order, step by one frame in the output's time base
        written.Sort();
        var step = written[1] - written[0];
        Assert.That(step, Is.GreaterThan(0));
        // With a step of s, frame i must sit at written[0] + i * s, for i from 0 to 99.
        Assert.That(written, Is.EqualTo(Enumerable.Range(0, 100).Select(i => written[0] + i * step)));
        var streams = Media.Probe(path);
        Assert.That((streams[0]["codec_name"], streams[0]["avg_frame_rate"], streams[0]["nb_read_frames"]), Is.EqualTo(("h264", "25/1", "100")));
        Assert.That(Media.ReferenceLuma(path, 320, 240).Zip(Media.ReferenceLuma(input, 320, 240), Media.Diff).Max(), Is.EqualTo(0));
    }

    [Test]
    public void ThreadedEncodingWritesTheSameFile()
    {
        // Renders a.mp4 once without threading and once with it. ToList runs both renders before
        // the bytes are compared.
        var files = new[] { false, true }.Select(threaded =>
        {
            var path = Media.Output($"threaded-{threaded}.mp4");
            using var clip = new AVClip(Media.Get("a.mp4"));
            var target = new Target(Target.H264.OptimizedFor(new Size(320, 240), Target.FrameBasePAL));
            var renderer = new Renderer(new TestRunner(), () => clip, target, () => new AVEncoder(path, target) { Threaded = threaded });
            Assert.That(renderer.Run(), renderer.Error);
            return File.ReadAllBytes(path);
        }).ToList();
        Assert.That(files[1], Is.EqualTo(files[0]));
    }
}
