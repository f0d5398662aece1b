/*
 * Wraps an IAVStream as an FFmpeg AVIOContext. The constructor stores the stream, and Init picks
 * the read or write callback by mode and then allocates the context with them. FFmpeg later calls
 * ReadPacket or WritePacket, and Seek, which forward to the stream. Dispose releases the context
 * before dropping the delegates, so they stay alive while FFmpeg can still call them.
 */
using FFmpeg.AutoGen;
using System;
using System.Diagnostics;
using FAA = FFmpeg.AutoGen;

namespace ALBELOR.AV {
	/// <summary>
	/// AVIOcontext handles AVFormatContext's i/o
	/// </summary>
	unsafe public partial class AVIOEntity : IDisposable {

		public static bool DebugOutput;
		public const int MaxBufferSize = 0x40_000;
		public const int DefaultBufferSize = 0x8000;

		IOModes Mode;
		IAVStream _AVStream;
		public AVIOContext* Context;

		// for buffering chunkstream's read and
		// writepacket callback functions need to
		// be held as fields so they aren't instantly
		// disposed by the garbage collector
		avio_alloc_context_read_packet ReadPacketCallback;
		avio_alloc_context_write_packet WritePacketCallback;
		avio_alloc_context_seek SeekCallback;

		public AVIOContext* AllocateIOContext() {
			var pBuffer = (byte*)ffmpeg.av_malloc(32832);
			if (pBuffer == null) throw new Exception("cannot allocate input buffer");
			// The buffer is handed to FFmpeg with DefaultBufferSize (32768) as its size. The write
			// flag is 1 only in Write mode, and the callback for the unused direction is null.
			var ioContext = ffmpeg.avio_alloc_context(pBuffer, DefaultBufferSize, this.Mode == IOModes.Write ? 1 : 0, null, ReadPacketCallback, WritePacketCallback, SeekCallback);
			if (ioContext == null) throw new Exception("cannot allocate aviocontext");
			return ioContext;
		}

		public AVIOEntity(IOModes mode, IAVStream stream) {
			this._AVStream = stream;
			Init(mode);
		}

		unsafe void Init(IOModes mode) {
			this.Mode = mode;
			switch (this.Mode) {
			case IOModes.Read:
				ReadPacketCallback = ReadPacket;
				WritePacketCallback = null;
				break;
			case IOModes.Write:
				WritePacketCallback = WritePacket;
				ReadPacketCallback = null;
				break;
			}
			// All callbacks must be set before AllocateIOContext, since it passes these fields to
			// avio_alloc_context.
			SeekCallback = Seek;
			Context = AllocateIOContext();
		}

		int WritePacket(void* opaque, byte* buf, int buf_size) {
			// A null buffer reports zero bytes written. Otherwise the stream's return value goes
			// straight back to FFmpeg, and any exception becomes -1.
			if (buf == null) return 0;
			try {
				var succ = _AVStream.Write(buf, buf_size);
				return succ;
			}
			catch (Exception ex) {
				Trace.WriteLine($"error writing {buf_size} bytes to avstream: {ex.Message}");
				return -1;
			}
		}
		int ReadPacket(void* opaque, byte* buf, int buf_size) {
			try {
				int result = _AVStream.Read(buf, buf_size);
				// FFmpeg takes the end of a custom input only as AVERROR_EOF.
				return result == 0 && buf_size > 0 ? ffmpeg.AVERROR_EOF : result;
			}
			catch (Exception ex) {
				Trace.WriteLine($"error reading {buf_size} bytes from avstream: {ex.Message}");
				return -1;
			}
		}

		public long Seek(void* opaque, long offset, int whence) {
			System.IO.SeekOrigin so;
			switch (whence) {
			case 1: // SEEK_CUR
				so = System.IO.SeekOrigin.Current;
				break;
			case 2: // SEEK_END
				so = System.IO.SeekOrigin.End;
				break;
			case 0: // SEEK_SET
				so = System.IO.SeekOrigin.Begin;
				break;
			// AVSEEK_SIZE asks only for the total size, so the stream's Length is returned without
			// moving the position. An unknown whence gives -1.
			case ffmpeg.AVSEEK_SIZE:
				return _AVStream.Length;
			default:
				return -1;
			}
			return _AVStream.Seek(offset, so);
		}

		public unsafe void Dispose() {
			CloseContext(ref Context);
			SeekCallback = null;
			WritePacketCallback = null;
			ReadPacketCallback = null;
		}

	}
}
