/*
 * Occupies a start and length while reporting neither audio nor video.
 */
namespace ALBELOR.AV
{
	public class DummyClip : SimpleClip
	{
		public override bool HasAudio => false;
		public override bool HasVideo => false;

		public DummyClip(double start, double length)
			: base(start, length)
		{
		}

	}

}
