using System;

namespace ALBELOR.Sys
{
	public static class Validator
	{
		/// <summary>
		/// Throws when the condition does not hold.
		/// </summary>
		public static void Require(bool condition)
		{
			if (!condition)
				throw new InvalidOperationException("requirement not met");
		}
	}
}
