/*
 * Declares libavutil memory and rational functions as P/Invoke entry points with the library's
 * calling convention. It also checks the marshalled AVCodecContext layout against a real context.
 */
using System;
using System.Runtime.InteropServices;
using Rational = ALBELOR.AV.Interop.Util.AVRational;

namespace ALBELOR.AV.Interop
{
	/// <summary>
	/// libavutil's memory and rational functions, for AVBuffer and Interop.Util.AVRational.
	/// </summary>
	public unsafe partial class Lib
	{
		[DllImport(AVUTIL_DLL_NAME, CallingConvention = AVCallingConvention)]
		public static extern IntPtr av_malloc(nint size);

		[DllImport(AVUTIL_DLL_NAME, CallingConvention = AVCallingConvention)]
		public static extern void av_free(IntPtr ptr);

		/// <summary>
		/// Computes a * bq / cq without overflow, rounding to the nearest value.
		/// </summary>
		[DllImport(AVUTIL_DLL_NAME, CallingConvention = AVCallingConvention)]
		public static extern long av_rescale_q(long a, Rational bq, Rational cq);

		/// <summary>
		/// Reduces num/den to a fraction whose parts do not exceed max, and returns nonzero when
		/// the reduction is exact.
		/// </summary>
		[DllImport(AVUTIL_DLL_NAME, CallingConvention = AVCallingConvention)]
		public static extern int av_reduce(int* dst_num, int* dst_den, long num, long den, long max);

		[DllImport(AVUTIL_DLL_NAME, CallingConvention = AVCallingConvention)]
		public static extern Rational av_mul_q(Rational b, Rational c);

		[DllImport(AVUTIL_DLL_NAME, CallingConvention = AVCallingConvention)]
		public static extern Rational av_div_q(Rational b, Rational c);

		[DllImport(AVUTIL_DLL_NAME, CallingConvention = AVCallingConvention)]
		public static extern Rational av_add_q(Rational b, Rational c);

		[DllImport(AVUTIL_DLL_NAME, CallingConvention = AVCallingConvention)]
		public static extern Rational av_sub_q(Rational b, Rational c);

		/// <summary>
		/// Nearest rational to d, with numerator and denominator bounded by max.
		/// </summary>
		[DllImport(AVUTIL_DLL_NAME, CallingConvention = AVCallingConvention)]
		public static extern Rational av_d2q(double d, int max);

		/// <summary>
		/// Checks that the marshalled layout of AVCodecContext matches the loaded library at a few
		/// fields spread over the struct.
		/// </summary>
		static void CheckPointerOffsets()
		{
			// A context allocated by the library itself gives real field addresses to compare
			// against the marshalled struct.
			var context = FFmpeg.AutoGen.ffmpeg.avcodec_alloc_context3(null);
			if (context == null)
				throw new Exception("cannot allocate codec context for layout check");
			try
			{
				// The fields checked lie spread from the start to the later part of the struct, so
				// a shift anywhere before them shows up.
				CheckOffsetOfPointer(context, &context->codec_id, "codec_id");
				CheckOffsetOfPointer(context, &context->time_base, "time_base");
				CheckOffsetOfPointer(context, &context->pix_fmt, "pix_fmt");
				CheckOffsetOfPointer(context, &context->sample_fmt, "sample_fmt");
				CheckOffsetOfPointer(context, &context->ch_layout, "ch_layout");
			}
			finally
			{
				// Freed in finally so the context is released even when one of the checks throws.
				FFmpeg.AutoGen.ffmpeg.avcodec_free_context(&context);
			}
		}
	}
}
