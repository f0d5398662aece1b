/*
 * Handles FFmpeg integer return codes: tests for end-of-stream and try-again, a check that turns
 * negative codes into an AVException carrying the code, and lookup of FFmpeg's error text, plus a
 * raw byte copy.
 */
#nullable enable

using System;
using System.Runtime.CompilerServices;
using FFmpeg.AutoGen;
using static FFmpeg.AutoGen.ffmpeg;

namespace ALBELOR.AV;

public static unsafe class AVTools
{
    public static bool ResultIsEOF(int code) => code == AVERROR_EOF;

    public static bool ResultIsTryAgain(int code) => code == AVERROR(EAGAIN);

    public static void MemCopy(byte* dst, byte* src, int length)
    {
        // Buffer.MemoryCopy takes the source first, the reverse of this method's order, and length
        // serves as both the byte count and the destination capacity.
        Buffer.MemoryCopy(src, dst, length, length);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void CheckAVError(int code, string message, bool throwException = true)
    {
        // Negative codes are failures; with throwException false they are ignored.
        if (code >= 0) return;
        if (throwException) throw new AVException(code, message);
    }

    public static string AVErrorToString(int error)
    {
        const int BufSize = 1024;
        var buf = stackalloc byte[BufSize];
        av_strerror(error, buf, BufSize);
        return new string((sbyte*)buf);
    }
}

public class AVException : Exception
{
    public int Code { get; }

    public AVException(int code, string message) : base(message)
    {
        Code = code;
    }
}
