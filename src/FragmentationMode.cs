/*
 * Enumerates three fragmentation modes: none, at key frames, or at every frame.
 */
namespace ALBELOR.AV
{
	public enum FragmentationMode
	{
		None,
		KeyFrame,
		EveryFrame
	}
}
