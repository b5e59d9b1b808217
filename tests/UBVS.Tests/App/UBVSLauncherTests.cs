/*
 * Checks that one launcher, used for two sessions in a row, gives the second session the same
 * verify operation objects as the first but a new settings instance. The second session's settings
 * are loaded from the file the first session saved. A custom value is written to a temp file, the
 * second session is started with that file's path, and the finally block deletes the file even
 * when an assertion fails.
 */
using System.IO;
using MeldeRix.Util;
using UBVS.App;
using UBVS.Model;
using VELDEREL.Model;
using Xunit;

namespace UBVS.Tests.App
{
    public class UBVSLauncherTests
    {
        /// <summary>
        /// Two sessions of one launcher, without Init (no window). The host forbids the launch
        /// (SetTolerances' isAllowedToLaunch), so feeding them never asks for the window.
        /// </summary>
        [Fact]
        public void ASecondSessionReusesTheFirstsOperationsAndReadsItsSettingsFile()
        {
            var path = Path.GetTempFileName();
            var launcher = new UBVSLauncher();
            try
            {
                var first = (SimulationStream)launcher.StartSession().GetSetupStream();
                StreamFixture.Feed(first, launch: false);
                WelrivikUtil.GetCustomSettings(first.MwDataProvider).StockToLeave = 0.25f;
                SimulationSettingsSaveInteraction.WriteSimulationParameters(first.MwDataProvider, path);

                // The second session gets no setup and the saved settings path, so its settings
                // can only come from that file.
                var second = (SimulationStream)launcher.StartSession(Optional.None<ISessionSetup>(), path).GetSetupStream();
                StreamFixture.Feed(second, launch: false);

                // Operations are shared by reference, while settings are separate objects that
                // still carry the saved 0.25.
                Assert.Same(first.MwDataProvider.VerifyOperations[1], second.MwDataProvider.VerifyOperations[1]);
                Assert.NotSame(first.MwDataProvider.Settings.Instance, second.MwDataProvider.Settings.Instance);
                Assert.Equal(0.25f, WelrivikUtil.GetCustomSettings(second.MwDataProvider).StockToLeave);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
