/*
 * Keeps two per-user lists of file paths in .NET application settings so that they outlast a run.
 * Neither list has a default value, so each reads as null until something is stored under its key,
 * and callers must allow for that.
 */
using System.Collections.Specialized;
using System.Configuration;

namespace UBVS.Properties
{
	/// <summary>
	/// Per-user lists of recently loaded model files, kept between sessions.
	/// </summary>
	internal sealed class ViewModelProperties : ApplicationSettingsBase
	{
		public static ViewModelProperties Default { get; } = (ViewModelProperties)Synchronized(new ViewModelProperties());

		[UserScopedSetting]
		public StringCollection RecentlyLoadedSTLs
		{
			get { return (StringCollection)this["RecentlyLoadedSTLs"]; }
			set { this["RecentlyLoadedSTLs"] = value; }
		}

		[UserScopedSetting]
		public StringCollection RecentlyLoadedSTLs_IOF
		{
			get { return (StringCollection)this["RecentlyLoadedSTLs_IOF"]; }
			set { this["RecentlyLoadedSTLs_IOF"] = value; }
		}
	}
}
