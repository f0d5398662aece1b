/*
 * Encodes an AVImage into JPEG bytes with FFmpeg's MJPEG encoder. Input that is not in YUVJ420P is
 * first converted into a cached temporary image by a lazily created converter. The encoder context
 * is kept until the size or pixel format changes. The frame's quality and pts are set for the call
 * and restored afterwards.
 */
using FFmpeg.AutoGen;
using System;

namespace ALBELOR.AV {

	unsafe public class AVImageEncoder : IDisposable {

		public const AVPixelFormat JPGPixelFormat = AVPixelFormat.AV_PIX_FMT_YUVJ420P;
		/// <summary>
		/// An increasing pts is handed to each encoded frame; it restarts at 1 whenever the encoder
		/// context is rebuilt.
		/// </summary>
		long PTS = 1;

		AVImage _TempImage;
		AVImageConverter _Converter;
		AVCodecContext* _Context;

		public byte[] Encode(AVImage inputImage, int quality = 95) {
			var encodeImage = inputImage;
			if (inputImage.PixelFormat != JPGPixelFormat) {
				// The temporary image is reused while the input size stays the same.
				if (_TempImage != null && _TempImage.Size != inputImage.Size) {
					_TempImage.Dispose();
					_TempImage = null;
				}
				if (_TempImage == null) {
					_TempImage = new AVImage(inputImage.Size, JPGPixelFormat);
				}
				encodeImage = _TempImage;
				if (_Converter == null) {
					_Converter = new AVImageConverter();
				}
				_Converter.Convert(inputImage, encodeImage);
			}
			var context = CreateContext(encodeImage);

			var iframe = encodeImage.Frame;
			var oqual = iframe->quality;
			var opts = iframe->pts;
			// Quality 100 gives qscale 1, the best, and 0 gives 31; a higher one makes a larger jpg.
			iframe->quality = (int)(ffmpeg.FF_QP2LAMBDA * (1 + (100 - quality) * 0.3));
			// With quality 95 the factor is 1 + 5 * 0.3 = 2.5, which is qscale 2.5 expressed in
			// lambda units.
			iframe->pts = this.PTS++;

			AVPacket* avp = ffmpeg.av_packet_alloc();
			try {
				var succ = ffmpeg.avcodec_send_frame(context, iframe);
				AVTools.CheckAVError(succ, "cannot send frame to jpeg encoder");
				succ = ffmpeg.avcodec_receive_packet(context, avp);
				AVTools.CheckAVError(succ, "cannot receive packet from jpeg encoder");

				// create byte array from packed packet
				int len = avp->size;
				// The bytes are copied out of the packet because the finally block frees the
				// packet.
				var t = new byte[len];
				fixed (byte* p = t)
					AVTools.MemCopy(p, avp->data, len);
				return t;
			}
			finally {
				ffmpeg.av_packet_free(&avp);
				// Restoring quality and pts leaves the caller's frame as it was, even when
				// encoding throws.
				iframe->quality = oqual;
				iframe->pts = opts;
			}
		}

		AVCodecContext* CreateContext(AVImage image) {
			var w = image.Size.Width;
			var h = image.Size.Height;
			var c = _Context;
			if (c != null) {
				if (c->width == w && c->height == h && c->pix_fmt == image.PixelFormat) {
					return _Context;
				}
				// avcodec_free_context nulls c, so _Context is cleared before the new context is
				// built.
				ffmpeg.avcodec_free_context(&c);
				_Context = c;
				PTS = 1; 
			}
			AVCodec* codec = ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_MJPEG);
			if (codec == null)
				throw new Exception("cannot find encoder für mjpeg");
			c = ffmpeg.avcodec_alloc_context3(codec);
			c->width = w;
			c->height = h;
			c->pix_fmt = image.PixelFormat;
			c->strict_std_compliance = ffmpeg.FF_COMPLIANCE_UNOFFICIAL;  // Allow non standard possibly invalid 10-bits jpeg
				c->flags |= ffmpeg.AV_CODEC_FLAG_QSCALE; // Use fixed qscale so ffmpeg's jpeg-encoder does not spoil the quality settings
				c->qmin = 1; // Use best quality, in some cases avoids artifacts
				c->time_base = new AVRational { num = 1, den = 1 };
			AVTools.CheckAVError(ffmpeg.avcodec_open2(c, codec, null), "cannot open codeccontext for jpeg");
			_Context = c;
			return c;
		}

		public void Dispose() {
			if (_Converter != null) {
				_Converter.Dispose();
				_Converter = null;
			}
			if (_TempImage != null) {
				_TempImage.Dispose();
				_TempImage = null;
			}
			CloseContext();
		}

		void CloseContext() {
			if (_Context != null) {
				AVCodecContext* c = _Context;
				ffmpeg.avcodec_free_context(&c);
				_Context = null;
			}
		}
	}
}
