using FFmpeg.AutoGen;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ALBELOR.AV {
	unsafe public class IOManager : IDisposable {

		public static bool DebugOutput;
		readonly Func<bool, IAVStream> AVStreamFactory;
		readonly IOModes Mode;

		// context pointer can be null after e.g. libjpeg context 
		// has been 'closed' to allow context information re-set
		// after the pictures have been decoded
		AVFormatContext* FormatContext;

		// separate all to avoid instant garbage collection
		AVFormatContext_io_open IOOpenCallback;
		AVFormatContext_io_close2 IOCloseCallback;

		List<AVIOEntity> _Entities = new List<AVIOEntity>();

		public IOManager() {
		}

		public IOManager(IOModes mode, Func<bool,IAVStream> avStreamFactory) {
			this.Mode = mode;
			this.AVStreamFactory = avStreamFactory;
		}

		/// <summary>
		/// Only one open per manager; in read mode the input is opened through custom I/O with no
		/// file name.
		/// </summary>
		public AVFormatContext* Open() {
			if (FormatContext != null) throw new Exception("already opened!");
			switch (Mode) {
			case IOModes.Read:
				InitFormatContext();
				var options = (AVDictionary*)null;
				var pFormatContext = FormatContext;
				var er = ffmpeg.avformat_open_input(&pFormatContext, (string)null, null, &options);
				if (options != null)
					ffmpeg.av_dict_free(&options);
				// avformat_open_input may replace or free the context, so the pointer is stored
				// back after the call and before the check, so that Dispose sees a freed one as null.
				FormatContext = pFormatContext;
				AVTools.CheckAVError(er, "Cannot open input from iomanager");
				break;
			case IOModes.Write:
				InitFormatContext();
				break;
			}
			return FormatContext;
		}

		void InitFormatContext() {
			FormatContext = ffmpeg.avformat_alloc_context();
			// Callbacks are stored in fields as well as on the context to keep the delegates
			// alive.
			FormatContext->io_open = IOOpenCallback = IOOpen;
			FormatContext->io_close2 = IOCloseCallback = IOClose;

			AVIOEntity ave = CreateEntity(this.Mode);
			FormatContext->pb = ave.Context;
		}

		AVIOEntity CreateEntity(IOModes mode) {
			var n = new AVIOEntity(mode, AVStreamFactory(mode==IOModes.Write));
			_Entities.Add(n);
			return n;
		}

		int IOOpen(AVFormatContext* s, AVIOContext** pb, string url, int flags, AVDictionary** options) {
			// Only read requests get a new stream entity; other open requests fail with -1.
			if ((flags & ffmpeg.AVIO_FLAG_READ) != 0) {
				var n = CreateEntity(IOModes.Read);
				*pb = n.Context;
			}
			else
				return -1;
			return 0;
		}

		int IOClose(AVFormatContext* s, AVIOContext* pb) {
			// Entities this manager created are disposed here; unknown contexts are closed
			// directly.
			var ave = _Entities.FirstOrDefault(e => e.Context == pb);
			if (ave != null) {
				_Entities.Remove(ave);
				ave.Dispose();
			}
			else
				AVIOEntity.CloseContext(ref pb);
			return 0;
		}

		~IOManager() {
			if (this.FormatContext != null)
				Dispose();
		}

		public void Dispose() {
			if (FormatContext != null) {
				switch (Mode) {
					case IOModes.Read:
						// avformat_close_input also nulls FormatContext through the pointer.
						fixed (AVFormatContext** p = &FormatContext)
							ffmpeg.avformat_close_input(p);
						break;
					case IOModes.Write:
						// no action has to be done for format,
						// as output avioentities are detroyed by callback,
						// while the input's avioentity was not-owned, so it
						// needs to be destroyed by the code
						ffmpeg.avformat_free_context(FormatContext);
						FormatContext = null;
						break;
				}
			}
			this.IOOpenCallback = null;
			this.IOCloseCallback = null;
			// Remaining entities, including the primary one, are disposed after the format context
			// is gone.
			foreach (var en in _Entities)
				en.Dispose();
			_Entities.Clear();
		}

	}
}
