/*
 * Drives a played-back session of six positions, 0 to 5, through the player and checks the steps,
 * stops and bookmarks that result. Actions run on the player's queue thread, and the last two
 * tests use events to hold that thread or to stop and resume the queue. Tests check the order of
 * DidStep, stop conditions on operation change and on a value, that automatic bookmarks are made
 * again after Reset, that a stop requested inside a popin job ends play, and that a jump does not
 * wait on a thread that has left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MeldeRix;
using MeldeRix.SimulationSettings;
using Xunit;

namespace UBVS.Tests.Model
{
    [Collection(nameof(PlaybackStream))]
    public class SimulationPlayerTests
    {
        /// <summary>
        /// The step order the view model's commands do not see: every position in turn, also on a
        /// jump with motion.
        /// </summary>
        [Fact]
        public void PlayAndAJumpWithMotionRaiseDidStepForEachPositionInOrder()
        {
            using (var session = new PlaybackStream().Feed())
            {
                // Speed 1 makes each step cover a whole move, so every interpolation factor is 1.
                session.Do(player => player.Regulator.Speed = 1);
                session.Do(player => player.Play());
                // The recorded steps include the start position 0, followed by positions 1 to 5.
                Assert.Equal(Enumerable.Range(0, 6), session.Steps.Select(x => x.Index));
                Assert.All(session.Steps, x => Assert.Equal(1f, x.InterpolationFactor));

                // The plain jump to 1 raises no step that is counted. The jump to 4 with motion
                // then raises 2, 3 and 4 in order.
                session.Player.JumpTo(session.At(1), false);
                var before = session.Steps.Count;
                session.Do(player => player.JumpTo(session.At(4), true));
                Assert.Equal(new[] { 2, 3, 4 }, session.Steps.Skip(before).Select(x => x.Index));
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

                // Play stops at move 0 of operation 1, the first move of the next operation, and
                // the warning condition is reported.
                Assert.Equal((1, 0), (session.Position.OperationIndex, session.Position.MoveIndex));
                Assert.Contains(SimulationConditions.WarnOperationChange, conditions);
            }
        }

        [Fact]
        public void AValueStopConditionStopsPlayAtTheMoveWhereItsValueIsReached()
        {
            using (var session = new PlaybackStream().Feed())
            {
                // Moves 0 to 2 run with tool 1, moves 3 to 5 with tool 2.
                session.Settings.StopConditions = new SimulationConditionsType { Enabled = true, CheckToolNoValue = true, ToolNoValue = 2 };
                session.Do(player => player.Regulator.Speed = 1);
                session.Do(player => player.Play());
                // Index 3 is the first move run with tool 2.
                Assert.Equal(3, session.Position.Index);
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

                // Only the operation change at position 3 gets a bookmark, and the earlier run
                // without bookmarks leaves none behind.
                Assert.Equal(new[] { session.At(3) }, session.Simulation.BookmarkRegister.Bookmarks.Keys);
            }
        }

        /// <summary>
        /// A stop asked for by a popin job that runs inside the play ends the play, also when a
        /// later popin job runs after it.
        /// </summary>
        [Fact]
        public void AStopBeforeALaterPopinJobStillEndsThePlay()
        {
            using (var session = new PlaybackStream().Feed())
            using (var gate = new ManualResetEventSlim())
            {
                var before = session.Steps.Count;
                // The first job holds the player thread until the play and its popin job are
                // queued.
                session.Player.PerformAction(true, () => gate.Wait());
                session.Player.Play();
                // The popin job requests a stop, then changes the regulator, which is the later
                // popin work that follows the stop.
                session.Player.PerformPopInActionIfRequired(() =>
                {
                    session.Player.RequestStop();
                    session.Player.ChangeRegulator(session.Player.Regulator);
                });
                gate.Set();
                session.Do(player => { });
                // The play raised no step at all.
                Assert.Equal(before, session.Steps.Count);
            }
        }

        [Fact]
        public void AJumpAfterTheQueueWasStoppedAndResumedDoesNotWaitForTheThreadThatLeft()
        {
            using (var session = new PlaybackStream().Feed())
            using (var stopped = new ManualResetEventSlim())
            {
                Thread playerThread = null;
                // The queued action records its own thread, stops the queue from inside it and
                // signals. Joining that thread afterwards confirms it has exited before the queue
                // is resumed.
                session.Player.PerformAction(true, () => { playerThread = Thread.CurrentThread; session.Player.StopQueue(); stopped.Set(); });
                Assert.True(stopped.Wait(TimeSpan.FromSeconds(30)));
                playerThread.Join();
                session.Player.ResumeQueue();

                // The jump runs on a background thread with a timeout, so a jump that waits for
                // the old thread fails the test instead of hanging it.
                var jump = new Thread(() => session.Player.JumpTo(session.At(4), false)) { IsBackground = true };
                jump.Start();
                Assert.True(jump.Join(TimeSpan.FromSeconds(30)));
                Assert.Equal(session.At(4), session.Position);
            }
        }
    }

    /// <summary>
    /// Test classes marked with this collection share it and run one at a time, not in parallel.
    /// </summary>
    [CollectionDefinition(nameof(PlaybackStream))]
    public class PlaybackCollection
    {
    }
}
