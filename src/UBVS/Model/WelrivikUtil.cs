/*
 * Static accessors that unwrap a DataProvider. They cast its custom startup info, progress info
 * and custom settings to this application's types, and return its settings instance. The explicit
 * casts throw InvalidCastException if the stored object has another type.
 */
using MeldeRix;
using MeldeRix.Streaming.Model;
using MeldeRix.SimulationSettings;
using System.Windows.Media.Animation;
using UBVS.Model.SimStreamData;

namespace UBVS.Model
{
    static class WelrivikUtil
    {
        /// <summary>
        /// Fixed-point with three decimals.
        /// </summary>
        public const string NumberFormat = "F3";

        public static WelrivikStartupInfo GetWelrivikStartupInfo(DataProvider provider)
        {
            return (WelrivikStartupInfo)provider.CustomStartupInfo;
        }

        public static WelrivikProgressInfo GetWelrivikProgressInfo(DataProvider provider)
        {
            return (WelrivikProgressInfo)provider.ProgressInf;
        }

        public static SimulationSettings GetSimulationSettings(DataProvider provider)
        {
            return provider.Settings.Instance;
        }

        public static UbvsCustomSettings GetCustomSettings(DataProvider provider)
        {
            return (UbvsCustomSettings)provider.Settings.Instance.CustomSettings;
        }
    }
}
