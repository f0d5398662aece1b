using System;
using System.Diagnostics;
using System.Linq;

using FFmpeg.AutoGen;

using static FFmpeg.AutoGen.ffmpeg;

namespace ALBELOR.AV
{
	/// <summary>
	/// Base for decoding one FFmpeg stream; it owns the codec context and an optional filter graph,
	/// and subclasses build the filter and turn frames into chunks.
	/// </summary>
	public abstract unsafe class DecodeStream : IDisposable
	{
		public string? ErrorMessage;
		protected AVDecoder.Flags _Flags;
		protected StreamFilter? _StreamFilter;
		protected bool _FilterInitialized;


		public bool DebugMode; // verbose debug output
		protected AVRational _TimeBase; // outside framerate / timebase
		public Func<IChunk, bool>? Selector;

		private StreamInfo _StreamInfo;
		protected string _Info;
		protected readonly unsafe AVCodec* _Codec;
		protected unsafe AVCodecParameters* _CodecPar;
		protected unsafe AVCodecContext* _CodecCtx;

		protected readonly unsafe AVStream* _AVStream;

		protected bool _Disposed;
		protected abstract unsafe void InitFilter(AVFrame* frame);

		public abstract IChunk DecodeChunk();

		private void ResetFilter ()
		{
			// just dispose the ffmpeg filter and forget about it, it gets
			// recreated on demand

			if (_StreamFilter != null)
			{
				if (DebugMode)
					Trace.WriteLine($"reset streamfilter on {this}");

				_StreamFilter.Dispose();
				_StreamFilter = null;
	
				// Clearing this makes DecodeFrame rebuild the filter from the next decoded frame.
				_FilterInitialized = false;
				ErrorMessage = null;
			}

		}

		/// <summary>
		/// Decoder buffers are flushed so frames queued before the seek are not returned, and
		/// EndOfStream is cleared so decoding can resume after a seek past the end.
		/// </summary>
		public void NotifyAboutSeek ()
		{
			// notify this stream about a seek so it can clear whatever is not correct anymore 

			avcodec_flush_buffers(_CodecCtx);
			EndOfStream = false;

			ResetFilter(); // doesnt want packet position...but is prepared for seeking anyways
		}

		protected static string BuildFilterGraph (params string[] parts )
		{
			// Null or empty parts are dropped, so no empty segments appear; all-empty input gives
			// an empty string.
			return string.Join(", ",parts.Where(p=>!string.IsNullOrEmpty(p)));
		}

		public int StreamIndex => _StreamInfo.Index;
		public StreamInfo StreamInfo => _StreamInfo;

		public override string ToString()
			=> $"{GetType().Name}#{GetHashCode()} {_Info}";

		public bool EndOfStream { get; private set; }

		public unsafe DecodeStream(string info, StreamInfo streamInfo,
			AVDecoder.Flags flags, Func<IChunk,bool>? selector)
		{

			_Info = info;
			_Flags = flags;
			_StreamInfo = streamInfo;
			Selector = selector;

			_AVStream = streamInfo.AVStream;
			_CodecPar = _AVStream->codecpar;

			// stream may use codestags to hint at their internal contents
			uint codec_tag = _CodecPar->codec_tag;
			string codec_tag_text = GetCodecTagText(codec_tag);

			string dbgct = codec_tag_text;

			var codec_id = _CodecPar->codec_id;
			// Only the "mp2v" tag is mapped here; any other unknown codec makes
			// avcodec_find_decoder fail and the constructor throw.
			if (codec_id == AVCodecID.AV_CODEC_ID_NONE)
			{
				// some codec tags are legacy but not picked up by ffmpeg, so fix them up here

				if (codec_tag_text=="mp2v")
					codec_id = AVCodecID.AV_CODEC_ID_MPEG2VIDEO;
				else
					Trace.WriteLine("no codec id for "+dbgct);

			}

			_Codec = avcodec_find_decoder(codec_id);
			if (_Codec == null)
				throw new DecoderException("no decoder found " + dbgct);

			_CodecCtx = avcodec_alloc_context3(_Codec);
			if (_CodecCtx == null)
				throw new DecoderException("cannot alloc context for " + dbgct);

			// Thread count 0 below lets FFmpeg choose the number of threads.
			_ = avcodec_parameters_to_context(_CodecCtx, _CodecPar);

			// allow multithreading where possible
			_CodecCtx->thread_count = 0; // cpu_count is hinted from ffmpeg

			_TimeBase = _AVStream->time_base;

			// ffmepg says to be safe, always reset timebase to stream... once tried to alter it for different external fps, but that didnt work
			// The decoder needs it to time frames it trims (mp3 and aac priming).
			_CodecCtx->pkt_timebase = _TimeBase;

			AVTools.CheckAVError(avcodec_open2(_CodecCtx, _Codec, null), "cannot open decoder for " + dbgct);

		}

		private static string GetCodecTagText ( uint codecTag )
		{
			// The tag's four characters are packed with the first character in the lowest byte.
			char c0 = (char)(codecTag & 0xff);
			char c1 = (char)((codecTag >> 8) & 0xff);
			char c2 = (char)((codecTag >> 16) & 0xff);
			char c3 = (char)(codecTag >> 24);
			var codec_tag_text = string.Concat(new ReadOnlySpan<char>(in c0), 
				new ReadOnlySpan<char>(in c1),
				new ReadOnlySpan<char>(in c2), 
				new ReadOnlySpan<char>(in c3));
			return codec_tag_text;
		}
		/// <summary>
		/// Frees the native codec context if Dispose was never called.
		/// </summary>
		~DecodeStream()
		{
			if (_Disposed == false)
			{
				System.Diagnostics.Debug.WriteLine($"calling dispose in finalizer for decodestream {this}");
				Dispose();
			}
		}

		public virtual void Dispose()
		{
			if (!_Disposed)
			{
				ResetFilter();

				if (_CodecCtx != null && _CodecCtx->codec != null)
				{
					// avcodec_free_context sets the pointer to null through &p, and copying it
					// back nulls _CodecCtx.
					AVCodecContext* p = _CodecCtx;
					avcodec_free_context(&p);
					_CodecCtx = p;
				}

				_Disposed = true;
			}
		}

		public AVRational TimeBase => _TimeBase;

		public long FirstPositionOffset
		{
			get
			{
				if ((_Flags & AVDecoder.Flags.IgnoreMinPTS) != 0)
					return 0;

				// long.MaxValue means no minimum PTS was recorded, so no offset is applied.
				if (_StreamInfo.MinPTS == long.MaxValue)
				{
					System.Diagnostics.Trace.WriteLine("*** warning: using streaminfo without correct minpts!");
					return 0;
				}

				return _StreamInfo.MinPTS;
			}
		}


		public void SendPacket ( AVPacket* packet )
		{
			AVTools.CheckAVError(avcodec_send_packet(_CodecCtx, packet), this._Info + ": error sending to decoder", true);
		}

		/// <summary>
		/// Returns null both when the decoder needs more packets and at end of stream; callers
		/// check EndOfStream to tell them apart. It loops because a frame given to the filter may
		/// not yield output at once.
		/// </summary>
		protected AVFrame* DecodeFrame()
		{
			AVFrame* avframe = null;

			while (true)
			{
				// fetch some frames from the filter queue...

				if (_StreamFilter!=null)
				{
					// we may already have some cached results from the filtergraph
					// fetch them first before doing something else (cache empty)
					if ((avframe = _StreamFilter.Poll())!=null)
						return avframe;
				}

				var frame = av_frame_alloc();
				try
				{
					int result = avcodec_receive_frame(_CodecCtx, frame);
					if (AVTools.ResultIsTryAgain(result))
						return null; // was not successful, but also no failure

					if (AVTools.ResultIsEOF(result))
					{
						// Frames still held in the filter graph (yadif, aresample) are drained
						// before the end is reported.
						if (_StreamFilter != null && _StreamFilter.AddFrame(null))
							continue;
						EndOfStream = true;
						return null;
					}

					AVTools.CheckAVError(result, this._Info + ": error while receiving a frame from the decoder", true);

					avframe = frame;
					// Ownership moves to avframe or the filter, so finally must not free it.
					frame = null; // next iteration creates a new frame

					// fake, should already have been set correctly but somebody obviously is showing wrong time bases,,,
					if (avframe->time_base.IsValid() == false)
						avframe->time_base = TimeBase;
					else
					{
						// Either way the frame ends up with the stream time base.
						if (avframe->time_base.IsSameAs(TimeBase) == false)
							avframe->time_base = TimeBase;
					}
	
					// Shifts timestamps so the stream starts near 0: with MinPTS 9000, a frame at
					// 9000 gets pts 0.
					avframe->pts = avframe->best_effort_timestamp - FirstPositionOffset;


					// Filter is built from the first frame's properties and kept until a seek or
					// dispose resets it.
					if (_FilterInitialized == false)
					{
						// filter gets initialized for first frame, constant for
						// everything after it...

						InitFilter(avframe);
						_FilterInitialized = true;
					}

					// A subclass may leave the filter null, and then frames are returned
					// unfiltered.
					if (_StreamFilter == null)
						return avframe;

					_StreamFilter.AddFrame(avframe);
				}
				finally
				{
					if (frame != null)
						av_frame_free(&frame);
				}
			}
		}

	}

}
