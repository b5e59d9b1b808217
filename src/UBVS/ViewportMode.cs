/*
 * Viewport layouts: one view, two in rows or columns, or four; valued 0–3.
 */
namespace UBVS
{
	public enum ViewportMode
	{
		SingleView = 0,
		TwoViewsInRows = 1,
		TwoViewsInColumns = 2,
		FourViews = 3
	}
}
