/*
 * Fans each ISimulationStream call out to every registered handler, so the container itself acts
 * as one ISimulationStream. Handlers live in a HashSet guarded by containerLock:
 * AddOperationHandler and RemoveOperationHandler change the set, and OperationHandlers returns a
 * copy of it. Every forwarding method holds the lock for its whole loop, so one broadcast reaches
 * all handlers before another caller's broadcast or a registration change can start. Arguments
 * pass through unchanged and are shared by all handlers; only AddOperation and EndOfToolpath
 * combine results. Dispose disposes the handlers that implement IDisposable and empties the set,
 * and SimulationStreamProxy is a container preloaded with one wrapped stream.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using MeldeRix;
using MeldeRix.Util;
using MeldeRix.Util.Math;
using MeldeRix.Util.Tree;
using MeldeRix.Streaming.Model;
using MachineTree = MeldeRix.Streaming.Model.MachineTree.MachineTree;

namespace UBVS.Model {
    /// <summary>
    /// Handle Simulation Stream calls, holds list of targets to be called
    /// </summary>
    public class SimulationStreamContainer : ISimulationStream, IDisposable {
        /// <summary>
        /// Set semantics: adding the same handler twice keeps a single entry, and iteration order
        /// is not insertion order, so handlers cannot rely on being called before or after one
        /// another.
        /// </summary>
        private readonly HashSet<ISimulationStream> container;
        /// <summary>
        /// Dispose(bool) sets this and nothing clears it; its only effect is to stop a second
        /// Dispose from running the cleanup again.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Guards every read and write of container. Monitor locks are re-entrant, so a handler
        /// called during a broadcast can call back into this container on the same thread without
        /// blocking.
        /// </summary>
        private readonly Object containerLock = new object();

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <remarks>
        /// Executed by reflection
        /// </remarks>
        public SimulationStreamContainer() {
            // The set starts empty; every broadcast on an empty container does nothing,
            // AddOperation then returns false, and EndOfToolpath returns true.
            this.container = new HashSet<ISimulationStream>();
        }

        #region finalizer

        /// <summary>
        /// Finalizer
        /// </summary>
        ~SimulationStreamContainer() {
            // The finalizer passes false, so handlers, which may already have been finalized
            // themselves, are left untouched.
            this.Dispose(false);
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Dispose the model
        /// </summary>
        public void Dispose() {
            this.Dispose(true);
            // Disposal has already released the handlers, so the finalizer would have nothing left
            // to do.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Cleanup the model resources
        /// </summary>
        /// <param name="disposing">True, if called from Dispose, false if from the environment finalizer</param>
        protected virtual void Dispose(bool disposing) {
            // Repeated calls return here, so handlers are disposed at most once through this
            // container.
            if (this.disposed) {
                return;
            }

            if (disposing) {
                // The lock means no broadcast can be iterating the set while it is disposed and
                // cleared; a broadcast running on another thread finishes first.
                lock (this.containerLock) {
                    // Only handlers that implement IDisposable are passed to DisposeAll; the
                    // others are simply dropped from the set by Clear.
                    container.OfType<IDisposable>().DisposeAll();
                    container.Clear();
                }
            }

            // This is also set on the finalizer path, where the handlers were not touched.
            this.disposed = true;
        }

        #endregion

        /// <summary>
        /// Method returns true if Container is already locked
        /// </summary>
        /// <returns></returns>
        public bool IsContainerLocked() {
           // TryEnter without a timeout returns at once. Success means no other thread held the
           // lock, so the lock is released again and false is returned. Because the lock is
           // re-entrant, TryEnter also succeeds on a thread that already holds it, and the answer
           // may be outdated as soon as the method returns.
           if(Monitor.TryEnter(this.containerLock)) {
                Monitor.Exit(this.containerLock);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Add a Module Operation Handler to the simulation stream.
        /// </summary>
        /// <param name="aHandler">The ISimulationStream handler to add</param>
        /// <remarks>
        /// All Target that have been added here need to be thread safe.
        /// Writing is called from a background thread. Also if we need
        /// to read from those Targets, accessing should happen on the background thread.
        /// </remarks>
        public virtual void AddOperationHandler(ISimulationStream aHandler) {
            lock (this.containerLock) {
                // This waits for any running broadcast. A handler must not add or remove handlers
                // from inside a broadcast on the same thread: it re-enters the lock and changes
                // the set being enumerated, and the outer foreach then throws
                // InvalidOperationException.
                this.container.Add(aHandler);
            }
        }

        /// <summary>
        /// Remove a Module Operation Handler from the simulation stream.
        /// </summary>
        /// <param name="aHandler">The ISimulationStream handler to remove</param>
        public virtual void RemoveOperationHandler(ISimulationStream aHandler) {
            lock (this.containerLock) {
                // This waits for any broadcast under way, so after it returns the handler gets no
                // further calls from this container. Removing a handler that is not present does
                // nothing, and the removed handler is not disposed.
                this.container.Remove(aHandler);
            }
        }

        public IEnumerable<ISimulationStream> OperationHandlers {
            get {
                lock (this.containerLock) {
                    // The copy is made under the lock, so callers can enumerate it without holding
                    // the lock, and later adds or removals do not show in it.
                    return container.ToArray();
                }
            }
        }


        /// <summary>
        /// The container replays nothing, so a handler added after this call misses the session
        /// start and any data sent before it joined.
        /// </summary>
        public virtual void StartSession(Unit units, UbvsStartupInfo startupInfo) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.StartSession(units, startupInfo);
                }
            }
        }

        /// <summary>
        /// The same mesh wrapper is handed to every handler, while Color is a struct and arrives as
        /// a separate copy in each call.
        /// </summary>
        public virtual void AddStock(LatheComponents compType, Serializable<Meshf> mesh, Color color) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.AddStock(compType, mesh, color);
                }
            }
        }

        public virtual void AddFixture(LatheComponents compType, Serializable<Meshf> mesh, Color color) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.AddFixture(compType, mesh, color);
                }
            }
        }

        public virtual void AddWorkpiece(LatheComponents compType, Serializable<Meshf> mesh, Color color) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.AddWorkpiece(compType, mesh, color);
                }
            }
        }

        /// <summary>
        /// Every handler receives the same List instance, so a change one handler makes to it is
        /// seen by the handlers called after it, in whatever order the set yields.
        /// </summary>
        public virtual void AddGeometries(List<WireframeGeometry> list) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.AddGeometries(list);
                }
            }
        }

        /// <summary>
        /// The list of indices is shared, not copied, exactly as in AddGeometries.
        /// </summary>
        public virtual void SetBlockDrillToolsActive(List<int> list) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetBlockDrillToolsActive(list);
                }
            }
        }

        /// <summary>
        /// If a handler throws, the exception leaves the loop, the lock statement releases the
        /// lock, and handlers not yet reached are never called; the same holds for every forwarding
        /// method here.
        /// </summary>
        public virtual void SimulateCrash(int code)
        {
            lock (containerLock)
            {
                foreach (var s in container)
                {
                    s.SimulateCrash(code);
                }
            }
        }

        /// <summary>
        /// Handlers run on the caller's thread while the lock is held. A handler that waits for
        /// another thread will wait forever if that thread calls into this container, because that
        /// thread blocks on the lock.
        /// </summary>
        public virtual void SetProgressInfo(ProgressInfo progressInfo) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetProgressInfo(progressInfo);
                }
            }
        }

        /// <summary>
        /// The Optional&lt;int&gt; is forwarded as it is; whether it carries a value is left for
        /// each handler to check.
        /// </summary>
        public virtual void SelectEngine(bool useDexelblock, Optional<int> pIndex) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SelectEngine(useDexelblock, pIndex);
                }
            }
        }

        public virtual void SetUpfrontData(bool allowAutoAdjustPrecision) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetUpfrontData(allowAutoAdjustPrecision);
                }
            }
        }

        public virtual void SetExternalSettings(ExternalSettings externalSettings) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetExternalSettings(externalSettings);
                }
            }
        }

        public virtual void SetToolpathDisplayAttributes(SerializableDictionary<MeldeRix.Streaming.Model.Enums.MoveType, MoveTypeAttributes> moveTypeAttrs) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetToolpathDisplayAttributes(moveTypeAttrs);
                }
            }
        }

        public virtual void DefineDisplayColors(DisplayColors colors) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.DefineDisplayColors(colors);
                }
            }
        }


        /// <summary>
        /// Each call takes the lock once, so a move from one thread reaches all handlers before a
        /// move from another thread can start, and the two broadcasts never interleave.
        /// </summary>
        public virtual void AddMove(VerifyMoveData moveData, MoveInfo moveInfo) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.AddMove(moveData, moveInfo);
                }
            }
        }

        /// <summary>
        /// This overload takes move flags and forwards to the flags overload on each handler, while
        /// the next overload forwards the original move index. The choice between them is fixed by
        /// the argument types at compile time.
        /// </summary>
        public virtual void AddPostedMove(List<MachineMoveSegment> segments, MeldeRix.Streaming.Model.Enums.MoveFlags flags, PostedMoveInfo postedMoveInfo, IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.AddPostedMove(segments, flags, postedMoveInfo, attributes, extMoveAttributes);
                }
            }
        }

        public virtual void AddPostedMove(List<MachineMoveSegment> segments, int originalMoveIdx, PostedMoveInfo postedMoveInfo, IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.AddPostedMove(segments, originalMoveIdx, postedMoveInfo, attributes, extMoveAttributes);
                }
            }
        }

        public virtual void SetToolChange(ToolChangeInfo toolChangeInfo) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetToolChange(toolChangeInfo);
                }
            }
        }

        /// <summary>
        /// The tool wrapper is shared by all handlers, and toolCenterCompOffset is passed on
        /// without any range check here.
        /// </summary>
        public virtual void SetTool(ToolInfo toolInfo, Serializable<Tool> tool, float toolCenterCompOffset) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetTool(toolInfo, tool, toolCenterCompOffset);
                }
            }
        }

        public virtual void SetWireHolder(Serializable<Tool> holderAsTool, Serializable<Contour2df> holderProfile, bool useWireLowerHolder, double xyHeight, double uvHeight) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetWireHolder(holderAsTool, holderProfile, useWireLowerHolder, xyHeight, uvHeight);
                }
            }
        }

        public virtual void SetBlockDrillHolder(Serializable<ToolHolder> holder, Serializable<Contour2df> holderProfile, double toolUpRetractDistance, double blockDrillHolderZOffset, Color color) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetBlockDrillHolder(holder, holderProfile, toolUpRetractDistance, blockDrillHolderZOffset, color);
                }
            }
        }

        /// <summary>
        /// The matrix wrapper reaches every handler as the same instance, as do the matrices in
        /// SetWCSMatrix, SetOperationWCSMatrix and PositionStock.
        /// </summary>
        public virtual void SetLatheMatrix(Serializable<TransformationMatrixManagedD> matrix) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetLatheMatrix(matrix);
                }
            }
        }

        /// <summary>
        /// Returns true when at least one handler returns true, and still calls every handler
        /// because the loop never exits early. If the handlers return false, true and false, the
        /// result is true; with no handlers the result is false.
        /// </summary>
        public virtual bool AddOperation(OperationInfo operationInfo, Optional<IColumnId[]> moveListFormat) {
            lock (containerLock) {
                bool anyReturnedTrue = false;
                foreach (var s in container) {
                    if (s.AddOperation(operationInfo, moveListFormat) == true) {
                        anyReturnedTrue = true;
                    }
                }
                return anyReturnedTrue;
            }
        }

        public virtual void ModifyComponentPosition(LatheComponents compType, Serializable<TransformationMatrixManagedD> rotationMatrix) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.ModifyComponentPosition(compType, rotationMatrix);
                }
            }
        }

        public virtual void EndMoveComponentGroup() {
            lock (containerLock) {
                foreach (var s in container) {
                    s.EndMoveComponentGroup();
                }
            }
        }

        /// <summary>
        /// The target component value is forwarded unchanged; the container keeps no record of
        /// which chuck holds the stock.
        /// </summary>
        public virtual void StockTransferToChuck(LatheComponents targetCompType) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.StockTransferToChuck(targetCompType);
                }
            }
        }

        public virtual void SetClampState(LatheComponents chuckComp, bool isClamping) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetClampState(chuckComp, isClamping);
                }
            }
        }

        public virtual void CheckForLatheCutoff(LatheCutOffKeepPartStock cutoffInfo) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.CheckForLatheCutoff(cutoffInfo);
                }
            }
        }

        public virtual void SetLatheSpinState(bool isSpinning) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetLatheSpinState(isSpinning);
                }
            }
        }

        public virtual void SetCenterPointToolState(bool isActive) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetCenterPointToolState(isActive);
                }
            }
        }

        public virtual void SetStockComplete(bool fromMasterModel) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetStockComplete(fromMasterModel);
                }
            }
        }

        public virtual void SetWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetWCSMatrix(wcsMatrix);
                }
            }
        }

        public virtual void SetOperationWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix, string transformViewName) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetOperationWCSMatrix(wcsMatrix, transformViewName);
                }
            }
        }

        public virtual void PositionStock(Serializable<TransformationMatrixManagedD> stockPosition) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.PositionStock(stockPosition);
                }
            }
        }

        public virtual void SetMachineSimulationOperation(OperationId operationId, MeldeRix.Streaming.Model.Enums.MachType machType, List<string> moveCommentHeaders, List<ToolJobInfo> toolJobInfos, SerializableDictionary<string, Serializable<Meshf>> meshReplacements, Optional<IColumnId[]> moveListFormat) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetMachineSimulationOperation(operationId, machType, moveCommentHeaders, toolJobInfos, meshReplacements, moveListFormat);
                }
            }
        }

        /// <summary>
        /// This combines results the opposite way from AddOperation: it returns true only if every
        /// handler returns true. The &amp;= operator still evaluates each call, so results false
        /// then true give false while all handlers run; an empty container gives true.
        /// </summary>
        public virtual bool EndOfToolpath() {
            lock (containerLock) {
                var allTruePopUpEnabled = true;
                foreach (var s in container) {
                    var isPopUpEnabled = s.EndOfToolpath();
                    allTruePopUpEnabled &= isPopUpEnabled;
                }
                return allTruePopUpEnabled;
            }
        }

        /// <summary>
        /// The log file path is forwarded unchecked, null or empty included. Ending a session
        /// neither removes nor disposes handlers, so they stay registered for a later StartSession.
        /// </summary>
        public virtual void EndSession(string apilogFile) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.EndSession(apilogFile);
                }
            }
        }

        /// <summary>
        /// nMoves is forwarded unchecked, so zero or a negative count reaches every handler as
        /// given.
        /// </summary>
        public virtual void IgnoreCuttingAndCollisionCheck(int nMoves) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.IgnoreCuttingAndCollisionCheck(nMoves);
                }
            }
        }

        /// <summary>
        /// The value is forwarded without clamping, and each handler gets the identical float;
        /// SetMaxMoveAngle below works the same way.
        /// </summary>
        public virtual void SetMaxMoveLength(float value) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetMaxMoveLength(value);
                }
            }
        }

        public virtual void SetMaxMoveAngle(float value) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetMaxMoveAngle(value);
                }
            }
        }

        public virtual void StopForToolInspection() {
            lock (containerLock) {
                foreach (var s in container) {
                    s.StopForToolInspection();
                }
            }
        }

        public virtual void InvalidateCache() {
            lock (containerLock) {
                foreach (var s in container) {
                    s.InvalidateCache();
                }
            }
        }

        /// <summary>
        /// All five values go out in a single call per handler, so a handler sees them together
        /// rather than one setting at a time.
        /// </summary>
        public virtual void SetTolerances(float poligonizationTolerance, float meshTolerance, string thirdTabMsg, bool isAllowedToLaunch, bool externalPost) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetTolerances(poligonizationTolerance, meshTolerance, thirdTabMsg, isAllowedToLaunch, externalPost);
                }
            }
        }

        public virtual void SetUsageMode(SimulationType startupModel, SimulationTypes allowTabsFlags) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetUsageMode(startupModel, allowTabsFlags);
                }
            }
        }

        /// <summary>
        /// There are two SetView overloads, one with virtualScreenWidth and one without. Each
        /// forwards to the same overload on the handlers, and neither supplies a default for the
        /// other.
        /// </summary>
        public virtual void SetView(Vectorf eye, Vectorf cnt, Vectorf up, float virtualScreenWidth, ColorGradient background) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetView(eye, cnt, up, virtualScreenWidth, background);
                }
            }
        }

        public virtual void SetView(Vectorf eye, Vectorf cnt, Vectorf up, ColorGradient background) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetView(eye, cnt, up, background);
                }
            }
        }

        /// <summary>
        /// Skip requests are broadcast like data calls and wait for the lock, so they reach the
        /// handlers only after any broadcast already under way has finished.
        /// </summary>
        public virtual void SkipCurrentOperation() {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SkipCurrentOperation();
                }
            }
        }

        public virtual void SkipAllOperations() {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SkipAllOperations();
                }
            }
        }

        public virtual void EnableDebugPlayMode(bool enable) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.EnableDebugPlayMode(enable);
                }
            }
        }

        public virtual void EndOfPostedData() {
            lock (containerLock) {
                foreach (var s in container) {
                    s.EndOfPostedData();
                }
            }
        }

        public virtual void EndOfWelrivikData() {
            lock (containerLock) {
                foreach (var s in container) {
                    s.EndOfWelrivikData();
                }
            }
        }

        public virtual void ConfigureEPE(EpeInfo buildInfo) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.ConfigureEPE(buildInfo);
                }
            }
        }

        /// <summary>
        /// Debug messages also take the lock, so logging from another thread waits until the
        /// current broadcast is done.
        /// </summary>
        public virtual void DebugLog(String msg) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.DebugLog(msg);
                }
            }
        }

        public virtual void SetIOFMachineDefinition(MachineTree machineTree) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetIOFMachineDefinition(machineTree);
                }
            }
        }

        /// <summary>
        /// The dictionary instance is shared by all handlers rather than copied for each one; the
        /// other SetIOF dictionary setters behave the same way.
        /// </summary>
        public virtual void SetIOFStocks(SerializableDictionary<string, Serializable<Meshf>> stocks) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetIOFStocks(stocks);
                }
            }
        }

        public virtual void SetIOFToolpathExportTransforms(SerializableDictionary<ArmOrTurretStockPair, Serializable<TransformationMatrixManaged>> transforms) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetIOFToolpathExportTransforms(transforms);
                }
            }
        }

        public virtual void SetIOFWorkpieces(SerializableDictionary<string, Serializable<Meshf>> workpieces) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetIOFWorkpieces(workpieces);
                }
            }
        }

        public virtual void SetIOFMounts(SerializableDictionary<string, string> mounts) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetIOFMounts(mounts);
                }
            }
        }

        public virtual void SetIOFTransforms(SerializableDictionary<string, Serializable<TransformationMatrixManaged>> transforms) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetIOFTransforms(transforms);
                }
            }
        }

        public virtual void SetIOFSpindleModes(SerializableDictionary<string, MeldeRix.Streaming.Model.Enums.SpindleMode> spindleModes) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetIOFSpindleModes(spindleModes);
                }
            }
        }

        public virtual void SetIOFMeshReplacements(SerializableDictionary<string, Serializable<Meshf>> meshReplacements) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetIOFMeshReplacements(meshReplacements);
                }
            }
        }

        /// <summary>
        /// Unlike AddOperation, this returns nothing, so any result a handler produces is not
        /// collected here.
        /// </summary>
        public virtual void AddIOFOperation(OperationInfo opInfo, Optional<IColumnId[]> moveListFormat) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.AddIOFOperation(opInfo, moveListFormat);
                }
            }
        }

        public virtual void SetIOFTool(ToolInfo toolInfo, Serializable<Tool> tool, String toolNode, String targetStockId) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetIOFTool(toolInfo, tool, toolNode, targetStockId);
                }
            }
        }

        public virtual void SetIOFGlobalTransforms(SerializableDictionary<string, Serializable<TransformationMatrixManaged>> transforms) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetIOFGlobalTransforms(transforms);
                }
            }
        }

        public virtual void SetIOFGlobalTool(ToolInfo toolInfo, Serializable<Tool> tool, String toolNode, String targetStockId) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetIOFGlobalTool(toolInfo, tool, toolNode, targetStockId);
                }
            }
        }

        /// <summary>
        /// The container keeps no state about which tools were sent earlier, so each handler must
        /// itself remember the SetIOFGlobalTool calls that this completes.
        /// </summary>
        public virtual void FinishAddingGlobalTools() {
            lock (containerLock) {
                foreach (var s in container) {
                    s.FinishAddingGlobalTools();
                }
            }
        }

        /// <summary>
        /// The segment list and the attributes object are the same instances for every handler.
        /// </summary>
        public virtual void AddIOFMove(MoveInfo moveInfo, IOFMoveAttributes attributes, List<MachineMoveSegment> segments) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.AddIOFMove(moveInfo, attributes, segments);
                }
            }
        }

        public virtual void SetManualControlAxes(List<string> axisNames) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetManualControlAxes(axisNames);
                }
            }
        }

        public virtual void SetJawAxisTranslationNames(List<String> jawAxisTranslationNames) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetJawAxisTranslationNames(jawAxisTranslationNames);
                }
            }
        }

        public virtual void SetMachineCollisionPairsDestPath(string path) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetMachineCollisionPairsDestPath(path);
                }
            }
        }

        public virtual void SetSpindleAxisGroups(List<SpindleAxisGroup> spindleAxisGroups) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetSpindleAxisGroups(spindleAxisGroups);
                }
            }
        }

        public virtual void SetArmOrTurretAxisGroups(List<ArmOrTurretAxisGroup> armOrTurretAxisGroups) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetArmOrTurretAxisGroups(armOrTurretAxisGroups);
                }
            }
        }

        public virtual void SetStreamInfos(SerializableDictionary<int, StreamInfo> streamInfos) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetStreamInfos(streamInfos);
                }
            }
        }

        public virtual void Set3dVisualTool(Serializable<Tool> tool) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.Set3dVisualTool(tool);
                }
            }
        }

        public virtual void SetIOF3dVisualTool(Serializable<Tool> tool, string toolNode) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetIOF3dVisualTool(tool, toolNode);
                }
            }
        }

        public virtual void SetIOF3dVisualGlobalTool(Serializable<Tool> tool, string toolNode) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetIOF3dVisualGlobalTool(tool, toolNode);
                }
            }
        }

        /// <summary>
        /// The two lists are passed as given, and their lengths are not compared here.
        /// </summary>
        public virtual void FlushMoves(List<VerifyMoveData> moveDatas, List<MoveInfo> moveInfos) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.FlushMoves(moveDatas, moveInfos);
                }
            }
        }

        public virtual void SetIOFWCSOffset(Serializable<TransformationMatrixManagedD> iofWcsOffsetMatrix) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetIOFWCSOffset(iofWcsOffsetMatrix);
                }
            }
        }

        public virtual void SetClonings(SerializableDictionary<string, string> clonings) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetClonings(clonings);
                }
            }
        }

        /// <summary>
        /// The operation and move indices go out unchecked, so negative or out-of-range values
        /// reach the handlers as given.
        /// </summary>
        public virtual void SetMachineSimulationStartAt(int operationIdx, int moveIdx) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetMachineSimulationStartAt(operationIdx, moveIdx);
                }
            }
        }

        /// <summary>
        /// The list of stop indices is shared by all handlers and not copied.
        /// </summary>
        public virtual void SetMachineSimulationStopAt(List<int> moveIdx) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetMachineSimulationStopAt(moveIdx);
                }
            }
        }

        public virtual void EnableMachineSimulationStart() {
            lock (containerLock) {
                foreach (var s in container) {
                    s.EnableMachineSimulationStart();
                }
            }
        }

        /// <summary>
        /// The five parallel lists are forwarded unchanged with no length check. The next method is
        /// identical except that it takes move flags instead of original move indices.
        /// </summary>
        public virtual void FlushAllPostedMoves(List<List<MachineMoveSegment>> segments, List<int> originalMoveIndex, List<PostedMoveInfo> postedMoveInfos, List<IOFMoveAttributes> attributes, List<ExtMoveAttributes> extMoveAttributes) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.FlushAllPostedMoves(segments, originalMoveIndex, postedMoveInfos, attributes, extMoveAttributes);
                }
            }
        }

        public virtual void FlushAllExtPostedMoves(List<List<MachineMoveSegment>> segments, List<MeldeRix.Streaming.Model.Enums.MoveFlags> moveFlags, List<PostedMoveInfo> postedMoveInfos, List<IOFMoveAttributes> attributes, List<ExtMoveAttributes> extMoveAttributes) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.FlushAllExtPostedMoves(segments, moveFlags, postedMoveInfos, attributes, extMoveAttributes);
                }
            }
        }

        /// <summary>
        /// Boolean switches are forwarded the same way, and the container keeps no copy, so a
        /// handler added later does not learn the current value; SetLegacyArcs below behaves alike.
        /// </summary>
        public virtual void SetAdditiveSimulation(bool value) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetAdditiveSimulation(value);
                }
            }
        }

        public virtual void SetLegacyArcs(bool value) {
            lock (containerLock) {
                foreach (var s in container) {
                    s.SetLegacyArcs(value);
                }
            }
        }
    }

    /// <summary>
    /// A container preloaded with one stream, so a single ISimulationStream can be used wherever a
    /// SimulationStreamContainer is expected; more handlers can still be added later.
    /// </summary>
    public class SimulationStreamProxy : SimulationStreamContainer {
        public SimulationStreamProxy(ISimulationStream wrappedStream) {
            // The base constructor has already created the set, so registering here works.
            // Disposing the proxy disposes the wrapped stream if that stream implements
            // IDisposable.
            this.AddOperationHandler(wrappedStream);
        }
    }
}
