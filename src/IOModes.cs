/*
 * Enumerates the two I/O directions, reading and writing.
 */
using ALBELOR.AV.Interop;
using FFmpeg.AutoGen;

namespace ALBELOR.AV
{
	public enum IOModes
	{
		Read,
		Write
	}
}
