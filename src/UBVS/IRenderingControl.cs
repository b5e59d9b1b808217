/*
 * Rendering surface operations: invalidate, refresh, make current, and DIP scaling factor.
 */
namespace UBVS
{
	public interface IRenderingControl
	{
		void Invalidate();

		void Refresh();

		void MakeCurrent();

		float GetDIPScalingFactor();
	}
}
