/*
 * Key of IMultiSessionData.Settings, with values pinned to 0 and 1.
 */
namespace UBVS
{
	public enum GlobalSettingsType
	{
		UBVS = 0,
		UBVSMT = 1
	}
}
