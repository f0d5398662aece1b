/*
 * Declares a disposable, cloneable media chunk positioned in units of its TimeBase, in seconds and
 * by wall clock, plus a position comparison.
 */
using System;
using FFmpeg.AutoGen;

namespace ALBELOR.AV
{
    public interface IChunk : IDisposable
	{
		long LengthInUnits { get; set; }
		long PositionInUnits { get; set; } // position in the time base
		double PositionInSeconds { get; set; }
		string Info { get; set; }
		DateTime WallClock { get; set; }
		AVRational TimeBase { get; }
		IChunk Clone();
		int ComparePositionTo(IChunk other);
	}
}
