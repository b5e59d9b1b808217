/*
 * Event signature for handlers receiving SetDefaultSettingsArgs from a sender.
 */
using VELDEREL.Model;

namespace UBVS.Model
{
	public delegate void SetDefaultSettingsHandler(object sender, SetDefaultSettingsArgs args);
}
