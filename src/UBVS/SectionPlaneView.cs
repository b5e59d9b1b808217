/*
 * Section plane choices: off, four 90-degree ranges, and three axis planes.
 */
namespace UBVS
{
	public enum SectionPlaneView
	{
		ViewOff = 0,
		View0To90 = 1,
		View90To180 = 2,
		View180To270 = 3,
		View270To360 = 4,
		ViewXYPlane = 5,
		ViewYZPlane = 6,
		ViewZXPlane = 7
	}
}
