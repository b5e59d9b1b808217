/*
 * Checks the calling order rules for simulation streams. SimulationStreamCallingOrderChecker
 * throws InvalidOperationException for any call before StartSession or after EndSession, for a
 * second StartSession, for calls after their phase has ended and for calls before their
 * prerequisites. A real SimulationStream is then checked to launch once only when usage mode,
 * tolerances and the launch flag all allow it, and to refuse upfront data once debug play mode is
 * on.
 */
using System;
using System.Collections.Generic;
using MeldeRix;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using UBVS.App;
using UBVS.Model;
using UBVS.Model.SimStreamData;
using Xunit;

namespace UBVS.Tests.Model
{
    public class StreamOrderTests
    {
        [Fact]
        public void CheckerWantsStartSessionFirstAndOnlyOnce()
        {
            // A new checker has no session, so even AddMove is refused.
            var checker = new SimulationStreamCallingOrderChecker();
            Assert.Throws<InvalidOperationException>(() => checker.AddMove(StreamFixture.Move(0), null));

            checker.StartSession(Unit.Millimeter, new WelrivikStartupInfo());
            // After EndSession the checker refuses every call, StartSession included, so one
            // checker serves a single session.
            checker.EndSession(null);
            Assert.Throws<InvalidOperationException>(() => checker.StartSession(Unit.Millimeter, new WelrivikStartupInfo()));
            Assert.Throws<InvalidOperationException>(() => checker.EndOfToolpath());
        }

        [Fact]
        public void CheckerRefusesCallsAfterTheirEndAndBeforeTheirPrerequisites()
        {
            var checker = new SimulationStreamCallingOrderChecker();
            checker.StartSession(Unit.Millimeter, new WelrivikStartupInfo());

            // Stock cannot be marked complete until both the maximum move length and the maximum
            // move angle are set.
            Assert.Throws<InvalidOperationException>(() => checker.SetStockComplete(false));
            checker.SetMaxMoveLength(1);
            checker.SetMaxMoveAngle(1);
            checker.SetStockComplete(false);
            // Once stock is complete, no further stock may be added.
            Assert.Throws<InvalidOperationException>(() => checker.AddStock(LatheComponents.Stock, new Meshf(), System.Drawing.Color.Gray));

            checker.AddMove(StreamFixture.Move(0), null);
            checker.EndOfToolpath();
            // EndOfToolpath closes the move phase; a move after it is refused.
            Assert.Throws<InvalidOperationException>(() => checker.AddMove(StreamFixture.Move(0), null));

            // Stop-at points need a machine simulation operation first; after one is set the same
            // call passes.
            Assert.Throws<InvalidOperationException>(() => checker.SetMachineSimulationStopAt(new List<int> { 1 }));
            checker.SetMachineSimulationOperation(new OperationId(1), MachType.Mill, new List<string>(), new List<ToolJobInfo>(), new SerializableDictionary<string, Serializable<Meshf>>(), Optional.None<IColumnId[]>());
            checker.SetMachineSimulationStopAt(new List<int> { 1 });
        }

        [Fact]
        public void StreamLaunchesOnlyOnceUsageModeAndTolerancesAreSetAndLaunchIsAllowed()
        {
            using (var sessions = new MultiSessionData())
            {
                var stream = StreamFixture.NewStream(sessions);
                int launches = 0;
                stream.CanBeLaunched += (s, e) => launches++;
                stream.StartSession(Unit.Millimeter, new WelrivikStartupInfo());
                // With the fourth argument false, no launch happens even though mode and
                // tolerances end up set, as the zero count shows.
                stream.SetTolerances(0.01f, 0.01f, "", false, false);
                stream.SetUsageMode(SimulationType.Verify, SimulationTypes.None);
                Assert.Equal(0, launches);

                // Setting the fourth argument true launches; repeating the identical call does not
                // launch again, so the count stays 1.
                stream.SetTolerances(0.01f, 0.01f, "", true, false);
                stream.SetTolerances(0.01f, 0.01f, "", true, false);
                Assert.Equal(1, launches);
            }
        }

        [Fact]
        public void StreamRefusesDebugPlayModeTogetherWithPrecisionAdjustment()
        {
            using (var sessions = new MultiSessionData())
            {
                var stream = StreamFixture.NewStream(sessions);
                stream.StartSession(Unit.Millimeter, new WelrivikStartupInfo());
                // Upfront data off is accepted before debug play mode is enabled.
                stream.SetUpfrontData(false);
                stream.EnableDebugPlayMode(true);

                // Once debug play mode is on, turning upfront data on throws
                // NotSupportedException.
                Assert.Throws<NotSupportedException>(() => stream.SetUpfrontData(true));
            }
        }
    }
}
