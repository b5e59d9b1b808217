/*
 * Drives a SimulationStream through StreamFixture and checks what lands in its DataProvider:
 * operations, tools and moves, the CanBeLaunched event, operations reused across sessions that
 * share one MultiSessionData, lathe cutoff stock positions, IOF move attributes, appending after
 * an ended session, and replay of the API log. Each test disposes its MultiSessionData through a
 * using block, so no cached operation outlives the test that streamed it. Feed without arguments
 * streams two operations of three moves each, which is where the recurring {3, 3} comes from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeRix;
using MeldeRix.Streaming;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using UBVS.App;
using UBVS.Model;
using UBVS.Model.SimStreamData;
using Xunit;

namespace UBVS.Tests.Model
{
    public class SimulationStreamTests
    {
        /// <summary>
        /// Each verify operation is a collection of its moves, so Count is its move count, listed
        /// in stream order: two operations of three moves give {3, 3}.
        /// </summary>
        private static int[] MovesPerOperation(DataProvider data) => data.VerifyOperations.Select(op => op.Count).ToArray();

        [Fact]
        public void StreamedOperationsToolsAndMovesLandInTheDataProviderAndLaunchOnce()
        {
            using (var sessions = new MultiSessionData())
            {
                var stream = StreamFixture.NewStream(sessions);
                int launches = 0;
                // Counting instead of flagging lets the assertion prove the event fires exactly
                // once for a whole feed, not once per operation or move.
                stream.CanBeLaunched += (s, e) => launches++;

                StreamFixture.Feed(stream);

                var data = stream.MwDataProvider;
                Assert.Equal(1, launches);
                Assert.Equal(new[] { 3, 3 }, MovesPerOperation(data));
                Assert.Equal(new[] { 1, 2 }, data.VerifyOperations.Select(op => op.OperationInfo.OperationNo));
                // Operation 1 is streamed with tool 1 and operation 2 with tool 2, and each
                // operation keeps its own tool.
                Assert.Equal(new[] { 1, 2 }, data.VerifyOperations.Select(op => op.Tool.Value.ToolInfo.ToolNumber));
                // [1][1] is the second move of the second operation; its X of 40 sits between the
                // 30 and 50 that ExportSupportDataTests reads back for that operation.
                Assert.Equal(40f, data.VerifyOperations[1][1].MoveData.Value.CNCData.Position.X);
            }
        }

        [Fact]
        public void ASecondSessionReusesUnchangedOperationsFromTheCache()
        {
            using (var sessions = new MultiSessionData())
            {
                var first = StreamFixture.NewStream(sessions);
                StreamFixture.Feed(first);

                // A second stream on the same sessions object, fed identical operations, so each
                // of them can be found in the cache.
                var second = StreamFixture.NewStream(sessions);
                StreamFixture.Feed(second);

                Assert.Equal(new[] { 3, 3 }, MovesPerOperation(second.MwDataProvider));
                // Same compares references: the second session must hold the very operation
                // objects of the first, which an equal copy would not pass.
                Assert.Same(first.MwDataProvider.VerifyOperations[0], second.MwDataProvider.VerifyOperations[0]);
                Assert.Same(first.MwDataProvider.VerifyOperations[1], second.MwDataProvider.VerifyOperations[1]);
            }
        }

        [Fact]
        public void ALatheCutoffMovesTheStockToTheWorkpieceOnlyFromItsOwnMoveOn()
        {
            using (var sessions = new MultiSessionData())
            {
                var stream = StreamFixture.NewStream(sessions);
                // One operation with the toolpath left open, so the component move and the cutoff
                // still belong to that operation.
                StreamFixture.Feed(stream, operations: 1, end: false);
                // Setting only [0, 3] on a default matrix moves the workpiece off the stock;
                // without it the NotEqual check below could not tell the two apart.
                stream.ModifyComponentPosition(LatheComponents.Workpiece, new TransformationMatrixManagedD { [0, 3] = 5 });
                stream.EndMoveComponentGroup();
                // The cutoff adds its own move, index 4, keeping the part.
                stream.CheckForLatheCutoff(LatheCutOffKeepPartStock.KeepPart);

                // Moves 0 to 2 are streamed, 3 ends the component group and 4 is the cutoff.
                var moves = stream.MwDataProvider.VerifyOperations[0];
                Assert.Equal(moves[0].MachinePosition[LatheComponents.Stock], moves[3].MachinePosition[LatheComponents.Stock]);
                // At move 3 the component group has ended but the cutoff has not happened, so the
                // stock still differs from the moved workpiece.
                Assert.NotEqual(moves[3].MachinePosition[LatheComponents.Workpiece], moves[3].MachinePosition[LatheComponents.Stock]);
                Assert.Equal(moves[3].MachinePosition[LatheComponents.Workpiece], moves[4].MachinePosition[LatheComponents.Stock]);
            }
        }

        [Fact]
        public void AnIOFMoveKeepsItsArcAndAdditiveCommands()
        {
            using (var sessions = new MultiSessionData())
            {
                var stream = StreamFixture.NewStream(sessions);
                // No operation is streamed, so the IOF operation added below is the last, and
                // only, one.
                StreamFixture.Feed(stream, operations: 0, end: false);
                var attributes = new IOFMoveAttributes { ArcCommands = { new ArcCommand() }, AdditiveCommands = { new AdditiveCommand() } };
                stream.AddIOFOperation(new WelrivikOperationInfo { OperationNo = 1, OperationId = new OperationId(1) }, Optional.None<IColumnId[]>());
                stream.AddIOFMove(new WelrivikMoveInfo(), attributes, new List<MachineMoveSegment>());

                // Operations.Last[0] is the first move of the IOF operation just added.
                var move = stream.MwDataProvider.IOFData.Operations.Last[0];
                Assert.Equal(attributes.ArcCommands, move.ArcCommands);
                Assert.Equal(attributes.AdditiveCommands, move.AdditiveCommands);
            }
        }

        [Fact]
        public void AStreamAppendingToAnEndedSessionRecordsEachCallOnce()
        {
            using (var sessions = new MultiSessionData())
            {
                var stream = StreamFixture.NewStream(sessions);
                StreamFixture.Feed(stream);
                var data = stream.MwDataProvider;

                // What Session.GetOperationsAppendingStream does before it hands the stream out.
                data.VerifyOperations.Incopmlete();
                // Emptying the cached calls lets the assertion below see only what the appending
                // stream records, while VerifyOperations keeps the first feed's two operations.
                data.ApiLog.CachedApiCalls.Clear();
                var appending = new SimulationStream(data, sessions);
                // The transfer comes before any call on the appending stream; the three calls that
                // follow must each be logged once, so a call recorded by both streams would show
                // up twice.
                stream.TransferData(appending);
                appending.AddOperation(new WelrivikOperationInfo { OperationNo = 3, OperationId = new OperationId(3), lastModificationTime = StreamFixture.Modified }, Optional.None<IColumnId[]>());
                appending.AddMove(StreamFixture.Move(60), new WelrivikMoveInfo());
                appending.EndOfToolpath();

                Assert.Equal(new[] { "AddOperation", "AddMove", "EndOfToolpath" }, data.ApiLog.CachedApiCalls.Select(call => call.Method));
                // The appended operation becomes a third one with its single move, behind the two
                // operations kept from the first feed.
                Assert.Equal(new[] { 3, 3, 1 }, MovesPerOperation(data));
            }
        }

        [Fact]
        public void ReusedOperationsCopyTheirPostedDataOnceWhenItFollowedEachOperation()
        {
            using (var sessions = new MultiSessionData())
            {
                // One session: three operations, each followed at once by its posted data (a
                // machine simulation operation and one posted move), then the end of posted data
                // and of the toolpath.
                SimulationStream Session()
                {
                    var stream = StreamFixture.NewStream(sessions);
                    // The callback runs after each streamed operation with that operation's
                    // number, so the posted data follows each operation.
                    StreamFixture.Feed(stream, operations: 3, end: false, posted: op =>
                    {
                        stream.SetMachineSimulationOperation(new OperationId(op), MachType.Mill, new List<string>(), new List<ToolJobInfo>(), new SerializableDictionary<string, Serializable<Meshf>>(), Optional.None<IColumnId[]>());
                        stream.AddPostedMove(new List<MachineMoveSegment>(), 0, new PostedMoveInfo(), new IOFMoveAttributes(), new ExtMoveAttributes());
                    });
                    stream.EndOfPostedData();
                    stream.EndOfToolpath();
                    return stream;
                }
                // The first session only fills the cache; the second reuses its operations
                // together with their posted data.
                Session();
                var reused = Session();

                // A fresh MultiSessionData gives the replay no cache, so everything it holds comes
                // from the recorded calls alone.
                var replay = StreamFixture.NewStream(new MultiSessionData());
                reused.MwDataProvider.ApiLog.Process(replay);
                Assert.Equal(new[] { 3, 3, 3 }, MovesPerOperation(replay.MwDataProvider));
                // One posted move per machine operation: posted data copied twice on reuse would
                // give {2, 2, 2}.
                Assert.Equal(new[] { 1, 1, 1 }, replay.MwDataProvider.MachineOperations.Select(op => op.Count));
            }
        }
    }
}
