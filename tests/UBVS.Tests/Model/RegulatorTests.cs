/*
 * Runs regulators over a played-back session and checks how speed affects their steps. The
 * move-based default mode is tested over whole runs, Hardware mode over the size of the first
 * interpolation step, and Machine mode for smoothness around speed 0.5. Machine-move interpolation
 * step counts are checked against the max segment length setting. RunToEnd and FirstStep both call
 * Init before Regulate, and always pass the same three flags.
 */
using System.Threading;
using System.Threading.Tasks;
using MeldeRix;
using MeldeRix.SimulationSettings;
using UBVS.Model;
using Xunit;

namespace UBVS.Tests.Model
{
    [Collection(nameof(PlaybackStream))]
    public class RegulatorTests
    {
        [Fact]
        public async Task MoveBasedRegulatorAtAHigherSpeedGetsAtLeastAsFarInTheSameTime()
        {
            using (var session = new PlaybackStream().Feed())
            {
                bool stop = false;
                var slow = session.CreateRegulator();
                var fast = session.CreateRegulator();
                slow.Speed = 0.2f;
                fast.Speed = 1f;
                // The slow regulator's stop request reads the same flag as its loop. Volatile
                // gives the pool thread a fresh value.
                slow.CustomIsStopRequested += (s, e) => e.IsStopRequested = Volatile.Read(ref stop);

                // The slow regulator runs on a pool thread while the fast one runs here. The flag
                // is set once the fast run ends, which also ends the slow run.
                var slowRun = Task.Run(() => RunToEnd(slow, session.At(0), () => Volatile.Read(ref stop)));
                var fastEnd = RunToEnd(fast, session.At(0), () => false);
                Volatile.Write(ref stop, true);

                // At full speed the run reaches position 5, the last one, and the slow run is
                // stopped before reaching it.
                Assert.Equal(session.At(5), fastEnd);
                Assert.True(await slowRun < fastEnd);
            }
        }

        [Fact]
        public void TimeBasedRegulatorAtAHigherSpeedTakesLargerInterpolationSteps()
        {
            using (var session = new PlaybackStream().Feed())
            {
                // Hardware mode makes stepping depend on time, so the first step lands partway
                // through move 1 rather than at its end.
                WelrivikUtil.GetCustomSettings(session.Data).RegulatorMode = RegulatorModeType.Hardware;
                var slow = session.CreateRegulator();
                var fast = session.CreateRegulator();
                slow.Speed = 0.1f;
                fast.Speed = 0.4f;

                var slowStep = FirstStep(slow, session.At(0));
                var fastStep = FirstStep(fast, session.At(0));

                Assert.Equal(1, slowStep.Index);
                Assert.Equal(1, fastStep.Index);
                Assert.True(slowStep.InterpolationFactor < fastStep.InterpolationFactor);
                Assert.True(fastStep.InterpolationFactor < 1);
            }
        }

        [Fact]
        public void TheMachineTimeSpeedCurveHasNoJumpAtItsMiddle()
        {
            using (var session = new PlaybackStream().Feed())
            {
                WelrivikUtil.GetCustomSettings(session.Data).RegulatorMode = RegulatorModeType.Machine;
                var below = session.CreateRegulator();
                var above = session.CreateRegulator();
                below.Speed = 0.49f;
                above.Speed = 0.51f;

                var belowStep = FirstStep(below, session.At(0)).InterpolationFactor;
                var aboveStep = FirstStep(above, session.At(0)).InterpolationFactor;

                // The step just above 0.5 must be larger, but by less than half. For example, 0.10
                // against 0.14 passes, while 0.10 against 0.20 would fail.
                Assert.True(belowStep < aboveStep && aboveStep < 1.5f * belowStep, belowStep + " " + aboveStep);
            }
        }

        [Fact]
        public void MachineMoveInterpolationStepsFollowTheInterpolationSettings()
        {
            var data = PlaybackStream.MachineData();
            var interpolation = new MachineMoveInterpolation(data.MachineOperations, () => data.MachineTree);
            var parameters = new WelrivikSimStreamParameterAdapter(data, false, false);

            // With max segment length 2.5 the first move takes 4 steps, and with 4 it takes 3.
            // Moving 0 to 2 also takes 3, and a factor of 0.5 doubles that to 6. The pairs (0, 0)
            // and (0, 3) cannot be interpolated.
            data.Settings.Instance.InterpolationSettings.MaxSegmentLength = 2.5;
            Assert.Equal(4, interpolation.GetNumInterpolationSteps(0, 1, parameters.GetInterpolationMaxLength(), 1));
            data.Settings.Instance.InterpolationSettings.MaxSegmentLength = 4;
            Assert.Equal(3, interpolation.GetNumInterpolationSteps(0, 1, parameters.GetInterpolationMaxLength(), 1));
            Assert.Equal(3, interpolation.GetNumInterpolationSteps(0, 2, parameters.GetInterpolationMaxLength(), 1));
            Assert.Equal(6, interpolation.GetNumInterpolationSteps(0, 2, parameters.GetInterpolationMaxLength(), 0.5f));
            Assert.False(interpolation.CanInterpolate(0, 0));
            Assert.False(interpolation.CanInterpolate(0, 3));
        }

        /// <summary>
        /// RunToEnd loops until the stop delegate returns true or Regulate returns no value, and
        /// returns the last position reached.
        /// </summary>
        private static SimulationPosition RunToEnd(IRegulator regulator, SimulationPosition position, System.Func<bool> stop)
        {
            regulator.Init(position);
            while (!stop())
            {
                var next = regulator.Regulate(position, false, true, false);
                if (!next.HasValue)
                    break;
                position = next.Value;
            }
            return position;
        }

        /// <summary>
        /// FirstStep uses .Value, so a regulator that returns nothing on its first call makes the
        /// test throw.
        /// </summary>
        private static SimulationPosition FirstStep(IRegulator regulator, SimulationPosition position)
        {
            regulator.Init(position);
            return regulator.Regulate(position, false, true, false).Value;
        }
    }
}
