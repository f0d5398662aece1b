using System.Collections.Generic;

namespace ALBELOR.AV
{
	public abstract class Effect : SimpleClip
	{

		protected int StartValue = 0;
		protected int StopValue = 0;
		int NeededChunks;

		protected const int MaxVolume = 100;
		protected const int VolumeDividerShift = 8;
		/// <summary>
		/// 1 &lt;&lt; 8 = 256; samples are multiplied by a value and shifted right by
		/// VolumeDividerShift.
		/// </summary>
		protected const int MaxVolumeNominator = 1 << VolumeDividerShift; // for a range between 0 and 256

		protected bool GetSourceData<ChunkType>(List<ChunkType> chunks, out ChunkType chunkA, out ChunkType chunkB, out long lengthInUnits) where ChunkType : ChunkBase
		{
			// get pointers to the source data (correct chunks, set start position...)

			chunkA = default(ChunkType);
			chunkB = default(ChunkType);
			lengthInUnits = 0;

			// Fails when there are fewer chunks than the effect needs or the first one is null.
			if (chunks.Count < NeededChunks)
				return false;

			chunkA = chunks[0];

			if (chunkA == null)
				return false;

			chunkB = NeededChunks>=2 ? chunks[1] : default(ChunkType);

			// The shorter chunk sets the length, so neither is read past its end: 1024 and 800
			// units give 800.
			var lengthInUnits1 = chunkA.LengthInUnits;

			// chunkb must not be null, but may be in case of <start> and <stop> effects
			if (chunkB != null)
			{
				long baddlen = chunkB.LengthInUnits;
				if (baddlen < lengthInUnits1)
					lengthInUnits1 = baddlen;
			}

			lengthInUnits = lengthInUnits1;


			return true;

		}

		internal void InsertResultData<ChunkType>(List<ChunkType> chunks, ChunkType chunkA, ChunkType chunkB, ChunkType result)
			where ChunkType : ChunkBase
		{

			// Result may be chunkA itself when processed in place; then A is neither replaced nor
			// disposed.
			bool a_was_part_of_chunks = chunkA != result;

			if (a_was_part_of_chunks)
			{
				// place new one into the list where the old one was
				chunks.Insert(chunks.IndexOf(chunkA), result);

				chunks.Remove(chunkA);
			}

			if (chunkB != null)
				chunks.Remove(chunkB);

			result.Info = GetType().Name + " " +
				(chunkA.Info == null ? "?" : chunkA.Info) +
				(chunkB == null ? string.Empty : " + " + (chunkB.Info == null ? "?" : chunkB.Info));

			// Disposal comes after Info is built, since Info reads chunkA.Info.
			if (a_was_part_of_chunks)
				chunkA.Dispose();

			if (chunkB != null)
				chunkB.Dispose();

		}

		/// <summary>
		/// Elapsed share of the clip, clamped to 0..100: clock 1.5 of Length 3 gives 50.
		/// </summary>
		public int ClockInPercent(double clock)
		{
			int val = (int)(clock * 100 / Length);

			if (val < 0)
				val = 0;
			if (val > MaxVolume)
				val = MaxVolume;

			return val;
		}

		public int ClockInPercent(long clockInUnits)
		{
			// A LengthInUnits of 0 throws DivideByZeroException.
			int val = (int)(clockInUnits * 100 / LengthInUnits);

			if (val < 0)
				val = 0;
			if (val > MaxVolume)
				val = MaxVolume;

			return val;
		}

		/// <summary>
		/// Render <see cref="AVSamples" /> that are part of the list.
		/// </summary>
		public virtual void RenderSamples(List<AVSamples> samples, double clock)
		{
		}

		protected Effect()
		{
		}

		public Effect(double start, double length, int neededChunks, int startValue, int stopValue)
			: base(start, length)
		{
			StartValue = startValue;
			StopValue = stopValue;
			NeededChunks = neededChunks;
		}

		/// <summary>
		/// Does nothing unless the reference clip's parent is a ContainerClip.
		/// </summary>
		public void AddToContainerOf(Clip refClip)
		{
			if (refClip.Parent is ContainerClip cc)
				cc.Add(this);
		}

		// for a certain length of the audiostream, return starting and ending volume
		// corresponding to the startpos in the stream
		protected void GetStartStopValuesForClockRange(long startpos, long lengthInUnits, out int rangeStartValue, out int rangeStopValue)
		{
			long stopposition = LengthInUnits;

			// neither position can be negative

			if (startpos < 0)
				startpos = 0;

			// but may be bigger than length...
			if (startpos > stopposition)
				startpos = stopposition;

			long stoppos = startpos + lengthInUnits;
			if (stoppos > stopposition)
				stoppos = stopposition;

			// Linear over the clip: start 0, stop 100, 1000 units, startpos 250, length 500 gives
			// 25 and 75.
			int rangeOfVolumes = StopValue - StartValue;

			// get starting volume in fader, relative to position in audio file
			rangeStartValue = StartValue + (int)(startpos * rangeOfVolumes / stopposition);

			// and ending volume in fader, relative to position in audio file
			rangeStopValue = StartValue + (int)(stoppos * rangeOfVolumes / stopposition);
		}

		// for a position relative to the clip, get the value corresponding to the fader

		protected int GetValueAtClock(double clock)
		{

			// Unlike the range version, clock is not clamped, so values outside 0..Length extend
			// past the start and stop values.
			int rangeOfVolumes = StopValue - StartValue;

			// get starting volume in fader, relative to position in audio file
			return StartValue + (int)(clock * rangeOfVolumes / Length);


		}
	
	}

}
