/*
 * Paces the simulation by choosing, on each Regulate call, the next position to show: either a
 * whole move or a fraction of it (an interpolation factor between 0 and 1). Regulate gets the
 * elapsed time and length of the current and full moves from the move length calculator. In
 * Machine mode it then sets a real-time target corrected for drift from a reference point; in
 * other modes it turns the remaining length into a target duration. That duration is split into
 * frames at TimeBasedFPS. OnInit must run first to set the reference times and speed factors, and
 * OnSpeedChanged moves the reference point.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MeldeRix;
using MeldeRix.Streaming.Model.MachineTree;
using MeldeRix.Util;
using UBVS.Model;

namespace VELDEREL.Model
{
    /// <summary>
    /// Regulator which allows the simulation at different speed levels between and outside real time.
    /// It allows interpolating a move, to run smooth simulations regardless of FPS.
    /// </summary>
    public sealed class TimeBasedRegulator : Regulator
    {
        private readonly ISimStreamParameterAdapter _parameters;
        private readonly IMoveInterpolation _interpolation;
        /// <summary>
        /// Real and simulated time at the reference point from which drift is measured; set by
        /// OnInit and moved by OnSpeedChanged.
        /// </summary>
        private DateTime _initRealTime;
        private TimeSpan _initSimulationTime;
        /// <summary>
        /// Recorded at the end of every Regulate call so that OnSpeedChanged can restart the drift
        /// measurement from the latest position.
        /// </summary>
        private DateTime _lastRegulateRealTime;
        private TimeSpan _lastRegulateSimulationTime;
        /// <summary>
        /// Number of timed flush-and-render passes in FlushAndWait; divided into
        /// _totalFlushRenderDuration to get the average cost of one pass.
        /// </summary>
        private long _noFlushes;
        private readonly Func<MachineTree> _machineTree;
        private readonly KinematicTree _verifyMachineTree;
        private readonly bool _iofSim;
        private readonly IMoveLengthCalculator<IOperation<IMove>, IMove> _moveLengthCalculator;
        private readonly IOperationList<IOperation<IMove>, IMove> operationList;
        /// <summary>
        /// Fast-forward steps taken since the last Flush; the Flush override sets it back to zero.
        /// </summary>
        private double movesInBuffer;
        /// <summary>
        /// Divisors applied to the length-based speed; they stay 1 unless OnInit computes them from
        /// a kinematic tree or a machine tree.
        /// </summary>
        public double SpeedFactorOfVerifyLengthBased { get; private set; } = 1;
        public double SpeedFactorOfMachineLengthBased { get; private set; } = 1;

        /// <summary>
        /// ApplySpeedFactorForLengthBased sets this back to 2 on every call and raises it only for
        /// high speeds in iofSim mode.
        /// </summary>
        private Double _renderMilisecondsIntervalOfLengthBased = 2.0;  //default 2 mili seconds to refresh render
        /// <summary>
        /// FlushAndRenderForLengthBased waits half of this divided by Speed, e.g. 10 * 0.5 / 0.5 =
        /// 10 ms at Speed 0.5.
        /// </summary>
        private readonly Double _renderMilisecondsIntervalForThreadSwitch = 10.0; //default 10 miliseconds given for thread switch
        /// <summary>
        /// Difference between simulation time and real time for the last regulation call.
        /// Can be negative or positive
        /// </summary>
        public TimeSpan RealTimeOffset { get; private set; }
        private TimeSpan _totalFlushRenderDuration;
        /// <summary>
        /// Shared by both pacing paths, so a render done by either one delays the next forced
        /// render.
        /// </summary>
        private DateTime _lastFlushRenderTime;
        /// <summary> min time (millisec) to do the next flush/render
        /// Default value 100 milliseconds
        /// </summary>
        private static readonly TimeSpan _minRenderInterval = TimeSpan.FromMilliseconds(100.0);

        /// <summary>
        /// Constructor for verify sim and for 'trimmed' sim
        /// </summary>
        /// <param name="parameters"></param>
        /// <param name="interpolation"></param>
        /// <param name="moveLengthCalculator"></param>
        /// <param name="iofSim"></param>
        public TimeBasedRegulator(ISimStreamParameterAdapter parameters,
            IMoveInterpolation interpolation,
            IMoveLengthCalculator<IOperation<IMove>, IMove> moveLengthCalculator,
            bool iofSim, IOperationList<IOperation<IMove>, IMove> operationList)
        {
            _interpolation = interpolation;
            _parameters = parameters;
            _moveLengthCalculator = moveLengthCalculator;
            // With no tree, OnInit leaves both length-based speed factors at 1.
            _machineTree = null;
            _verifyMachineTree = null;
            _iofSim = iofSim;
            this.operationList = operationList;
        }

        /// <summary>
        /// Constructor for machine sim
        /// </summary>
        /// <param name="parameters"></param>
        /// <param name="interpolation"></param>
        /// <param name="moveLengthCalculator"></param>
        /// <param name="machineTree"> machinTreeprovider</param>
        public TimeBasedRegulator(
            ISimStreamParameterAdapter parameters,
            IMoveInterpolation interpolation,
            IMoveLengthCalculator<IOperation<IMove>, IMove> moveLengthCalculator,
            Func<MachineTree> machineTree,
            bool iofSim, IOperationList<IOperation<IMove>, IMove> operationList)
        {
            _interpolation = interpolation;
            _parameters = parameters;
            _moveLengthCalculator = moveLengthCalculator;
            // The provider is only invoked in OnInit, to compute SpeedFactorOfMachineLengthBased
            // from the tree it returns.
            _machineTree = machineTree;
            _verifyMachineTree = null;
            _iofSim = iofSim;
            this.operationList = operationList;
        }
        /// <summary>
        /// Verify-sim constructor: iofSim is forced off, so the length-based path uses the non-iof
        /// curve divided by SpeedFactorOfVerifyLengthBased.
        /// </summary>
        public TimeBasedRegulator(
            ISimStreamParameterAdapter parameters,
            IMoveInterpolation interpolation,
            IMoveLengthCalculator<IOperation<IMove>, IMove> moveLengthCalculator,
            KinematicTree verifyMachineTree,
            IOperationList<IOperation<IMove>, IMove> operationList)
        {
            _interpolation = interpolation;
            _parameters = parameters;
            _moveLengthCalculator = moveLengthCalculator;
            _machineTree = null;
            _verifyMachineTree = verifyMachineTree;
            _iofSim = false;
            this.operationList = operationList;
        }

        public double CurrentMoveLength { get; private set; }

        /// <summary>
        /// Returns the duration for the currently presented interpolated move to match time-based logic (If the full move would be presented):
        /// targetRealLifeDuration =
        ///    elapsedTime(fullMove) - elapsedTime(currentMove) +                                           The duration of the machining operation for the current non interpolated move
        ///    (elapsed simulation time(currentMove) - elaspedSimulationTimeAtInit) - (currentRealTime - initRealTime)  How much the simulation has drifted from real time
        /// Adjust by the speed factor, to get how much to take for the full operation.
        /// </summary>
        /// <param name="fullStep">The full move (not interpolated)</param>
        /// <param name="currentMove">The current position, (interpolated) move</param>
        /// <returns></returns>
        private TimeSpan GetTargetDurationForTimebasedSimulation(MoveLengthData fullStep, MoveLengthData currentMove)
        {
            // Simulated time still left in the full move, scaled by speed; e.g. full 10 s, current
            // 4 s, Speed 0.5 gives a divisor of 1.0 and therefore 6 s.
            var totalSimulationRealTimeDuration = ApplySpeedFactor(fullStep.ElapsedTime - currentMove.ElapsedTime);

            // Positive when the scaled simulated time is ahead of the wall clock, so the regulator
            // waits and stretches the move; negative when it lags, which shortens the target.
            RealTimeOffset = ApplySpeedFactor(currentMove.ElapsedTime - _initSimulationTime) - (DateTime.Now - _initRealTime);

            // Only a positive offset larger than a quarter of the average flush-and-render cost
            // produces a real delay.
            FlushAndWait(RealTimeOffset);

            return totalSimulationRealTimeDuration + RealTimeOffset;
        }

        /// <summary>
        /// Returns the duration for the currently presented interpolated move to match length-based logic
        /// </summary>
        /// <param name="fullStep">The full move (not interpolated)</param>
        /// <param name="currentMove">The current position, (interpolated) move</param>
        /// <returns></returns>
        private TimeSpan GetTargetDurationForLengthBasedSimulation(MoveLengthData fullStep, MoveLengthData currentMove)
        {
            TimeSpan totalSimulationRealTimeDuration;
            totalSimulationRealTimeDuration =
                ApplySpeedFactorForLengthBased(TimeSpan.FromMinutes(fullStep.ElapsedLength - currentMove.ElapsedLength));

            // Renders when the move lasts longer than the render interval, or when more than twice
            // that interval has passed since the last render, so that a run of very short moves
            // still shows progress.
            if (totalSimulationRealTimeDuration.TotalMilliseconds > _renderMilisecondsIntervalOfLengthBased || 
            DateTime.Now - _lastFlushRenderTime > TimeSpan.FromMilliseconds(_renderMilisecondsIntervalOfLengthBased*2))
            {                
                FlushAndRenderForLengthBased();  //So as not to delay simulation
                _lastFlushRenderTime = DateTime.Now;
            }
            return totalSimulationRealTimeDuration;
        }


        public override Optional<SimulationPosition> Regulate(SimulationPosition currentMove, bool fastForward, bool IsComplete, bool gpuSim)
        {
            // Blocks until the length data of the current position is available.
            var currentMoveLengthTask = _moveLengthCalculator.Select(x => x.MoveResults.GetResult(currentMove));
            var currentMoveLength = currentMoveLengthTask.Result;

            Optional<SimulationPosition> step;
            // CurrentMoveLength is only updated at a completed move that has a successor; it then
            // holds the length between the two.
            if (currentMove.InterpolationFactor == 1.0f)
            {
                var nextMove = currentMove.Next();
                if (nextMove.HasValue)
                {
                    var nextMoveLengthTask = _moveLengthCalculator.Select(x => x.MoveResults.GetResult(nextMove.Value));
                    var nextMoveLength = nextMoveLengthTask.Result;

                    CurrentMoveLength = nextMoveLength.ElapsedLength - currentMoveLength.ElapsedLength; 
                }
            }

            if (fastForward)
            {
                // Buffers fast-forward moves and flushes once their count exceeds the given
                // percentage of all moves; e.g. 1000 moves at 10% flush after the 101st, and a GPU
                // sim waits for 100%.
                movesInBuffer++;
                int percent = UbvsIniParams.AutoFlushPercent;
                if (gpuSim) percent = 100;
                if (movesInBuffer > operationList.NumMoves * percent / 100.0) // = AutoFlush percent value
                    Flush();

                //in fast forward, just set to operation step.
                if (currentMove.InterpolationFactor != 1.0f)
                {
                    step = currentMove.GoToInterpolationFactor(1.0f);
                }
                else
                {
                    step = currentMove.Next();
                }
            }
            else
            {
                // Same choice of full step as in fast forward; the pacing below only decides how
                // far toward it to go.
                Optional<SimulationPosition> move()
                {
                    if (currentMove.InterpolationFactor != 1.0f)
                    {
                        return currentMove.GoToInterpolationFactor(1.0f);
                    }
                    else
                    {
                        return currentMove.Next();
                    }
                }


                // Select runs only when a full step exists, so the end of the toolpath passes
                // through as None.
                step = move().Select<SimulationPosition>(fullStep =>
                {
                    var fullStepLengthTask = _moveLengthCalculator.Select(x => x.MoveResults.GetResult(fullStep));
                    bool wasCancelled;
                    // If waiting for the length data is cancelled, regulation returns None instead
                    // of a position.
                    ExceptionUtils.EatCancellation(() => fullStepLengthTask.Wait(), out wasCancelled);
                    if (wasCancelled)
                    {
                        return Optional.None<SimulationPosition>();
                    }
                    MoveLengthData fullStepLength = fullStepLengthTask.Result;
                    TimeSpan targetTime;
                    // Machine mode paces by machining time; every other mode paces by path length.
                    if (_parameters.GetRegulatorMode() == RegulatorModeType.Machine)
                    {
                        targetTime = GetTargetDurationForTimebasedSimulation(fullStepLength, currentMoveLength);
                    }
                    else
                    {
                        targetTime = GetTargetDurationForLengthBasedSimulation(fullStepLength, currentMoveLength);
                    }

                    // With no time left to spend, the move is shown complete at once.
                    if (targetTime.TotalSeconds <= 0.0) return fullStep;
                    // Frame count is the target seconds times FPS, rounded up, e.g. 0.5 s at 30
                    // FPS gives 15; a move that cannot be interpolated always takes one frame.
                    var totalMovePresentationsCount = _interpolation.CanInterpolate(fullStep.OperationIndex, fullStep.MoveIndex) ? (int)Math.Ceiling(targetTime.TotalSeconds * UbvsIniParams.TimeBasedFPS) : 1;
                    if (totalMovePresentationsCount == 1) return fullStep;

                    // Continues from the current factor when still inside the same move, otherwise
                    // starts at 0. Each call advances by an equal share of what remains, e.g.
                    // start 0.4 with 3 frames gives 0.6.
                    float startFactor = currentMove.Index == fullStep.Index ? currentMove.InterpolationFactor : 0.0f;
                    float nextInterpolationFactor = startFactor + (1.0f - startFactor) / totalMovePresentationsCount;
                    // Snaps values near 1 to exactly 1, because the exact InterpolationFactor ==
                    // 1.0f checks above decide whether the move is finished.
                    if (MathUtil.IsEq(nextInterpolationFactor, 1.0f))
                    {
                        nextInterpolationFactor = 1.0f;
                    }
                    return fullStep.GoToInterpolationFactor(nextInterpolationFactor);
                });
            }

            _lastRegulateRealTime = DateTime.Now;
            // Stored as elapsed time in every mode, while OnInit stores length as minutes outside
            // Machine mode.
            _lastRegulateSimulationTime = currentMoveLength.ElapsedTime;
            return step;
        }

        /// <summary>
        /// Speed up to 0.5 maps linearly from 0.1 to 1.0, and above that to 8 times Speed cubed
        /// (1.0 at 0.5, 8 at 1); durations are divided by the result, so Speed 0 runs ten times
        /// slower.
        /// </summary>
        private TimeSpan ApplySpeedFactor(TimeSpan timeSpan)
        {
            float realSpeedForDuration;
            if (Speed <= .5f)
            {
                realSpeedForDuration = 0.1f + Speed * 2 * 0.9f;
            }
            else
            {
                realSpeedForDuration = Speed * Speed * Speed * 8f;
            }
            return TimeSpan.FromSeconds(timeSpan.TotalSeconds / realSpeedForDuration);
        }
        /// <summary>
        /// Scales the duration by speed and speed factor; also sets the render interval for the length-based regulator
        /// </summary>
        /// <param name="timeSpan"></param>
        /// <returns></returns>
        private TimeSpan ApplySpeedFactorForLengthBased(TimeSpan timeSpan)
        {
            _renderMilisecondsIntervalOfLengthBased = 2.0;  //default 2 mili seconds to refresh render

            double realSpeedForDuration;
            // iofSim divisors: 1+500S up to 0.25, 1000S up to 0.4, 10000S up to 0.5, and 75000S²
            // above that, e.g. 75000 at Speed 1. At those high speeds the render interval becomes
            // 10 below 0.61, 15 below 0.76 and 20 above 0.97, and stays 2 in between.
            if (_iofSim)
            {
                if (Speed <= 0.25f)
                {
                    realSpeedForDuration = 1 + Speed * 2 * 250;
                }
                else if (Speed <= 0.4f)
                {
                    realSpeedForDuration = 2 * Speed * 500;
                }
                else if(Speed <= 0.5f)
                {
                    realSpeedForDuration = 2 * Speed * 5000;
                }
                else //for fast speed use another logic
                {
                    if (Speed < 0.61f)
                    {
                        _renderMilisecondsIntervalOfLengthBased = 10.0;         // 10 
                    }
                    else if (Speed < 0.76f)
                    {
                        _renderMilisecondsIntervalOfLengthBased = 15.0;         // 15 
                    }
                    else if (Speed > 0.97f)
                    {
                        _renderMilisecondsIntervalOfLengthBased = 20.0;         // 20 
                    }
                    realSpeedForDuration = Speed * Speed * 15f * 5000;

                }
                realSpeedForDuration = realSpeedForDuration / SpeedFactorOfMachineLengthBased;
            }
            else
            {
                // Non-iof divisors: 1+500S up to 0.5 (1 to 251), then 4000S (2000 to 4000). The
                // result is divided by the verify factor when a kinematic tree is present,
                // otherwise by the machine factor.
                if (Speed <= .5f)
                {
                    realSpeedForDuration = 1 + Speed * 2 * 250;

                }
                else
                {
                    realSpeedForDuration = Speed * 2 * 2000;
                }
                if (_verifyMachineTree is null)
                {
                    realSpeedForDuration = realSpeedForDuration / SpeedFactorOfMachineLengthBased;
                }
                else
                {
                    realSpeedForDuration = realSpeedForDuration / SpeedFactorOfVerifyLengthBased;
                }
            }
            return TimeSpan.FromSeconds(timeSpan.TotalSeconds / realSpeedForDuration);
        }

        private void FlushAndWait(TimeSpan timeToSpend)
        {
            // Average milliseconds of one flush and render, or 0 before the first one.
            double avgNeededFlushRender = _noFlushes > 0 ? (_totalFlushRenderDuration.TotalMilliseconds / _noFlushes) : 0;

            // Waits only when there is more time to spend than a quarter of the average cost, e.g.
            // more than 10 ms for an average of 40 ms. Otherwise the delay is zero, and a flush
            // still runs if 100 ms have passed since the last render.
            bool flushNow = timeToSpend.TotalMilliseconds > avgNeededFlushRender / 4;
            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
            Task timeoutTask = Task.Delay(flushNow ? timeToSpend : TimeSpan.Zero, cancellationTokenSource.Token);

            if (flushNow || DateTime.Now - _lastFlushRenderTime > _minRenderInterval)
            {
                // The time taken by this pass is added to the running total used for the average.
                long start = ElapsedMilliseconds;
                Flush();
                Render();
                long end = ElapsedMilliseconds;
                _totalFlushRenderDuration = TimeSpan.FromMilliseconds(_totalFlushRenderDuration.TotalMilliseconds +
                                                                      (end - start));
                ++_noFlushes;
                _lastFlushRenderTime = DateTime.Now;
            }

            // Yields until the delay ends; a stop request cancels the token, which completes the
            // delay task and ends the loop early.
            do
            {
                Thread.Yield();

                if (IsStopRequested)
                {
                    cancellationTokenSource.Cancel();
                }
            } while (!timeoutTask.IsCompleted);
        }

        /// <summary>Flush and render with a short wait, used only by the length-based regulator</summary>
        private void FlushAndRenderForLengthBased()
        {            
            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
            // Waits 5 / Speed ms, truncated to whole milliseconds, with Speed 0 treated as 0.1 (50
            // ms). The timer starts before the flush and render, so their time counts toward the
            // wait.
            Task timeoutTask = Task.Delay((int)(_renderMilisecondsIntervalForThreadSwitch * 0.5 / (Speed == 0 ? 0.1 : Speed)), cancellationTokenSource.Token);

            Flush();
            Render();

            do
            {
                Thread.Yield();
                if (IsStopRequested)
                {
                    cancellationTokenSource.Cancel();
                }
            } while (!timeoutTask.IsCompleted);
        }

        protected override void OnInit(SimulationPosition startingPos)
        {
            _initRealTime = DateTime.Now;
            // Without a starting position the simulated reference is zero.
            if (startingPos is null)
            {
                _initSimulationTime = new TimeSpan();
            }
            else
            {
                MoveLengthData mld = _moveLengthCalculator.Select(x => x.MoveResults.GetResult(startingPos)).Result;
                // The reference must use the same unit as the pacing mode: elapsed time in Machine
                // mode, and length read as minutes otherwise.
                if (_parameters.GetRegulatorMode() == RegulatorModeType.Machine)
                {
                    _initSimulationTime = mld.ElapsedTime;
                }
                else
                {
                    _initSimulationTime = TimeSpan.FromMinutes(mld.ElapsedLength);
                }
            }
            if (_machineTree != null)
            {
                // Recomputed on every init, so a changed machine tree takes effect on the next
                // run.
                SpeedFactorOfMachineLengthBased = MachineTreeUtil.CalculateSpeedFactorForLengthBased(_machineTree());
            }
            if (!(_verifyMachineTree is null))
            {
                SpeedFactorOfVerifyLengthBased = CalculateSpeedFactor(_verifyMachineTree);
            }
            // Clears the flush statistics, the drift and the fast-forward buffer count so that a
            // new run starts fresh.
            _totalFlushRenderDuration = new TimeSpan();
            _noFlushes = 0;
            RealTimeOffset = new TimeSpan();
            movesInBuffer = 0;
        }

        protected override void OnSpeedChanged()
        {
            // Rebases the reference to the last regulated position, so time that passed at the old
            // speed is not caught up at the new speed.
            _initRealTime = _lastRegulateRealTime;
            _initSimulationTime = _lastRegulateSimulationTime;
            _totalFlushRenderDuration = new TimeSpan();
            _noFlushes = 0;
            RealTimeOffset = new TimeSpan();
        }

        /// <summary>
        /// Returns 10 divided by the bounding-box diagonal of all meshes when there are several
        /// stocks, fixtures or workpieces, otherwise 2 divided by it; e.g. a single stock with a
        /// diagonal of 200 gives 0.01. A smaller factor makes the length-based divisor larger and
        /// the simulation faster, and results below 1e-6 fall back to 1.
        /// </summary>
        private static float CalculateSpeedFactor(KinematicTree kinematicTree)
        {
            BoundingBoxCalculator boundingBoxCalculator = new BoundingBoxCalculator();
            foreach (KinematicNode kinematicNode in kinematicTree.Items)
            {
                boundingBoxCalculator.Add(kinematicNode.Mesh.BoundingBox);
            }
            float speedFactor;
            bool multipleStocks = kinematicTree.Stocks.Count > 1
                               || kinematicTree.Fixtures.Count > 1
                               || kinematicTree.Workpieces.Count > 1;
            speedFactor = 10f / boundingBoxCalculator.BoundingBox.Diagonal;
            if (!multipleStocks)
            {
                speedFactor = 2f / boundingBoxCalculator.BoundingBox.Diagonal;
            }
            if (speedFactor < 0.000001)
            {
                return 1f;
            }
            return speedFactor;
        }

        protected override void Flush()
        {
            // The fast-forward count is reset before the base flush so that buffering restarts
            // from zero.
            movesInBuffer = 0;
            base.Flush();
        }
    }
}
