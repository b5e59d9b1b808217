using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MeldeRix;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using UBVS.Model;
using UBVS.Model.SimStreamData;
using UBVS.ViewModels.MoveList.Columns;
using UBVS.WpfUtils;

namespace UBVS.ViewModels
{
    /// <summary>
    /// The move list: its selectable columns for the kind of simulation, rebuilt on Invalidate, and
    /// its rows.
    /// </summary>
    public class MoveListViewModel : ViewModelBase
    {
        private readonly UbvsDataModel data;

        public MoveListViewModel(UbvsDataModel data)
        {
            this.data = data;
            // The rows are read again once the stream has sent everything.
            data.player.DataStreamFinished += (sender, e) => OnPropertyChanged(nameof(Operations));
            Invalidate();
        }

        public ObservableCollection<SelectableMoveColumnViewModel> Columns { get; } = new ObservableCollection<SelectableMoveColumnViewModel>();

        public void Invalidate()
        {
            var dataProvider = data.DataProvider;
            var columns = data.IsMachineSimulation || data.IOFFlavour
                ? MachineMoveParts.GetColumns(dataProvider.IOFData.ManualControlAxes, Optional.None<System.Collections.Generic.List<string>>(), data.IOFFlavour)
                : VerifyMoveParts.GetColumns();
            Columns.Clear();
            foreach (var column in columns.Select((definition, position) => new SelectableMoveColumnViewModel(definition, position)))
                Columns.Add(column);
            OnPropertyChanged(nameof(Operations));
        }

        /// <summary>
        /// The rows: the operations the stream has sent when read, each with its moves, whose parts
        /// are made when the moves are read.
        /// </summary>
        public IReadOnlyList<IOperationViewModel> Operations
        {
            get
            {
                var operations = data.simulation.Operations;
                var lengths = new MoveLengthResults(operations);
                return operations.Select((operation, idx) => (IOperationViewModel)new OperationViewModel(idx, operation.OperationInfo, operation.Select((move, index) =>
                {
                    var position = SimulationPosition.FromIndex(operations, operations.GetGlobalMoveIndex(idx, index));
                    return (IMoveViewModel)new MoveViewModel(position.Index, idx, GetMoveParts(operation, move, position, lengths));
                }))).ToList();
            }
        }

        /// <summary>
        /// The parts of a move as the kind of simulation says: the axis values a machine (or IOF)
        /// move reaches, the upper and lower wire positions of a wire operation's move, else the
        /// tool position in the WCS; with the move's type, feed rate, and its length and machining
        /// time from the end of the move before it.
        /// </summary>
        private MovePartsBase GetMoveParts(IOperation<IMove> operation, IMove move, SimulationPosition position, MoveLengthResults lengths)
        {
            MovePartsBase parts;
            if (data.IsMachineSimulation || data.IOFFlavour)
            {
                parts = new MachineMoveParts { MoveNumber = (position.Index + 1).ToString(), Axes = ((MachineMove)move).Segments.LastOrDefault()?.AxisValues.Select(x => (float?)x.Value).ToArray() };
            }
            else if (((VerifyOperation)operation).Tool.Has(x => x.Type == UBVSToolType.Wire))
            {
                Vectorf upper = ((VerifyMove)move).GetPosition(true), lower = ((VerifyMove)move).GetPosition(false);
                parts = new VerifyWireMoveParts { UpperX = upper.X, UpperY = upper.Y, UpperZ = upper.Z, LowerX = lower.X, LowerY = lower.Y, LowerZ = lower.Z };
            }
            else
            {
                var toolPosition = VerifyMoveUtil.GetPositionInWCS((VerifyOperation)operation, (VerifyMove)move).GetValueOrDefault();
                parts = new VerifyMoveParts { X = toolPosition?.X, Y = toolPosition?.Y, Z = toolPosition?.Z };
            }
            var start = lengths.GetResult(position.GoToInterpolationFactor(0));
            var end = lengths.GetResult(position);
            parts.Type = TypeToText.MoveTypeToText(move.Flags.HasFlag(MoveFlags.Rapid), move.Flags.HasFlag(MoveFlags.CircularMove), move.Flags.HasFlag(MoveFlags.IsThreadMove), (move.MoveInfo as WelrivikMoveInfo)?.moveLabel ?? "");
            parts.FeedRate = (move as VerifyMove)?.MoveData.Select(x => (float?)x.CNCData.FeedRate).GetValueOrDefault();
            parts.MoveLength = (float)(end.ElapsedLength - start.ElapsedLength);
            parts.MachiningTime = end.ElapsedTime - start.ElapsedTime;
            return parts;
        }
    }
}
