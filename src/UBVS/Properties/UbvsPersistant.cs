/*
 * Keeps the main window's state, position and size per user through .NET application settings, so
 * they can be saved and read back on a later run. Until something is saved, the defaults give a
 * Normal window of 1024 by 768 whose top-left corner is at 100, 100.
 */
using System.Configuration;

namespace UBVS.Properties
{
	/// <summary>
	/// Per-user window geometry, kept between sessions.
	/// </summary>
	internal sealed class UbvsPersistant : ApplicationSettingsBase
	{
		/// <summary>
		/// Synchronized wraps the instance so that access from several threads is serialized, and
		/// every caller shares this one instance.
		/// </summary>
		public static UbvsPersistant Default { get; } = (UbvsPersistant)Synchronized(new UbvsPersistant());

		[UserScopedSetting]
		[DefaultSettingValue("Normal")]
		public System.Windows.WindowState WindowState
		{
			// The indexer looks settings up by name, so each key string must equal its property's
			// name.
			get { return (System.Windows.WindowState)this["WindowState"]; }
			set { this["WindowState"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("100")]
		public double Top
		{
			get { return (double)this["Top"]; }
			set { this["Top"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("100")]
		public double Left
		{
			get { return (double)this["Left"]; }
			set { this["Left"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("768")]
		public double Height
		{
			get { return (double)this["Height"]; }
			set { this["Height"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("1024")]
		public double Width
		{
			get { return (double)this["Width"]; }
			set { this["Width"] = value; }
		}
	}
}
