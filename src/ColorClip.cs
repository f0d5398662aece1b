using FFmpeg.AutoGen;
namespace ALBELOR.AV
{
	/// <summary>
	/// provides a cleared image of the target size
	/// </summary>
	public class ColorClip : SimpleClip
	{

		// only for json deserialization
		protected ColorClip() { }

		public override bool HasVideo { get { return true; } }
		public override bool HasAudio { get { return false; } }

		[IgnoreInTypeCheck] private AVImage _Image;


		public ColorClip(double start, double length)
			: base(start, length)
		{
		}


		/// <summary>
		/// creates the cleared image once and returns a copy of it - the cached image is released on deactivation
		/// </summary>
		public override AVImage RenderImage(double clock)
		{
			// The cleared image is built once at the target size current at first render; a later
			// target change only takes effect after deactivation.
			if (_Image == null)
			{
				_Image = new AVImage(Target.Size, AVPixelFormat.AV_PIX_FMT_YUV420P, Target.PixelAspectRatio);
				_Image.Info = "colorclip#" + GetHashCode().ToString() + " image@";
				_Image.Clear();
			}
			// Callers get a copy so they can dispose it without touching the cached image.
			return new AVImage(_Image);
		}

		public override void Deactivate()
		{
			base.Deactivate();
			if (_Image != null)
				AVImage.Release(ref _Image);
		}

	}
}
