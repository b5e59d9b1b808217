/*
 * Supplies two settings helpers: a cast of the settings' custom part to the UBVS type, and a
 * writer that, when no file exists at a path, builds default settings and serializes them there,
 * reporting any write failure rather than throwing it.
 */
using System;
using System.IO;
using MeldeRix.SimulationSettings;
using MeldeRix.Util;

namespace UBVS.Model
{
    internal static class SettingsUtil
    {
        public static UbvsCustomSettings GetCustomSettings(SimulationSettings settings)
        {
            return (UbvsCustomSettings) settings.CustomSettings;
        }

        public static void TryCreateDefaultsFileIfRequired(string path, SimulationSettingsProvider provider)
        {
            if (!File.Exists(path))
            {
                var settings = provider.Helper.CreateDefaults(provider.Units);
                
                // A null or empty path also fails File.Exists, so defaults are still built but
                // nothing is written.
                if (!string.IsNullOrEmpty(path) )
                {
                    try
                    {
                        using (var sw = new StreamWriter(path))
                            provider.Serialize(sw, settings);
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.GlobalInstance.ReportException(ex);
                    }
                }
            }
        }
    }
}
