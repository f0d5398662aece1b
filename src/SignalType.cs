/*
 * Enumerates four waveform shapes: sine, square, triangle and sawtooth.
 */
namespace ALBELOR.AV
{
	public enum SignalType
	{
		Sine,
		Square,
		Triangle,
		Sawtooth
	}

}
