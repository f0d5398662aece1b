/*
 * Fades video toward or away from black or white across the effect's length. The public
 * constructor clamps the length to the reference clip, anchors the fade at its start or end, then
 * adds itself to it. Execute maps the clock to a 0-100 percentage for VideoFilter.Fade.
 */
using Newtonsoft.Json;
using System;

namespace ALBELOR.AV
{
	[JsonObject(MemberSerialization.Fields)]
	public class FadeVideo : VideoEffect
	{
		protected FadeVideo()
		{

		} // just for serialization



		protected FadeVideo(double start, double length, FaderTypes fadertype)
			: base(start, length, 1)
		{
			_FaderType = fadertype;
		}

		public FaderTypes _FaderType;

		[Flags]
		public enum FaderTypes
		{
			Black = 1,
			White = 2,
			To = 4,
			From = 8,
			ToBlack = Black | To,
			FromBlack = Black | From,
			ToWhite = White | To,
			FromWhite = White | From
		}

		public FadeVideo(Clip refclip, double length, FaderTypes faderType) :
			this(0, length, faderType)
		{

			double reflength = refclip.Length;
			if (Length > reflength)
				Length = reflength;

			// If both bits are set, From wins.
			if ((faderType & FaderTypes.From) != 0)
				StartInParent = 0;
			else if ((faderType & FaderTypes.To) != 0)
				StopInParent = reflength;

			refclip.Add(this);
		}



		protected unsafe override void Execute(double clock, AVImage imageA, AVImage imageB, AVImage imageC)
		{

			int value = ClockInPercent(clock); // 0-100

			// To fades invert the percentage, so 30 percent through yields 70.
			if ((_FaderType & FaderTypes.To) != 0)
				value = 100 - value;

			int target = 0;
			if ((_FaderType & FaderTypes.White) != 0)
				target = 255;

			const int gamma = 127 + 1;

			VideoFilter.Fade(imageA.Frame, imageC.Frame, imageA.Size.Height, value, target, gamma);
		}

	}

}
