/*
 * Converts an image to another size and pixel format with swscale, first decoding it when it holds
 * a compressed picture. The swscale context and the decoder context are cached in fields and
 * rebuilt only when the requested sizes, formats or codec change. Nothing here locks that cached
 * state. Dispose frees both contexts and runs its body at most once, whether it is called directly
 * or from the finalizer.
 */
using FFmpeg.AutoGen;
using System;
using ALBELOR.AV.Interop;
using System.Drawing;

namespace ALBELOR.AV {
	unsafe public class AVImageConverter : IDisposable {

		AVCodec* _Codec;
		AVCodecContext* _CodecContext;
		Size _CurrentInputSize, _CurrentOutputSize;
		AVPixelFormat _CurrentInputFormat, _CurrentOutputFormat;

		SwsContext* _SwsConvert = null;

		public bool Disposed;

		public static bool ForceDecodeError = false;

		static SystemTimer timer = new SystemTimer();

		public AVImageConverter() {
		}

		void CreateContext(Size inputSize, AVPixelFormat inputFormat, Size outputSize, AVPixelFormat outputFormat) {
			// A change in any of the four parameters frees the cached context, so the null check
			// below rebuilds it; when none has changed, the existing context is reused.
			if (inputFormat != _CurrentInputFormat || outputFormat != _CurrentOutputFormat || inputSize != _CurrentInputSize || outputSize != _CurrentOutputSize)
				DisposeContext();
			if (_SwsConvert == null) {
				var algo = 4; // CUBIC. looks the same as lancoz, but's faster: (2 == SWS_BILINEAR); // fast bilinear scaling
				_SwsConvert = ffmpeg.sws_getContext(
					inputSize.Width, inputSize.Height, inputFormat,
					outputSize.Width, outputSize.Height, outputFormat,
					algo, null, null, null);
				if (_SwsConvert == null)
					throw new Exception("cannot instantiate convert context for " + inputFormat + " " + inputSize + " to " + outputFormat + " " + outputSize);
				_CurrentInputSize = inputSize;
				_CurrentOutputSize = outputSize;
				_CurrentInputFormat = inputFormat;
				_CurrentOutputFormat = outputFormat;
			}
		}

		static string AlignCheck(string name, long val) {
			long d = val % 16;
			if (0 == d)
				return string.Empty;
			// Returns an empty string for multiples of 16, and otherwise a marker such as "w?1918
			// " for name w and value 1918.
			return name + '?' + val + ' ';
		}

		void Scale(AVFrame* inputFrame, AVFrame* outputFrame) {
			// The whole input height is passed as a single slice starting at row 0, so the input
			// must match the size the context was built for.
			var sliceHeight = _CurrentInputSize.Height;
			int error = ffmpeg.sws_scale(_SwsConvert,
				inputFrame->data,
				inputFrame->linesize,
				0, sliceHeight,
				outputFrame->data,
				outputFrame->linesize);
			AVTools.CheckAVError(error, "error scaling image");
		}

		public void Convert(AVImage inputImage, AVImage outputImage) {
			// if inputImage is compressed, decode it first
			var decoded = DecodePicture(inputImage);
			try {
				CreateContext(decoded.Size, decoded.PixelFormat, outputImage.Size, outputImage.PixelFormat);
				Scale(decoded.Frame, outputImage.Frame);
				outputImage.CopyPositionFrom(inputImage);
			}
			finally {
				// A decoded picture is a new image owned here and is freed. A raw input comes back
				// as the same instance and stays with the caller.
				if (decoded != inputImage)
					decoded.Dispose();
			}
		}

		/// <summary>
		/// The frame is scaled as it is, with no decoding, and no timing is copied to the output.
		/// </summary>
		public void Convert(AVFrame* inputFrame, AVImage outputImage) {
			this.CreateContext(new Size(inputFrame->width, inputFrame->height), (AVPixelFormat)inputFrame->format, outputImage.Size, outputImage.PixelFormat);
			Scale(inputFrame, outputImage.Frame);
		}

		public void Dispose() {
			if (this.Disposed) return;
			this.Disposed = true;
			DisposeCodec();
			DisposeContext();
			GC.SuppressFinalize(this);
		}

		void DisposeContext() {
			if (_SwsConvert != null) {
				ffmpeg.sws_freeContext(_SwsConvert);
				_SwsConvert = null;
			}
		}

		~AVImageConverter() {
			Dispose();
		}

		public static void Release(ref AVImageConverter converter) {
			if (converter != null) {
				converter.Dispose();
				converter = null;
			}
		}

		void InitDecoder(AVCodecID codecID = AVCodecID.AV_CODEC_ID_MJPEG) {
			// An open decoder is reused only for the same codec; otherwise it is freed, and a new
			// one is found, allocated and opened.
			if (_CodecContext != null) {
				// still good?
				if (_CodecContext->codec_id != codecID) {
					DisposeCodec();
				}
				else
					return;
			}
			_Codec = ffmpeg.avcodec_find_decoder(codecID);
			if (_Codec == null)
				throw new Exception($"Could not find decoder for {codecID}; lib.initialized:{Interop.Lib.Initialized}");
			_CodecContext = ffmpeg.avcodec_alloc_context3(_Codec);
			AVTools.CheckAVError(ffmpeg.avcodec_open2(_CodecContext, _Codec, null), "cannot init decoder for encoded frames for codec " + codecID);
		}

		void DisposeCodec() {
			if (_CodecContext != null) {
				AVCodecContext* c = _CodecContext;
				ffmpeg.avcodec_free_context(&c);
				_CodecContext = null;
			}
		}

		public AVImage DecodePicture(AVImage image) {
			if (image.CodecID == AVCodecID.AV_CODEC_ID_NONE)
				return image;
			var inputFrame = image.Frame;
			// A compressed image keeps its encoded bytes in plane 0 and their byte count in
			// linesize 0.
			var decodedFrame = DecodePicture(inputFrame->data[0], inputFrame->linesize[0], image.CodecID, new Size(inputFrame->width, inputFrame->height));
			if ( decodedFrame == null )
				throw new Exception( $"cannot decode image for codec {image.CodecID}");
			return new AVImage(decodedFrame) { Info = "decodedpic$" + GetHashCode() };
		}

		AVFrame* DecodePicture(byte* encodedPictureData, int encodedByteLen, AVCodecID codecID = AVCodecID.AV_CODEC_ID_MJPEG, Size size = new Size()) {
			AVPacket* avp = ffmpeg.av_packet_alloc();
			var outputFrame = ffmpeg.av_frame_alloc();
			try {
				InitDecoder(codecID);
				avp->size = encodedByteLen;
				// The packet points at the caller's encoded data and is sent as one packet, with
				// exactly one frame expected back.
				avp->data = encodedPictureData;
				if (size.Width != 0) {
					_CodecContext->width = size.Width;
					_CodecContext->height = size.Height;
				}
				AVTools.CheckAVError(ffmpeg.avcodec_send_packet(_CodecContext, avp), "error while sending packet for decodepicture");
				var er = ffmpeg.avcodec_receive_frame(_CodecContext, outputFrame);
				AVTools.CheckAVError(er, "error while receiving frame for decodepicture");
				AVTools.CheckAVError(er, "error while decoding frame");
				// When ForceDecodeError is set, one decode fails after the frame was received, and
				// the flag is reset.
				if ( ForceDecodeError ) {
					ForceDecodeError = false;
					AVTools.CheckAVError(-1, "forced decode error");
				}
				var result = outputFrame;
				// Nulling outputFrame hands the frame to the caller, so the finally block frees it
				// only on failure.
				outputFrame = null;
				return result;
			}
			finally {
				AVExtensions.AVPacketFree(avp);
				ffmpeg.av_frame_free(&outputFrame);
			}
		}
	}
}
