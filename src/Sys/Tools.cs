using System;
using System.Threading;

namespace ALBELOR.Sys
{
	public static class Tools
	{
		/// <summary>
		/// Runs body on a new background thread, which does not keep the process alive.
		/// </summary>
		public static Thread StartBackgroundThread(string name, Action body)
		{
			var thread = new Thread(() => body()) { Name = name, IsBackground = true };
			thread.Start();
			return thread;
		}
	}
}
