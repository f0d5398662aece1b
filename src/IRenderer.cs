
/*
 * Declares read-only access to a renderer's last rendered image and its completion percentage.
 */
namespace ALBELOR.AV
{
	public interface IRenderer
	{
		AVImage LastRenderedImage { get; }
		int PercentCompleted { get; }
	}
}
