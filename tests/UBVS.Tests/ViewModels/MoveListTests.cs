/*
 * Builds move-list and move-info view models on the UbvsDataModel of a fed PlaybackStream. A
 * verification's move list offers four move columns in a fixed order, all checked, and move info
 * shows the operation, tool and position of the move the player stands on after a jump.
 */
using System;
using System.Linq;
using UBVS.Model;
using UBVS.Tests.Model;
using UBVS.ViewModels;
using Xunit;

namespace UBVS.Tests.ViewModels
{
    [Collection(nameof(PlaybackStream))]
    public class MoveListTests
    {
        [Fact]
        public void AVerifyMoveListOffersTheMoveColumnsInOrderAllChecked()
        {
            using (var playback = new PlaybackStream().Feed())
            {
                var list = new MoveListViewModel(new UbvsDataModel(playback.Player, playback.Simulation, playback.Parameters));

                Assert.Equal(new[] { "Type", "FeedRate", "MoveLength", "MachiningTime" }, list.Columns.Select(c => c.Definition.PropertyName));
                // Each column's Position equals its index in the list.
                Assert.Equal(new[] { 0, 1, 2, 3 }, list.Columns.Select(c => c.Position));
                Assert.All(list.Columns, c => Assert.True(c.IsChecked));
            }
        }

        [Fact]
        public void MoveInfoShowsTheMoveThePlayerStandsOn()
        {
            using (var playback = new PlaybackStream().Feed())
            {
                var info = new MoveInfoViewModel(new UbvsDataModel(playback.Player, playback.Simulation, playback.Parameters));
                // Index 4 is the fifth move overall; with three moves per operation that is the
                // second move of operation 2, whose X is 40.
                playback.Do(player => player.JumpTo(playback.At(4), true));

                // Invalidate makes the view model read the player's new move; the values below are
                // checked after it.
                info.Invalidate();

                Assert.Equal(new[] { "2", "Op2", "2", "40.000, 0.000, 10.000" }, new[] { info.Model.OperationNumber, info.Model.OperationName, info.Model.Tool, info.Model.ToolPosition });
            }
        }
    }
}
