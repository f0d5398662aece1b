using System;
using System.Runtime.CompilerServices;

namespace ALBELOR.Sys
{
	public static unsafe class Memory
	{
		/// <summary>
		/// Sets count bytes at ptr to the low byte of value, like the C function.
		/// </summary>
		public static void memset(IntPtr ptr, int value, int count)
		{
			Unsafe.InitBlockUnaligned((void*)ptr, (byte)value, (uint)count);
		}
	}
}
