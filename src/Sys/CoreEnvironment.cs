/*
 * Reports whether the process runs on Windows.
 */
using System;

namespace ALBELOR.Sys
{
	public static class CoreEnvironment
	{
		public static bool IsWindows => OperatingSystem.IsWindows();
	}
}
