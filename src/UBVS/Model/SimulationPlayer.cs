/*
 * Runs a simulation's jobs on one background player thread, fed by a queue of timestamped job
 * requests from UI calls, data stream events and axis state updates. Each public request becomes a
 * SimulationParameters job with an ExecutionType. Standard jobs cancel a running play through a
 * stop timestamp. Pop-in jobs slip in between the steps of a multi-step run. Immediate jobs run on
 * the caller's thread once the queue has drained. RunJob sends each job to one SimulationThread_
 * handler, and the play loop asks the regulator for each next position, steps the simulation,
 * records step results for auto bookmarks and stops on targets, conditions, breakpoints or stop
 * requests.
 */
using MeldeRix;
using MeldeRix.Simulations;
using MeldeRix.Streaming.Model;
using MeldeRix.Util;
using MeldeRix.Util.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using UbvsResources;
using VELDEREL.Model;

namespace UBVS.Model
{
    /// <summary>
    /// The simulation receives this instance as its SimulationThreadDispatcher, so its
    /// InvokeIfRequired calls end up in this queue. Dispose must be called to unhook events and end
    /// the player thread; the finalizer only marks the instance disposed.
    /// </summary>
    public class SimulationPlayer : ISimulationPlayer, IDispatcher, IDisposable
    {
        /// <summary>
        /// Only the reset, stock save and stock zoom handlers use it, each wrapping its work in an
        /// EnterExpensiveArea scope.
        /// </summary>
        private readonly IExpensiveComputationHandler expensiveComputationHandler;

        /// <summary>
        /// Set once the first step or autoplay has been triggered, by either the MoveAdded handler
        /// or the MachineTreeSet handler, so the initial start is not triggered twice.
        /// </summary>
        private bool isFirstMoveAdded = false;

        // flag that there are jobs to finish 
        private volatile bool jobsInQueue = false;
        /// <summary>
        /// Pending non-immediate jobs in arrival order, each with its ExecutionType and Stopwatch
        /// queue time. All access is under lock(threadQueue); GetNextJob removes the first match,
        /// so pop-in jobs can be taken out ahead of earlier standard ones.
        /// </summary>
        private readonly LinkedList<Tuple<ExecutionType, SimulationParameters, long>> threadQueue;
        /// <summary>
        /// <p> Forwarded when the simulation stream requires a reset. </p>
        /// </summary>
        public event CancelEventHandler ResetRequired;

        /// <summary>
        /// <p> The data stream had completed. </p>
        /// </summary>
        public event EventHandler DataStreamFinished;

        /// <summary>
        /// <p> The simulation state has changed. </p>
        /// </summary>
        public event EventHandler<SimulationStateEventArgs> SimulationStateChanged;

        ///<summary>
        /// <p> Fires whenever the visualization of the simulation needs to be redrawn. </p>
        ///</summary>
        public event EventHandler<RedrawEventArgs> RedrawRequired;

        /// <summary>
        /// <p> Fires after the simulation has stepped once. </p>
        /// </summary>
        public event EventHandler<SimulationStepEventArgs> DidStep;

        /// <summary>
        /// <p> Fires after each job has been run. </p>
        /// </summary>
        public event EventHandler FinishedJob;

        public ISimulation Simulation { get; }

        /// <summary>
        /// Replaced only by a CHANGE_REGULATOR job, which also moves the event handlers to the new
        /// instance; it becomes null if null is passed.
        /// </summary>
        public IRegulator Regulator { get; private set; }

        /// <summary>
        /// During a preview these report where it started and where it now points, otherwise the
        /// live position for both. Example: at A, PreviewPosition(B) then PreviewPosition(C) gives
        /// SimulatedPosition A and SimulateToPosition C until the preview is reset or played.
        /// </summary>
        public SimulationPosition SimulatedPosition => previewStartPosition ?? Simulation.CurrentPosition;
        public SimulationPosition SimulateToPosition => previewEndPosition ?? Simulation.CurrentPosition;

        public IExceptionHandler ExceptionHandling { get; }

        /// <summary>
        /// <p> True to restart from the beginning after finishing the program. </p>
        /// </summary>
        public bool LoopSimulation { get; set; }

        /// <summary>
        /// True from the start of a play run until its cleanup, on whichever thread runs the play.
        /// </summary>
        public bool IsPlaying { get; private set; }

        /// <summary>
        /// Stopwatch ticks: the queue time of the job now running (set by RunJob) and the time of
        /// the last RequestStop. Both are touched only through Interlocked, so 64-bit reads are not
        /// torn.
        /// </summary>
        private long jobCreationTimeStamp = 0;
        private long stopRequestTimeStamp = 0;

        /// <summary>
        /// A stop counts only if it was requested after the running job was queued. Example: play
        /// queued at tick 50, stop at 100 gives 100 &gt; 50, so the play stops; a job queued at 105
        /// then runs with 100 &gt; 105 false. A play queued before a later stop request stops at
        /// its first check even if it had not started.
        /// </summary>
        private bool IsStopRequested => Interlocked.Read(ref stopRequestTimeStamp) > Interlocked.Read(ref jobCreationTimeStamp);


        /// <summary>
        /// Set under playerThreadLock when EnqueueJob starts a loop and cleared by ThreadLoop as it
        /// exits, so null means no loop runs and the next queued job starts one. Also compared with
        /// Thread.CurrentThread to detect code already on the loop.
        /// </summary>
        Thread playerThread;
        /// <summary>
        /// Ends ThreadLoop at its next pass and breaks a running play loop at its next check.
        /// </summary>
        volatile bool threadStopRequested;
        /// <summary>
        /// While true, EnqueueJob drops every request, immediate ones included.
        /// </summary>
        volatile bool isQueueStopped = false;

        /// <summary>
        /// lockRunJob keeps jobs from overlapping, since the player thread and immediate callers
        /// both run RunJob under it; playerThreadLock guards starting and clearing playerThread.
        /// </summary>
        readonly object lockRunJob = new object();
        readonly object playerThreadLock = new object();

        /// <summary>
        /// A non-null start marks an active preview, during which RunJob refuses step, operation,
        /// play and fast-forward jobs.
        /// </summary>
        SimulationPosition previewStartPosition = null;
        SimulationPosition previewEndPosition = null;

        /// <summary>
        /// Only one provider can be registered at a time; a second registration throws before the
        /// new provider is touched. Each StateUpdated from it schedules an axis update through
        /// Provider_StateUpdated.
        /// </summary>
        public void RegisterAxesStateProvider(IThreadSafeStateProvider<AxisValue[]> provider)
        {
            if (axesStateProvider != null)
            {
                throw new InvalidOperationException("provider already registered");
            }

            axesStateProvider = provider;
            axesStateProvider.StateUpdated += Provider_StateUpdated;
        }


        /// <summary>
        /// Throws when nothing is registered; it detaches the handler from the provider passed in
        /// and clears the stored one.
        /// </summary>
        public void UnregisterAxesStateProvider(IThreadSafeStateProvider<AxisValue[]> provider)
        {
            if (axesStateProvider == null)
            {
                throw new InvalidOperationException("provider not registered");
            }

            provider.StateUpdated -= Provider_StateUpdated;
            axesStateProvider = null;
        }

        /// <summary>
        /// <p> To stop the SimulationManager from handling more simulation jobs. </p>
        /// </summary>
        public void StopQueue()
        {
            // Jobs already queued stay unrun once the loop exits; they are taken up only after
            // ResumeQueue, when a later non-immediate job starts a new loop.
            isQueueStopped = true;
            // queue is stopped and no more locks is acquired.
            // we can tell the player thread to wait for termination.
            threadStopRequested = true;
        }

        /// <summary>
        /// <p> To resume the SimulationManager handling more simulation jobs. </p>
        /// </summary>
        public void ResumeQueue()
        {
            // queue is resumed. play thread need not to be terminated
            isQueueStopped = false;
            // A loop that has not yet seen the stop request keeps running; once it has exited,
            // only the next non-immediate job starts another.
            threadStopRequested = false;
        }

        /// <summary>
        /// In debug play mode the job runs at once on the calling thread after the queue drains;
        /// otherwise it is queued as pop-in, so it does not cancel a running play and may run
        /// between its steps.
        /// </summary>
        public void Initialize()
        {
            if (Simulation.SimulationData.IsDebugPlayModeEnabled)
            {
                EnqueueJob(ExecutionType.IMMEDIATE, new SimulationParameters(JobType.INITIALIZE));
            }
            else
            {
                EnqueueJob(ExecutionType.POPIN, new SimulationParameters(JobType.INITIALIZE));
            }
        }
        /// <summary>
        /// Same dispatch rule as Initialize, for target initialization.
        /// </summary>
        public void InitializeTargets()
        {
            if (Simulation.SimulationData.IsDebugPlayModeEnabled)
            {
                EnqueueJob(ExecutionType.IMMEDIATE, new SimulationParameters(JobType.INITIALIZE_TARGETS));
            }
            else
            {
                EnqueueJob(ExecutionType.POPIN, new SimulationParameters(JobType.INITIALIZE_TARGETS));
            }
        }
        /// <summary>
        /// Queued as standard, so it stops a running play; the single-step run takes one regulated
        /// step and skips pop-in jobs.
        /// </summary>
        public void NextMove()
        {
            EnqueueJob(ExecutionType.STANDARD, new SimulationParameters(JobType.RUN_SINGLE_STEP));
        }
        /// <summary>
        /// Runs as a fast-forward run that stops as soon as the operation index changes.
        /// </summary>
        public void NextOperation()
        {
            EnqueueJob(ExecutionType.STANDARD, new SimulationParameters(JobType.RUN_SINGLE_OPERATION));
        }

        /// <summary>
        /// Plays until the end of the program, a stop condition, a breakpoint or a stop request;
        /// with LoopSimulation it resets and continues instead of ending.
        /// </summary>
        public void Play()
        {
            EnqueueJob(ExecutionType.STANDARD, new SimulationParameters(JobType.RUN_PLAY));
        }

        /// <summary>
        /// Like Play, but the regulator is told fastForward and GPU simulation may be granted;
        /// without a target it also stops at a machine simulation's start position.
        /// </summary>
        public void FastForward()
        {
            EnqueueJob(ExecutionType.STANDARD, new SimulationParameters(JobType.RUN_FASTFORWARD));
        }


        /// <summary>
        /// Forward motion needs the stepping loop, so that jump is queued for the player thread. A
        /// plain jump runs on the caller's thread after the queue drains. Both stop any running
        /// play first.
        /// </summary>
        public void JumpTo(SimulationPosition position, bool simulateForwardMotion)
        {
            var parameters = new SimulationParameters(JobType.JUMP_TO)
            {
                SimulateForwardMotion = simulateForwardMotion,
                GoToPosition = position
            };

            if (simulateForwardMotion)
            {
                EnqueueJob(ExecutionType.STANDARD, parameters);
            }
            else
            {
                EnqueueJob(ExecutionType.IMMEDIATE, parameters);
            }
        }
        /// <summary>
        /// Immediate: the simulation jumps on the caller's thread, and only the first call of a
        /// preview remembers where it started.
        /// </summary>
        public void PreviewPosition(SimulationPosition position)
        {
            EnqueueJob(ExecutionType.IMMEDIATE, new SimulationParameters(JobType.PREVIEW_POSITION) { GoToPosition = position });
        }
        /// <summary>
        /// Queued job that replays from the preview start to its end with forward motion; see
        /// SimulationThread_PreviewPlay.
        /// </summary>
        public void JumpToPreviewPosition()
        {
            EnqueueJob(ExecutionType.STANDARD, new SimulationParameters(JobType.PREVIEW_PLAY));
        }

        /// <summary>
        /// Immediate return to the preview start; nothing happens when no preview is active.
        /// </summary>
        public void PreviewReset()
        {
            EnqueueJob(ExecutionType.IMMEDIATE, new SimulationParameters(JobType.PREVIEW_RESET));
        }
        /// <summary>
        /// Performs the action on simulation thread
        /// </summary>
        /// <param name="doNotCancelCurrentJob"> run action after the current job has been finished or cancel the current job and execute the action</param>
        /// <param name="action"> Action to be executed </param>
        public void PerformAction(bool doNotCancelCurrentJob, Action action)
        {
            // STANDARDNOCANCEL is queued without RequestStop, so a running play goes on and the
            // action runs after it; STANDARD stops the play first. Either way the action runs
            // later on the player thread, even when called from it.
            EnqueueJob(doNotCancelCurrentJob ?
                ExecutionType.STANDARDNOCANCEL :
                ExecutionType.STANDARD,
                new SimulationParameters(JobType.CUSTOM_ACTION) { CustomAction = action });
        }

        /// <summary>
        /// Performs the action on simulation thread if it can be executed "instantly",
        /// otherwise the action will be added as a job to be performed between normal jobs
        /// </summary>
        /// <param name="action"> Action to be executed </param>
        public void PerformPopInActionIfRequired(Action action)
        {
            // On the player thread the action runs inline inside the current job and skips
            // RunJob's triangulation, redraw and FinishedJob; from any other thread it is queued
            // as pop-in.
            if (Thread.CurrentThread == playerThread)
            {
                action();
            }
            else
            {
                EnqueueJob(ExecutionType.POPIN, new SimulationParameters(JobType.CUSTOM_ACTION) { CustomAction = action });
            }
        }

        /// <summary>
        /// Always queued as a non-cancelling job, even on the player thread, so the caller never
        /// waits for the action.
        /// </summary>
        public virtual void InvokeIfRequired(Action action)
        {
            PerformAction(true, action);
        }

        public virtual void InvokeIfRequired(Action<object> action, object param)
        {
            InvokeIfRequired(() => action(param));
        }

        /// <summary>
        /// Stops a running play, then performs a full stock and workpiece reset on the player
        /// thread.
        /// </summary>
        public void Reset()
        {
            EnqueueJob(ExecutionType.STANDARD, new SimulationParameters(JobType.RESET_SIMULATION));
        }

        /// <summary>
        /// Rebuilds the simulation engine on the player thread after stopping any play.
        /// </summary>
        public void Reinstantiate()
        {
            EnqueueJob(ExecutionType.STANDARD, new SimulationParameters(JobType.REINSTANTIATE_SIMULATION));
        }

        /// <summary>
        /// Requests the simulation player to stop the current job after the current simulation step is done
        /// </summary>
        public void RequestStop()
        {
            // Only stamps the time. The play loop and the regulator's stop query compare it with
            // the running job's queue time, so it takes effect at their next check and never stops
            // jobs queued after it.
            Interlocked.Exchange(ref stopRequestTimeStamp, System.Diagnostics.Stopwatch.GetTimestamp());
        }


        /// <summary>
        /// The mesh is built at the given tolerance, transformed by the matrix and written as STL
        /// on the player thread.
        /// </summary>
        public virtual void SaveStockAsStl(string filePath,
                                           StockId stockId,
                                           float tolerance,
                                           TransformationMatrixManaged matrix)
        {
            EnqueueJob(ExecutionType.STANDARD, new SimulationParameters(JobType.SAVE_STOCK_AS_STL)
            {
                meshTolerance = tolerance,
                filePath = filePath,
                stockId = stockId,
                matrix = matrix,
            });
        }

        public void ZoomStock(StockId stockId, BoundingBoxf bbox)
        {
            EnqueueJob(ExecutionType.STANDARD, new SimulationParameters(JobType.ZOOM_STOCK) { stockId = stockId, boundingBox = bbox });
        }

        /// <summary>
        /// Pop-in, so a running play swaps regulators between steps without stopping; the play loop
        /// then initialises the new regulator at the current position.
        /// </summary>
        public void ChangeRegulator(IRegulator r)
        {
            EnqueueJob(ExecutionType.POPIN, new SimulationParameters(JobType.CHANGE_REGULATOR) { regulator = r });
        }

        /// <summary>
        /// With triangulation the work is a non-cancelling queued action, so it waits for the
        /// current job, and RunJob's finally then triangulates and redraws once more. Without it
        /// only RedrawRequired is raised, on the calling thread.
        /// </summary>
        public void Invalidate(bool requiresTriangulation)
        {
            if (requiresTriangulation)
            {
                PerformAction(true, () => SimulationThread_Invalidate(invalidateOnly: true, TriangulationRequirement.AsExpensiveJob));
            }
            else
            {
                Redraw(invalidateOnly: true);
            }
        }

        /// <summary>
        /// Subscribes to stream, regulator, settings and machine tree events and installs itself as
        /// the simulation's dispatcher; the player thread starts only with the first queued job.
        /// </summary>
        public SimulationPlayer(ISimulation simulation, IRegulator regulator, ISimulationStreamEvents simStreamEvents,
            IExpensiveComputationHandler computationHandler, IExceptionHandler exceptionHandler)
        {
            instanceTracker = new InstanceTrackerProxy(GetType());
            Simulation = simulation;
            Regulator = regulator;
            this.simStreamEvents = simStreamEvents;
            expensiveComputationHandler = computationHandler;

            ExceptionHandling = exceptionHandler;

            this.threadStopRequested = false;
            threadQueue = new LinkedList<Tuple<ExecutionType, SimulationParameters, long>>();

            //Subscribe To Stream Events
            simStreamEvents.SetStockCompleted += SimulationStream_SetStockCompleted;
            simStreamEvents.ResetRequired += SimulationStream_ResetRequired;
            simStreamEvents.MoveAdded += SimulationStream_MoveAdded;
            simStreamEvents.WelrivikDataCompleted += SimulationStream_WelrivikDataCompleted;
            simStreamEvents.DataStreamCompleted += SimulationStream_DataStreamCompleted;

            //Subscribe To SimulationEvents
            Regulator.CustomRender += Regulator_Draw;
            Regulator.CustomFlush += Regulator_Flush;
            Regulator.CustomIsStopRequested += Regulator_ShouldStop;
            Regulator.SimulationStateChanged += Regulator_SimulationStateChanged;
            simulation.SimulationData.Settings.RedrawRequired += SimulationSettings_RedrawRequired;
            simulation.SimulationData.MachineTreeSet += SimulationData_MachineTreeSet;

            // Set the simulation thread's dispatcher to this
            simulation.SimulationThreadDispatcher = this;
            stepResultHistory = new SortedList<SimulationPosition, SimulationStepResult>();
        }

        /// <summary>
        /// Dispose(false) unhooks nothing and leaves the thread alone; it only marks the instance
        /// disposed.
        /// </summary>
        ~SimulationPlayer()
        {
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs once per instance through the disposed flag. The managed path removes the stream,
        /// regulator, settings and machine tree handlers, then stops the queue and waits for the
        /// player thread.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    //Player thread may still be running regardless of SimulationPlayer
                    simStreamEvents.SetStockCompleted -= SimulationStream_SetStockCompleted;
                    simStreamEvents.ResetRequired -= SimulationStream_ResetRequired;
                    simStreamEvents.MoveAdded -= SimulationStream_MoveAdded;
                    simStreamEvents.WelrivikDataCompleted -= SimulationStream_WelrivikDataCompleted;
                    simStreamEvents.DataStreamCompleted -= SimulationStream_DataStreamCompleted;
                    Regulator.CustomRender -= Regulator_Draw;
                    Regulator.CustomFlush -= Regulator_Flush;
                    Regulator.CustomIsStopRequested -= Regulator_ShouldStop;
                    Regulator.SimulationStateChanged -= Regulator_SimulationStateChanged;
                    Simulation.SimulationData.Settings.RedrawRequired -= SimulationSettings_RedrawRequired;
                    Simulation.SimulationData.MachineTreeSet -= SimulationData_MachineTreeSet;
                    // The thread is copied first because ThreadLoop sets playerThread to null as
                    // it exits; joining the copy after StopQueue makes Dispose return only once
                    // the loop has ended.
                    var playerThreadCopy = playerThread;
                    StopQueue();
                    playerThreadCopy?.Join();
                }
                disposed = true;
            }
        }
        private readonly InstanceTrackerProxy instanceTracker;
        private readonly ISimulationStreamEvents simStreamEvents;
        /// <summary>
        /// Step results by position, kept while auto bookmarks are enabled. The play loop trims it
        /// so no entry lies beyond the latest step, and HasBookmarkInCollisionSeries walks it.
        /// </summary>
        private readonly SortedList<SimulationPosition, SimulationStepResult> stepResultHistory;
        private bool disposed;

        /// <summary>
        /// STANDARD and IMMEDIATE call RequestStop before taking their own timestamp, so their own
        /// stop tick is never greater than their queue tick and cannot stop them. POPIN and
        /// STANDARDNOCANCEL leave a running play alone.
        /// </summary>
        void EnqueueJob(ExecutionType executionType, SimulationParameters parameters)
        {
            if (isQueueStopped)
            {
                return;
            }

            // Expensive tasks should not block, waiting for new job to jump in
            if (executionType != ExecutionType.POPIN && executionType != ExecutionType.STANDARDNOCANCEL)
            {
                RequestStop();
            }

            long jobQueuedTimeStamp = System.Diagnostics.Stopwatch.GetTimestamp();
            // Immediate jobs bypass the queue entirely, so they never go through GetNextJob and
            // never appear in RunPopinJobs.
            if (executionType == ExecutionType.IMMEDIATE)
            {
                // Waits until the player thread has found the queue empty, so jobs queued earlier
                // run first. The lock then keeps this job from overlapping one still inside
                // RunJob. This job runs on the calling thread, not on the player thread. Called
                // from a job on the player thread, it runs at once: the queue cannot drain before
                // that job ends.
                if (Thread.CurrentThread != playerThread)
                {
                    FinishJobs();
                }
                // Is immediate, just run it
                lock (lockRunJob)
                {
                    RunJob(parameters, jobQueuedTimeStamp);
                }
            }
            else
            {
                // The flag is raised after the append, so an immediate caller arriving now waits
                // for this job too.
                var newJob = Tuple.Create(executionType, parameters, jobQueuedTimeStamp);

                lock (threadQueue)
                {
                    threadQueue.AddLast(newJob);
                }

                jobsInQueue = true;

                lock (playerThreadLock)
                {
                    // ThreadLoop clears playerThread under the same lock before exiting, so once
                    // it is null the next job starts a fresh thread rather than relying on one
                    // that is leaving.
                    if (playerThread == null) // Start new thread loop
                    {
                        playerThread = new Thread(ThreadLoop);
                        playerThread.Name = $"SimulationPlayer - {Simulation.GetType().Name} - {Simulation.SimType}";
                        playerThread.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Polls every 10 ms while idle and runs one job at a time under lockRunJob. An exception
        /// from a job is reported and the loop goes on; only threadStopRequested ends it.
        /// </summary>
        void ThreadLoop()
        {
            while (true)
            {
                try
                {
                    if (threadStopRequested)
                    {
                        lock (playerThreadLock)
                        {
                            playerThread = null;
                            // No thread runs the jobs left in the queue until the next queued job
                            // starts one, so IMMEDIATE jobs no longer wait for them.
                            jobsInQueue = false;
                            break;
                        }
                    }

                    // At this point, the SimulationManager is either not doing anything at all, or it is
                    // processing a sequential command, all like saveStockAsStl, that need to be in a single thread
                    var nextJob = GetNextJob(false);
                    // The empty scan that returned null has already cleared jobsInQueue, releasing
                    // any waiting immediate caller before this sleep.
                    if (nextJob == null)
                    {
                        Thread.Sleep(10);
                        continue;
                    }

                    lock (lockRunJob)
                    {
                        RunJob(nextJob.Item2, nextJob.Item3);
                    }
                }
                catch (Exception ex)
                {
                    ExceptionHandling.ReportException(ex);
                }
            }
        }

        /// <summary>
        /// Storing the job's queue time marks it current, which voids any stop requested before it
        /// was queued. The finally triangulates, raises a redraw and FinishedJob even after an
        /// exception, which then goes on to the caller.
        /// </summary>
        void RunJob(SimulationParameters parameters, long jobQueuedTimeStamp)
        {
            // Update job creation date
            Interlocked.Exchange(ref jobCreationTimeStamp, jobQueuedTimeStamp);

            try
            {
                // IMMEDIATE JOBS
                switch (parameters.simMode)
                {
                    case JobType.INITIALIZE:
                        SimulationThread_Initialize();
                        return;

                    case JobType.INITIALIZE_TARGETS:
                        SimulationThread_InitializeTargets();
                        return;

                    case JobType.EVENT_DATASTREAMCOMPLETED:
                        SimulationThread_DataStreamCompleted();
                        return;

                    case JobType.PREVIEW_POSITION:
                        SimulationThread_PreviewPosition(parameters.GoToPosition);
                        return;

                    case JobType.PREVIEW_RESET:
                        SimulationThread_PreviewReset();
                        return;

                    case JobType.PREVIEW_PLAY:
                        SimulationThread_PreviewPlay();
                        return;

                    case JobType.JUMP_TO:
                        SimulationThread_JumpTo(parameters.GoToPosition, parameters.SimulateForwardMotion.Value);
                        return;
                    case JobType.RUN_SINGLE_STEP:
                    case JobType.RUN_SINGLE_OPERATION:
                    case JobType.RUN_FASTFORWARD:
                    case JobType.RUN_PLAY:
                        // Stepping while a preview is active throws; the preview must first be
                        // reset or played.
                        if (previewStartPosition != null)
                        {
                            throw new InvalidOperationException();
                        }
                        SimulationThread_StandardPlay(parameters);
                        return;
                    case JobType.RESET_SIMULATION:
                        SimulationThread_ResetSimulation();
                        return;

                    //Not standard, can happen while not simulating
                    case JobType.REINSTANTIATE_SIMULATION:
                        SimulationThread_ReinstantiateSimulation();
                        return;

                    case JobType.SAVE_STOCK_AS_STL:
                        SimulationThread_SaveStockAsStl(parameters.filePath, parameters.stockId, parameters.meshTolerance, parameters.matrix);
                        return;

                    //Simulation might be running while changing settings
                    case JobType.ZOOM_STOCK:
                        SimulationThread_ZoomStock(parameters.stockId, parameters.boundingBox);
                        return;
                    case JobType.CHANGE_REGULATOR:
                        SimulationThread_ChangeRegulator(parameters.regulator);
                        return;
                    case JobType.CUSTOM_ACTION:
                        parameters.CustomAction();
                        // Custom actions raise SimulationStateChanged with null event args.
                        SimulationStateChanged?.Invoke(this, null);
                        return;

                    default:
                        throw new InvalidOperationException();
                }
            }
            finally
            {
                // Pop-in jobs run inside a play also pass through here, so each of them
                // triangulates and redraws.
                SimulationThread_Invalidate(invalidateOnly: true, TriangulationRequirement.AsExpensiveJob);
                FinishedJob?.Invoke(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Runs every queued pop-in job in queue order, including ones queued while it runs, and
        /// returns how many ran. It runs inside the play's RunJob, which already holds lockRunJob.
        /// If a pop-in job throws, the exception leaves through the play loop's catch and ends the
        /// play.
        /// </summary>
        int RunPopinJobs()
        {
            int runJobs = 0;
            // RunJob stamps each popin job's queue time; the play job's own is put back after
            // them, so a stop requested before a later popin job still ends the play.
            long playJobTimeStamp = Interlocked.Read(ref jobCreationTimeStamp);
            while (true)
            {
                var nextJob = GetNextJob(true);
                if (nextJob == null)
                {
                    break;
                }

                RunJob(nextJob.Item2, nextJob.Item3);
                ++runJobs;
            }
            Interlocked.Exchange(ref jobCreationTimeStamp, playJobTimeStamp);
            return runJobs;
        }
        /// <summary>
        /// <p> Gets the next job that can be run, like for '<see cref="RunPopinJobs"/>' </p>
        /// </summary>
        /// <param name="popinJobsOnly"> only get popin jobs (ie: '<see cref="ExecutionType.POPIN"/>') </param>
        /// <returns> a <see cref="Tuple{T1, T2, T3}"/> if a job fitting the description is found. Otherwise returns null. </returns>
        Tuple<ExecutionType, SimulationParameters, long> GetNextJob(bool popinJobsOnly)
        {
            // Removing inside the foreach is followed at once by break, so the enumerator is not
            // advanced after the list changed. With popinJobsOnly false the head of the queue is
            // taken whatever its type.
            Tuple<ExecutionType, SimulationParameters, long> nextJob = null;
            lock (threadQueue)
            {
                foreach (var job in threadQueue)
                {
                    if (!popinJobsOnly || popinJobsOnly && job.Item1 == ExecutionType.POPIN)
                    {
                        nextJob = job;
                        threadQueue.Remove(job);
                        break;
                    }
                }

                // Only a full scan by the player thread that finds nothing clears jobsInQueue,
                // which is what releases FinishJobs. Popin scans made from inside a play run never
                // clear it. It is cleared under the queue lock, so a job queued after the scan
                // sets it again.
                if (!popinJobsOnly && nextJob == null)
                {
                    jobsInQueue = false;
                }
            }

            return nextJob;
        }

        /// <summary>
        /// Spins with Thread.Yield until an empty scan clears jobsInQueue. That scan comes only
        /// after the last taken job has run, so the caller waits for the whole queue, including
        /// jobs others add meanwhile; a stopping loop also clears the flag.
        /// </summary>
        void FinishJobs()
        {
            while (jobsInQueue)
            {
                Thread.Yield();
            }
        }

        void SimulationThread_Initialize()
        {
            Simulation.InitializeSimulation(false);
        }
        void SimulationThread_InitializeTargets()
        {
            Simulation.InitializeTargets();
        }
        /// <summary>
        /// Raised from a job, so DataStreamFinished fires on the player thread normally and on the
        /// event's thread in debug play mode.
        /// </summary>
        void SimulationThread_DataStreamCompleted()
        {
            DataStreamFinished?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Returns to the stored start and ends the preview.
        /// </summary>
        void SimulationThread_PreviewReset()
        {
            if (previewStartPosition != null)
            {
                Simulation.JumpTo(previewStartPosition);
                previewStartPosition = null;
                previewEndPosition = null;
            }
        }
        /// <summary>
        /// Only the first call stores the start, so any number of previews all return to the
        /// original position.
        /// </summary>
        void SimulationThread_PreviewPosition(SimulationPosition position)
        {
            if (previewStartPosition == null)
            {
                previewStartPosition = Simulation.CurrentPosition;
            }
            previewEndPosition = position;

            Simulation.JumpTo(position);
        }
        /// <summary>
        /// Example: preview from A to C means jump back to A, clear the start so SimulatedPosition
        /// follows the live position, then fast-forward to C. If start equals end the simulation
        /// already sits there, so only the fields are cleared; the finally clears them also when
        /// the run throws.
        /// </summary>
        void SimulationThread_PreviewPlay()
        {
            if (previewStartPosition == null)
            {
                return;
            }

            try
            {
                if (!previewStartPosition.Equals(previewEndPosition))
                {
                    Simulation.JumpTo(previewStartPosition);
                    previewStartPosition = null;
                    SimulationThread_JumpTo(previewEndPosition, true);
                }
            }
            finally
            {
                previewStartPosition = null;
                previewEndPosition = null;
            }
        }
        /// <summary>
        /// Equal positions return early. A jump without forward motion, or backwards, calls
        /// Simulation.JumpTo directly. A forward jump is a fast-forward run capped at the target.
        /// Example: from op 2 move 5 to op 2 move 9 the regulator steps up to move 9; to op 1 move
        /// 3 it jumps. A null current position with forward motion plays forward.
        /// </summary>
        void SimulationThread_JumpTo(SimulationPosition position, bool simulateForwardMotion)
        {
            var previousPosition = Simulation.CurrentPosition;
            if (previousPosition == position)
            {
                return;
            }

            if (!simulateForwardMotion || previousPosition != null && position < previousPosition)
            {
                Simulation.JumpTo(position);
                // trigger state changed event to redraw the current visualization state
                SimulationStateChanged?.Invoke(this, null);
            }
            else
            {
                SimulationThread_StandardPlay(new SimulationParameters(JobType.RUN_FASTFORWARD) { GoToPosition = position });
            }

            // A bookmark stored at the arrival position is applied after either kind of jump.
            if (Simulation is IBookmarkSupportingSimulation bookmarkSupportingSimulation
                && bookmarkSupportingSimulation.BookmarkRegister.Bookmarks.TryGetValue(Simulation.CurrentPosition, out var bookmark))
            {
                bookmarkSupportingSimulation.BookmarkRegister.Apply(bookmark);
            }
        }

        /// <summary>
        /// The play loop for all four RUN_ job types and forward jumps. It decides on GPU use once,
        /// then steps until a stop reason, the end of the program or a stop request. Afterwards it
        /// always flushes, tells the regulator how it ended and releases the stock lock.
        /// </summary>
        void SimulationThread_StandardPlay(SimulationParameters parameters)
        {

            using var _ = MeldeRix.Util.Profiling.InstalledProfiler.EnterScope("SimulationThread_StandardPlay");

            // Initialising the regulator at the current position comes first, so its first
            // Regulate starts from where the simulation stands.
            Regulator.Init(Simulation.CurrentPosition);
            Simulation.OnSimulationStarting();
            IsPlaying = true;

            SimulationConditions stopCondition = SimulationConditions.None;
            bool useGPU = false;
            // Single-operation and fast-forward runs count as fast-forward: only they may use GPU
            // simulation, and the regulator is told fastForward for them.
            bool isFastForwardJob = parameters.simMode == JobType.RUN_SINGLE_OPERATION || parameters.simMode == JobType.RUN_FASTFORWARD;
            bool softwareSimulationRequired = false;

            if (Simulation is MachineSimulation)
            {

                //Verification of first hi reso in first block mm files is reqeuired since we cannot analyze the file before simulation like pulse it is not suitable for using gpu.
                var machineSim = Simulation as MachineSimulation;
                softwareSimulationRequired = machineSim.MachineSimulationHaveRTCPDataOnFirstMove();
            }
            if (Simulation is VerificationSimulation)
            {
                var sim = Simulation as VerificationSimulation;
                //If the first operation is wire and the program does not contain any interactions and just contain 5D/ 3D COMPLETE CYLINDER iPuts  gpu simulation can't be done since reset for this operation can be done only with CPU.
                softwareSimulationRequired = sim.FirstOperationIsWire();

                // Drill Block cannot be simulated on SW triangles, because we need a voxel sim and glide arc for indexing to reset the operation
                if (!softwareSimulationRequired)
                {
                    softwareSimulationRequired = sim.OperationsContainsDrillBlockTools();
                }
            }

            // For the time being, Additive is simulated in CPU
            if (Simulation.SimulationData.IOFData.AdditiveSimulation)
            {
                // Additive simulation also turns off two global settings in UbvsIniParams, and
                // this run does not restore them.
                UbvsIniParams.MoveCommandsContainer = false;
                UbvsIniParams.RealArcCutting_Enabled = false;
                softwareSimulationRequired = true;
            }


            // Background: GPU simulation is only used if it is enabled in the
            // simulation data (Simulation.SimulationData.GPUSimulation), if the job
            // steps over several consecutive moves (isFastForwardJob, i.e. until the
            // end of the current operation or until a target position is reached)
            // and if no software simulation is required for the current program.

            useGPU = Simulation.SetUseGPUSimulationFlag(Simulation.SimulationData.GPUSimulation && isFastForwardJob
                                                        && !softwareSimulationRequired, UbvsIniParams.GpuOnly);
            // The signal text reports the value SetUseGPUSimulationFlag returned, not the
            // requested one.
            if (isFastForwardJob)
            {
                Simulation.FireSignalEvent("Fast Forward GPU" + (useGPU ? "On" : "Off"));
            }

            int moveCount = 0;
            bool hasExceptionOccurred = false;
            // For verification simulations the stock-saving lock is held for the whole run and
            // released in the final finally block, so stock saving from other threads waits until
            // the play ends.
            if (Simulation is VerificationSimulation) //COPY OF STOCK REQUIRED FOR VERIFICATION SIMMODE
            {
                Monitor.Enter(Simulation.SavingStockLock);
            }
            try
            {
                // Set once the loop has restarted the program, which turns off the start-position
                // stop for the rest of the run.
                bool simulationResetDone = false;
                while (true)
                {
                    // Run jobs that are categorized as 'POPIN'
                    if (parameters.simMode != JobType.RUN_SINGLE_STEP && RunPopinJobs() != 0)
                    {
                        // Pop-in jobs, skipped in single-step mode, may have moved the simulation
                        // or swapped the regulator, hence the re-init at the current position.
                        Regulator.Init(Simulation.CurrentPosition);
                    }

                    // Checked before and after each step, so a stop never interrupts a step
                    // itself.
                    if (IsStopRequested || threadStopRequested)
                    {
                        break;
                    }

                    SimulationPosition currentPosition = Simulation.CurrentPosition;

                    // Process next move

                    Optional<SimulationPosition> nextPosition;
                    // No matter if forward simulation or not, the regulator decides how to go to next position
                    if (currentPosition != null)
                    {
                        // When a target is set, an overshoot is clamped to it. Example: target op
                        // 1 move 40, regulator proposes move 45, so move 40 is used.
                        nextPosition = Regulator.Regulate(
                            currentPosition,
                            fastForward: isFastForwardJob,
                            IsComplete: Simulation.SimulationData.VerifyOperations.IsComplete,
                            gpuSim: useGPU);

                        // User told us not to go further than:
                        if (parameters.GoToPosition != null)
                        {
                            // ... if we went too far, just jump to where we are forced by the user action
                            if (nextPosition.Has(x => x > parameters.GoToPosition))
                            {
                                nextPosition = parameters.GoToPosition;
                            }
                        }
                    }
                    else
                    {
                        // With no current position the run starts at index 0 of the operations.
                        nextPosition = Optional.Some(SimulationPosition.FromIndex(Simulation.Operations, 0));
                    }

                    //Access SimulationParameters object once because of locks in the implementation

                    var parametersValue = Simulation.SimulationParameters;
                    SimulationStepResult stepResult = null;
                    //Take a step if a simulation position was determined
                    if (nextPosition.HasValue)
                    {
                        // NextStep is told to evaluate conditions only when a collision,
                        // in-material, in-air or debug-interrupt stop condition is enabled, or
                        // when collision auto-bookmarking is enabled and no bookmark already
                        // covers this collision series.
                        bool stopConditionsCurrentlyEnabled = parametersValue.GetStopConditionsEnabled()
                            && ((parametersValue.GetStopConditions().Conditions & SimulationConditions.InCollision) != 0
                            || (parametersValue.GetStopConditions().Conditions & SimulationConditions.InMaterial) != 0
                            || (parametersValue.GetStopConditions().Conditions & SimulationConditions.InAir) != 0
                            || (parametersValue.GetStopConditions().Conditions & SimulationConditions.DebugInterrupt) != 0);
                        bool autoBookmarkConditionsCurrentlyEnabled = parametersValue.GetAutoBookmarkConditionsEnabled()
                            && (parametersValue.GetAutoBookmarkConditions().Conditions & SimulationConditions.InCollision) != 0
                            && !HasBookmarkInCollisionSeries(nextPosition.Value);
                        stepResult = Simulation.NextStep(nextPosition.Value, stopConditionsCurrentlyEnabled || autoBookmarkConditionsCurrentlyEnabled);
                        if (parametersValue.GetAutoBookmarkConditionsEnabled())
                        {
                            // When the stepped position is not the last key the run has gone back,
                            // so all later entries are dropped. Example: entries at moves 1 to 10
                            // and a step at move 4 leave moves 1 to 4.
                            stepResultHistory[nextPosition.Value] = stepResult;

                            if (stepResultHistory.Keys.Last() != nextPosition.Value)
                            {
                                int position = stepResultHistory.IndexOfKey(nextPosition.Value);
                                while (stepResultHistory.Count - 1 > position)
                                {
                                    stepResultHistory.RemoveAt(stepResultHistory.Count - 1);
                                }
                            }
                        }

                        // Counts real steps only; the loop-reset branch uses it to allow a reset
                        // for step or single-operation runs that have not moved yet.
                        moveCount++;
                        DidStep?.Invoke(this, new SimulationStepEventArgs(nextPosition.Value));
                    }
                    else if (LoopSimulation && (moveCount == 0 || parameters.simMode == JobType.RUN_PLAY || parameters.simMode == JobType.RUN_FASTFORWARD))
                    {
                        // No next position means the end of the program. With LoopSimulation, play
                        // and fast forward reset at any time and other modes only before their
                        // first step, without forcing a stock and workpiece reset; a
                        // single-operation run ends after the reset.
                        Simulation.ForceStockAndWorkpieceReset = false;
                        stepResult = Simulation.ResetSimulation();
                        DidStep?.Invoke(this, new SimulationStepEventArgs(Simulation.CurrentPosition));
                        Regulator.Init(Simulation.CurrentPosition);
                        SimulationThread_Invalidate(invalidateOnly: false, triangulationRequirement: TriangulationRequirement.AsNonExpensiveJob);

                        // Make sure simulation doesn't go forever
                        if (parameters.simMode == JobType.RUN_SINGLE_OPERATION)
                        {
                            break;
                        }

                        simulationResetDone = true;
                    }
                    else
                    {
                        break;
                    }
                    // Bookmarks are created only at the furthest step reached, when the step meets
                    // an auto-bookmark condition and no bookmark already lies in the same
                    // collision series, so consecutive moves with equal collision pairs get at
                    // most one bookmark from here.
                    if (stepResult != null && parametersValue.GetAutoBookmarkConditionsEnabled() && Simulation.IsAtMaxStep)
                    {
                        // check if we are not in a step after a collision with no steps in between
                        if (Simulation is IBookmarkSupportingSimulation bookmarkSupportingSimulation
                            && bookmarkSupportingSimulation.BookmarkRegister.Bookmarks.Keys
                            .Where(x => x < Simulation.CurrentPosition)
                            .MaxOrNone() is var lastBookmarkPosition
                            && parametersValue.GetAutoBookmarkConditions().CheckStep(Simulation.CurrentPosition, stepResult) != 0
                            && !HasBookmarkInCollisionSeries(Simulation.CurrentPosition))
                        {
                            bookmarkSupportingSimulation.BookmarkRegister.Create();
                        }
                    }

                    if (IsStopRequested || threadStopRequested)
                    {
                        break;
                    }

                    // Check if the simulation needs to stop
                    var stopStateChange = SimulationConditions.None;
                    if (stepResult != null && parametersValue.GetStopConditionsEnabled())
                    {
                        // A non-None mask ends the run below and is passed to
                        // SimulationStateChanged and Regulator.Stop.
                        stopStateChange = parametersValue.GetStopConditions().CheckStep(Simulation.CurrentPosition, stepResult);
                    }

                    // Both flags are false on the first step from a null position. A changed
                    // operation ends single-operation runs; moveHasAdvanced makes a breakpoint
                    // fire only on arriving at a new move, not on further steps within the same
                    // move.
                    var operationHasAdvanced = currentPosition != null && Simulation.CurrentPosition.OperationIndex != currentPosition.OperationIndex;

                    var moveHasAdvanced = currentPosition != null && (Simulation.CurrentPosition.OperationIndex != currentPosition.OperationIndex || Simulation.CurrentPosition.MoveIndex != currentPosition.MoveIndex);

                    var options = Simulation.SimulationData;

                    // Breakpoints are looked up by operation index and apply only to machine
                    // simulations without a target and with stop conditions enabled.
                    bool inMachineMoveStopPoint = moveHasAdvanced
                        && parameters.GoToPosition == null
                        && Simulation is MachineSimulation
                        && options.MachineMoveBreakpoints.TryGetValue(Simulation.CurrentPosition.OperationIndex, out var breakPoints)
                        && parametersValue.GetStopConditionsEnabled()
                        && breakPoints.Contains(Simulation.CurrentPosition.MoveIndex);

                    // Stops a fast-forward without a target at a machine simulation's configured
                    // start position, unless the run has looped. The ternary yields false whenever
                    // the operation does not match.
                    bool justMachineSimStarted = parameters.simMode == JobType.RUN_FASTFORWARD
                        && parameters.GoToPosition == null
                        && !simulationResetDone
                        && Simulation is MachineSimulation
                        && options.StartPosition.HasValue && options.StartPosition.Value.OperationIndex == Simulation.CurrentPosition.OperationIndex
                        ? options.StartPosition.Value.MoveIndex == Simulation.CurrentPosition.MoveIndex
                        : false;

                    // The loop continues unless a stop reason holds: single step after one pass,
                    // single operation with a changed operation, target reached, a stop condition,
                    // a breakpoint or the start position. Otherwise the state change carries the
                    // condition mask, None for the other reasons, and the run ends.
                    if (parameters.simMode != JobType.RUN_SINGLE_STEP &&
                        !(parameters.simMode == JobType.RUN_SINGLE_OPERATION && operationHasAdvanced) &&
                        !Simulation.CurrentPosition.Equals(parameters.GoToPosition) &&
                        stopStateChange == SimulationConditions.None &&
                        !inMachineMoveStopPoint &&
                        !justMachineSimStarted)
                    {
                        continue;
                    }

                    stopCondition = stopStateChange;
                    SimulationStateChanged?.Invoke(this, new SimulationStateEventArgs(stopStateChange));
                    break;
                }
            }
            catch (Exception e)
            {
                // Remembered so that a failure in the cleanup below is not reported a second time
                // for the same broken run.
                hasExceptionOccurred = true;
                ExceptionHandling.ReportException(e);
            }

            try
            {
                Simulation.Flush();
                Simulation.OnSimulationStopped();
                IsPlaying = false;
            }
            catch (Exception e)
            {
                if (!hasExceptionOccurred)
                {
                    ExceptionHandling.ReportException(e);
                }
            }
            finally
            {
                // The regulator always learns how the run ended. stopCondition is the mask from a
                // break through the check above, otherwise None.
                Regulator.Stop(stopCondition);

                if (Simulation is VerificationSimulation)
                {
                    Monitor.Exit(Simulation.SavingStockLock);
                }

                // Every play run ends with a forced collection of all generations, non-blocking
                // where the runtime allows.
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, false);
            }
        }

        /// <summary>
        /// Grows a window from the position's history entry while each neighbour is at most one
        /// move index away, is in collision and has equal collision pairs, then checks for a
        /// bookmark inside it. The start entry's own collision is not checked. Example: colliding
        /// entries at moves 3, 4, 5, 7 give window 3 to 5 from 4, since 7 - 5 = 2.
        /// </summary>
        private bool HasBookmarkInCollisionSeries(SimulationPosition simulationPosition)
        {
            if (Simulation is IBookmarkSupportingSimulation bookmarkSupportingSimulation)
            {
                var previousStepIndex = stepResultHistory.IndexOfKey(simulationPosition);
                if (previousStepIndex != -1)
                {
                    int firstIndex = previousStepIndex;
                    while (firstIndex > 0
                        && stepResultHistory.Keys[firstIndex].MoveIndex - stepResultHistory.Keys[firstIndex - 1].MoveIndex <= 1
                        && stepResultHistory.Values[firstIndex - 1].IsInCollision
                        && stepResultHistory.Values[firstIndex - 1].CollisionPairs.SequenceEqual(stepResultHistory.Values[firstIndex].CollisionPairs))
                    {
                        firstIndex--;
                    }
                    int lastIndex = previousStepIndex;
                    while (lastIndex + 1 < stepResultHistory.Count
                        && stepResultHistory.Keys[lastIndex + 1].MoveIndex - stepResultHistory.Keys[lastIndex].MoveIndex <= 1
                        && stepResultHistory.Values[lastIndex + 1].IsInCollision
                        && stepResultHistory.Values[lastIndex + 1].CollisionPairs.SequenceEqual(stepResultHistory.Values[lastIndex].CollisionPairs))
                    {
                        lastIndex++;
                    }
                    return bookmarkSupportingSimulation.BookmarkRegister.Bookmarks.Keys.Any(x => x >= stepResultHistory.Keys[firstIndex] && x <= stepResultHistory.Keys[lastIndex]);
                }
            }
            return false;
        }

        /// <summary>
        /// True from scheduling an axis update until the queued action starts, so bursts of
        /// StateUpdated events collapse into one job that reads the newest state.
        /// </summary>
        bool axisUpdateScheduled;
        IThreadSafeStateProvider<AxisValue[]> axesStateProvider;

        /// <summary>
        /// Full reset with stock and workpiece forced, inside an expensive scope; the reset's step
        /// result is checked against the stop conditions and its mask raised. The finally always
        /// reports the position and Idle. After a successful reset TriggerEPEAutoStart may queue a
        /// fast forward, without an initial step.
        /// </summary>
        void SimulationThread_ResetSimulation()
        {
            try
            {
                SimulationStateChanged?.Invoke(this, new SimulationStateEventArgs(SimulationStateEventArgs.SimulationState.SimulationStarted));
                using (expensiveComputationHandler.EnterExpensiveArea(isUiThread: false))
                {
                    Simulation.ForceStockAndWorkpieceReset = true;
                    var parametersValue = Simulation.SimulationParameters;
                    var stepResult = Simulation.ResetSimulation();
                    var event_mask = SimulationConditions.None;
                    if (stepResult != null && parametersValue.GetStopConditionsEnabled())
                    {
                        event_mask = parametersValue.GetStopConditions().CheckStep(Simulation.CurrentPosition, stepResult);
                    }
                    SimulationStateChanged?.Invoke(this, new SimulationStateEventArgs(event_mask));
                    Simulation.Flush();
                }
            }
            finally
            {
                DidStep?.Invoke(this, new SimulationStepEventArgs(Simulation.CurrentPosition));
                SimulationStateChanged?.Invoke(this, new SimulationStateEventArgs(SimulationStateEventArgs.SimulationState.Idle));
            }
            TriggerEPEAutoStart(false);
        }

        /// <summary>
        /// DidStep and Idle follow only a successful RecreateEngine.
        /// </summary>
        void SimulationThread_ReinstantiateSimulation()
        {
            SimulationStateChanged?.Invoke(this, new SimulationStateEventArgs(SimulationStateEventArgs.SimulationState.Busy));
            Simulation.RecreateEngine();
            DidStep?.Invoke(this, new SimulationStepEventArgs(Simulation.CurrentPosition));
            SimulationStateChanged?.Invoke(this, new SimulationStateEventArgs(SimulationStateEventArgs.SimulationState.Idle));
        }

        /// <summary>
        /// Runs under SavingStockLock, the lock a verification play holds for its whole run; the
        /// mesh is disposed after writing, and Busy and Idle bracket the save even when it fails.
        /// </summary>
        void SimulationThread_SaveStockAsStl(string filePath, StockId stock, float meshTolerance, TransformationMatrixManaged matrix)
        {
            try
            {
                SimulationStateChanged?.Invoke(this, new SimulationStateEventArgs(SimulationStateEventArgs.SimulationState.Busy));
                using (expensiveComputationHandler.EnterExpensiveArea(isUiThread: false, job: ExpensiveComputationJobType.Stock_Save, id: this))
                {
                    //Stock.SaveAsAsciiSTLFile is not thread-safe, therefore it is locked by a dedicated locking object.
                    lock (Simulation.SavingStockLock)
                    {
                        using (var mesh = Simulation.GetStock(stock).GetMesh(meshTolerance))
                        {
                            mesh.Transform(matrix);
                            Meshf.WriteSTL(filePath, mesh);
                        }
                    }
                }
            }
            finally
            {
                SimulationStateChanged?.Invoke(this, new SimulationStateEventArgs(SimulationStateEventArgs.SimulationState.Idle));
            }
        }

        /// <summary>
        /// Same Busy and Idle bracket and expensive scope as the stock save, without the stock
        /// lock.
        /// </summary>
        void SimulationThread_ZoomStock(StockId stock, BoundingBoxf boundingBox)
        {
            try
            {
                SimulationStateChanged?.Invoke(this, new SimulationStateEventArgs(SimulationStateEventArgs.SimulationState.Busy));
                using (expensiveComputationHandler.EnterExpensiveArea(isUiThread: false, job: ExpensiveComputationJobType.Stock_Zoom, id: this))
                {
                    Simulation.GetStock(stock).Zoom(boundingBox);
                }
            }
            finally
            {
                SimulationStateChanged?.Invoke(this, new SimulationStateEventArgs(SimulationStateEventArgs.SimulationState.Idle));
            }
        }

        /// <summary>
        /// None skips triangulation and only redraws; the other two values pick one of the
        /// simulation's triangulation methods. invalidateOnly is passed on in RedrawEventArgs.
        /// </summary>
        private void SimulationThread_Invalidate(bool invalidateOnly, TriangulationRequirement triangulationRequirement)
        {
            switch (triangulationRequirement)
            {
                case TriangulationRequirement.AsExpensiveJob:
                    Simulation.Triangulate();
                    break;
                case TriangulationRequirement.AsNonExpensiveJob:
                    Simulation.TriangulateAsNonExpensiveJob();
                    break;
            }
            Redraw(invalidateOnly);
        }

        // In a thread safe way, alter the simulation player's regulator
        private void SimulationThread_ChangeRegulator(IRegulator newRegulator)
        {
            // Handlers move from the old regulator to the new one and its Speed is carried over;
            // when either side is null that part is skipped.
            if (Regulator != null)
            {
                Regulator.CustomRender -= Regulator_Draw;
                Regulator.CustomFlush -= Regulator_Flush;
                Regulator.CustomIsStopRequested -= Regulator_ShouldStop;
                Regulator.SimulationStateChanged -= Regulator_SimulationStateChanged;
            }

            if (Regulator != null && newRegulator != null)
            {
                newRegulator.Speed = Regulator.Speed;
            }

            Regulator = newRegulator;

            if (Regulator != null)
            {
                Regulator.CustomRender += Regulator_Draw;
                Regulator.CustomFlush += Regulator_Flush;
                Regulator.CustomIsStopRequested += Regulator_ShouldStop;
                Regulator.SimulationStateChanged += Regulator_SimulationStateChanged;
            }
        }

        /// <summary>
        /// Exceptions from RedrawRequired handlers are reported and swallowed, so a failing view
        /// does not abort the job that asked for the redraw.
        /// </summary>
        void Redraw(bool invalidateOnly)
        {
            try
            {
                RedrawRequired?.Invoke(this, new RedrawEventArgs(invalidateOnly));
            }
            catch (Exception ex)
            {
                ExceptionHandling.ReportException(ex);
            }
        }

        // Method for handling when the simulation stream has added a move
        void SimulationStream_MoveAdded(object sender, EventArgs e)
        {
            // In debug play mode each added move triggers an immediate forward jump to the end of
            // the last move and the handler stays subscribed. Otherwise the first move triggers
            // the first step or autoplay once, and the handler removes itself.
            bool isDebugPlayModeEnabled = Simulation.SimulationData.IsDebugPlayModeEnabled;

            //Step if first move added
            if (Simulation.Operations.NumMoves > 0)
            {
                // CNCSimSimulation uses the machine tree to read moves, delaying the first step until the machine tree is loaded
                if (Simulation is CNCSimSimulation && Simulation.SimulationData.MachineTree == null)
                {
                    // Step skipped since machine tree isnt loaded
                    return;
                }

                if (isDebugPlayModeEnabled)
                {
                    // Jump to the end of the stream
                    var pos = Simulation.CurrentPosition.GoTo(Simulation.Operations.NumMoves - 1, 1f)!.Value;
                    EnqueueJob(ExecutionType.IMMEDIATE, new SimulationParameters(JobType.JUMP_TO)
                    {
                        GoToPosition = pos,
                        SimulateForwardMotion = true
                    });
                }
                else
                {
                    // The machine tree handler may already have started the simulation, which this
                    // shared flag records.
                    if (!isFirstMoveAdded)
                    {
                        DoFirstStepOrAutoplay();
                    }
                    simStreamEvents.MoveAdded -= SimulationStream_MoveAdded;
                }
                isFirstMoveAdded = true;
            }
        }

        /// <summary>
        /// Machine start settings take precedence; otherwise autoplay needs the custom setting, a
        /// non-machine type and the simulation's own flag, and failing that a single step shows the
        /// first move.
        /// </summary>
        private void DoFirstStepOrAutoplay()
        {
            if (!TriggerEPEAutoStart(true))
            {
                if (((UbvsCustomSettings)Simulation.SimulationData.Settings.Instance.CustomSettings).EnableAutoStart && Simulation.SimType != SimulationType.Machine && Simulation.IsAutoStartEnabled)
                {
                    Play();
                }
                else
                {
                    NextMove();
                }
            }
        }

        /// <summary>
        /// Forwards with the stream's sender, not this player.
        /// </summary>
        void SimulationStream_ResetRequired(object sender, CancelEventArgs e) => ResetRequired?.Invoke(sender, e);

        /// <summary>
        /// Non-machine simulations initialise when the stock is set; machine simulations do so when
        /// the machine tree is set.
        /// </summary>
        void SimulationStream_SetStockCompleted(object sender, EventArgs e)
        {
            if (!(Simulation is MachineSimulation))
            {
                Initialize();
            }
        }

        /// <summary>
        /// Same split as stock completion, for target initialization.
        /// </summary>
        void SimulationStream_WelrivikDataCompleted(object sender, EventArgs e)
        {
            if (!(Simulation is MachineSimulation))
            {
                InitializeTargets();
            }
        }

        /// <summary>
        /// Pop-in in normal mode, so a running play keeps going and DataStreamFinished fires
        /// between its steps.
        /// </summary>
        void SimulationStream_DataStreamCompleted(object sender, EventArgs e)
        {
            var job = new SimulationParameters(JobType.EVENT_DATASTREAMCOMPLETED);
            if (Simulation.SimulationData.IsDebugPlayModeEnabled)
            {
                EnqueueJob(ExecutionType.IMMEDIATE, job);
            }
            else
            {
                EnqueueJob(ExecutionType.POPIN, job);
            }
        }

        /// <summary>
        /// Settings changes trigger a triangulating invalidate that waits for the current job.
        /// </summary>
        void SimulationSettings_RedrawRequired(object sender, EventArgs e)
        {
            Invalidate(requiresTriangulation: true);
        }

        /// <summary>
        /// Machine simulations start here: initialization and targets are queued, and if moves
        /// already exist and nothing has started yet, the first step or autoplay follows.
        /// </summary>
        void SimulationData_MachineTreeSet(object sender, EventArgs e)
        {
            if (Simulation is MachineSimulation)
            {
                Initialize();
                InitializeTargets();
                if (Simulation.Operations.NumMoves > 0 && !isFirstMoveAdded)
                {
                    DoFirstStepOrAutoplay();
                    isFirstMoveAdded = true;
                }
            }
        }

        /// <summary>
        /// Regulator callbacks act on the simulation and events directly, not through the queue; a
        /// draw request triangulates the cheap way and asks for a full redraw.
        /// </summary>
        void Regulator_Draw(object sender, EventArgs e)
        {
            SimulationThread_Invalidate(invalidateOnly: false, TriangulationRequirement.AsNonExpensiveJob);
        }
        void Regulator_Flush(object sender, EventArgs e)
        {
            Simulation.Flush();
        }
        void Regulator_SimulationStateChanged(object sender, SimulationStateEventArgs args)
        {
            SimulationStateChanged?.Invoke(this, args);
        }
        /// <summary>
        /// Lets the regulator poll the same timestamp-based stop request as the play loop.
        /// </summary>
        void Regulator_ShouldStop(object sender, RequestStopEventArgs args)
        {
            args.IsStopRequested = IsStopRequested;
        }
        /// <summary>
        /// Acts only for machine simulations with start enabled: optionally queues one step, then
        /// fast-forwards unless the start position is operation 0 move 0; without a start position
        /// it always fast-forwards. Example: start (2, 7) fast-forwards and the play loop stops
        /// there. Returns whether it acted, so callers skip their own start logic.
        /// </summary>
        private bool TriggerEPEAutoStart(bool doInitialStep)
        {
            if (Simulation is MachineSimulation && Simulation.SimulationData.MachineSimulationStartEnabled)
            {
                if (doInitialStep)
                {
                    NextMove();
                }

                if (Simulation.SimulationData.StartPosition.HasValue)
                {
                    var (operationIndex, moveIndex) = Simulation.SimulationData.StartPosition.Value;
                    if (operationIndex != 0 || moveIndex != 0)
                    {
                        FastForward();
                    }
                }
                else
                {
                    FastForward();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses a cancelling custom action, so a running play stops and the update applies
        /// promptly. The flag is cleared when the action starts, so an update arriving during it
        /// schedules another. Simulations other than CNCSimSimulation make the action throw
        /// NotSupportedException, which the player thread reports.
        /// </summary>
        private void Provider_StateUpdated(object sender, EventArgs e)
        {
            if (axisUpdateScheduled)
            {
                return;
            }

            axisUpdateScheduled = true;
            PerformAction(doNotCancelCurrentJob: false, action: () =>
            {
                axisUpdateScheduled = false;
                var axesStateSnapshot = axesStateProvider.GetState();
                if (Simulation is CNCSimSimulation cncSimSimulation)
                {
                    foreach (var axis in axesStateSnapshot)
                    {
                        cncSimSimulation.UpdateAxisValue(axis.Name, axis.Value);
                    }
                }
                else
                {
                    throw new NotSupportedException();
                }

            });
            // A stopped queue dropped the job, which would have cleared the flag.
            if (isQueueStopped)
            {
                axisUpdateScheduled = false;
            }
        }

        /// <summary>
        /// STANDARD is queued and stops a running play; STANDARDNOCANCEL is queued and does not;
        /// POPIN is queued, does not stop a play and may run between its steps; IMMEDIATE stops a
        /// play, waits for the queue to drain and runs on the caller's thread.
        /// </summary>
        enum ExecutionType
        {
            STANDARD,
            STANDARDNOCANCEL,
            POPIN,
            IMMEDIATE
        }

        /// <summary>
        /// Each value maps to one handler in RunJob; the four RUN_ values all go to the play loop
        /// and differ in when it stops.
        /// </summary>
        enum JobType
        {
            INITIALIZE,
            INITIALIZE_TARGETS,
            RUN_SINGLE_STEP,
            RUN_SINGLE_OPERATION,
            RUN_FASTFORWARD,
            RUN_PLAY,
            JUMP_TO,
            RESET_SIMULATION,
            REINSTANTIATE_SIMULATION,
            EVENT_DATASTREAMCOMPLETED,
            PREVIEW_POSITION,
            PREVIEW_RESET,
            PREVIEW_PLAY,
            SAVE_STOCK_AS_STL,
            ZOOM_STOCK,
            CHANGE_REGULATOR,
            CUSTOM_ACTION,
        }

        /// <summary>
        /// Only simMode is always set; each handler reads just the fields noted for its job type,
        /// and GoToPosition also serves as the play loop's target.
        /// </summary>
        class SimulationParameters
        {
            public readonly JobType simMode;
            // JUMP_TO, NEXT_STEP
            internal SimulationPosition GoToPosition;
            // JUMP_TO
            internal bool? SimulateForwardMotion;
            // CUSTOM_ACTION
            internal Action CustomAction;
            // SAVE_STOCK_AS_STL, ZOOM_STOCK
            internal StockId stockId;
            // ZOOM_STOCK
            internal BoundingBoxf boundingBox;
            // SAVE_STOCK_AS_STL
            internal string filePath;
            // SAVE_STOCK_AS_STL	
            internal float meshTolerance;
            // CHANGE_REGULATOR	
            internal IRegulator regulator;
            // SAVE_STOCK_AS_STL	
            internal TransformationMatrixManaged matrix;
            internal SimulationParameters(JobType mode)
            {
                simMode = mode;
            }
        }

        /// <summary>
        /// Job completion and settings changes use the expensive path, while regulator draws and
        /// loop resets use the non-expensive one.
        /// </summary>
        enum TriangulationRequirement
        {
            None,
            AsExpensiveJob,
            AsNonExpensiveJob
        }
    }
}
