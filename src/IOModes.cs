using ALBELOR.AV.Interop;
using ALBELOR.AV.Interop.IO.Encoders;
using FFmpeg.AutoGen.Abstractions;

namespace ALBELOR.AV
{
	/// <summary>
	/// Tells whether an endpoint is read from or written to.
	/// </summary>
	public enum IOModes
	{
		Read,
		Write
	}
}
