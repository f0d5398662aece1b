namespace ALBELOR.AV
{
	/// <summary>
	/// provides black video and silent audio of same length (black is not alpha and is always returned on activatepicture thus borders are always black if picture is smaller than target).
	/// </summary>
	public class ColorSilenceClip : ContainerClip
	{
		private ColorSilenceClip() { }	// for deserializer

		public ColorSilenceClip(double length = 0) : this(0, length)
		{
		}

		protected ColorSilenceClip(double start, double length)
		{
			// Both children start at 0 inside this container, so it is positioned only by
			// StartInParent.
			StartInParent = start;

			// Black video and silence are given the same length so the clip always supplies both
			// streams.
			Add(new ColorClip(0, length) { });
			Add(new SilenceClip(0, length));
		}


		public override double Length
		{
			set
			{
				// The container's length comes from its children, so setting it resizes each child
				// instead.
				foreach (Clip c in Clips)
				{ 
					c.Length = value;
				}
			}
		}
	}

}
