using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MeldeRix;
using MeldeRix.Simulations;
using UBVS.App;
using UBVS.Model;
using UBVS.Tests.Model;
using UBVS.ViewModels;
using Xunit;

namespace UBVS.Tests.ViewModels
{
    [Collection(nameof(PlaybackStream))]
    public class AxisGroupViewModelTests
    {
        /// <summary>
        /// A machine simulation view model over a machine with an X and a B axis, whose stream
        /// names B a manual control axis; the verification beside it, which takes no axis values,
        /// has no axes.
        /// </summary>
        [Fact]
        public void MovingAManualControlAxisMovesThatAxisOfTheSimulationThePlayerRuns()
        {
            var data = PlaybackStream.MachineData();
            var main = new TestMainViewModel { SimulationData = data, BusyCursorContext = new ExpensiveComputationHandlerTests.CountingBusyCursor() };
            using (var sessions = new MultiSessionData())
            using (var stream = new SimulationStream(data, sessions))
            using (var simulation = new SimulationViewModel(main, SimulationType.MachineSimulation, stream))
            using (var verification = new SimulationViewModel(main, SimulationType.Verify, stream))
            {
                stream.SetManualControlAxes(new List<string> { "B" });
                Assert.Null(verification.AxisGroup);
                var axis = (AxisInfoViewModel)simulation.AxisGroup.CompleteSetAxisViewModels.Single();
                axis.AbsoluteValue = 1;
                axis.SwitchRelativeMode();
                axis.RelativeValue = 2;
                // A tick of the jog wheel with the large increment chosen.
                axis.IncrementCommand.Execute((int)Increment.Large);
                using (var done = new ManualResetEventSlim())
                {
                    simulation.data.player.PerformAction(true, done.Set);
                    Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
                }
                Assert.Equal(new Dictionary<string, float> { ["B"] = 4 }, ((MachineSimulation)simulation.data.simulation).AxisValues);

                // A tick while the player's queue is stopped is dropped; the next one after the
                // resume takes the axis to where both ticks lead.
                simulation.data.player.StopQueue();
                axis.IncrementCommand.Execute((int)Increment.Large);
                simulation.data.player.ResumeQueue();
                axis.IncrementCommand.Execute((int)Increment.Large);
                using (var done = new ManualResetEventSlim())
                {
                    simulation.data.player.PerformAction(true, done.Set);
                    Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
                }
                Assert.Equal(new Dictionary<string, float> { ["B"] = 6 }, ((MachineSimulation)simulation.data.simulation).AxisValues);
            }
        }
    }
}
