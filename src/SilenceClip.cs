namespace ALBELOR.AV
{
	/// <summary>
	/// A <see cref="Clip"/> which provides a silent audio stream of the requested start and duration.
	/// </summary>
	public class SilenceClip
		: SimpleClip
	{
		/// <summary>
		/// A double constant initialized from a float literal.
		/// </summary>
		private const double MaxChunkLengthInSeconds = 0.1f;

		static SilenceClip() {}
		protected SilenceClip() {}

		public SilenceClip(double start, double length)
			: base(start, length)
		{}

		public override bool HasVideo => false;

		public override bool HasAudio => true;

		[IgnoreInTypeCheck]
		private int BytesPerSample => (ChannelsPerSample * 2);

		[IgnoreInTypeCheck]
		private int ChannelsPerSample => Target.Channels;

		/// <summary>
		/// Zero samples in the target's format from clock on, at most MaxChunkLengthInSeconds and
		/// at least one sample a chunk, up to the clip's end.
		/// </summary>
		public override unsafe AVSamples RenderSamples(double clock)
		{
			if (clock < 0 || clock >= Length)
				return null;

			var count = TimeBase.ScaleFromDouble(System.Math.Min(MaxChunkLengthInSeconds, Length - clock));
			if (count < 1)
				count = 1;

			var channelLayout = new FFmpeg.AutoGen.AVChannelLayout();
			Target.FillChannelLayout(&channelLayout);
			var samples = new AVSamples(Target.SampleFormat, Target.SampleRate, &channelLayout, (int)count, TimeBase);
			FFmpeg.AutoGen.ffmpeg.av_channel_layout_uninit(&channelLayout);
			ALBELOR.Sys.Memory.memset((System.IntPtr)samples.Samples, 0, (int)count * BytesPerSample);
			return samples;
		}
	}
}
