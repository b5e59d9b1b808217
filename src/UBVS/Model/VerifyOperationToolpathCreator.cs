/*
 * Turns the moves of in-memory verify operations into toolpath geometry for display: polylines per
 * move, single geometry objects, points and tool orientations. Each method looks up the operation
 * by index and reads moves by index. Moves without MoveData give None, so callers get one slot per
 * requested move. The async methods compute their whole result before returning and wrap it in a
 * completed task. The wire-holder flag and the arc tolerance set at construction apply to every
 * query.
 */
using MeldeRix;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace UBVS.Model
{
    public class VerifyOperationToolpathCreator : IToolpathCreator, IToolpathLineCreator, IToolpathPointCreator, IToolpathVectorCreator, IToolpathWireVectorCreator, IQuickVerifyCreator
    {
        private readonly IOperationList<VerifyOperation, VerifyMove> operations;
        private readonly bool isUpperWireHolder;
        private readonly float arcInterpolationTolerance;

        public VerifyOperationToolpathCreator(IOperationList<VerifyOperation, VerifyMove> operations, bool isUpperWireHolder, float arcInterpolationTolerance)
        {
            this.isUpperWireHolder = isUpperWireHolder;
            this.operations = operations;
            this.arcInterpolationTolerance = arcInterpolationTolerance;
        }

        /// <summary>
        /// Returns one entry per move from fromMoveIdx + 1 to toMoveIdx. For example, from 3 and to
        /// 5 gives entries for moves 4 and 5, each paired with its predecessor (3 and 4). If to
        /// equals from, the array is empty.
        /// </summary>
        public Task<Optional<Vectorf[]>[]> GetPolylinesAsync(int opIdx, int fromMoveIdx, int toMoveIdx, bool isToolContactPoint, CancellationToken cancellationToken)
        {
            var operation = operations[opIdx];
            // Everything is evaluated by ToArray before Task.FromResult, so a cancellation throws
            // from this call itself rather than yielding a cancelled task.
            return Task.FromResult(operation.Skip(fromMoveIdx + 1).Take(toMoveIdx - fromMoveIdx).Select((toMove, idx) =>
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // idx counts from 0 within the skipped sequence, so fromMoveIdx + idx is
                        // always the move just before toMove.
                        var fromMove = operation[fromMoveIdx + idx];
                        if (!((fromMove.MoveData.HasValue) && (toMove.MoveData.HasValue)))
                            return Optional.None<Vectorf[]>();

                        var interpolator = new VerifyMoveInterpolator(fromMove, toMove, fromMoveIdx == toMoveIdx);

                        // A linear move uses one segment, so its polyline is just the start point
                        // and the end point; circular moves are split according to
                        // arcInterpolationTolerance.
                        var numArcSegments = 1;
                        if (toMove.Flags.HasFlag(MoveFlags.CircularMove))
                        {
                            numArcSegments = interpolator.GetNumArcSegments(arcInterpolationTolerance, false);
                        }
                        // Starts with the from-move so the polyline begins at the previous
                        // position, followed by the interpolated points up to toMove.
                        var polyline = new VerifyMove[] { fromMove }.Concat(interpolator.GetInterpolatedMoves(numArcSegments));
                        return isToolContactPoint
                            ? Optional.Some(polyline.Select(move => ToolpathGeometry.GetToolContactPoint(move, operation.OperationInfo, isUpperWireHolder)).ToArray())
                            : Optional.Some(polyline.Select(move => ToolpathGeometry.GetPosition(move, operation.OperationInfo, isUpperWireHolder)).ToArray());
                    }).ToArray());
        }

        /// <summary>
        /// Reads the move at toMoveIdx - 1, so toMoveIdx must be at least 1; it returns None when
        /// either move lacks MoveData.
        /// </summary>
        public Optional<Geometry3d> GetGeometry(int opIdx, int toMoveIdx, bool isToolContactPoint)
        {
            var operation = operations[opIdx];
            var fromMove = operation[toMoveIdx - 1];
            var toMove = operation[toMoveIdx];

            return (fromMove.MoveData.HasValue && toMove.MoveData.HasValue)
                ? (Optional<Geometry3d>)ToolpathGeometry.GetGeometry(fromMove, toMove, operation.OperationInfo, isUpperWireHolder, isToolContactPoint)
                : Optional.None<Geometry3d>();
        }

        /// <summary>
        /// The range is inclusive at both ends: from 2 and to 4 gives the positions of moves 2, 3
        /// and 4.
        /// </summary>
        public Task<Optional<Vectorf>[]> GetPointsAsync(int opIdx, int fromMoveIdx, int toMoveIdx, CancellationToken cancellationToken)
        {
            return Task.FromResult(operations[opIdx].Skip(fromMoveIdx).Take(toMoveIdx - fromMoveIdx + 1).Select((move, idx) =>
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    return move.MoveData.HasValue
                        ? Optional.Some(ToolpathGeometry.GetPosition(move, operations[opIdx].OperationInfo, isUpperWireHolder))
                        : Optional.None<Vectorf>();
                }).ToArray());
        }

        /// <summary>
        /// Gives None for moves that have a LatheMatrix, as well as for moves without MoveData; the
        /// range is inclusive like GetPointsAsync.
        /// </summary>
        public Task<Optional<Vectorf>[]> GetOrientationsAsync(int opIdx, int fromMoveIdx, int toMoveIdx, CancellationToken cancellationToken)
        {
            return Task.FromResult(operations[opIdx].Skip(fromMoveIdx).Take(toMoveIdx - fromMoveIdx + 1).Select((move, idx) =>
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    return move.MoveData.HasValue && move.LatheMatrix == null
                        ? Optional.Some(ToolpathGeometry.GetOrientation(move, false))
                        : Optional.None<Vectorf>();
                }).ToArray());
        }

        /// <summary>
        /// Returns true whatever the indices are.
        /// </summary>
        public bool HasFinished(int operationIdx, int moveIdx)
        {
            return true;
        }
    }
}
