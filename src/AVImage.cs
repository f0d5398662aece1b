/*
 * Holds one video picture as an FFmpeg AVFrame, either raw pixels or a compressed picture marked
 * by CodecID, plus its placement within a canvas and its timing. An image is created by allocating
 * a fresh frame, by adopting a given frame, or by cloning another image's frame reference. Copy
 * instead allocates new buffers and copies the pixels through VideoFilter. Clear and Overlay draw
 * into the frame in place, and the dump methods write diagnostics.
 */
using System;
using System.Text;
using System.Diagnostics;
using FFmpeg.AutoGen;
using System.Runtime.InteropServices;
using System.Drawing;

namespace ALBELOR.AV {
	/// <summary>
	/// create image frames
	/// props: pixel format, size.
	/// </summary>
	unsafe public class AVImage : ChunkBase {

		public int DebugMark;
		static readonly int RampLength = GrayRamp.Length;

		/// <summary>
		/// Characters run from dense to sparse, so a gray value of 0 maps to '$' and 255 maps to
		/// the trailing space.
		/// </summary>
		const string GrayRamp = "$@B%8&WM#*oahkbdpqwmZO0QLCJUYXzcvunxrjft/|()1{}[]?-_+~<>i!lI;:,\"^`'. ";

		public Point Location; // location of image within canvas
		public Size CanvasSize; // size info for image within canvas

		public Size Size;
		public AVCodecID CodecID;

		static int FrameCount = 0;

		public void AsciiDump() {
			if (this.CodecID != AVCodecID.AV_CODEC_ID_NONE) {
				Trace.WriteLine($"cannot dump compressed frame {this.CodecID}");
				return;
			}
			var sb = new StringBuilder();
			sb.AppendLine(this.ToString());
			var d = Frame->data[0];
			var byteStep = 24;
			var rampStep = 48;
			// Only every 48th row and every 24th byte of plane 0 are sampled, and each byte is
			// read as a gray value; a 1920x1080 frame gives 23 lines of 80 characters.
			var scanStep = Frame->linesize[0] * rampStep;

			var w = Size.Width;
			var h = Size.Height;
			for (int line = 0; line < h; line += rampStep) {
				var p = d;
				for (int scanPix = 0; scanPix < w; scanPix += byteStep) {
					sb.Append(getCharacterForGrayScale(*p));
					p += byteStep;
				}
				sb.Append(Environment.NewLine);
				d += scanStep;
			}
			Console.Write(sb.ToString());

			char getCharacterForGrayScale(int grayScale) {
				// Scales 0..255 onto ramp indexes 0..RampLength-1 with integer division, so only
				// 255 reaches the last character.
				var r = GrayRamp[((RampLength - 1) * grayScale) / 255];
				return r;
			}
		}

		public static AVRational GetDisplayAspectRatio(Size size, AVRational pixelAspect) {
			// The display ratio is width times pixel num over height times pixel den; 720x576 with
			// 16/15 gives 11520/8640 before Reduce, which is 4:3.
			var n = new AVRational {
				num = size.Width * pixelAspect.num,
				den = size.Height * pixelAspect.den
			};
			return n.Reduce();
		}

		public void CopyPixelsFrom(AVImage source) {
			if (source.Size != this.Size || source.PixelFormat != this.PixelFormat )
				throw new Exception("cannot copy non matching images");
			VideoFilter.Copy(source.Frame, this.Frame, source.Size, source.PixelFormat);
		}

		/// <summary>
		/// Copies only timing, not Location or pixels.
		/// </summary>
		public void CopyPositionFrom(AVImage source) {
			PositionInUnits = source.PositionInUnits;
			LengthInUnits = source.LengthInUnits;
			TimeBase = source.TimeBase;
			WallClock = source.WallClock;
		}

		public bool IsValid => this.Frame != null;
		public bool HasData => this.Frame != null && this.Frame->data[0] != null;
		public AVPixelFormat PixelFormat => (AVPixelFormat)Frame->format;
		public AVRational SampleAspectRatio => Frame->sample_aspect_ratio;

		/// <summary>
		/// dispose image and clear caller reference
		/// </summary>
		public static void Release(ref AVImage image) {
			if (image != null) {
				image.Dispose();
				image = null;
			}
		}

		AVImage() { }

		/// <summary>
		/// The clone references the original's frame buffers through av_frame_clone rather than
		/// copying pixels, so call MakeWritable before changing them.
		/// </summary>
		public AVImage(AVImage original) : this() {
			DuplicateFrom(original);
		}

		public override IChunk Clone() {
			return new AVImage(this);
		}

		/// <summary>
		/// Unlike Clone, this allocates new buffers with the same size, format and aspect and
		/// copies the pixels, so the result is independent of the original.
		/// </summary>
		public AVImage Copy() {
			var n = new AVImage(Size, PixelFormat, SampleAspectRatio);
			n.CopyPositionFrom(this);
			n.CopyPixelsFrom(this);
			return n;
		}

		public void MakeWritable() {
			AVTools.CheckAVError(ffmpeg.av_frame_make_writable(Frame), "cannot make frame writable for avimage");
		}

		// copy settings and image data from another imagebuffer
		internal void DuplicateFrom(AVImage original) {
			// Releases anything this instance held before it takes over the original's fields and
			// frame reference.
			this.Dispose();
			if (original.Info != null)
				Info = "dupof " + original.Info;
			this.Disposed = original.Disposed;
			this.Size = original.Size;
			this.Location = original.Location;
			this.CanvasSize = original.CanvasSize;
			this.CodecID = original.CodecID;
			this.CloneFrameFrom(original);
			this.CopyPositionFrom(original);
		}

		protected void CloneFrameFrom(AVImage original) {
			if (original.Disposed) throw new Exception($"cannot clone frame from disposed original {original}");
			Frame = ffmpeg.av_frame_clone(original.Frame);
		}

		static readonly AVImageConverter FrameConverter = new AVImageConverter();


		public AVImage(Size size, AVPixelFormat pixelFormat) : this(size, pixelFormat, new AVRational { num = 1, den = 1 }, Point.Empty) {
		}

		public AVImage(Size size, AVPixelFormat pixelFormat, AVRational sampleAspectRatio) : this(size, pixelFormat, sampleAspectRatio, Point.Empty) {
		}

		public AVImage(Size size, AVPixelFormat pixelFormat, AVRational sampleAspectRatio, Point location) : this() {
			Size = size;
			Location = location;
			AllocateImageFrame(pixelFormat, size, sampleAspectRatio);
		}

		/// <summary>
		/// Adopts the given frame as this image's Frame instead of copying it; Dump shows how to
		/// borrow a frame without keeping it.
		/// </summary>
		public AVImage(AVFrame* frame) : this() {
			Frame = frame;
			Size = new Size(frame->width, frame->height);
			LengthInUnits = frame->duration; // a decoded picture lasts until the next one
			if (!this.TimeBase.IsValid())
				Debug.WriteLine("warning about invalid timebase for frame into avimage");
		}

		AVFrame* AllocateImageFrame(AVPixelFormat pixelFormat, Size size, AVRational sampleAspectRatio) {
			LengthInUnits = 1; // might be just one frame!
			var f = ffmpeg.av_frame_alloc();
			if (f == null) throw new Exception("cannot allocate new frame for avimage");
			f->format = (int)pixelFormat;
			f->width = size.Width;
			f->height = size.Height;
			f->sample_aspect_ratio = sampleAspectRatio; // may be just a dummy
			try {
				int alignment = 0;
				// Alignment 0 lets FFmpeg choose it. On success, f is nulled after it is stored in
				// Frame, so the finally block frees the frame only when buffer allocation threw.
				AVTools.CheckAVError(ffmpeg.av_frame_get_buffer(f, alignment), "cannot allocate frame buffer for avimage");
				Frame = f;
				f = null;
				return Frame;
			}
			finally {
				if (f != null)
					ffmpeg.av_frame_free(&f);
			}
		}

		static void DumpIntPtrArray(FFmpeg.AutoGen.byte_ptrArray8 byte_ptrArray8, int count) {
			for (uint i = 0; i < count; i++)
				Trace.Write(" " + i + ":" + (IntPtr)byte_ptrArray8[i]);
		}

		static void DumpIntArray(int_array8 intArray, int count) {
			for (uint i = 0; i < count; i++)
				Trace.Write(" " + i + ":" + intArray[i]);
		}

		public void DumpInfo() {
			Trace.WriteLine($"format:{PixelFormat} size:{Size}");
			DumpIntPtrArray(Frame->data, 3);
			Trace.WriteLine(string.Empty);
			DumpIntArray(Frame->linesize, 3);
			Trace.WriteLine(string.Empty);
		}

		public override void Dispose() {
			// The Disposed check and base.Dispose run under a lock on this image, so concurrent
			// calls are serialized.
			lock (this) {
				if (Disposed) return;
				base.Dispose();
			}
		}

		internal void Clear() {
			if (Frame != null) {
				VideoFilter.Clear(this.Frame, Point.Empty, new Size(Frame->width, Frame->height), this.PixelFormat);
			}
		}

		internal void Overlay(AVImage overlay, int alpha) {
			var r = new Rectangle(overlay.Location, overlay.Size);
			// VideoFilter.Overlay clips the overlay to this image (a cropped picture reaches past
			// its edges); one that lies wholly outside is skipped.
			if (!r.IntersectsWith(new Rectangle(Point.Empty, Size)))
				return;
			// this.Frame is both the background and the destination, so the overlay is blended
			// into this image in place with the given alpha.
			VideoFilter.Overlay(this.Frame, overlay.Frame, this.Frame, overlay.Size.Width, overlay.Size.Height, overlay.Location.X, overlay.Location.Y, alpha);
		}

		/// <summary>
		/// dump a frame without taking ownership of it - 
		/// do not pass 'packed' decoded audio frames here or crash.
		/// </summary>
		public static void Dump(AVFrame* frame) {
			using var aim = new AVImage(frame);
			aim.Dump();
			// Frame is cleared before the using declaration disposes aim, so the caller's frame is
			// not released with it.
			aim.Frame = null;
		}

		public void Dump() {
			try {
				lock (FrameConverter)
					FrameCount++;
			} catch (Exception ex) {
				Trace.WriteLine("dumpimage exception: " + ex.Message);
			}
		}


	}
}
