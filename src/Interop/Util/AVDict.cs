/*
 * Mirrors FFmpeg's AV_DICT_ bit flags, which callers combine with bitwise OR.
 */
using System;

namespace ALBELOR.AV.Interop.Util
{
	[Flags]
	public enum AVDict
	{
		MatchCase = 1,
		IgnoreSuffix = 2,
		DontStrdupKey = 4,
		DontStrdupVal = 8,
		DontOverwrite = 16,
		Append = 32
	}
}
