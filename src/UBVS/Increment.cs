/*
 * Three step sizes, small to large, valued 0 to 2.
 */
namespace UBVS
{
	public enum Increment
	{
		Small = 0,
		Medium = 1,
		Large = 2
	}
}
