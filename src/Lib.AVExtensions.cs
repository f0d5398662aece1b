/*
 * Extension helpers over FFmpeg types: AVRational time bases are compared, rescaled, reduced and
 * combined through libavutil, packets are tested for the key flag and given a timestamp, a Size is
 * fitted to an aspect ratio, and a channel layout is turned into text.
 */
#nullable enable

using System;
using System.Drawing;
using FFmpeg.AutoGen;
using static FFmpeg.AutoGen.ffmpeg;

namespace ALBELOR.AV;

public static unsafe class AVExtensions
{
    public static bool IsSameAs(this AVRational a, AVRational b) => av_cmp_q(a, b) == 0;
    /// <summary>
    /// Computes pos * (from.num * r.den) / (from.den * r.num), e.g. 90000 in 1/90000 to 1/1000
    /// gives 90000 * 1000 / 90000 = 1000.
    /// </summary>
    public static long RescaleWithoutRoundingFrom(this AVRational r, long pos, AVRational fromTimebase) => av_rescale(pos, fromTimebase.num * r.den, fromTimebase.den * r.num);

    public static bool IsValid(this AVRational r) => r.num != 0 && r.den != 0;

    /// <summary>
    /// A zero numerator or denominator becomes 1/1, so later division by this rational cannot
    /// divide by zero.
    /// </summary>
    public static void FixInvalid(this ref AVRational r)
    {
        if (r.IsValid()) return;
        r.den = 1;
        r.num = 1;
    }
    
    public static int CompareTo(this AVRational r, AVRational other) => av_cmp_q(r, other);
    public static long RescaleFrom(this AVRational r, long val, AVRational sourcetimebase) => av_rescale_q(val, sourcetimebase, r);
    public static AVRational Reduce(this AVRational r)
    {
        // The limit bounds numerator and denominator alike, so only int.MaxValue keeps the value.
        av_reduce(&r.num, &r.den, r.num, r.den, int.MaxValue);
        return r;
    }

    /// <summary>
    /// 1/25 becomes 25/1.
    /// </summary>
    public static AVRational Reverse(this AVRational r) => new AVRational {num = r.den, den = r.num};

    public static double ScaleToDouble(this AVRational r, long val) => av_q2d(r) * val;

    /// <summary>
    /// Divides seconds by the unit length and rounds to nearest, so 0.5 in 1/1000 gives 500.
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
        // av_packet_free frees the packet and nulls the pointer it is given, so only this local
        // copy is nulled and the caller's pointer keeps its old value.
        var p = packet;
        av_packet_free(&p);
    }
    
    /// <summary>
    /// A negative pts falls back to dts.
    /// </summary>
    public static long TimeStampInUnits(AVPacket *packet) => packet->pts < 0 ? packet->dts : packet->pts;

    /// <summary>
    /// The largest size within this one that has the shape of ratio; a zero width or height is
    /// taken from the other side, so 512x0 fitted to 320x240 gives 512x384.
    /// </summary>
    public static Size FitToRatio(this Size size, Size ratio)
    {
        long w = size.Width, h = size.Height;
        // Products are in long to avoid int overflow; 640x480 fitted to 16x9 compares 7680 < 5760,
        // which fails, so h = 640 * 9 / 16 = 360.
        if (w == 0 || (h != 0 && h * ratio.Width < w * ratio.Height))
            w = h * ratio.Width / ratio.Height;
        else
            h = w * ratio.Height / ratio.Width;
        return new Size((int)w, (int)h);
    }

    extension(AVChannelLayout layout)
    {
        /// <summary>
        /// The layout as av_channel_layout_describe writes it, e.g. "stereo" or "5.1(side)".
        /// </summary>
        public string FilterText
        {
            get
            {
                const int BufSize = 256;
                var buf = stackalloc byte[BufSize];
                // The description is written NUL-terminated into the buffer and cut short if
                // longer.
                av_channel_layout_describe(&layout, buf, BufSize);
                return new string((sbyte*)buf);
            }
        }
    }
}
