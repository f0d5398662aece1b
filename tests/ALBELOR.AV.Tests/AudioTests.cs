/*
 * NUnit tests for audio decoding, timeline rendering, silence, fades, cross-fades and volume.
 * Decode and Render turn a file or clip into interleaved 48 kHz stereo 16-bit samples, and Measure
 * estimates frequency and peak on the left channel, so each test compares rendered output with
 * decoded input or with expected tones.
 */
using FFmpeg.AutoGen;
using NUnit.Framework;

namespace ALBELOR.AV.Tests;

public unsafe class AudioTests
{
    /// <summary>
    /// One unit per sample at 48 kHz, so positions and lengths count samples.
    /// </summary>
    internal static readonly AVRational SampleBase = new AVRational { num = 1, den = 48000 };

    /// <summary>Every sample of the file's audio, decoded to 48000 Hz 16-bit stereo.</summary>
    internal static short[] Decode(string path, List<long> positions = null)
    {
        var layout = new AVChannelLayout();
        ffmpeg.av_channel_layout_from_string(&layout, "stereo");
        using var decoder = new AVDecoder(path, null, StreamFlags.Audio, AVDecoder.Flags.ThrowOnError, AVPixelFormat.AV_PIX_FMT_NONE, default,
            AVSampleFormat.AV_SAMPLE_FMT_S16, 48000, &layout);
        Assert.That(decoder.AudioTimeBase.IsSameAs(SampleBase));
        var all = new List<short>();
        long next = -1;
        DecodingTests.ReadAll(decoder, c =>
        {
            var s = (AVSamples)c;
            Assert.That((s.SampleRate, s.ChannelsPerSample, s.SampleFormat), Is.EqualTo((48000, 2, AVSampleFormat.AV_SAMPLE_FMT_S16)));
            Assert.That(s.TimeBase.IsSameAs(SampleBase));
            // The first chunk may start up to 200 samples late; every later chunk must begin
            // exactly where the previous one ended, so a gap or overlap fails.
            Assert.That(s.PositionInUnits, next < 0 ? Is.InRange(0, 200) : Is.EqualTo(next));
            next = s.PositionInUnits + s.LengthInUnits;
            positions?.Add(s.PositionInUnits);
            // Stereo is interleaved, so a chunk of LengthInUnits samples holds twice that many
            // shorts.
            all.AddRange(new ReadOnlySpan<short>(s.Samples, (int)s.LengthInUnits * 2).ToArray());
        });
        return all.ToArray();
    }

    /// <summary>
    /// Renders a clip's audio in consecutive chunks as Renderer does, as 48000 Hz stereo.
    /// </summary>
    internal static short[] Render(Clip clip, double maxChunk = double.MaxValue)
    {
        clip.Target = new Target(Target.H264);
        clip.TimeBase = SampleBase;
        var all = new List<short>();
        long n = 0;
        AVSamples s;
        // Asks for audio at the running sample count converted to seconds, and stops when the clip
        // returns null at its end.
        while ((s = clip.RenderSamples(SampleBase.ScaleToDouble(n))) != null)
            using (s)
            {
                Assert.That(s.ChannelsPerSample, Is.EqualTo(2));
                Assert.That(s.LengthInUnits, Is.LessThanOrEqualTo(maxChunk * 48000));
                all.AddRange(new ReadOnlySpan<short>(s.Samples, (int)s.LengthInUnits * 2).ToArray());
                n += s.LengthInUnits;
            }
        return all.ToArray();
    }

    /// <summary>Frequency (from zero crossings) and peak of the left channel from start to stop seconds.</summary>
    internal static (double hz, int peak) Measure(short[] stereo, double start, double stop)
    {
        // Even indices are the left channel. Start 0.2 and stop 1.8 skip 9600 samples and take
        // 76800.
        var left = stereo.Where((_, i) => i % 2 == 0).Skip((int)(start * 48000)).Take((int)((stop - start) * 48000)).ToArray();
        // A sine crosses zero twice per period: 440 Hz over 1.6 s gives about 1408 crossings, and
        // 1408 / 2 / 1.6 = 440.
        int crossings = left.Zip(left.Skip(1), (a, b) => (a < 0) != (b < 0) ? 1 : 0).Sum();
        return (crossings / 2.0 / (stop - start), left.Max(x => Math.Abs((int)x)));
    }

    [TestCase("tone.mp3")]
    [TestCase("tone.m4a")]
    [TestCase("tone.wav")]
    [TestCase("tone.ac3")]
    public void DecodeAudioToTheRequestedFormat(string name)
    {
        var samples = Decode(Media.Get(name));
        // The tones are two seconds long; 1200 samples allow 25 ms of difference.
        Assert.That(samples.Length / 2, Is.EqualTo(2 * 48000).Within(1200));
        var (hz, peak) = Measure(samples, 0.2, 1.8);
        Assert.That(hz, Is.EqualTo(440).Within(2));
        Assert.That(peak, Is.GreaterThan(2000));
        // Dropping the first short shifts the array, so the even indices become the right channel.
        var right = Measure(samples.Skip(1).ToArray(), 0.2, 1.8);
        Assert.That(right.peak, Is.EqualTo(peak).Within(peak / 20));
        if (name != "tone.wav")
            return;

        // a stream filter whose graph converts nothing still gives the requested format and layout
        AVChannelLayout stereo, mono;
        ffmpeg.av_channel_layout_from_string(&stereo, "stereo");
        ffmpeg.av_channel_layout_from_string(&mono, "mono");
        // Builds the internal AudioStreamFilter by reflection, from 48 kHz S16 stereo input to
        // FLTP mono output through the pass-through graph anull. Pointer arguments must be boxed
        // to pass through Invoke.
        using var filter = (StreamFilter)typeof(StreamFilter).Assembly.GetType("ALBELOR.AV.AudioStreamFilter")!.GetConstructors()[0].Invoke(new object[] {
            48000, AVSampleFormat.AV_SAMPLE_FMT_S16, System.Reflection.Pointer.Box(&stereo, typeof(AVChannelLayout*)), SampleBase,
            AVSampleFormat.AV_SAMPLE_FMT_FLTP, System.Reflection.Pointer.Box(&mono, typeof(AVChannelLayout*)), "anull" });
        var frame = ffmpeg.av_frame_alloc();
        (frame->format, frame->sample_rate, frame->nb_samples) = ((int)AVSampleFormat.AV_SAMPLE_FMT_S16, 48000, 1024);
        ffmpeg.av_channel_layout_copy(&frame->ch_layout, &stereo);
        ffmpeg.av_frame_get_buffer(frame, 0);
        filter.AddFrame(frame);
        var output = filter.Poll();
        Assert.That(((AVSampleFormat)output->format, output->ch_layout.nb_channels), Is.EqualTo((AVSampleFormat.AV_SAMPLE_FMT_FLTP, 1)));
        ffmpeg.av_frame_free(&output);
    }

    [TestCase("tone.mp3", 440)]
    [TestCase("tone.ac3", 440)]
    [TestCase("tone.webm", 370)]
    [TestCase("tone.mkv", 450)] // Matroska times are in ms, rounded off the running sample count
    public void TimelineAudioJoinsWithoutGapOrRepeat(string name, int tone)
    {
        var positions = new List<long>();
        var decoded = Decode(Media.Get(name), positions);
        using var clip = new AVClip(Media.Get(name));
        // the timeline's clock 0 lies before the first decoded sample (vorbis starts at 144) by this
        var rendered = Render(clip).Skip(2 * (int)positions[0]).ToArray();
        Assert.That(rendered.Length, Is.EqualTo(decoded.Length).Within(2 * 1200));
        // Leaves out the last 4800 shorts, 50 ms of stereo, where the two ends may differ.
        var common = Math.Min(rendered.Length, decoded.Length) - 4800;
        Assert.That(rendered.Take(common), Is.EqualTo(decoded.Take(common)));
        Assert.That(Measure(rendered, 0.2, 1.3).hz, Is.EqualTo(tone).Within(1));
    }

    static double Peak(short[] stereo, double start, double stop) => Measure(stereo, start, stop).peak;

    [Test]
    public void SilenceFillsItsLengthInShortChunks()
    {
        foreach (var clip in new Clip[] { new SilenceClip(0, 1.0), new ColorSilenceClip(1.0) })
            using (clip)
            {
                // A chunk limit of 0.1 s checks that silence is handed out in small pieces.
                var samples = Render(clip, 0.1);
                Assert.That(samples.Length, Is.EqualTo(2 * 48000));
                Assert.That(samples, Is.All.EqualTo(0));
            }

        using var gap = new ContainerClip();
        // Starting at 1 s leaves a one-second gap before the tone.
        gap.Add(new AVClip(Media.Get("tone.wav")) { StartInParent = 1 });
        Assert.That(Render(gap.Clone()), Is.Empty); // audio ends at the first gap
        gap.AddSilence();
        var filled = Render(gap);
        // One second of gap plus two seconds of tone gives 3 s of stereo.
        Assert.That(filled.Length, Is.EqualTo(3 * 2 * 48000).Within(2400));
        Assert.That(Peak(filled, 0, 0.99), Is.EqualTo(0));
        Assert.That(Measure(filled, 1.1, 2.9).hz, Is.EqualTo(440).Within(2));
    }

    [Test]
    public void FadesRampTheAmplitude()
    {
        using var container = new ContainerClip(new AVClip(Media.Get("tone.wav")));
        // The fade runs from 0.5 s to 1.5 s, from 0 to 100 percent, so around 1.0 s the peak is
        // about half.
        container.AudioFade(0.5, 1, 0, 100);
        var faded = Render(container);
        var full = Peak(faded, 0, 0.5);
        Assert.That(full, Is.GreaterThan(2000));
        Assert.That(Peak(faded, 0.5, 0.6), Is.LessThan(full * 0.15));
        Assert.That(Peak(faded, 0.95, 1.05), Is.EqualTo(full * 0.5).Within(full * 0.1));
        Assert.That(Peak(faded, 1.4, 1.5), Is.GreaterThan(full * 0.85));
        Assert.That(Peak(faded, 1.5, 2), Is.EqualTo(full).Within(2));

        using var inOut = new ContainerClip(new AVClip(Media.Get("tone.wav")));
        new FadeAudio(inOut, 0.5, FadeAudio.FaderTypes.In);
        new FadeAudio(inOut, 0.5, FadeAudio.FaderTypes.Out);
        var both = Render(inOut);
        Assert.That(Peak(both, 0, 0.05), Is.LessThan(full * 0.15));
        Assert.That(Peak(both, 0.5, 1.5), Is.EqualTo(full).Within(2));
        Assert.That(Peak(both, 1.95, 2), Is.LessThan(full * 0.15));
    }

    [Test]
    public void AppendWithOverlapCrossFades()
    {
        using var container = new ContainerClip();
        container.Append(new AVClip(Media.Get("tone.wav")));
        // Append returns the overlap it used, here 0.5 s.
        Assert.That(container.Append(new AVClip(Media.Get("tone880.wav")), 0.5), Is.EqualTo(0.5));
        var mixed = Render(container);
        // Two seconds plus two seconds, minus the 0.5 s overlap, gives 3.5 s.
        Assert.That(mixed.Length, Is.EqualTo(3.5 * 2 * 48000).Within(2400));
        Assert.That(Measure(mixed, 0.1, 1.5).hz, Is.EqualTo(440).Within(2));
        Assert.That(Measure(mixed, 2.0, 3.4).hz, Is.EqualTo(880).Within(2));
        // A goes down while B comes up: the 880 Hz part grows across the overlap
        var early = Measure(mixed, 1.5, 1.6).hz;
        var late = Measure(mixed, 1.9, 2.0).hz;
        Assert.That(early, Is.LessThan(600));
        Assert.That(late, Is.GreaterThan(750));
    }

    [Test]
    public void AdjustVolumeScalesWithinItsSpan()
    {
        var reference = Peak(Render(new AVClip(Media.Get("tone.wav"))), 0, 2);
        using var half = new ContainerClip(new AVClip(Media.Get("tone.wav")));
        // 50 percent halves the peak, with 3 allowed for rounding.
        half.AdjustVolume(50);
        Assert.That(Peak(Render(half), 0, 2), Is.EqualTo(reference / 2).Within(3));

        using var part = new ContainerClip(new AVClip(Media.Get("tone.wav")));
        // Doubling applies only from 0.5 s to 1.0 s, as the three checks below show.
        part.AdjustVolume(200, 0.5, 0.5);
        var samples = Render(part);
        Assert.That(Peak(samples, 0, 0.5), Is.EqualTo(reference).Within(2));
        Assert.That(Peak(samples, 0.5, 1.0), Is.EqualTo(reference * 2).Within(4));
        Assert.That(Peak(samples, 1.0, 2.0), Is.EqualTo(reference).Within(2));
    }
}
