using System;

namespace ALBELOR.AV
{
	public class FadeAudio : AudioEffect
	{

		[Flags]
		public enum FaderTypes
		{
			In = 0,
			Out = 1
		};

		/// <summary>
		/// In runs 0 to 100 and Out 100 to 0, using one input chunk.
		/// </summary>
		protected FadeAudio(double start, double length, FaderTypes fadertype)
			: base(start, length, 1, fadertype == FaderTypes.In ? 0 : 100, fadertype == FaderTypes.In ? 100 : 0)
		{

		}

		protected unsafe override void Execute(
			long clockInUnits, long lengthInUnits,

			AVSamples sampleA,
			AVSamples sampleB,
			AVSamples sampleC // always initialized

		)
		{

			GetStartStopValuesForClockRange(clockInUnits, lengthInUnits, out int rangeStartValue, out int rangeStopValue);

			short* srcBuffer = sampleA.Samples;
			short* dstBuffer = sampleC.Samples; // since also initialized, doesnt catch wrong uses

			// NOTE: for mixing audio, always and ONLY use br newly allocated buffer, since also mixing into audible memory
			// often is done, which returns after playback where the decoder reuses old buffers over and over again

			int samplecount = (int)lengthInUnits * sampleA.ChannelsPerSample;


			// Integer line stepping (Bresenham) moves the value from rangeStartValue to
			// rangeStopValue evenly across all interleaved samples.
			int x = 0;
			int x1 = samplecount;
			int y = rangeStartValue;
			int y1 = rangeStopValue;

			int dx = Math.Abs(x1 - x);
			int dy = Math.Abs(y1 - y);
			int sx = x < x1 ? 1 : -1;
			int sy = y < y1 ? 1 : -1;
			int err = dx - dy;

			while (samplecount-- > 0)
			{
				// Each sample is scaled by v and shifted right by VolumeDividerShift.
				int v = y;

				*dstBuffer++ = (short)((*srcBuffer++ * v) >> VolumeDividerShift);

				int e2 = 2 * err;
				if (e2 > -dy)
				{
					err -= dy;
					x += sx;
				}
				if (e2 < dx)
				{
					err += dx;
					y += sy;
				}

			}

		}

		protected FadeAudio()
		{
		}

		public FadeAudio(Clip refclip, double start, double length, int startVolume, int stopVolume)
			: base(start, length, 1, startVolume, stopVolume)
		{
			refclip.Add(this);
		}

		public FadeAudio(Clip refClip, double length, FaderTypes faderType)
			: this(0, length, faderType)
		{
			double reflength = refClip.Length;
			// Fade is clipped to the reference clip; In starts at 0 and Out ends at the clip's
			// end.
			if (Length > reflength)
				Length = reflength;

			switch (faderType)
			{
				case FaderTypes.In:
					StartInParent = 0;
					break;
				case FaderTypes.Out:
					StopInParent = reflength;
					break;
			}

			refClip.Add(this);
		}

	}

}
