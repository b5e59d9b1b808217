/*
 * Keeps window placement and lists of recently loaded files in static properties, and copies them
 * to and from two generated settings classes. Before reading, ValidateConfigFiles opens the
 * per-user config files and deletes any that fail to parse, so a corrupt file falls back to
 * defaults. LoadViewProperties caches its outcome in loadSuccessful until SaveViewProperties
 * clears it. Errors are written to DebugWin or swallowed.
 */
using System;
using System.Configuration;
using MeldeRix.Util;
using System.Collections.Specialized;
using System.IO;

namespace UBVS
{
	static class PersistantSettings
	{
		public static double WindowTop{ get; set; }

		public static double WindowLeft { get; set; }

		public static double WindowHeight { get; set; }

		public static double WindowWidth { get; set; }

		public static System.Windows.WindowState WindowState { get; set; }

		public static bool LoadViewProperties()
		{
			// Only the first call, or the first call after a save, reads the settings; later calls
			// return the cached outcome.
			if (!loadSuccessful.HasValue)
			{
				// reset config if cannot validate it
				ValidateConfigFiles();
				try
				{
					WindowState = UBVS.Properties.UbvsPersistant.Default.WindowState;
					WindowTop = UBVS.Properties.UbvsPersistant.Default.Top;
					WindowLeft = UBVS.Properties.UbvsPersistant.Default.Left;
					WindowHeight = UBVS.Properties.UbvsPersistant.Default.Height;
					WindowWidth = UBVS.Properties.UbvsPersistant.Default.Width;
					loadSuccessful = true;
				}
				catch (Exception exc)
				{
					DebugWin.WriteLine("Loading config failed, need to reset to defaults: " + exc.ToString());
					try
					{
						// Reset restores the default values, which are then read again; false is
						// returned only if this also throws.
						UBVS.Properties.UbvsPersistant.Default.Reset();
						WindowState = UBVS.Properties.UbvsPersistant.Default.WindowState;
						WindowTop = UBVS.Properties.UbvsPersistant.Default.Top;
						WindowLeft = UBVS.Properties.UbvsPersistant.Default.Left;
						WindowHeight = UBVS.Properties.UbvsPersistant.Default.Height;
						WindowWidth = UBVS.Properties.UbvsPersistant.Default.Width;
						loadSuccessful = true;
					}
					catch (Exception ex)
					{
						DebugWin.WriteLine("Loading default config failed: " + ex.ToString());
						loadSuccessful = false;
					}
				}
			}
			return loadSuccessful.Value;
		}

		public static void SaveViewProperties()
		{
			try
			{
				UBVS.Properties.UbvsPersistant.Default.Top = WindowTop;
				UBVS.Properties.UbvsPersistant.Default.Left = WindowLeft;
				UBVS.Properties.UbvsPersistant.Default.Height = WindowHeight;
				UBVS.Properties.UbvsPersistant.Default.Width = WindowWidth;
				UBVS.Properties.UbvsPersistant.Default.WindowState = WindowState;
				UBVS.Properties.UbvsPersistant.Default.Save();
				// Clearing the cache makes the next LoadViewProperties read the just-saved values
				// again.
				loadSuccessful = null;
			}
			catch (Exception ex)
			{
				DebugWin.WriteLine("Failed to save config: " + ex.ToString());
			}
		}
		#region ModelFiles
		public static StringCollection RecentlyLoadedSTLs { get; set; } = new StringCollection();
		public static StringCollection RecentlyLoadedSTLs_IOF { get; set; } = new StringCollection();
		public static void LoadViewModelProperties()
		{
			ValidateConfigFiles();

			try
			{
				// The settings' own collection objects are assigned, so edits made through these
				// properties change those objects before SaveViewModelProperties assigns them
				// back.
				RecentlyLoadedSTLs = UBVS.Properties.ViewModelProperties.Default.RecentlyLoadedSTLs;
				RecentlyLoadedSTLs_IOF = UBVS.Properties.ViewModelProperties.Default.RecentlyLoadedSTLs_IOF;
			}
			catch
			{
				try
				{
					UBVS.Properties.ViewModelProperties.Default.Reset();
					RecentlyLoadedSTLs = UBVS.Properties.ViewModelProperties.Default.RecentlyLoadedSTLs;
					RecentlyLoadedSTLs_IOF = UBVS.Properties.ViewModelProperties.Default.RecentlyLoadedSTLs_IOF;
				}
				catch
				{
					// If even the defaults cannot be read, the lists start empty rather than null.
					RecentlyLoadedSTLs = new StringCollection();
					RecentlyLoadedSTLs_IOF = new StringCollection();
				}
			}
		}

		public static void SaveViewModelProperties()
		{
			try
			{
				UBVS.Properties.ViewModelProperties.Default.RecentlyLoadedSTLs = RecentlyLoadedSTLs;
				UBVS.Properties.ViewModelProperties.Default.RecentlyLoadedSTLs_IOF = RecentlyLoadedSTLs_IOF;
				UBVS.Properties.ViewModelProperties.Default.Save();
			}
			catch
			{
			}
		}
		#endregion //ModelFiles

		private static void ValidateConfigFiles()
		{
			bool verified = false;

			// Each parse failure deletes the file named in the exception and retries, until both
			// the local and roaming configs open.
			while (!verified)
			{
				try
				{
					// Opening serves only as a parse check; the returned objects are not used.
					System.Configuration.Configuration localConfig = System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
					System.Configuration.Configuration roamingConfig = System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoaming);
					verified = true;
				}
				catch (ConfigurationErrorsException cee)
				{
					File.Delete(cee.Filename);
				}
			}
		}
		/// <summary>
		/// Null means not read since start or the last save, true means values were loaded, and
		/// false means even the defaults failed.
		/// </summary>
		private static bool? loadSuccessful = null;
	}
}
