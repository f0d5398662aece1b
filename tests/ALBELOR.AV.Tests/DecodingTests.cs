using System.Drawing;
using FFmpeg.AutoGen;
using NUnit.Framework;

namespace ALBELOR.AV.Tests;

public unsafe class DecodingTests
{
    internal static AVDecoder Open(string path, AVDecoder.Flags flags = AVDecoder.Flags.ThrowOnError, Size size = default,
        AVPixelFormat format = AVPixelFormat.AV_PIX_FMT_YUV420P, StreamFlags streams = StreamFlags.Video, IOManager manager = null)
    {
        var layout = new AVChannelLayout();
        ffmpeg.av_channel_layout_from_string(&layout, "stereo");
        return new AVDecoder(manager == null ? path : null, null, streams, flags, format, size, AVSampleFormat.AV_SAMPLE_FMT_S16, 48000, &layout, null, manager);
    }

    /// <summary>Reads every chunk, handing each to check, and disposes them.</summary>
    internal static int ReadAll(AVDecoder decoder, Action<IChunk> check = null)
    {
        int count = 0;
        IChunk chunk;
        while ((chunk = decoder.ReadAndDecode()) != null)
        {
            using (chunk)
                check?.Invoke(chunk);
            count++;
        }
        return count;
    }

    internal static List<byte[]> ReadLuma(AVDecoder decoder)
    {
        var frames = new List<byte[]>();
        ReadAll(decoder, c => frames.Add(Media.Luma((AVImage)c)));
        return frames;
    }

    [Test]
    public void OpenAndInspectAFile()
    {
        var path = Media.Get("a.mp4");
        using var clip = new AVClip(path);
        Assert.That(clip.Valid);
        var children = new List<AVStreamClip>();
        clip.ForEach(c => { if (c is AVStreamClip s) children.Add(s); });
        Assert.That(children.Select(c => c.HasVideo), Is.EqualTo(new[] { true, false }));
        Assert.That(children.Select(c => c.Length), Is.All.EqualTo(4.0).Within(0.05));

        using var decoder = Open(path, size: new Size(160, 120), streams: StreamFlags.All);
        Assert.That(decoder.StreamInfos.Select(s => s.MediaType), Is.EqualTo(new[] { AVMediaType.AVMEDIA_TYPE_VIDEO, AVMediaType.AVMEDIA_TYPE_AUDIO }));
        Assert.That(decoder.Duration, Is.EqualTo(4.0).Within(0.05));
        Assert.That(decoder.StartTime, Is.EqualTo(0.0).Within(0.001));
        Assert.That(decoder.HasVideo && decoder.HasAudio);
        Assert.That(decoder.DecodedSize, Is.EqualTo(new Size(320, 240)));
        Assert.That(decoder.OutputSize, Is.EqualTo(new Size(160, 120)));
        Assert.That(decoder.FrameBase.IsSameAs(Target.FrameBasePAL));
        Assert.That(decoder.VideoTimeBase.IsValid());
        Assert.That(decoder.GetMetaData("encoder"), Does.StartWith("Lavf"));
        Assert.That(decoder.GetMetaData()["encoder"], Is.EqualTo(decoder.GetMetaData("encoder")));

        using var listing = Open(path, streams: StreamFlags.All | StreamFlags.DoNotParseStreamDetails);
        Assert.That(listing.StreamInfos.Count, Is.EqualTo(2));
        Assert.That(listing.HasVideo || listing.HasAudio, Is.False);
    }

    [Test]
    public void ANonMediaFileIsInvalid()
    {
        var path = Media.Output("not-media.mp4");
        File.WriteAllText(path, "no media in here");
        using (var clip = new AVClip(path))
            Assert.That(clip.Valid, Is.False);
        var e = Assert.Catch(() => Open(path));
        Assert.That(e.Message, Does.Contain(path));

        // a stream whose decoder does not open (more channels than FFmpeg takes) fails the open
        var wav = new MemoryStream();
        using (var w = new BinaryWriter(wav))
        {
            w.Write("RIFF"u8); w.Write(36 + 4800); w.Write("WAVEfmt "u8); w.Write(16);
            w.Write((short)1); w.Write((short)600); w.Write(8000); w.Write(8000 * 1200); w.Write((short)1200); w.Write((short)16);
            w.Write("data"u8); w.Write(4800); w.Write(new byte[4800]);
        }
        var channels = Media.Output("channels.wav");
        File.WriteAllBytes(channels, wav.ToArray());
        Assert.That(Assert.Catch(() => Open(channels, streams: StreamFlags.Audio)).Message, Does.Contain("decoder"));
    }

    [Test]
    public void ReadFramesInOrderAtTheRequestedSizeAndFormat()
    {
        using var decoder = Open(Media.Get("a.mp4"), size: new Size(160, 120), format: AVPixelFormat.AV_PIX_FMT_BGRA);
        long last = -1;
        int count = ReadAll(decoder, c =>
        {
            var image = (AVImage)c;
            Assert.That(image.Size, Is.EqualTo(new Size(160, 120)));
            Assert.That(image.PixelFormat, Is.EqualTo(AVPixelFormat.AV_PIX_FMT_BGRA));
            Assert.That(image.PositionInUnits, Is.GreaterThan(last));
            last = image.PositionInUnits;
        });
        Assert.That(count, Is.EqualTo(100));
        Assert.That(decoder.ReadAndDecode(), Is.Null);

        var reference = Media.ReferenceLuma(Media.Get("a.mp4"), 320, 240);
        using var yuv = Open(Media.Get("a.mp4"));
        var frames = ReadLuma(yuv);
        Assert.That(Enumerable.Range(0, 100).Max(i => Media.Diff(frames[i], reference[i])), Is.LessThan(1));
    }

    [Test]
    public void ASelectorChoosesTheChunks()
    {
        using var decoder = Open(Media.Get("a.mp4"));
        var second = new PositionChunk(1, new AVRational { num = 1, den = 1 });
        using (var chunk = decoder.ReadAndDecode(c => c.ComparePositionTo(second) >= 0))
            Assert.That(chunk.PositionInSeconds, Is.EqualTo(1.0).Within(0.001));

        decoder.SetSelector(c => c.PositionInUnits % 2 == 0);
        var positions = new List<long>();
        ReadAll(decoder, c => positions.Add(c.PositionInUnits));
        Assert.That(positions, Is.Not.Empty.And.All.Matches<long>(p => p % 2 == 0));
    }

    static List<byte[]> _Frames;
    /// <summary>a.mp4's frames as job 2 reads them.</summary>
    internal static List<byte[]> Frames
    {
        get
        {
            if (_Frames == null)
                using (var decoder = Open(Media.Get("a.mp4")))
                    _Frames = ReadLuma(decoder);
            return _Frames;
        }
    }

    [Test]
    public void SeekForwardsAndBackwards()
    {
        using var decoder = Open(Media.Get("a.mp4"));
        foreach (var (clock, frame) in new[] { (2.0, 50), (3.5, 87), (1.02, 25), (0.0, 0) })
            using (var chunk = decoder.SeekAndRead(clock) ?? throw new Exception($"nothing at {clock}"))
            {
                Assert.That(chunk.PositionInSeconds, Is.EqualTo(frame * 0.04).Within(0.001));
                Assert.That(Media.Diff(Media.Luma((AVImage)chunk), Frames[frame]), Is.EqualTo(0));
            }

        Assert.That(decoder.SeekToNearestClock(3.0));
        using (var next = decoder.ReadAndDecode())
            Assert.That(next.PositionInSeconds, Is.LessThanOrEqualTo(3.0));
    }

    internal static AVStreamClip VideoOf(AVClip clip, Size size)
    {
        var video = (AVStreamClip)clip.Find(c => c is AVStreamClip s && s.HasVideo);
        video.Target = new Target { Size = size };
        video.TimeBase = Target.FrameBasePAL;
        return video;
    }

    [Test]
    public void RenderAFrameAtATimeOnATimeline()
    {
        using var clip = new AVClip(Media.Get("a.mp4"));
        var video = VideoOf(clip, new Size(320, 240));
        foreach (var frame in new[] { 0, 1, 2, 10, 11, 60, 99, 30, 5 })
            using (var image = video.RenderImage(frame * 0.04))
                Assert.That(Media.Diff(Media.Luma(image), Frames[frame]), Is.EqualTo(0), $"frame {frame}");
        Assert.That(video.RenderImage(4.0), Is.Null);
    }
}
