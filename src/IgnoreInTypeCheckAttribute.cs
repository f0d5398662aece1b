using System;

namespace ALBELOR.AV
{
	/// <summary>
	/// Marks a field or property that the clip type check (Clip.CheckType) leaves out of its
	/// round-trip comparison.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class IgnoreInTypeCheckAttribute : Attribute
	{
	}
}
