using System;

namespace ALBELOR.AV
{
	/// <summary>
	/// Adjusts the volume of a container's audio within its span; Multiply scales every sample by
	/// the percentage, 50 halving and 200 doubling the amplitude (clipped to the 16-bit range).
	/// </summary>
	public class AdjustAudio : AudioEffect
	{
		public enum AdjustTypes
		{
			Multiply
		}

		public AdjustTypes AdjustType;

		protected AdjustAudio()
		{
		}

		/// <summary>
		/// Covers the container's whole current length and adds itself to it.
		/// </summary>
		public AdjustAudio(ContainerClip container, AdjustTypes adjustType, int percent)
			: base(0, container.Length, 1, percent, percent)
		{
			AdjustType = adjustType;
			container.Add(this);
		}

		protected unsafe override void Execute(long clockInUnits, long lengthInUnits, AVSamples sampleA, AVSamples sampleB, AVSamples sampleC)
		{
			short* src = sampleA.Samples;
			short* dst = sampleC.Samples;
			int count = (int)lengthInUnits * sampleA.ChannelsPerSample;
			while (count-- > 0)
			{
				int v = (*src++ * StartValue) >> VolumeDividerShift;
				*dst++ = (short)Math.Clamp(v, short.MinValue, short.MaxValue);
			}
		}
	}
}
