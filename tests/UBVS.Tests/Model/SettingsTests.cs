/*
 * Round-trips custom settings through files with a provider that can read UbvsCustomSettings. One
 * test checks that the defaults file is written only when none exists and that it reads back as
 * the defaults. The other saves a session's settings and reads them into a new provider, checking
 * a plain value and a scheme colour. Temp files and directories are removed in finally blocks.
 */
using System.IO;
using System.Linq;
using MeldeRix;
using MeldeRix.SimulationSettings;
using UBVS.App;
using UBVS.Model;
using VELDEREL.Model;
using Xunit;

namespace UBVS.Tests.Model
{
    public class SettingsTests
    {
        /// <summary>
        /// Registering UbvsCustomSettings in ExtraTypes lets Deserialize read the custom section
        /// back.
        /// </summary>
        private static SimulationSettingsProvider NewProvider()
        {
            var provider = new SimulationSettingsProvider(Unit.Millimeter) { Helper = new UbvsSimulationSettingsProviderHelper(false) };
            provider.ExtraTypes.Add(typeof(UbvsCustomSettings));
            return provider;
        }

        internal static UbvsCustomSettings ReadBack(string path)
        {
            var provider = NewProvider();
            using (var reader = new StreamReader(path))
                provider.Deserialize(reader);
            return SettingsUtil.GetCustomSettings(provider.Instance);
        }

        [Fact]
        public void DefaultsFileIsWrittenOnceAndReadsBackAsTheDefaults()
        {
            // A new random directory ensures no defaults file exists before the first call.
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var path = Path.Combine(dir, "defaults.xml");
            try
            {
                var provider = NewProvider();
                SettingsUtil.TryCreateDefaultsFileIfRequired(path, provider);

                var defaults = SettingsUtil.GetCustomSettings(provider.Helper.CreateDefaults(Unit.Millimeter));
                var read = ReadBack(path);
                Assert.Equal(defaults.RegulatorMode, read.RegulatorMode);
                Assert.Equal(defaults.StockCompareColors, read.StockCompareColors);
                Assert.Equal(defaults.Scheme, read.Scheme);

                // Once a file exists, a second call leaves its content untouched.
                File.WriteAllText(path, "kept");
                SettingsUtil.TryCreateDefaultsFileIfRequired(path, provider);
                Assert.Equal("kept", File.ReadAllText(path));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void SavedSessionSettingsReadBackIntoANewProvider()
        {
            var path = Path.GetTempFileName();
            try
            {
                using (var sessions = new MultiSessionData())
                {
                    var stream = StreamFixture.NewStream(sessions);
                    StreamFixture.Feed(stream, 1, 1);
                    var custom = WelrivikUtil.GetCustomSettings(stream.MwDataProvider);
                    custom.StockToLeave = 0.25f;
                    custom.SchemeExtension1[1] = new MeldeRix.Util.DrawingColorWrapper(System.Drawing.Color.FromArgb(1, 2, 3));

                    SimulationSettingsSaveInteraction.WriteSimulationParameters(stream.MwDataProvider, path);
                }

                var read = ReadBack(path);
                Assert.Equal(0.25f, read.StockToLeave);
                // The colour written to SchemeExtension1[1] reads back as colour loop entry 13.
                var entry = read.GetColorLoopEntry(13);
                Assert.Equal(new byte[] { 1, 2, 3 }, new[] { entry.R, entry.G, entry.B });
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
