/*
 * Tests that drive a verify-mode simulation view model through its playback commands, a timeline
 * drag, its move list and its report list. Each test runs inside Verify, which feeds a stream
 * session, creates the view model when the stream raises CanBeLaunched, and disposes both
 * afterwards. Every action goes through Run, which executes it, waits up to 30 seconds for the
 * player's queued work, and returns the operation index, move index and timeline value. The shared
 * collection makes xUnit run these tests one after another rather than in parallel with other
 * playback-stream tests.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;
using MeldeRix;
using UBVS.App;
using UBVS.Tests.Model;
using UBVS.ViewModels;
using UBVS.ViewModels.MoveList.Columns;
using UbvsResources;
using Xunit;

namespace UBVS.Tests.ViewModels
{
    [Collection(nameof(PlaybackStream))]
    public class SimulationViewModelTests
    {
        [Fact]
        public void ThePlaybackCommandsMoveThePlayerWhereTheySayAndTheTimelineFollows()
        {
            Verify(simulation =>
            {
                // The expected tuples below assume this speed.
                simulation.Speed = 1;
                // The fed data has two operations of three moves each, so the timeline value here
                // equals operation times three plus move: playing to the end gives operation 1,
                // move 2, and 1*3+2 = 5.
                Assert.Equal((1, 2, 5), Run(simulation, simulation.PlayPauseCommand.Execute));
                Assert.Equal((1, 1, 4), Run(simulation, simulation.PreviousStepCommand.Execute));
                Assert.Equal((1, 0, 3), Run(simulation, simulation.PreviousOperationCommand.Execute));
                // From the first move of operation 1, a previous-operation step lands at the start
                // of operation 0, timeline 0.
                Assert.Equal((0, 0, 0), Run(simulation, simulation.PreviousOperationCommand.Execute));
                Assert.Equal((0, 1, 1), Run(simulation, simulation.NextStepCommand.Execute));
                Assert.Equal((1, 0, 3), Run(simulation, simulation.NextOperationCommand.Execute));
                Assert.Equal((1, 2, 5), Run(simulation, simulation.FastForwardCommand.Execute));
                // After a reset there is no current position, so Run reports -1 for both indices.
                Assert.Equal((-1, -1, 0), Run(simulation, simulation.ResetCommand.Execute));
            });
        }

        [Fact]
        public void ATimelineDragEndsAtItsPreviewAndPlaybackGoesOnFromThere()
        {
            Verify(simulation =>
            {
                // Setting the slider to 4 during the drag selects operation 1, move 1, since 1*3+1
                // = 4.
                Assert.Equal((1, 1, 4), Run(simulation, _ =>
                {
                    simulation.OperationSlider_DragStarted();
                    simulation.OperationSliderValue = 4;
                    simulation.OperationSlider_DragDelta();
                    simulation.OperationSlider_DragCompleted();
                }));
                // The next step continues from the dragged position to value 5, not from wherever
                // playback stood before the drag.
                Assert.Equal((1, 2, 5), Run(simulation, simulation.NextStepCommand.Execute));
            });
        }

        [Fact]
        public void TheMoveListRowsAreTheOperationsWithThePartsOfEachMove()
        {
            Verify(simulation =>
            {
                var rows = simulation.MoveListViewModel.Value.Operations;
                Assert.Equal(new[] { "Op1", "Op2" }, rows.Select(x => x.OperationName));
                // For i from 0 to 5 the operation is i/3 and X is 10*i, so for example i=4 gives
                // operation 1, move number 5, X 40. Only the first move has zero length and zero
                // time.
                Assert.Equal(Enumerable.Range(0, 6).Select(i => (i / 3, i + 1, TypeFormat.MoveTypeFeedLinear, (float?)(10 * i), (float?)10, (float?)1000, i == 0 ? 0 : 10f, TimeSpan.FromSeconds(i == 0 ? 0 : 0.6))),
                    rows.SelectMany(x => x.Moves).Select(x => (x.OperationId, x.Number, x.MoveParts.Type, ((VerifyMoveParts)x.MoveParts).X, ((VerifyMoveParts)x.MoveParts).Z, x.MoveParts.FeedRate, x.MoveParts.MoveLength, x.MoveParts.MachiningTime)));
            });
        }

        /// <summary>
        /// A reset empties the report; the list is regrouped on the UI thread with no call but the
        /// player's steps.
        /// </summary>
        [Fact]
        public void TheReportListFollowsTheSimulationOnTheUiThread()
        {
            Verify(simulation =>
            {
                var report = simulation.ReportViewModel.Value;
                Run(simulation, simulation.ResetCommand.Execute);
                // Each pass pushes a dispatcher frame that ends once background-priority work has
                // run, so UI-thread work posted by the report gets processed on this thread. The
                // loop stops after 30 seconds.
                for (var until = DateTime.Now.AddSeconds(30); report.ReportItemGroupsVersionId == 0 && DateTime.Now < until;)
                {
                    var frame = new DispatcherFrame();
                    Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
                    Dispatcher.PushFrame(frame);
                }
                // A version of exactly 1 means the reset caused a single regroup.
                Assert.Equal(1, report.ReportItemGroupsVersionId);
            });
        }

        /// <summary>
        /// A verify simulation view model, built as the window builds it once the stream can be
        /// launched, over a fed session.
        /// </summary>
        internal static void Verify(Action<SimulationViewModel> test)
        {
            using (var sessions = new MultiSessionData())
            {
                var stream = StreamFixture.NewStream(sessions);
                // The main view model here leaves WindowService and SimulationViewModel unset.
                var main = new TestMainViewModel { SimulationData = stream.MwDataProvider, BusyCursorContext = new ExpensiveComputationHandlerTests.CountingBusyCursor() };
                SimulationViewModel simulation = null;
                // The handler must be attached before Feed, because feeding the stream is what
                // raises CanBeLaunched and assigns the view model.
                stream.CanBeLaunched += (s, e) => simulation = new SimulationViewModel(main, SimulationType.Verify, stream);
                StreamFixture.Feed(stream);
                using (simulation)
                {
                    // The first step, which the first move starts, is over before the test begins.
                    Run(simulation, _ => { });
                    test(simulation);
                }
            }
        }

        /// <summary>
        /// Runs the action, waits for the player's jobs, and gives the operation and move reached
        /// and the timeline's value.
        /// </summary>
        private static (int, int, double) Run(SimulationViewModel simulation, Action<object> action)
        {
            action(null);
            using (var done = new ManualResetEventSlim())
            {
                // Waiting for this callback means the work the action queued on the player has run
                // before the position is read.
                simulation.data.player.PerformAction(true, done.Set);
                Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
            }
            var position = simulation.data.simulation.CurrentPosition;
            return (position?.OperationIndex ?? -1, position?.MoveIndex ?? -1, simulation.OperationSliderValue);
        }
    }
}
