/*
 * Tests the ATF loggers against a played-back session and against a machine simulation built
 * directly, with no player. The sim logger writes one block of "Key: Value" lines per logged step.
 * The cut logger reports a stock compare only when a workpiece was streamed for that stock. Blocks
 * turns the log text back into key/value lists so the tests can check the order and count of keys.
 * Test classes in the PlaybackStream collection do not run in parallel with each other.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using MeldeRix;
using MeldeRix.Simulations;
using UBVS.Model;
using VELDEREL.Model.ATF;
using Xunit;

namespace UBVS.Tests.Model
{
    [Collection(nameof(PlaybackStream))]
    public class AtfSimLoggerTests
    {
        [Fact]
        public void LogsOneBlockPerStepWithTheVerifyMoveKeys()
        {
            using (var session = new PlaybackStream().Feed())
            using (var logger = new AtfSimLogger(session.Data, session.Simulation.Operations))
            {
                // DidStep can carry a null NewPosition, and those events are skipped so only real
                // positions are logged.
                session.Player.DidStep += (s, e) => { if (e.NewPosition != null) logger.LogStep(e.NewPosition); };
                session.Do(player => player.FastForward());

                var blocks = Blocks(logger.GetLog());
                // FastForward from position 0 steps through positions 1 to 5, giving five blocks,
                // and the StepIndex values below confirm they run 1 to 5.
                Assert.Equal(5, blocks.Count);
                Assert.Equal(new[] { "Move", "FeedRate", "ToolInfo", "MoveInfo", "ToolChangeInfo", "OperationInfo" }, blocks[0].Take(6).Select(x => x.Key));
                Assert.Equal(Enumerable.Range(1, 5).Select(x => x.ToString()), blocks.Select(x => x.First(y => y.Key == "StepIndex").Value));
                Assert.Contains("Frames[Stock]", blocks[0].Select(x => x.Key));
                // The log holds one machine position matrix line for each LatheComponents value.
                Assert.Equal(Enum.GetValues(typeof(LatheComponents)).Length, blocks[0].Count(x => x.Key.StartsWith("MachinePos Matrix[")));
            }
        }

        [Fact]
        public void CutLoggerComparesOnlyStocksThatHaveAStreamedWorkpiece()
        {
            using (var session = new PlaybackStream().Feed())
            using (var logger = new AtfCutLogger(session.Simulation.Operations))
            {
                session.Do(player => player.FastForward());
                logger.LogStocks(session.Simulation);
                Assert.Contains("No Workpiece defined - no Compare to STL performed for Stock", logger.GetLog());
            }

            // In this second session the feed is left open, a Stock workpiece is added, and only
            // then are the toolpath and data ended, so the compare has a mesh to use.
            using (var session = new PlaybackStream())
            {
                StreamFixture.Feed(session.Stream, 2, PlaybackStream.MovesPerOperation, false);
                session.Stream.AddWorkpiece(LatheComponents.Stock, new Meshf(), Color.Green);
                session.Stream.EndOfToolpath();
                session.Stream.EndOfWelrivikData();
                session.Do(player => player.FastForward());
                using (var compared = new AtfCutLogger(session.Simulation.Operations))
                {
                    compared.LogStocks(session.Simulation);
                    var log = compared.GetLog();
                    Assert.DoesNotContain("No Workpiece defined", log);
                    Assert.Contains("GougeList", log);
                    Assert.Contains("ExcessList", log);
                }
            }
        }

        [Fact]
        public void LogsTheMachineMoveKeysForAMachineSimulation()
        {
            var data = PlaybackStream.MachineData();
            var simulation = new MachineSimulation(data, new WelrivikSimStreamParameterAdapter(data, false, false));
            using (var logger = new AtfSimLogger(data, simulation.Operations))
            {
                // Positions 1 and 3 are logged directly through SimulationPosition.FromIndex, so
                // exactly two blocks result.
                logger.LogStep(SimulationPosition.FromIndex(simulation.Operations, 1));
                logger.LogStep(SimulationPosition.FromIndex(simulation.Operations, 3));

                var blocks = Blocks(logger.GetLog());
                Assert.Equal(2, blocks.Count);
                Assert.Equal(new[] { "Move", "InterpolationFactor", "IsInterpolatedPosition", "MoveIndex" }, blocks[0].Take(4).Select(x => x.Key));
                // The first segment of step 1 records a one-second move of 10 on X with B
                // unchanged.
                Assert.Equal("Duration=00:00:01; MaxLength=10.0000; AxisValues=[(X=10.0000), (B=0.0000)]", blocks[0].Single(x => x.Key == "Segments #0").Value);
                // Only step 3 logs a clamp command, and its block ends with RtcpInfo.
                Assert.Equal(new[] { "ClampCommands #0" }, blocks[1].Select(x => x.Key).Where(x => x.StartsWith("Clamp")));
                Assert.Equal("RtcpInfo", blocks[1].Last().Key);
            }
        }

        /// <summary>
        /// Blocks splits the log on the dashed separator and each block into lines. Each line is
        /// split at its first ": ", so "StepIndex: 1" gives ("StepIndex", "1"). Blocks with no
        /// lines are dropped. A line without ": " makes Substring throw.
        /// </summary>
        private static List<List<(string Key, string Value)>> Blocks(string log) =>
            log.Split(new[] { "---------------------------------------------" }, StringSplitOptions.None)
                .Select(block => block.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(line => (line.Substring(0, line.IndexOf(": ")), line.Substring(line.IndexOf(": ") + 2))).ToList())
                .Where(block => block.Count > 0).ToList();
    }
}
