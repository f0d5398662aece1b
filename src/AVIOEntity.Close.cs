using FFmpeg.AutoGen;

namespace ALBELOR.AV {
	unsafe public partial class AVIOEntity {

		/// <summary>
		/// Flushes a writing context, then frees its buffer (which FFmpeg may have replaced) and the
		/// context itself, and nulls the caller's pointer.
		/// </summary>
		public static void CloseContext(ref AVIOContext* context) {
			if (context == null) return;
			if (context->write_flag != 0)
				ffmpeg.avio_flush(context);
			ffmpeg.av_freep(&context->buffer);
			var c = context;
			ffmpeg.avio_context_free(&c);
			context = null;
		}
	}
}
