/*
 * Walks operations and exposes toolpath totals through IToolpathInfo. The boundary box, length and
 * time totals have protected setters for derived walkers to fill, and Complete only marks the walk
 * as finished. Move and operation counts and tool colors are read directly from the walker
 * settings' operation list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeRix;
using MeldeRix.Util;
using MeldeRix.Util.AsyncOperationWalker;

namespace VELDEREL.Model
{
    public class ToolpathInfoBase<TOperation, TMove> : OperationWalk<TOperation, TMove>, IToolpathInfo
        where TOperation : IOperation<TMove>
        where TMove : IMove
    {
        public ToolpathInfoBase(OperationWalkerSettings<TOperation, TMove> settings) : base(settings)
        {
        }

        public override void Complete()
        {
            this.IsComplete = true;
        }

        public BoundingBoxf TotalBoundingBox { get; protected set; }

        public double RapidLength { get; protected set; }

        public double FeedLength { get; protected set; }

        public double TotalLength { get; protected set; }

        public TimeSpan RapidTime { get; protected set; }

        public TimeSpan FeedTime { get; protected set; }

        public TimeSpan TotalTime { get; protected set; }

        public bool IsComplete { get; private set; }

        public int TotalOperationCount => this.Settings.OperationList.Count;

        /// <summary>
        /// When NumMoves formats as 0 or 1, the count is instead summed from each operation's
        /// motion selection, which casts the list to IReadOnlyList of Operation; any other value is
        /// returned directly.
        /// </summary>
        public int TotalMoveCount => (($"{this.Settings.OperationList.NumMoves}" == "0")||($"{this.Settings.OperationList.NumMoves}" == "1"))?
            ((IReadOnlyList<Operation<TMove>>)this.Settings.OperationList).Select(x => x._motions.Selection.Count).Sum()
            :this.Settings.OperationList.NumMoves;

        public Optional<ToolColorInfo> GetToolColorIndex(int operationIdx)
        {
            // An operation without a tool gives None; otherwise the tool's id is looked up in the
            // list's ToolColorIndex.
            return this.Settings.OperationList[operationIdx].Tool.Select<ToolColorInfo>(tool => new ToolColorInfo(tool.ToolId, this.Settings.OperationList.ToolColorIndex[tool.ToolId]));
        }

        public TimeSpan GetElapsedTime(int operationIdx, int moveIdx)
        {
            return TimeSpan.FromSeconds(0.0);
        }
    }
}
