/*
 * Walks all verify operations asynchronously and collects toolpath statistics: rapid and feed
 * lengths and times, both in total and per operation, and the bounding box of all move positions.
 * The outer class creates a Walk for the settings and starts walking as soon as it is constructed.
 * For each walk, SetUpAsync resets its state, OperationBeginAsync runs at the start of each
 * operation and ProcessMoveAsync runs for each move. Complete then publishes the bounding box.
 * Lengths are measured between consecutive moves of the same operation, so the first move of an
 * operation adds only to the bounding box.
 */
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using MeldeRix.Util.AsyncOperationWalker;
using MeldeRix;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using VELDEREL.Model;

namespace UBVS.Model
{
    public class VerifyOperationToolpathInfo : TypedAsyncOperationWalker<VerifyOperation, VerifyMove, OperationWalkerSettings<VerifyOperation, VerifyMove>, VerifyOperationToolpathInfo.Walk, IVerifyToolpathInfo>
    {
        public VerifyOperationToolpathInfo(MySettings settings)
            : base(settings)
        {
            // Starts the walk from the constructor, so statistics begin accumulating as soon as
            // the object exists.
            this.Start(null);
        }

        protected override Walk CreateTypedWalk(OperationWalkerSettings<VerifyOperation, VerifyMove> settings)
        {
            return new Walk(settings);
        }

        public class MySettings : OperationWalkerSettings<VerifyOperation, VerifyMove>
        {
            public MySettings(IOperationList<VerifyOperation, VerifyMove> operationList, IExceptionHandler exceptionHandler)
                : base(operationList, exceptionHandler, 1)
            {
            }
        }

        /// <summary>
        /// Holds the results of a single walk; the totals such as TotalLength and FeedTime come
        /// from the base class, and this class adds the per-operation lists and flags.
        /// </summary>
        public class Walk : ToolpathInfoBase<VerifyOperation, VerifyMove>, IVerifyToolpathInfo, IToolpathInfo
        {
            private BoundingBoxCalculator boundingBoxCalculator;

            /// <summary>
            /// Limits exception reports to one per walk; SetUpAsync clears it.
            /// </summary>
            private bool errorReported;

            public Walk(OperationWalkerSettings<VerifyOperation, VerifyMove> settings)
                : base(settings)
            {
            }

            /// <summary>
            /// Indexed by operation index and filled as operations are reached; OpFeedLength,
            /// OpRapidTime and OpFeedTime follow the same layout.
            /// </summary>
            public List<double> OpRapidLength { get; set; }

            public List<double> OpFeedLength { get; set; }

            public List<TimeSpan> OpRapidTime { get; set; }

            public List<TimeSpan> OpFeedTime { get; set; }

            /// <summary>
            /// Set when a measured move has a feed rate of zero, whose time was therefore counted
            /// as zero.
            /// </summary>
            public bool ContainsMoveWithZeroFeedLength { get; private set; }

            public bool ContainsAnyToolContactPoint { get; private set; }

            /// <summary>
            /// Replaces every collection and flag, so running a walk again starts from empty
            /// results instead of adding to the old ones.
            /// </summary>
            public override Task SetUpAsync(CancellationToken token)
            {
                boundingBoxCalculator = new BoundingBoxCalculator();
                errorReported = false;
                ContainsMoveWithZeroFeedLength = false;
                ContainsAnyToolContactPoint = false;
                OpFeedLength = new List<double>();
                OpFeedTime = new List<TimeSpan>();
                OpRapidLength = new List<double>();
                OpRapidTime = new List<TimeSpan>();
                return Task.CompletedTask;
            }

            public override void Complete()
            {
                // Copies the bounding box before base.Complete so the result is in place when
                // completion is signalled.
                TotalBoundingBox = boundingBoxCalculator.BoundingBox;
                base.Complete();
            }

            public override Task ProcessMoveAsync(VerifyOperation operation, int opIdx, VerifyMove move, int moveIdx, CancellationToken token)
            {
                // Appends one zeroed entry when an operation index is first seen, so the four
                // per-operation lists stay the same length and can be indexed by opIdx.
                if (opIdx >= OpFeedLength.Count)
                {
                    OpFeedLength.Add(0);
                    OpFeedTime.Add(TimeSpan.Zero);
                    OpRapidLength.Add(0);
                    OpRapidTime.Add(TimeSpan.Zero);
                }

                if (moveIdx > 0)
                {
                    try
                    {
                        var previous = operation[moveIdx - 1];
                        if (previous.MoveData.HasValue && move.MoveData.HasValue)
                        {
                            // The length is measured from the previous move of the same operation
                            // to this move.
                            var length = ToolpathGeometry.GetLength(previous, move, operation.OperationInfo, false);
                            var feed = move.MoveData.Value.CNCData.FeedRate;
                            TimeSpan duration;
                            if (feed == 0)
                            {
                                duration = TimeSpan.FromMinutes(0);
                                ContainsMoveWithZeroFeedLength = true;
                            }
                            else
                            {
                                // Feed rate is in length units per minute: a 50-unit move at feed
                                // 200 takes 0.25 minutes, which is 15 seconds.
                                duration = TimeSpan.FromMinutes(length / feed);
                            }

                            // Rapid moves add to the rapid totals and every other move adds to the
                            // feed totals; both add to the overall totals.
                            if (move.Flags.HasFlag(MoveFlags.Rapid))
                            {
                                RapidLength += length;
                                RapidTime += duration;
                                OpRapidLength[opIdx] += length;
                                OpRapidTime[opIdx] += duration;
                            }
                            else
                            {
                                FeedLength += length;
                                FeedTime += duration;
                                OpFeedLength[opIdx] += length;
                                OpFeedTime[opIdx] += duration;
                            }

                            TotalLength += length;
                            TotalTime += duration;

                            // Checked only for moves that were measured, so the first move of an
                            // operation and moves following one without MoveData are not checked.
                            if (!ContainsAnyToolContactPoint && move.MoveData.Value.CNCData.ToolContactPoint.HasValue)
                            {
                                ContainsAnyToolContactPoint = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the first failing move of a walk is reported; later failures are
                        // skipped without a report, and the walk goes on.
                        if (!errorReported)
                        {
                            ExceptionHandler.GlobalInstance.ReportException(new MeldeRix.Exceptions.ErrorOnMoveException(operation.OperationInfo.OperationNo, moveIdx + 1, ex));
                            errorReported = true;
                        }
                    }
                }
                // Runs outside the try and regardless of moveIdx, so every move with a position,
                // including the first one, widens the bounding box.
                var position = VerifyMoveUtil.GetPositionInWCS(operation, move);
                if (position.HasValue)
                {
                    boundingBoxCalculator.Add(position.Value);
                }
                return Task.CompletedTask;
            }

            /// <summary>
            /// A tool change delay counts only when the operation has a tool, has tool-change data
            /// and its ToolChangeState is true.
            /// </summary>
            public override Task OperationBeginAsync(VerifyOperation operation, int opIdx, CancellationToken token)
            {
                if (operation.Tool.HasValue)
                {
                    if (operation.ToolChange.HasValue)
                    {
                        if (operation.ToolChange.Value.ToolChangeState)
                        {
                            var toolChangeDelay = operation.ToolChange.Value.ToolChangeDelay;
                            // The delay is added to the overall FeedTime and TotalTime but not to
                            // the per-operation time lists.
                            FeedTime += toolChangeDelay;
                            TotalTime += toolChangeDelay;
                        }
                    }
                }
                return Task.CompletedTask;
            }
        }
    }
}
