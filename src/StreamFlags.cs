/*
 * Bit flags selecting audio, video or both as All, plus a separate 0x100 DoNotParseStreamDetails
 * bit.
 */
using System;

namespace ALBELOR.AV
{
	[Flags]
	public enum StreamFlags
	{
		None = 0,
		Audio = 0x1,
		Video = 0x2,
		All = Audio | Video,
		DoNotParseStreamDetails = 0x100,
	}
}
