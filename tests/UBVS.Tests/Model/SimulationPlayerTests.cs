using System.Collections.Generic;
using System.Linq;
using MeldeRix;
using MeldeRix.SimulationSettings;
using Xunit;

namespace UBVS.Tests.Model
{
    [Collection(nameof(PlaybackStream))]
    public class SimulationPlayerTests
    {
        [Fact]
        public void PlayReachesTheEndRaisingDidStepForEachPositionInOrder()
        {
            using (var session = new PlaybackStream().Feed())
            {
                session.Do(player => player.Regulator.Speed = 1);
                session.Do(player => player.Play());

                Assert.Equal(Enumerable.Range(0, 6), session.Steps.Select(x => x.Index));
                Assert.All(session.Steps, x => Assert.Equal(1f, x.InterpolationFactor));
                Assert.Equal(session.At(5), session.Position);
            }
        }

        [Fact]
        public void NextMoveNextOperationJumpToFastForwardAndResetLandWhereTheySay()
        {
            using (var session = new PlaybackStream().Feed())
            {
                session.Do(player => player.NextMove());
                Assert.Equal((0, 1), (session.Position.OperationIndex, session.Position.MoveIndex));
                session.Do(player => player.NextOperation());
                Assert.Equal((1, 0), (session.Position.OperationIndex, session.Position.MoveIndex));
                session.Player.JumpTo(session.At(1), false);
                Assert.Equal(session.At(1), session.Position);
                session.Do(player => player.JumpTo(session.At(4), true));
                Assert.Equal(new[] { 2, 3, 4 }, session.Steps.Skip(4).Select(x => x.Index));
                session.Do(player => player.FastForward());
                Assert.Equal(session.At(5), session.Position);
                session.Do(player => player.Reset());
                Assert.Null(session.Position);
                Assert.Null(session.Steps.Last());
            }
        }

        [Fact]
        public void AnOperationChangeStopConditionStopsPlayAtTheFirstMoveOfTheNextOperation()
        {
            using (var session = new PlaybackStream().Feed())
            {
                var conditions = new List<SimulationConditions>();
                session.Player.SimulationStateChanged += (s, e) => { if (e != null) conditions.Add(e.Conditions); };
                session.Settings.StopConditions.Enabled = true;
                session.Settings.StopConditions.OperationChange = true;

                session.Do(player => player.Regulator.Speed = 1);
                session.Do(player => player.Play());

                Assert.Equal((1, 0), (session.Position.OperationIndex, session.Position.MoveIndex));
                Assert.Contains(SimulationConditions.WarnOperationChange, conditions);
            }
        }

        [Fact]
        public void ValueStopConditionsStopPlayAtTheStepToolOperationOrXValueTheyName()
        {
            using (var session = new PlaybackStream().Feed())
            {
                session.Do(player => player.Regulator.Speed = 1);
                // Moves end at X 0, 10, 20 (operation 1, tool 1), then 30, 40, 50 (operation 2, tool 2).
                foreach (var (conditions, stop) in new[]
                {
                    (new SimulationConditionsType { ChangeStep = true, ChangeStepOneBasedValue = 2 }, 1),
                    (new SimulationConditionsType { CheckToolNoValue = true, ToolNoValue = 2 }, 3),
                    (new SimulationConditionsType { CheckOpNoValue = true, OpNoValue = "2-4" }, 3),
                    (new SimulationConditionsType { CheckChangeXValue = true, ChangeXValue = 40 }, 4),
                    (new SimulationConditionsType { CheckChangeXValue = true, XValueExactMatchOnly = false, ChangeXValue = 25 }, 3),
                })
                {
                    conditions.Enabled = true;
                    session.Settings.StopConditions = conditions;
                    session.Do(player => player.Reset());
                    session.Do(player => player.Play());
                    Assert.Equal(stop, session.Position.Index);
                }
            }
        }

        [Fact]
        public void AfterAResetPlayingOnMakesTheAutomaticBookmarksAgain()
        {
            using (var session = new PlaybackStream().Feed())
            {
                session.Do(player => player.FastForward());
                session.Do(player => player.Reset());
                session.Settings.AutoBookmarkConditions.Enabled = true;
                session.Settings.AutoBookmarkConditions.OperationChange = true;
                session.Do(player => player.FastForward());

                Assert.Equal(new[] { session.At(3) }, session.Simulation.BookmarkRegister.Bookmarks.Keys);
            }
        }
    }

    [CollectionDefinition(nameof(PlaybackStream))]
    public class PlaybackCollection
    {
    }
}
