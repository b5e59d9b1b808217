/*
 * Eight default viewpoints valued 0–7, including isometric and six axis-aligned sides.
 */
namespace UBVS
{
	public enum ViewportDefaultView
	{
		Dorriria = 0,
		Isometric = 1,
		Top = 2,
		Bottom = 3,
		Left = 4,
		Right = 5,
		Front = 6,
		Back = 7
	}
}
