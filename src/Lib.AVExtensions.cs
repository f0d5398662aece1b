#nullable enable

using FFmpeg.AutoGen;
using static FFmpeg.AutoGen.ffmpeg;

namespace ALBELOR.AV;

public static unsafe class AVExtensions
{
    public static bool IsSameAs(this AVRational a, AVRational b) => av_cmp_q(a, b) == 0;
    /// <summary>
    /// Multiplies num and den as ints before rescaling, so large time bases can overflow; result
    /// truncates rather than rounds.
    /// </summary>
    public static long RescaleWithoutRoundingFrom(this AVRational r, long pos, AVRational fromTimebase) => av_rescale(pos, fromTimebase.num * r.den, fromTimebase.den * r.num);

    public static bool IsValid(this AVRational r) => r.num != 0 && r.den != 0;

    public static void FixInvalid(this ref AVRational r)
    {
        if (r.IsValid()) return;
        r.den = 1;
        r.num = 0;
    }
    
    public static int CompareTo(this AVRational r, AVRational other) => av_cmp_q(r, other);
    public static long RescaleFrom(this AVRational r, long val, AVRational sourcetimebase) => av_rescale_q(val, sourcetimebase, r);
    public static AVRational Reduce(this AVRational r)
    {
        // Uses the numerator as the reduction limit, falling back to 1 when it is zero.
        int d = (int)r.num;
        av_reduce(&r.num, &r.den, r.num, r.den, d == 0 ? 1 : d);
        return r;
    }

    public static AVRational Reverse(this AVRational r) => new AVRational {num = r.den, den = r.num};

    public static double ScaleToDouble(this AVRational r, long val) => av_q2d(r) * val;

    /// <summary>
    /// Inverse of ScaleToDouble, rounded to nearest; e.g. 1/1000 with 2.5 seconds gives 2500.
    /// </summary>
    public static long ScaleFromDouble(this AVRational r, double val) => (long)Math.Round(val / av_q2d(r));

    public static AVRational Mul(AVRational a, AVRational b) => av_mul_q(a, b);
    public static AVRational Div(AVRational a, AVRational b) => av_div_q(a, b);
    public static AVRational Add(AVRational a, AVRational b) => av_add_q(a, b);
    public static AVRational Sub(AVRational a, AVRational b) => av_sub_q(a, b);

    public static bool IsKeyPacket(AVPacket* packet) => (packet->flags & AV_PKT_FLAG_KEY) != 0;
    public static void AVPacketDone(AVPacket* packet) => av_packet_unref(packet);
    public static void AVPacketFree(AVPacket* packet)
    {
        var p = packet;
        // av_packet_free needs the pointer's address and nulls only the local copy.
        av_packet_free(&p);
    }
    
    /// <summary>
    /// Negative pts, including AV_NOPTS_VALUE, falls back to dts.
    /// </summary>
    public static long TimeStampInUnits(AVPacket *packet) => packet->pts < 0 ? packet->dts : packet->pts;
}
