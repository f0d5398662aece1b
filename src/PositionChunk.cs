/*
 * A data-free IChunk used as a position probe: it holds a position in units of its time base and
 * compares with other chunks through ChunkBase.
 */
using System;
using FFmpeg.AutoGen;

namespace ALBELOR.AV
{
    /// <summary>
    /// A chunk without data that only marks a position, for comparing positions of chunks.
    /// </summary>
    public class PositionChunk : IChunk
    {
        /// <summary>
        /// Stays 0 unless set.
        /// </summary>
        public long LengthInUnits { get; set; }
        public long PositionInUnits { get; set; }
        public AVRational TimeBase { get; }
        public string Info { get; set; }
        public DateTime WallClock { get; set; }

        public PositionChunk(long positionInUnits, AVRational timeBase)
        {
            PositionInUnits = positionInUnits;
            TimeBase = timeBase;
        }

        public double PositionInSeconds
        {
            get { return TimeBase.ScaleToDouble(PositionInUnits); }
            // Stores the seconds converted back to whole units of TimeBase, so a read can differ
            // slightly from the value set.
            set { PositionInUnits = TimeBase.ScaleFromDouble(value); }
        }

        /// <summary>
        /// All members are value types or immutable strings, so a memberwise copy is fully
        /// independent.
        /// </summary>
        public IChunk Clone() => (IChunk)MemberwiseClone();

        public int ComparePositionTo(IChunk other) => ChunkBase.ComparePositions(this, other);

        public void Dispose()
        {
        }
    }
}
