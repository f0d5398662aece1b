/*
 * Declares a disposable encoder that takes chunks and reports its video frame count and a limit
 * flag.
 */
using System;

namespace ALBELOR.AV
{
	public interface IAVEncoder : IDisposable
	{
		int VideoFrameCount { get; }
		bool LimitReached { get; }
		void AppendChunk(IChunk chunk);
	}
}
