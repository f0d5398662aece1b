using System;

namespace ALBELOR.Sys
{
	/// <summary>
	/// Wall clock for time stamps; DateTime.UtcNow reads the precise system time on current .NET.
	/// </summary>
	public static class HighResolutionDateTime
	{
		public static DateTime UtcNow => DateTime.UtcNow;
	}
}
