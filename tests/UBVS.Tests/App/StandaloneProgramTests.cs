using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using MeldeRix;
using MeldeRix.Streaming;
using MeldeRix.Util;
using UBVS.Model;
using UBVS.App;
using UBVS.App.Standalone;
using UBVS.Tests.Model;
using UBVS.Views;
using Xunit;

namespace UBVS.Tests.App
{
    /// <summary>The start as the launcher runs it, in a folder of its own.</summary>
    [Collection(nameof(PlaybackStream))]
    public class StandaloneProgramTests : IDisposable
    {
        private readonly string previousDirectory = Environment.CurrentDirectory;
        private readonly string directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public StandaloneProgramTests()
        {
            Environment.CurrentDirectory = directory;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previousDirectory;
            Directory.Delete(directory, true);
        }

        [Fact]
        public void TheIniOptionWritesTheDefaultIniAndKeepsAnExistingOne()
        {
            Assert.Equal(0, StandaloneProgram.Main(new[] { "-writeini" }));
            Assert.Equal(UbvsIniParams.ToString().Trim(), File.ReadAllText("UBVS.ini").Trim());

            File.WriteAllText("UBVS.ini", "AllowProcessing=False");
            Assert.Equal(0, StandaloneProgram.Main(new[] { "-writeini" }));
            Assert.Equal("AllowProcessing=False", File.ReadAllText("UBVS.ini"));
        }

        /// <summary>
        /// The quiet mode's window service. Main's other paths start the launcher's window thread,
        /// which Mono cannot compile (WPF), and its failure ends the test run.
        /// </summary>
        [Fact]
        public void TheQuietWindowServiceWritesErrorsToTheConsole()
        {
            var error = new StringWriter();
            var previousError = Console.Error;
            Console.SetError(error);
            try
            {
                new ConsoleOnlyWindowService().ShowError("Message", "Title");
            }
            finally
            {
                Console.SetError(previousError);
            }
            Assert.Equal("Title: Message", error.ToString().Trim());
        }
    

        /// <summary>
        /// The reading path of StandaloneStartup.Launch, up to where the window is needed (under
        /// Mono the launcher's Init, which starts the WPF window, cannot run).
        /// </summary>
        [Fact]
        public void ARecordedApilogIsReadIntoTheSessionWithTheFileBasedPaths()
        {
            var apilog = Path.Combine(directory, "sample.apilog");
            StreamFixture.Record(apilog);

            using (var sessions = new MultiSessionData())
            using (var file = File.OpenRead(apilog))
            using (var observed = new ObservableStream(file))
            using (var log = new DeflateStream(observed, CompressionMode.Decompress))
            {
                var session = StreamFixture.NewStream(sessions);
                var data = session.MwDataProvider;
                long lastPosition = 0;
                observed.PositionChanged += (sender, e) => lastPosition = e.NewPosition;

                ApiLogReader.Read(log, new StandaloneSimulationStream(session, "settings.xml", apilog));

                Assert.Equal(new[] { 3, 3 }, data.VerifyOperations.Select(op => op.Count));
                Assert.Equal("sample", WelrivikUtil.GetWelrivikStartupInfo(data).PathInfo.SampleFileName);
                Assert.Equal(file.Length, lastPosition);
            }
        }
    }
}
