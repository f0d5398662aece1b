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
	}
}
