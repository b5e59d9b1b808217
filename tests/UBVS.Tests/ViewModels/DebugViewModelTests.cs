/*
 * Checks the debug view model. Its API text log command writes the streamed calls, in stream
 * order, to a new text file in the temp folder that is deleted once the DebugViewModel is
 * disposed. Its gouge and excess point command is enabled for a verification and disabled for a
 * machine simulation.
 */
using System.IO;
using System.Linq;
using MeldeRix;
using UBVS.App;
using UBVS.Model;
using UBVS.Tests.Model;
using UBVS.ViewModels;
using Xunit;

namespace UBVS.Tests.ViewModels
{
    // Opening the dump reports to the global exception handler where nothing opens files: kept
    // out of the playback tests' way, which fail on such reports.
    [Collection(nameof(PlaybackStream))]
    public class DebugViewModelTests
    {
        [Fact]
        public void TheApiTextLogDumpWritesTheStreamedCallsUntilTheDebugViewModelGoes()
        {
            // Text files already present are recorded first so the dump is found as a new file;
            // the AddOperation filter also skips new text files written by anything else.
            var earlier = Directory.GetFiles(Path.GetTempPath(), "*.txt");
            using (var sessions = new MultiSessionData())
            {
                var stream = StreamFixture.NewStream(sessions);
                StreamFixture.Feed(stream);
                string[] dumps;
                using (var debug = new DebugViewModel(new TestMainViewModel { SimulationData = stream.MwDataProvider }))
                {
                    debug.ShowMwApiTextLogCommand.Execute(null);
                    dumps = Directory.GetFiles(Path.GetTempPath(), "*.txt").Except(earlier).Where(f => File.ReadAllText(f).Contains("AddOperation")).ToArray();
                    var log = File.ReadAllText(Assert.Single(dumps));
                    // Op1 before Op2 before EndOfWelrivikData shows the calls are written in the
                    // order they were streamed.
                    Assert.True(log.IndexOf("Op1") < log.IndexOf("Op2") && log.IndexOf("Op2") < log.IndexOf("EndOfWelrivikData"));
                }
                // Checked after the using block: disposing the DebugViewModel removes the dump.
                Assert.False(File.Exists(dumps[0]));
            }
        }

        /// <summary>
        /// Gouge and excess points are labels of the verifiers, which a machine simulation has not.
        /// </summary>
        [Fact]
        public void GougeAndExcessPointsAreOfferedInAVerificationOnly()
        {
            // Both view models share one data set and stream, so only the SimulationType tells
            // them apart.
            var data = PlaybackStream.MachineData();
            var main = new TestMainViewModel { SimulationData = data, BusyCursorContext = new ExpensiveComputationHandlerTests.CountingBusyCursor() };
            using (var sessions = new MultiSessionData())
            using (var stream = new SimulationStream(data, sessions))
            using (var machine = new SimulationViewModel(main, SimulationType.MachineSimulation, stream))
            using (var verification = new SimulationViewModel(main, SimulationType.Verify, stream))
            {
                Assert.False(machine.SimulationDebug.ShowGougeExcessPointsCommand.CanExecute(null));
                Assert.True(verification.SimulationDebug.ShowGougeExcessPointsCommand.CanExecute(null));
            }
        }
    }
}
