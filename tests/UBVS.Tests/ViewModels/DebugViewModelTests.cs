using System.IO;
using System.Linq;
using UBVS.App;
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
                    Assert.True(log.IndexOf("Op1") < log.IndexOf("Op2") && log.IndexOf("Op2") < log.IndexOf("EndOfWelrivikData"));
                }
                Assert.False(File.Exists(dumps[0]));
            }
        }
    }
}
