/*
 * Checks the support data export. A full export writes a raw deflate-compressed API log which
 * ApiLogReader replays into a fresh stream, rebuilding the same operations and move positions. An
 * export interrupted before it runs leaves whatever the target file held before.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using MeldeRix.Streaming;
using UBVS.App;
using UBVS.ViewModels;
using Xunit;

namespace UBVS.Tests.ViewModels
{
    public class ExportSupportDataTests
    {
        [Fact]
        public void ExportSupportDataWritesAnApilogThatReplaysIntoAFreshStream()
        {
            // GetTempFileName creates an empty file; the finally block deletes it whatever the
            // outcome.
            var path = Path.GetTempFileName();
            try
            {
                // The exporting sessions are disposed before reading, so the replay below, on its
                // own MultiSessionData, cannot take operations from the export's cache.
                using (var sessions = new MultiSessionData())
                {
                    var stream = StreamFixture.NewStream(sessions);
                    StreamFixture.Feed(stream);
                    new ExportSupportDataBackgroundProcess(new TestMainViewModel(), stream.MwDataProvider, path).Run();
                }

                using (var sessions = new MultiSessionData())
                using (var log = new DeflateStream(File.OpenRead(path), CompressionMode.Decompress))
                {
                    var replay = StreamFixture.NewStream(sessions);
                    ApiLogReader.Read(log, replay);

                    var operations = replay.MwDataProvider.VerifyOperations;
                    // OperationInfo is cast to WelrivikOperationInfo, the type that carries
                    // OperationName.
                    Assert.Equal(new[] { "Op1", "Op2" }, operations.Select(op => ((UBVS.Model.SimStreamData.WelrivikOperationInfo)op.OperationInfo).OperationName));
                    // The three X positions of the second operation's moves, 30, 40 and 50, must
                    // survive the round trip.
                    Assert.Equal(new[] { 30f, 40f, 50f }, operations[1].Select(move => move.MoveData.Value.CNCData.Position.X));
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void AnInterruptedExportLeavesTheTargetFileUntouched()
        {
            var path = Path.GetTempFileName();
            try
            {
                // Known content in the target: any write by the export, even a partial one, would
                // change it.
                File.WriteAllText(path, "earlier export");
                using (var sessions = new MultiSessionData())
                {
                    var stream = StreamFixture.NewStream(sessions);
                    StreamFixture.Feed(stream);
                    var export = new ExportSupportDataBackgroundProcess(new TestMainViewModel(), stream.MwDataProvider, path);
                    // Interrupt is called before Run, so Run starts already interrupted.
                    export.Interrupt();
                    export.Run();
                }
                Assert.Equal("earlier export", File.ReadAllText(path));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
