/*
 * Turns one simulated machine move into an ordered list of label and value pairs for display or
 * inspection. The constructor uses the simulation position's operation and move indices to pick
 * the operation and its move, and passes that move to the base class. GetKeyValuePairs yields the
 * inherited scalar values first, then one entry per key of the operation's dictionaries, then
 * numbered entries for each per-move command list, then single-string summaries. The private
 * Format overloads render axis values, collision pairs, thread commands and RTCP info as text, and
 * the string overload joins items with ", ".
 */
namespace UBVS.Model.ATF
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using MeldeRix;
    using UBVS.Model;

    public class MachineMoveInfoCreator : MoveInfoCreatorBase
    {
        private readonly MachineMove move;
        private readonly MachineOperation operation;

        /// <summary>
        /// The move is looked up inline for the base call because fields can only be assigned after
        /// it runs. Both lookups use the same operation and move indices, so the base and this
        /// class describe the same move.
        /// </summary>
        public MachineMoveInfoCreator(SimulationPosition simulationPosition, IOperationList<MachineOperation, MachineMove> operations)
            : base(simulationPosition, operations[simulationPosition.OperationIndex][simulationPosition.MoveIndex])
        {
            this.operation = operations[simulationPosition.OperationIndex];
            this.move = operation[simulationPosition.MoveIndex];
        }

        /// <summary>
        /// This is a lazy iterator, so each property is read only when enumeration reaches its
        /// yield. The order of the yields is the order in which entries come out.
        /// </summary>
        protected override IEnumerable<(string, object)> GetKeyValuePairs()
        {
            yield return new ValueTuple<string, object>(nameof(this.Move), this.Move);
            yield return new ValueTuple<string, object>(nameof(this.InterpolationFactor), this.InterpolationFactor);
            yield return new ValueTuple<string, object>(nameof(this.IsInterpolatedPosition), this.IsInterpolatedPosition);

            yield return new ValueTuple<string, object>(nameof(this.MoveIndex), this.MoveIndex);
            yield return new ValueTuple<string, object>(nameof(this.OperationNumber), this.OperationNumber);
            yield return new ValueTuple<string, object>(nameof(this.OperationIndex), this.OperationIndex);
            yield return new ValueTuple<string, object>(nameof(this.MoveId), this.MoveId);
            yield return new ValueTuple<string, object>(nameof(this.StepNumber), this.StepNumber);
            yield return new ValueTuple<string, object>(nameof(this.StepIndex), this.StepIndex);
            yield return new ValueTuple<string, object>(nameof(this.MoveInfo), this.MoveInfo);
            yield return new ValueTuple<string, object>(nameof(this.ShouldStopForToolInspection), this.ShouldStopForToolInspection);
            yield return new ValueTuple<string, object>(nameof(this.IsCuttingAndCollisionChecking), this.IsCuttingAndCollisionChecking);
            yield return new ValueTuple<string, object>(nameof(this.IsThreadMove), this.IsThreadMove);
            yield return new ValueTuple<string, object>(nameof(this.IsArcMove), this.IsArcMove);
            yield return new ValueTuple<string, object>(nameof(this.IsRapidMove), this.IsRapidMove);

            // Keyed entries are labelled with the dictionary key, as in "Mounts[key]", and follow
            // the dictionary's own enumeration order.
            foreach (var mount in this.Mounts)
            {
                yield return new ValueTuple<string, object>($"{nameof(this.Mounts)}[{mount.Key}]", mount.Value);
            }

            foreach (var entry in this.ToolJobs)
            {
                yield return new ValueTuple<string, object>($"{nameof(this.ToolJobs)}[{entry.Key}]", entry.Value);
            }

            foreach (var entry in this.Transforms)
            {
                yield return new ValueTuple<string, object>($"{nameof(this.Transforms)}[{entry.Key}]", entry.Value);
            }

            foreach (var entry in this.SpindleModes)
            {
                yield return new ValueTuple<string, object>($"{nameof(this.SpindleModes)}[{entry.Key}]", entry.Value);
            }

            // Labels are zero-based, so three segments give "Segments #0" to "Segments #2".
            // Because Segments is a projection, Count() and ElementAt(i) run the Select again on
            // each pass.
            for (int i = 0; i < this.Segments.Count(); ++i)
            {
                yield return new ValueTuple<string, object>($"{nameof(this.Segments)} #{i}", this.Segments.ElementAt(i));
            }

            for (int i = 0; i < this.ClampCommands.Count(); ++i)
            {
                yield return new ValueTuple<string, object>($"{nameof(this.ClampCommands)} #{i}", this.ClampCommands.ElementAt(i));
            }

            // The stock transfer, RTCP info and the axis summaries below each appear as one entry,
            // whether they hold no item or many.
            yield return new ValueTuple<string, object>(nameof(this.StockTransferCommand), this.StockTransferCommand);

            for (int i = 0; i < this.ShortestPathRotationCommands.Count(); ++i)
            {
                yield return new ValueTuple<string, object>($"{nameof(this.ShortestPathRotationCommands)} #{i}", this.ShortestPathRotationCommands.ElementAt(i));
            }

            for (int i = 0; i < this.IgnoredCollisionPairsCommands.Count(); ++i)
            {
                yield return new ValueTuple<string, object>($"{nameof(this.IgnoredCollisionPairsCommands)} #{i}", this.IgnoredCollisionPairsCommands.ElementAt(i));
            }

            for (int i = 0; i < this.ThreadCommands.Count(); ++i)
            {
                yield return new ValueTuple<string, object>($"{nameof(this.ThreadCommands)} #{i}", this.ThreadCommands.ElementAt(i));
            }

            yield return new ValueTuple<string, object>(nameof(this.RapidSpindleAxes), this.RapidSpindleAxes);
            yield return new ValueTuple<string, object>(nameof(this.RapidStreams), this.RapidStreams);
            yield return new ValueTuple<string, object>(nameof(this.UncheckedAxes), this.UncheckedAxes);
            yield return new ValueTuple<string, object>(nameof(this.AxesWithDisabledWarnings), this.AxesWithDisabledWarnings);

            yield return new ValueTuple<string, object>(nameof(this.RtcpInfo), this.RtcpInfo);
        }

        /// <summary>
        /// MaxLength and axis values use the N4 format, so in an English culture the axis values
        /// X=1.5 and Y=2 render as "[(X=1.5000), (Y=2.0000)]".
        /// </summary>
        public IEnumerable<string> Segments => this.move.Segments
            .Select(x => $"Duration={x.Duration}; MaxLength={x.MaxLength:N4}; AxisValues={Format(x.AxisValues)}");

        public Dictionary<string, string> Mounts => operation.Mounts;

        /// <summary>
        /// Each tool key maps to its target stock id, and GetValueOrDefault supplies the default
        /// when no id is set.
        /// </summary>
        public Dictionary<string, string> ToolJobs => operation.Tools.ToDictionary(
            x => x.Key,
            x => x.Value.TargetStockId.GetValueOrDefault());

        public Dictionary<string, TransformationMatrixManaged> Transforms => operation.Transforms;

        /// <summary>
        /// A null SpindleModes becomes an empty dictionary, so the foreach in GetKeyValuePairs
        /// simply yields no entries.
        /// </summary>
        public Dictionary<string, MeldeRix.Streaming.Model.Enums.SpindleMode> SpindleModes => operation.SpindleModes ?? new Dictionary<string, MeldeRix.Streaming.Model.Enums.SpindleMode>();

        public IEnumerable<string> ClampCommands => this.move.ClampCommands
            .Select(x => $"JawPositions={Format(x.JawPositions)}; SpindleSubtree={x.SpindleSubtree}; State={x.State}");

        /// <summary>
        /// A transfer renders as the quoted source, an arrow, then the quoted target, for example
        /// "\"A\" -&gt; \"B\"".
        /// </summary>
        public string StockTransferCommand => this.move.StockTransferCommand.Select(x => $"\"{x.Source}\" -> \"{x.Target}\"").GetValueOrDefault();

        /// <summary>
        /// The axis names of each rotation command are quoted and joined with ", " after the
        /// "RotationAxis: " prefix, without brackets.
        /// </summary>
        public IEnumerable<string> ShortestPathRotationCommands => move.ShortestPathRotationCommands
            .Select(x => "RotationAxis: " + Format(x.RotationAxis.Select(y => $"\"{y}\"")));

        public IEnumerable<string> IgnoredCollisionPairsCommands => this.move.IgnoredCollisionPairsCommands
            .Select(x => Format(x));

        public IEnumerable<string> ThreadCommands => move.ThreadCommands
            .Select(x => Format(x));

        /// <summary>
        /// These summaries quote the names and join them with ", ", but unlike axis value lists
        /// they get no surrounding brackets.
        /// </summary>
        public string RapidSpindleAxes => Format(move.RapidSpindleAxes.Select(x => $"\"{x}\""));

        public string RapidStreams => Format(move.RapidStreams.Select(x => $"Id={x}"));

        public string UncheckedAxes => Format(move.UncheckedAxes.Select(x => $"\"{x}\""));

        public string AxesWithDisabledWarnings => Format(move.AxesWithDisabledWarnings.Select(x => $"\"{x}\""));

        /// <summary>
        /// Each RtcpInfo inside PostedMoveInfo is formatted by the RtcpInfo overload.
        /// </summary>
        public string RtcpInfo => move.PostedMoveInfo.Select(y => y.RtcpInfo.Select(x => Format(x))).GetValueOrDefault();

        private string Format(MeldeRix.Streaming.Model.AxisValue value) => $"({value.Name}={value.Value:N4})";

        /// <summary>
        /// The brackets mark the list's bounds, so an empty list shows as "[]" rather than as
        /// nothing.
        /// </summary>
        private string Format(IEnumerable<MeldeRix.Streaming.Model.AxisValue> values) => $"[{Format(values.Select(x => Format(x)))}]";

        private string Format(MeldeRix.Streaming.Model.PairAndKindOfIgnorance value) => $"Kind={value.Kind}; ObjectNameOne=\"{value.ObjectNameOne}\"; ObjectNameTwo=\"{value.ObjectNameTwo}\"";

        private string Format(MeldeRix.Streaming.Model.ThreadCommand value) => $"Offset={value.Offset}; Pitch={value.Pitch}; ThreadSpindleAxis=\"{value.ThreadSpindleAxis}\"; ThreadTranslationAxis=\"{value.ThreadTranslationAxis}\"";

        private string Format(MeldeRix.Streaming.Model.RtcpInfo value)
        {
            // The optional RtcpState is turned into its ToString text before it is placed in the
            // summary.
            var rtcpState = value.RtcpState.Select(x => x.ToString()).GetValueOrDefault();
            return $"RtcpState={rtcpState}; RespectRTCPOnDuringRapidMoves={value.RespectRTCPOnDuringRapidMoves}; InfiniteLengthAndAngleChangeLimits={value.InfiniteLengthAndAngleChangeLimits}";
        }

        /// <summary>
        /// This is the shared joiner that every list summary above uses.
        /// </summary>
        private string Format(IEnumerable<string> values) => string.Join(", ", values);
    }
}
