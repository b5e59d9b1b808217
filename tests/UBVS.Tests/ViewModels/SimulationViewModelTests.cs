using System;
using System.Threading;
using System.Windows.Input;
using MeldeRix;
using UBVS.App;
using UBVS.Tests.Model;
using UBVS.ViewModels;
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
                simulation.Speed = 1;
                Assert.Equal((1, 2, 5), Run(simulation, simulation.PlayPauseCommand.Execute));
                Assert.Equal((1, 1, 4), Run(simulation, simulation.PreviousStepCommand.Execute));
                Assert.Equal((1, 0, 3), Run(simulation, simulation.PreviousOperationCommand.Execute));
                Assert.Equal((0, 0, 0), Run(simulation, simulation.PreviousOperationCommand.Execute));
                Assert.Equal((0, 1, 1), Run(simulation, simulation.NextStepCommand.Execute));
                Assert.Equal((1, 0, 3), Run(simulation, simulation.NextOperationCommand.Execute));
                Assert.Equal((1, 2, 5), Run(simulation, simulation.FastForwardCommand.Execute));
                Assert.Equal((-1, -1, 0), Run(simulation, simulation.ResetCommand.Execute));
            });
        }

        [Fact]
        public void ATimelineDragEndsAtItsPreviewAndPlaybackGoesOnFromThere()
        {
            Verify(simulation =>
            {
                Assert.Equal((1, 1, 4), Run(simulation, _ =>
                {
                    simulation.OperationSlider_DragStarted();
                    simulation.OperationSliderValue = 4;
                    simulation.OperationSlider_DragDelta();
                    simulation.OperationSlider_DragCompleted();
                }));
                Assert.Equal((1, 2, 5), Run(simulation, simulation.NextStepCommand.Execute));
            });
        }

        /// <summary>A verify simulation view model, built as the window builds it once the stream can be launched, over a fed session.</summary>
        internal static void Verify(Action<SimulationViewModel> test)
        {
            using (var sessions = new MultiSessionData())
            {
                var stream = StreamFixture.NewStream(sessions);
                var main = new TestMainViewModel { SimulationData = stream.MwDataProvider, BusyCursorContext = new ExpensiveComputationHandlerTests.CountingBusyCursor() };
                SimulationViewModel simulation = null;
                stream.CanBeLaunched += (s, e) => simulation = new SimulationViewModel(main, SimulationType.Verify, stream);
                StreamFixture.Feed(stream);
                using (simulation)
                    test(simulation);
            }
        }

        /// <summary>Runs the action, waits for the player's jobs, and gives the operation and move reached and the timeline's value.</summary>
        private static (int, int, double) Run(SimulationViewModel simulation, Action<object> action)
        {
            action(null);
            using (var done = new ManualResetEventSlim())
            {
                simulation.data.player.PerformAction(true, done.Set);
                Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
            }
            var position = simulation.data.simulation.CurrentPosition;
            return (position?.OperationIndex ?? -1, position?.MoveIndex ?? -1, simulation.OperationSliderValue);
        }
    }
}
