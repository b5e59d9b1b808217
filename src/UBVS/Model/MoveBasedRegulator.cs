/*
 * Paces a simulation by moves. Each Regulate call measures how far the position advanced and adds
 * that to a flush buffer. It flushes and renders when buffer size or timing calls for it, then
 * yields until wall-clock time reaches the target time for the moves done. Last, it picks the next
 * position. A speed change only sets a flag, and the next Regulate flushes, renders and recomputes
 * rates in UpdateValues. Flush and Render time themselves per move, and those averages predict
 * whether the next flush or frame fits the time budget.
 */
using MeldeRix;
using System;
using System.Threading;

namespace UBVS.Model
{
    public class MoveBasedRegulator : Regulator
    {
        private readonly ISimStreamParameterAdapter parameters;
        private readonly IOperationList<IOperation<IMove>, IMove> operationList;
        private readonly IMoveInterpolation interpolation;
        private SimulationPosition previousPosition;
        private float maxLength;
        private float maxAngle;

        /// <summary>
        /// Target rates derived from Speed in UpdateValues and recomputed after every speed change.
        /// </summary>
        public double movesPerSecond;
        public double framePerSecond;

        private double millisecondsPerMove;
        private double millisecondsPerFrame;

        /// <summary>
        /// Start of the current target timeline: the moves since this point times
        /// millisecondsPerMove give the time those moves should be reached.
        /// </summary>
        private long lastSetValueTimeStamp;
        private double movesSinceLastSetValues;
        
        private long lastRendered;
        private double flushingTimePerMove_avg;
        private double flushingTimePerMove_count;
        private double renderingTimePerMove_avg;
        private double renderingTimePerMove_count;

        private long lastRegulateTimeStamp;
        private double moveTime_avg;
        private double moveTime_count;
        private double frameTime_avg;
        private double frameTime_count;

        /// <summary>
        /// Fractional moves advanced but not flushed, and moves flushed but not rendered. Flush
        /// shifts the first into the second, and Render clears the second.
        /// </summary>
        private double movesInBuffer;
        private double movesInRenderingBuffer;

        private bool setValues;

        private const double
            MOVES_PER_SECOND_REGULATION_LOWER_LIMIT = 1500;
        private const int
            limit_averageMoveRate = 20,
            limit_averageFrameRate = 10;

        public MoveBasedRegulator(ISimStreamParameterAdapter parameters, IOperationList<IOperation<IMove>, IMove> operationList, IMoveInterpolation interpolation)
        {
            this.parameters = parameters;
            this.interpolation = interpolation;
            this.operationList = operationList;
            // Marks the rates as pending, so the first Regulate call computes them.
            OnSpeedChanged();
        }

        public double GetMoveRate()
        {
            var avg = moveTime_avg;
            // moveTime_avg is the milliseconds between Regulate calls, so 1000 divided by it gives
            // moves per second; for example, 4 ms gives 250. With no sample yet it returns 0
            // instead of dividing by zero.
            return avg != 0 ? 1000 / avg : 0;
        }

        public double GetFrameRate()
        {
            var avg = frameTime_avg;
            return avg != 0 ? 1000 / avg : 0;
        }

        protected override void OnInit(SimulationPosition startingPos)
        {
            movesInBuffer = 0;
            movesInRenderingBuffer = 0;
            flushingTimePerMove_avg = 0;
            flushingTimePerMove_count = 0;
            renderingTimePerMove_avg = 0;
            renderingTimePerMove_count = 0;
            lastRendered = 0;

            lastRegulateTimeStamp = 0;
            moveTime_count = 0;
            moveTime_avg = 0;
            frameTime_avg = 0;
            frameTime_count = 0;

            previousPosition = startingPos;
            UpdateValues();
        }

        protected override void OnSpeedChanged()
        {
            // Only sets a flag. The next Regulate call applies it, and the flag also ends a
            // running throttle loop early.
            setValues = true;
        }

        public override MeldeRix.Util.Optional<SimulationPosition> Regulate(SimulationPosition currentPosition, bool fastForward, bool IsComplete, bool gpuSim)
        {
            double previousInd = 0;
            if (previousPosition != null)
                previousInd = previousPosition.Index - 1 + previousPosition.InterpolationFactor;

            double deltaIndex = currentPosition.Index - 1 + currentPosition.InterpolationFactor - previousInd;
            movesSinceLastSetValues += deltaIndex;
            movesInBuffer += deltaIndex;

            //Flush once the buffer exceeds the configured share of all moves; GPU fast forward flushes only when the whole toolpath is buffered.
            var autoFlushPercent = UbvsIniParams.AutoFlushPercent;
            if (gpuSim & fastForward)
                autoFlushPercent = 100;
            if (movesInBuffer > operationList.NumMoves * autoFlushPercent / 100)
                Flush();

            if (setValues)
            {
                // Pending moves are flushed and rendered before UpdateValues restarts the timeline
                // and clears the averages.
                Flush();
                Render();
                UpdateValues();
            }

            var currentTimeStamp = ElapsedMilliseconds;

            if (!fastForward)
            {
                // Time at which the moves since the last speed change should be reached; for
                // example, 300 moves at 2 ms from a start of 1000 gives 1600.
                var regulatedSimulationTimeStamp = movesSinceLastSetValues * millisecondsPerMove + lastSetValueTimeStamp;

                var affectToRenderBuffer = (movesInRenderingBuffer + movesInBuffer) * renderingTimePerMove_avg;
                // Renders when the time since the last frame plus the predicted cost of rendering
                // all buffered moves would exceed the frame interval.
                if (currentTimeStamp - lastRendered + affectToRenderBuffer > millisecondsPerFrame)
                {
                    Render();
                    currentTimeStamp = ElapsedMilliseconds;
                }

                var affectToBuffer = movesInBuffer * flushingTimePerMove_avg;
                // Flushes only while the predicted flush cost still finishes before the target
                // time.
                if (currentTimeStamp + affectToBuffer < regulatedSimulationTimeStamp)
                {
                    Flush();
                    currentTimeStamp = ElapsedMilliseconds;
                }

                //Regulate Speed
                while ((regulatedSimulationTimeStamp) - currentTimeStamp >= limit_averageFrameRate &&
                                !IsStopRequested && !setValues)
                {
                    // Yields while at least 10 ms ahead of the target; a stop request or a pending
                    // speed change ends the wait early.
                    Thread.Yield();
                    currentTimeStamp = ElapsedMilliseconds;
                }
            }

            var deltaT = currentTimeStamp - lastRegulateTimeStamp;
            // Running average whose divisor grows by one per sample up to 20. The first sample
            // sets the average, and later ones move it by one twentieth of the difference.
            moveTime_avg += (deltaT - moveTime_avg) / Math.Min(++moveTime_count, limit_averageMoveRate);
            lastRegulateTimeStamp = currentTimeStamp;

            previousPosition = currentPosition;
            maxLength = parameters.GetInterpolationMaxLength();
            maxAngle = 1f;
            // A factor of 1 marks a completed move, so it steps to the next move; any other factor
            // finishes the current move at factor 1. IsComplete chooses between the two Next
            // overloads.
            var next = currentPosition.InterpolationFactor == 1
                ? (IsComplete ? currentPosition.Next() : currentPosition.Next(500))
                : MeldeRix.Util.Optional.Some(currentPosition.GoToInterpolationFactor(1));
            if (parameters.IsInterpolationEnabled())
            {
                next = next.Select(x => GetNextInterpolationStep(currentPosition, x, this.maxLength, this.maxAngle));
            }
            return next;
        }

        private SimulationPosition GetNextInterpolationStep(SimulationPosition currentPosition, SimulationPosition nextFullStep, float maxLength, float maxAngle)
        {
            if (interpolation.CanInterpolate(nextFullStep.OperationIndex, nextFullStep.MoveIndex))
            {
                var numSteps = interpolation.GetNumInterpolationSteps(nextFullStep.OperationIndex, nextFullStep.MoveIndex, maxLength, maxAngle);
                // A factor of 1 means the previous move is finished, so the new move counts from
                // 0.
                var currentInterpolationFactor = currentPosition.InterpolationFactor == 1 ? 0 : currentPosition.InterpolationFactor;
                var newFactor = Math.Min(1, currentInterpolationFactor + 1f / numSteps);
                // Values within 1e-5 of 1 snap to 1. Three steps of 1/3 therefore end exactly at
                // 1, and the following call moves on to the next move.
                return nextFullStep.GoToInterpolationFactor(MeldeRix.Util.MathUtil.IsEq(newFactor, 1, (float)1e-5) ? 1 : newFactor);
            }
            return nextFullStep;
        }

        protected override void Render()
        {
            if (movesInRenderingBuffer + movesInBuffer > 0)
            {
                var startTimeStamp = ElapsedMilliseconds;
                // Flushing first moves pending moves into the rendering buffer, so the division
                // below covers every move this frame draws.
                Flush();
                base.Render();
                var endTimeStamp = ElapsedMilliseconds;

                var dt = (endTimeStamp - startTimeStamp) / movesInRenderingBuffer;
                renderingTimePerMove_avg += (dt - renderingTimePerMove_avg) / Math.Min(++renderingTimePerMove_count, limit_averageFrameRate);
                movesInRenderingBuffer = 0;

                var dtRendered = endTimeStamp - lastRendered;
                frameTime_avg += (dtRendered - frameTime_avg) / Math.Min(++frameTime_count, limit_averageMoveRate);
                lastRendered = endTimeStamp;
            }
        }

        protected override void Flush()
        {
            if (movesInBuffer > 0)
            {
                var startTimeStamp = ElapsedMilliseconds;
                base.Flush();
                // Flush cost per move, averaged over up to 10 samples, which Regulate uses to
                // predict whether a flush fits before the target time.
                var dt = (ElapsedMilliseconds - startTimeStamp) / movesInBuffer;
                flushingTimePerMove_avg += (dt - flushingTimePerMove_avg) / Math.Min(++flushingTimePerMove_count, limit_averageFrameRate);
                movesInRenderingBuffer += movesInBuffer;
                movesInBuffer = 0;
            }
        }

        private void UpdateValues()
        {
            setValues = false;

            // Short toolpaths scale both move-rate limits down; for example, 750 moves gives 0.5,
            // and 1500 or more uses the full limits.
            var moveCountFactor = Math.Min(operationList.NumMoves / MOVES_PER_SECOND_REGULATION_LOWER_LIMIT, 1);

            var moveMinLimit = UbvsIniParams.MinSpeedMovesPerSecond * moveCountFactor;
            var moveMaxLimit = UbvsIniParams.MaxSpeedMovesPerSecond * moveCountFactor;

            var triangulationMinLimit = UbvsIniParams.MinSpeedTriangulationRate;
            var triangulationMaxLimit = UbvsIniParams.MaxSpeedTriangulationRate;

            maxLength = parameters.GetInterpolationMaxLength();
            maxAngle = 1f;

            // Speed is squared for moves and linear for frames. Speed 0.5 gives the minimum plus a
            // quarter of the range for moves, and plus half the range for frames.
            movesPerSecond = moveMinLimit + (Speed * Speed * (moveMaxLimit - moveMinLimit));
            framePerSecond = triangulationMinLimit + (Speed * (triangulationMaxLimit - triangulationMinLimit));

            millisecondsPerFrame = 1000 / framePerSecond;
            millisecondsPerMove = 1000 / movesPerSecond;

            movesSinceLastSetValues = 0;
            lastSetValueTimeStamp = ElapsedMilliseconds;

            //Reset average measurements
            moveTime_count = 0;
            // Rate measurements taken at the previous speed are dropped.
            moveTime_avg = 0;
            frameTime_avg = 0;
            frameTime_count = 0;
        }
    }
}
