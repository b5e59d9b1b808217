using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using MeldeRix;
using MeldeRix.Streaming;
using MeldeRix.Streaming.Model;
using MeldeRix.Util;
using UBVS.App;
using UBVS.Model;
using Xunit;

namespace UBVS.Tests.Model
{
    public class SimulationStreamTests
    {
        private static int[] MovesPerOperation(DataProvider data) => data.VerifyOperations.Select(op => op.Count).ToArray();

        [Fact]
        public void StreamedOperationsToolsAndMovesLandInTheDataProviderAndLaunchOnce()
        {
            using (var sessions = new MultiSessionData())
            {
                var stream = StreamFixture.NewStream(sessions);
                int launches = 0;
                stream.CanBeLaunched += (s, e) => launches++;

                StreamFixture.Feed(stream);

                var data = stream.MwDataProvider;
                Assert.Equal(1, launches);
                Assert.Equal(new[] { 3, 3 }, MovesPerOperation(data));
                Assert.Equal(new[] { 1, 2 }, data.VerifyOperations.Select(op => op.OperationInfo.OperationNo));
                Assert.Equal(new[] { 1, 2 }, data.VerifyOperations.Select(op => op.Tool.Value.ToolInfo.ToolNumber));
                Assert.Equal(40f, data.VerifyOperations[1][1].MoveData.Value.CNCData.Position.X);
            }
        }

        [Fact]
        public void EndSessionWritesAnApilogThatReplaysIntoAFreshStream()
        {
            var path = Path.GetTempFileName();
            try
            {
                StreamFixture.Record(path);

                using (var sessions = new MultiSessionData())
                using (var file = File.OpenRead(path))
                using (var log = new DeflateStream(file, CompressionMode.Decompress))
                {
                    var replay = StreamFixture.NewStream(sessions);
                    var data = replay.MwDataProvider;
                    ApiLogReader.Read(log, replay);

                    Assert.Equal(new[] { 3, 3 }, MovesPerOperation(data));
                    Assert.Equal(50f, data.VerifyOperations[1][2].MoveData.Value.CNCData.Position.X);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ASecondSessionReusesUnchangedOperationsFromTheCache()
        {
            using (var sessions = new MultiSessionData())
            {
                var first = StreamFixture.NewStream(sessions);
                StreamFixture.Feed(first);

                var second = StreamFixture.NewStream(sessions);
                StreamFixture.Feed(second);

                Assert.Equal(new[] { 3, 3 }, MovesPerOperation(second.MwDataProvider));
                Assert.Same(first.MwDataProvider.VerifyOperations[0], second.MwDataProvider.VerifyOperations[0]);
                Assert.Same(first.MwDataProvider.VerifyOperations[1], second.MwDataProvider.VerifyOperations[1]);
            }
        }
    }
}
