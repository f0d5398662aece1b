using System.Drawing;
using Newtonsoft.Json;
using FFmpeg.AutoGen;

namespace ALBELOR.AV
{
	/// <summary>
	/// A <see cref="Clip"/> base class providing rendering of bitmaps.
	/// Image generation is performed by override of <see cref="Clip.RenderImage"/>.
	/// </summary>
	[JsonObject(MemberSerialization.Fields)]
	public abstract class SimpleClip : Clip
	{
		protected SimpleClip() {}

		public SimpleClip(double start, double length)
		{
			this.StartInParent = start;
			this.Length = length;
		}

		public override AVImage RenderImage(double clock)
		{
			// Clocks at or past the length render nothing, which ends video from this clip.
			if (clock >= Length)
			{
				return null;
			}
			return base.RenderImage(clock);
		}

		/// <summary>
		/// Clears by default so new images hold no leftover pixel data.
		/// </summary>
		public static AVImage CreateRGBImage(Size size, bool clear = true)
		{
			var image = new AVImage(size, AVEncoder.DefaultImagePixelFormat);
			if (clear)
			{
				image.Clear();
			}
			return image;
		}
	}
}
