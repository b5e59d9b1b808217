using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Windows;
using System.ComponentModel;
using System.Windows.Interop;
using System.Collections.Generic;

using Microsoft.Win32;

using MeldeRix;
using MeldeRix.Util;
using MeldeRix.Streaming;
using MeldeRix.Streaming.Model;
using MeldeRix.Exceptions;
using MeldeRix.Util.Maybe;
using MeldeRix.Util.Profiling;
using MeldeRix.Verify;
using MeldeRix.UIIntegration;
using MeldeRix.Sharing;
using MeldeRix.SimulationSettings;
using MeldeRix.Streaming.Model.MachineTree;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util.Extensions;

using mw = MeldeRix;

using UBVS.App;
using VELDEREL.Model;
using UBVS.Model.SimStreamData;

namespace UBVS.Model
{
    /// <summary>
    /// A class representing a simulation stream.
    /// </summary>
    public class SimulationStream : SimulationStreamContainer, ISimulationStreamEvents
    {
        #region Fields

        /// <summary>
        /// Set by Dispose, so a second Dispose call does not run Cleanup again through that path.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Position of every lathe component, handed by reference to each new verify move.
        /// PositionStock creates it, and later changes always replace the whole dictionary
        /// (EndMoveComponentGroup, CheckForLatheCutoff, AddOperation on reuse), so moves created
        /// earlier keep the positions they were made with.
        /// </summary>
        private IDictionary<LatheComponents, TransformationMatrixManaged> m_currentMachinePosition;
        /// <summary>
        /// Staging copy of the component positions while a component group is open. The first
        /// ModifyComponentPosition creates it, EndMoveComponentGroup promotes it to the current
        /// positions, and it is null whenever no group is open.
        /// </summary>
        private IDictionary<LatheComponents, TransformationMatrixManaged> m_nextMachinePosition;
        /// <summary>
        /// Attached to a new verify move only when that move is treated as a lathe move;
        /// ResetCurrentOperationState sets it back to null at every AddOperation.
        /// </summary>
        private TransformationMatrixManaged m_currentLatheMatrix;
        /// <summary>
        /// WCS matrix for the operation being streamed. It is copied into the next flushed verify
        /// operation and into every verify move, and ResetCurrentOperationState replaces it with a
        /// newly constructed matrix at every AddOperation.
        /// </summary>
        private TransformationMatrixManaged m_currentWcsMatrix;

        /// <summary>
        /// View name copied into the next flushed verify operation; cleared to null at every
        /// AddOperation.
        /// </summary>
        private string m_transformViewName;

        /// <summary>
        /// Block drill indices from the last SetBlockDrillToolsActive, stored by reference on each
        /// following verify move. When an operation is reused from the cache, it is restored from
        /// that operation's last move.
        /// </summary>
        private List<int> m_currentActiveDrills;

        /// <summary>
        /// Set by CheckForLatheCutoff. From then on, ModifyComponentPosition applies every right
        /// chuck rotation to the stock as well; nothing in this class resets it.
        /// </summary>
        private bool m_cutoffPartFollowsRightChuck;
        /// <summary>
        /// Clamp states are copied into every verify move, and both are restored from the last move
        /// of a reused operation, so a scrub back to that point sees the right state.
        /// </summary>
        private bool m_isLeftClampEngaged;
        private bool m_isRightClampEngaged;

        /// <summary>
        /// Pending verify operation. Non-null means HasNewOperation is true;
        /// FlushPendingVerifyOperation turns it into a VerifyOperation, and SkipCurrentOperation
        /// drops it.
        /// </summary>
        private MeldeRix.Streaming.Model.OperationInfo m_newOperationInfo;

        /// <summary>
        /// Tool change for the pending operation; IsToolChange reads its state to decide between a
        /// new tool and the previous operation's tool.
        /// </summary>
        private MeldeRix.Streaming.Model.ToolChangeInfo m_newOperationToolChange;
        /// <summary>
        /// Tool of the pending operation. Only the first SetTool for an operation fills it, because
        /// both tool setters check that it is still null.
        /// </summary>
        private MeldeRix.ToolWithMetaData m_newOperationTool;
        /// <summary>
        /// Spindle state written into the next flushed verify operation; back to Unknown after each
        /// flush and at each AddOperation.
        /// </summary>
        private VerifierStockSpindleMode m_newOperationLatheSpinState = VerifierStockSpindleMode.Unknown;
        /// <summary>
        /// Block drill that SetBlockDrillTool and SetBlockDrillHolder keep filling while it is set;
        /// it becomes null on AddOperation or when a block drill operation has no tool change.
        /// </summary>
        private ToolWithMetaData m_currentBlockDrill;

        private int m_nMovesWithOutCuttingAndCollisionChecking;
        /// <summary>
        /// One-shot flag: the next verify move created gets StopForToolInspection, and
        /// CreateNewVerifyMove clears the flag again.
        /// </summary>
        private bool m_nextMoveStopForToolInspection;
        /// <summary>
        /// Count of verify moves in this session, including the moves of operations reused from the
        /// cache; EndOfToolpath reports no data when it is zero and nothing was skipped.
        /// </summary>
        private int m_numVerifyMoves;

        /// <summary>
        /// True while this instance still owns writingOperationsCache. EndOfToolpath clears it
        /// after handing the cache over, so Cleanup does not then add that cache to the invalid
        /// list.
        /// </summary>
        private bool ownsWritingOperationCache = true;

        /// <summary>
        /// Verify operation found by SetMachineSimulationOperation; posted moves that carry an
        /// original move index look up their verify move in it.
        /// </summary>
        private VerifyOperation m_verifyOpToMatchMachineOp;

        /// <summary>
        /// State shared between sessions: the optional cache from the previous session, the list of
        /// invalid caches and an event listener.
        /// </summary>
        private readonly IMultiSessionData multiSessionData;
        /// <summary>
        /// Verify operations taken from the cache in this session, compared by reference. The
        /// predecessor and parent checks, GetLastSetOfReusedOperations and ManualControlAxesSet all
        /// read it.
        /// </summary>
        private readonly HashSet<VerifyOperation> reusedOperations;
        /// <summary>
        /// Cache built during this session from every verify and machine operation added, reused or
        /// new; EndOfToolpath hands it to multiSessionData unless operations were skipped.
        /// </summary>
        private OperationsCache writingOperationsCache;

        /// <summary>
        /// Set by SkipAllOperations. EndOfToolpath then keeps the previous cache instead of handing
        /// over this one, and returns true.
        /// </summary>
        private bool operationsSkipped;

        /// <summary>
        /// Together with tolerancesSet, lets TryLaunch raise CanBeLaunched without being forced.
        /// </summary>
        private bool usageModeSet = false;
        private bool tolerancesSet = false;
        private bool launched = false;
        private bool centerPointEnabled = false;
        /// <summary>
        /// Once the stock is complete, SelectEngine no longer sets the data model directly but asks
        /// subscribers through ResetRequired.
        /// </summary>
        private bool receivedStockComplete = false;

        /// <summary>
        /// Fixture meshes that replace an already known fixture, keyed by component. AddFixture
        /// keeps only the latest mesh per component, and every flushed verify operation gets its
        /// own copy of the whole set.
        /// </summary>
        private readonly Dictionary<LatheComponents, MeldeRix.Meshf> m_newMeshReplacements;

        /// <summary>
        /// Last value given to SetTolerances; while it is false, TryLaunch does nothing.
        /// </summary>
        private bool isAllowedToLaunch = true;

        /// <summary>
        /// Set on the destination by TransferData. It makes EndOfWelrivikData finish the operations
        /// of the second flavour and is passed on when the cache is handed over.
        /// </summary>
        private bool isAppendingStream;
        /// <summary>
        /// Move list format waiting for the next flushed operation of either kind; the flush files
        /// it under that operation's index and sets it back to null.
        /// </summary>
        private MeldeRix.IColumnId[] moveListFormat;
        /// <summary>
        /// Must be set by SetClonings before SetIOFMachineDefinition when the provider is not in
        /// the IOF flavour, otherwise that call throws.
        /// </summary>
        private IReadOnlyDictionary<string, string> clonings;

        #region IOF_Fields

        /// <summary>
        /// Pending operation of the second flavour; the fields below collect its mounts,
        /// transforms, tools and spindle modes until FlushPendingIOFOperation builds a
        /// MachineOperation from them.
        /// </summary>
        private MeldeRix.Streaming.Model.OperationInfo m_newIofOperation;
        private Dictionary<string, MeldeRix.TransformationMatrixManaged> m_newIofOperationTransforms;
        private Dictionary<string, MeldeRix.Streaming.Model.Enums.SpindleMode> m_newIofOperationSpindleModes;
        private Dictionary<string, string> m_newIofOperationMounts;
        private Dictionary<string, MeldeRix.ToolJob> m_newIofOperationTools;

        /// <summary>
        /// Global tools keyed by tool node, filled across the whole stream and published to IOFData
        /// by FinishAddingGlobalTools.
        /// </summary>
        private readonly Dictionary<string, MeldeRix.ToolJob> m_globalTools;

        // IOF, all mesh replacements are being passed to IOFOperations
        private Dictionary<string, MeldeRix.Meshf> m_newIofMeshReplacements;

        /// <summary>
        /// Both flags are per instance: the tolerance change and its warning happen once, and after
        /// that the profile warning is reported once.
        /// </summary>
        private bool m_showInvalidTolleranceWarning = true;
        private bool m_showInvalidProfileWarning = true;

        #endregion

        #endregion

        #region Constructors

        /// <summary>
        /// MwDataProvider must be assigned before the cache and handler are built, since both take
        /// its ApiLog. A CachedSimulationStream on that same ApiLog is registered as an operation
        /// handler.
        /// </summary>
        public SimulationStream(mw.DataProvider dataProvider, IMultiSessionData multiSessionData)
        {
            this.MwDataProvider = dataProvider;
            this.multiSessionData = multiSessionData;

            this.m_newMeshReplacements = new Dictionary<LatheComponents, mw.Meshf>();

            this.m_globalTools = new Dictionary<string, ToolJob>();

            this.writingOperationsCache = new OperationsCache(MwDataProvider.ApiLog);
            this.reusedOperations = new HashSet<VerifyOperation>();

            this.AddOperationHandler(new CachedSimulationStream(MwDataProvider.ApiLog));
        }

        /// <summary>
        /// Standard dispose pattern: Cleanup runs only for an explicit Dispose, and only the first
        /// time; the base class is disposed on every call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Cleanup();
                }
                disposed = true;
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised by EnsureSimulationSettings when the provider has no settings, so a subscriber
        /// can fill the SimulationSettingsProvider before a default is used.
        /// </summary>
        public event SetDefaultSettingsHandler SetCustomSettings;
        /// <summary>
        /// Raised at most once per instance, from TryLaunch.
        /// </summary>
        public event EventHandler CanBeLaunched;
        public event EventHandler SetStockCompleted;
        /// <summary>
        /// Raised when SelectEngine is called after the stock is complete; setting Cancel keeps the
        /// current data model and skips the reset.
        /// </summary>
        public event CancelEventHandler ResetRequired;
        public event EventHandler WelrivikDataCompleted;
        public event EventHandler DataStreamCompleted;
        /// <summary>
        /// Raised after each appended verify move, each posted move and each move of the second
        /// flavour, after a non-empty reused operation and at the end of posted data.
        /// </summary>
        public event EventHandler MoveAdded;
        /// <summary>
        /// Its argument tells whether any operation was reused from the cache in this session.
        /// </summary>
        public event EventHandler<ManualControlAxesSetArgs> ManualControlAxesSet;

        #endregion

        #region Properties

        /// <summary>
        /// Set by SetUsageMode. With JogMachine, EndOfWelrivikData does not start the move length
        /// calculator.
        /// </summary>
        public mw.SimulationType StartupModel { get; set; }

        /// <summary>
        /// SetUsageMode sets it, and an external post in SetTolerances overwrites it. The Mcsim
        /// flag decides in AddOperation whether a reused operation also needs a complete cached
        /// machine operation.
        /// </summary>
        public mw.SimulationTypes AllowedTabs { get; set; }

        public DataProvider MwDataProvider { get; private set; }
        
        #endregion

        #region Methods

        /// <summary>
        /// Hands this stream's operation handlers and its current component positions (the same
        /// dictionary, not a copy) to dest, and marks dest as an appending stream. The handlers are
        /// copied to an array first because removing them while enumerating the live collection
        /// would fail.
        /// </summary>
        public void TransferData(SimulationStream dest)
        {
            dest.m_currentMachinePosition = m_currentMachinePosition;
            dest.isAppendingStream = true;
            foreach (var handler in this.OperationHandlers.ToArray())
            {
                RemoveOperationHandler(handler);
                dest.AddOperationHandler(handler);
            }
        }

        /// <summary>
        /// Every read goes through EnsureSimulationSettings, so callers never see missing settings.
        /// </summary>
        private SimulationSettings Settings
        {
            get
            {
                EnsureSimulationSettings();
                return MwDataProvider.Settings.Instance;
            }
        }

        /// <summary>
        /// Does nothing once the provider has settings. Otherwise SetCustomSettings subscribers may
        /// set an instance on a new provider built for the current units; if none does, a default
        /// SimulationSettings is used, and the provider is stored either way.
        /// </summary>
        public void EnsureSimulationSettings()
        {
            // If true, then the streaming of the settings was not possible 
            if (MwDataProvider.Settings == null)
            {
                var setSettingsProvider = new SimulationSettingsProvider(MwDataProvider.Units);
                var eventArgs = new SetDefaultSettingsArgs(setSettingsProvider);

                SetCustomSettings?.Invoke(this, eventArgs);

                if (setSettingsProvider.Instance == null)
                {
                    setSettingsProvider.Instance = new SimulationSettings();
                }
                MwDataProvider.Settings = setSettingsProvider;
            }
        }

        /// <summary>
        /// Exposes the provider's ApiLog, the same log the writing cache and the cached handler
        /// were built on.
        /// </summary>
        public CachedSimulation CachedCalls
        {
            get
            {
                return MwDataProvider.ApiLog;
            }
        }

        /// <summary>
        /// A jog machine session starts with empty workpiece and stock dictionaries, since they are
        /// not necessarily streamed in that mode.
        /// </summary>
        private void InitializeForJogMachine()
        {
            MwDataProvider.IOFData.Workpieces = new Dictionary<string, Meshf>();
            MwDataProvider.IOFData.Stocks = new Dictionary<string, Meshf>();
        }

        /// <summary>
        /// Stores units and startup info, then drops the previous session's cache when the startup
        /// info asks for it or the toolpath cache is disabled, so no operation can be reused.
        /// Settings are ensured last so they are built with the new units.
        /// </summary>
        public override void StartSession(Unit units, UbvsStartupInfo startupInfo)
        {
            // This gate wraps most overrides: with AllowProcessing off, the call is ignored
            // completely, including the base call.
            if (UbvsIniParams.AllowProcessing)
            {
                // The scope's duration is added to the provider's streaming stopwatch.
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.StartSession(units, startupInfo);
                    MwDataProvider.Units = units;
                    MwDataProvider.CustomStartupInfo = startupInfo;
                    if (startupInfo.clearCachedOperations || UbvsIniParams.DisableToolpathCache)
                    {
                        this.InvalidateCacheForRemainingSession();
                    }

                    EnsureSimulationSettings();
                }
            }
        }

        /// <summary>
        /// Registers the stock mesh with the kinematics and remembers its color in the shared stock
        /// and fixture color map.
        /// </summary>
        public override void AddStock(LatheComponents compType, Serializable<Meshf> mesh, Color color)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.AddStock(compType, mesh, color);

                    MwDataProvider.Kinematics.AddStock(compType, mesh);
                    MwDataProvider.StockAndFixtureColors.Add(compType, color);
                }
            }
        }

        /// <summary>
        /// The first fixture for a component goes into the kinematics with its color. A later
        /// fixture for the same component becomes a mesh replacement for the verify operations
        /// flushed afterwards, and its color is not used.
        /// </summary>
        public override void AddFixture(LatheComponents compType, Serializable<Meshf> mesh, Color color)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.AddFixture(compType, mesh, color);

                    if (MwDataProvider.Kinematics.Fixtures.ContainsKey(compType))
                    {
                        if (m_newMeshReplacements.ContainsKey(compType))
                        {
                            m_newMeshReplacements.Remove(compType);
                        }
                        // Remove and then Add, so the latest mesh wins when a component is
                        // replaced twice before a flush.
                        m_newMeshReplacements.Add(compType, mesh);
                    }
                    else
                    {
                        MwDataProvider.Kinematics.AddFixture(compType, mesh);
                        MwDataProvider.StockAndFixtureColors.Add(compType, color);
                    }
                }
            }
        }

        /// <summary>
        /// Registers the workpiece mesh with the kinematics and records its color in the separate
        /// workpiece color map.
        /// </summary>
        public override void AddWorkpiece(LatheComponents compType, Serializable<Meshf> mesh, Color color)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.AddWorkpiece(compType, mesh, color);

                    MwDataProvider.Kinematics.AddWorkpiece(compType, mesh);
                    MwDataProvider.WorkpieceColors.Add(compType, color);
                }
            }
        }

        /// <summary>
        /// Geometries are appended, so repeated calls add to the list.
        /// </summary>
        public override void AddGeometries(List<WireframeGeometry> list)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.AddGeometries(list);
                    MwDataProvider.Geometries.AddRange(list);
                }
            }
        }

        /// <summary>
        /// Stores the list itself; verify moves created later share that same list instance.
        /// </summary>
        public override void SetBlockDrillToolsActive(List<int> list)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetBlockDrillToolsActive(list);
                    m_currentActiveDrills = list;
                }
            }
        }

        /// <summary>
        /// Not gated by AllowProcessing: after the base call it always causes an access violation
        /// through AccessViolationTest.
        /// </summary>
        public override void SimulateCrash(int code)
        {
            base.SimulateCrash(code);
            AccessViolationTest.CauseAccessViolation();
        }

        public override void SetProgressInfo(mw.Streaming.Model.ProgressInfo progressInfo)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetProgressInfo(progressInfo);
                    MwDataProvider.ProgressInf = progressInfo;
                }
            }
        }

        /// <summary>
        /// Chooses the workpiece representation. Force5Axis first forces Dexelblock and signals an
        /// event if the caller asked for the other engine, then an ini ForceDataModel of 1 or 2
        /// overrides everything. Example: useDexelblock false, Force5Axis on, ForceDataModel 1
        /// gives an event and then Polycut.
        /// </summary>
        public override void SelectEngine(bool useDexelblock, Optional<int> pIndex)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SelectEngine(useDexelblock, pIndex);

                    var settings = Settings;

                    // The precision index changes only when the caller supplies one.
                    if (pIndex.HasValue)
                    {
                        settings.VerifySettings.PrecisionIndex = pIndex.Value;
                    }

                    if (settings.VerifySettings.Force5Axis)
                    {
                        if (!useDexelblock)
                        {
                            multiSessionData.EventListener.SignalEvent("UBVS", "Force5Axis over 3axis sample");
                        }
                        useDexelblock = true;
                    }

                    if (UbvsIniParams.ForceDataModel == 1)
                    {
                        useDexelblock = false; // L1
                    }
                    else if (UbvsIniParams.ForceDataModel == 2)
                    {
                        useDexelblock = true; // L2
                    }
                
                    // Ignoring a SelectEngine call before a completed stock allows for reading certain things (like
                    // a stock file, texture info, etc) which cause a problem on reset when re-reading them
                    if (!receivedStockComplete)
                    {
                        settings.VerifySettings.DataModel = useDexelblock ? WorkpieceRepresentation.Dexelblock : WorkpieceRepresentation.Polycut;
                    }
                    else
                    {
                        var cancelArgs = new CancelEventArgs();
                        ResetRequired?.Invoke(this, cancelArgs);
                        if (!cancelArgs.Cancel)
                        {
                            settings.VerifySettings.DataModel = useDexelblock ? WorkpieceRepresentation.Dexelblock : WorkpieceRepresentation.Polycut;
                            MwDataProvider.Settings.FireSimulationResetRequired(mw.SettingsCategoryFlags.Settings);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Throws before storing anything when debug play mode is already on and auto adjustment is
        /// requested; EnableDebugPlayMode checks the same conflict from the other side, so the
        /// order of the two calls does not matter.
        /// </summary>
        public override void SetUpfrontData(bool allowAutoAdjustPrecision)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetUpfrontData(allowAutoAdjustPrecision);

                    var settings = Settings;

                    CheckDebugPlayModePrecisionAdjustmentConflict(MwDataProvider.IsDebugPlayModeEnabled, allowAutoAdjustPrecision);

                    settings.VerifySettings.AllowAutoAdjustPrecision = allowAutoAdjustPrecision;
                }
            }
        }

        /// <summary>
        /// Copies the true thread mode into the verify settings and the advanced toolpath display
        /// flag into the backplot settings.
        /// </summary>
        public override void SetExternalSettings(ExternalSettings externalSettings)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetExternalSettings(externalSettings);

                    var settings = Settings;

                    settings.VerifySettings.TrueThreadCutting = externalSettings.TrueThreadMode;
                    settings.BackplotSettings.advancedToolpathDisplay = externalSettings.AdvancedToolPathDisplay;
                }
            }
        }

        public override void SetToolpathDisplayAttributes(SerializableDictionary<MoveType, MoveTypeAttributes> moveTypeAttrs)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetToolpathDisplayAttributes(moveTypeAttrs);
                    MwDataProvider.ToolpathDisplayAttributes = moveTypeAttrs;
                }
            }
        }

        /// <summary>
        /// Only the section plane and collision colors are taken from the display colors; each
        /// Settings read ensures settings exist.
        /// </summary>
        public override void DefineDisplayColors(DisplayColors colors)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.DefineDisplayColors(colors);

                    Settings.RenderingSettings.SectionPlaneColor = new DrawingColorWrapper(colors.sectionPlaneColor);
                    Settings.RenderingSettings.CollisionColor = new DrawingColorWrapper(colors.collisionColor);
                }
            }
        }

        /// <summary>
        /// Any pending operation is flushed first so the move lands in it. The move counts as a
        /// lathe move, and gets the lathe matrix, only when the last verify operation has a tool of
        /// type Lathe.
        /// </summary>
        public override void AddMove(VerifyMoveData moveData, MeldeRix.Streaming.Model.MoveInfo moveInfo)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.AddMove(moveData, moveInfo);

                    FlushPendingVerifyOperation();
                    var previousVerifyOperation = MwDataProvider.VerifyOperations.LastOrDefault();
                    var isLatheTool = previousVerifyOperation.Tool.HasValue && (previousVerifyOperation.Tool.Value.Type == UBVSToolType.Lathe);
                    var verifyMove = CreateNewVerifyMove(moveData, moveInfo, isLatheTool);
                    AppendVerifyMove(verifyMove);
                }
            }
        }

        /// <summary>
        /// Adds a posted move with no link to a verify move. Start and stop markers are taken
        /// before the move is added, so they point at the index this move gets: with 5 moves
        /// already in the last machine operation, they refer to move 5.
        /// </summary>
        private void InternalAddPostedMove(List<MachineMoveSegment> segments, MoveFlags flags, PostedMoveInfo postedMoveInfo, IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes)
        {
            if (extMoveAttributes.Start)
            {
                this.SetStartAtCurrentMove();
            }
            if (extMoveAttributes.Stop)
            {
                this.AddStopAtCurrentMove();
            }

            // Builds the move from the posted segments and flags alone; the attribute lists below
            // are then copied onto it one by one.
            var moveBeingConstructed = MachineMove.CreateForExternalPosting(segments, flags, postedMoveInfo, extMoveAttributes);

            moveBeingConstructed.ClampCommands = attributes.ClampCommands;
            moveBeingConstructed.StockTransferCommand = attributes.StockTransferCommand;
            moveBeingConstructed.UncheckedAxes = attributes.UncheckedAxes;
            moveBeingConstructed.AxesWithDisabledWarnings = attributes.AxesWithDisabledWarnings;
            moveBeingConstructed.RapidSpindleAxes = attributes.RapidSpindleAxes;
            moveBeingConstructed.RapidStreams = attributes.RapidStreams;
            moveBeingConstructed.ShortestPathRotationCommands = attributes.ShortestPathRotationCommands;
            moveBeingConstructed.IgnoredCollisionPairsCommands = attributes.IgnoredCollisionPairsCommands;
            moveBeingConstructed.ThreadCommands = attributes.ThreadCommands;
            moveBeingConstructed.ArcCommands = attributes.ArcCommands;
            moveBeingConstructed.AdditiveCommands = attributes.AdditiveCommands;

            // Goes into the last machine operation, so SetMachineSimulationOperation must have
            // created one first.
            MwDataProvider.MachineOperations.Last.AddMove(moveBeingConstructed);
            MoveAdded?.Invoke(this, EventArgs.Empty);
        }

        public override void AddPostedMove(List<MachineMoveSegment> segments, MoveFlags flags, PostedMoveInfo postedMoveInfo, IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.AddPostedMove(segments, flags, postedMoveInfo, attributes, extMoveAttributes);
                    InternalAddPostedMove(segments, flags, postedMoveInfo, attributes, extMoveAttributes);
                }
            }
        }

        /// <summary>
        /// The five lists are parallel and read by the same index; their length is taken from
        /// segments.
        /// </summary>
        public override void FlushAllExtPostedMoves(List<List<MachineMoveSegment>> segments, List<MoveFlags> moveFlags, List<PostedMoveInfo> postedMoveInfos, List<IOFMoveAttributes> attributes, List<ExtMoveAttributes> extMoveAttributes)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.FlushAllExtPostedMoves(segments, moveFlags, postedMoveInfos, attributes, extMoveAttributes);

                    for (int i = 0, nMoveData = segments.Count; i < nMoveData; ++i)
                    {
                        InternalAddPostedMove(segments[i], moveFlags[i], postedMoveInfos[i], attributes[i], extMoveAttributes[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Same as the external variant, except that each move is tied to a verify move through its
        /// original move index.
        /// </summary>
        public override void FlushAllPostedMoves(List<List<MachineMoveSegment>> segments, List<int> originalMoveIndex, List<PostedMoveInfo> postedMoveInfos, List<IOFMoveAttributes> attributes, List<ExtMoveAttributes> extMoveAttributes)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.FlushAllPostedMoves(segments, originalMoveIndex, postedMoveInfos, attributes, extMoveAttributes);

                    for (int i = 0, nMoveData = segments.Count; i < nMoveData; ++i)
                    {
                        InternalAddPostedMove(segments[i], originalMoveIndex[i], postedMoveInfos[i], attributes[i], extMoveAttributes[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a posted move from the verify move with the given index in the verify operation
        /// matched by SetMachineSimulationOperation, reusing that move's MoveInfo and flags;
        /// markers and attributes are handled as in the external variant.
        /// </summary>
        private void InternalAddPostedMove(List<MachineMoveSegment> segments, int origMoveIdx, PostedMoveInfo postedMoveInfo, IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes)
        {
            if (extMoveAttributes.Start)
            {
                this.SetStartAtCurrentMove();
            }
            if (extMoveAttributes.Stop)
            {
                this.AddStopAtCurrentMove();
            }

            // The original index refers to the matched verify operation, not to the machine
            // operation being filled.
            MeldeRix.VerifyMove verifyMove = m_verifyOpToMatchMachineOp[origMoveIdx];
            
            var moveBeingConstructed =
                MachineMove.CreateForInternalPosting(
                    verifyMove.MoveInfo.Value,
                    segments,
                    verifyMove.Flags, 
                    origMoveIdx, 
                    postedMoveInfo, 
                    extMoveAttributes);

            moveBeingConstructed.ClampCommands = attributes.ClampCommands;
            moveBeingConstructed.StockTransferCommand = attributes.StockTransferCommand;
            moveBeingConstructed.UncheckedAxes = attributes.UncheckedAxes;
            moveBeingConstructed.AxesWithDisabledWarnings = attributes.AxesWithDisabledWarnings;
            moveBeingConstructed.RapidSpindleAxes = attributes.RapidSpindleAxes;
            moveBeingConstructed.RapidStreams = attributes.RapidStreams;
            moveBeingConstructed.ShortestPathRotationCommands = attributes.ShortestPathRotationCommands;
            moveBeingConstructed.IgnoredCollisionPairsCommands = attributes.IgnoredCollisionPairsCommands;
            moveBeingConstructed.ThreadCommands = attributes.ThreadCommands;
            moveBeingConstructed.ArcCommands = attributes.ArcCommands;
            moveBeingConstructed.AdditiveCommands = attributes.AdditiveCommands;

            MwDataProvider.MachineOperations.Last.AddMove(moveBeingConstructed);
            MoveAdded?.Invoke(this, EventArgs.Empty);
        }
        
        public override void AddPostedMove(List<MachineMoveSegment> segments, int origMoveIdx, PostedMoveInfo postedMoveInfo, IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.AddPostedMove(segments, origMoveIdx, postedMoveInfo, attributes, extMoveAttributes);
                    InternalAddPostedMove(segments, origMoveIdx, postedMoveInfo, attributes, extMoveAttributes);
                }
            }
        }

        /// <summary>
        /// Records a breakpoint at the index the next machine move will get. Breakpoints are
        /// grouped per machine operation index in sorted sets, so duplicates collapse; example: 3
        /// machine operations, the last with 7 moves, adds 7 under key 2.
        /// </summary>
        private void AddStopAtCurrentMove()
        {
            // The first breakpoint of the stream also turns on the move breakpoint stop condition
            // and announces the changed conditions.
            if (MwDataProvider.MachineMoveBreakpoints.Count == 0)
            {
                var settings = this.Settings;
                settings.StopConditions.MoveBreakpoint = true;
                MwDataProvider.Settings.FireSimulationSettingsChanged(new UbvsSimulationSettingsChangedEventArgs
                {
                    ConditionsUpdated = true,
                });
            }

            int operationIdx = MwDataProvider.MachineOperations.Count - 1;
            SortedSet<int> operationSet;
            if (!MwDataProvider.MachineMoveBreakpoints.TryGetValue(operationIdx, out operationSet))
            {
                MwDataProvider.MachineMoveBreakpoints[operationIdx] = operationSet = new SortedSet<int>();
            }

            int moveIdx = MwDataProvider.MachineOperations.Last.Count;
            operationSet.Add(moveIdx);
        }

        /// <summary>
        /// Marks where machine simulation starts; it throws unless EnableMachineSimulationStart was
        /// called, and throws when a start was already recorded, so only one start per stream is
        /// allowed.
        /// </summary>
        private void SetStartAtCurrentMove()
        {
            if ( !MwDataProvider.MachineSimulationStartEnabled )
            {
                throw new InvalidOperationException("MW_SIMULATION_START can't be used as EnableMachineSimulationStart was not called!");
            }

            if (MwDataProvider.StartPosition.HasValue)
            {
                throw new InvalidOperationException(string.Format("MW_SIMULATION_START already set to: OperationIndex={0}, MoveIndex={1} !", MwDataProvider.StartPosition.Value.OperationIndex, MwDataProvider.StartPosition.Value.MoveIndex));
            }

            var operationIdx = MwDataProvider.MachineOperations.Count - 1;
            var moveIdx = MwDataProvider.MachineOperations.Last.Count;
            MwDataProvider.StartPosition = (operationIdx, moveIdx);
        }

        /// <summary>
        /// The polygonization tolerance drives the collision checker profiles and arc
        /// interpolation, and the mesh tolerance drives tool meshes, initial stock and lathe
        /// cutoff. An external post restricts the tabs and marks the provider, and launching is
        /// then tried without forcing.
        /// </summary>
        public override void SetTolerances(float poligonizationTolerance, float meshTolerance, string thirdTabMsg, bool isAllowedToLaunch, bool externalPost)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetTolerances(poligonizationTolerance, meshTolerance, thirdTabMsg, isAllowedToLaunch, externalPost);

                    var settings = this.Settings;

                    float collisionTolerance = poligonizationTolerance;
                    settings.Tolerances.CollisionCheckerToolProfileTolerance = collisionTolerance;
                    settings.Tolerances.CollisionCheckerHolderToolProfileTolerance = collisionTolerance;
                    settings.Tolerances.ToolMeshProfileTolerance = meshTolerance;
                    settings.Tolerances.ArcInterpolationTolerance = collisionTolerance;
                    settings.Tolerances.InitialStockToleranceReadOnly = meshTolerance;
                    settings.Tolerances.LatheCutOffTolerance = meshTolerance;

                    if (externalPost)
                    {
                        this.AllowedTabs = SimulationTypes.Backplot | SimulationTypes.Mcsim | SimulationTypes.Excplsim;
                        MwDataProvider.ExternalPost = true;
                    }

                    this.tolerancesSet = true;
                    this.isAllowedToLaunch = isAllowedToLaunch;

                    // The custom settings are cast to UbvsCustomSettings, the type this class
                    // expects for them.
                    var customSettings = (UbvsCustomSettings)settings.CustomSettings;

                    customSettings.MachineSimulationOverlayPermanent = thirdTabMsg;

                    this.TryLaunch(false);
                }
            }
        }

        /// <summary>
        /// Kept for the pending operation; it decides in SetRegularTool and SetBlockDrillTool
        /// whether a new tool is created.
        /// </summary>
        public override void SetToolChange(MeldeRix.Streaming.Model.ToolChangeInfo toolChangeInfo)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetToolChange(toolChangeInfo);
                    m_newOperationToolChange = toolChangeInfo;
                }
            }
        }

        /// <summary>
        /// Aggregate types other than Regular and BlockDrill are rejected with
        /// NotImplementedException.
        /// </summary>
        public override void SetTool(MeldeRix.Streaming.Model.ToolInfo toolInfo, Serializable<Tool> tool, float toolCenterCompOffset)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetTool(toolInfo, tool, toolCenterCompOffset);

                    switch (toolInfo.AggregateToolType)
                    {
                        case AggregateToolTypes.Regular:
                            SetRegularTool(toolInfo, tool, toolCenterCompOffset);
                            break;
                        case AggregateToolTypes.BlockDrill:
                            SetBlockDrillTool(toolInfo, tool, toolCenterCompOffset);
                            break;
                        default:
                            throw new NotImplementedException();
                    }
                }
            }
        }

        /// <summary>
        /// Attaches a 3D visual tool to the pending operation's tool; without a pending operation
        /// or tool, the call has no effect here.
        /// </summary>
        public override void Set3dVisualTool(Serializable<Tool> tool)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.Set3dVisualTool(tool);
                    if (HasNewOperation() && m_newOperationTool != null)
                    {
                        // Conversion from the serializable wrapper to the tool.
                        MeldeRix.Tool visual3dTool = tool;
                        m_newOperationTool.visual3DTool = Optional.Some(visual3dTool);
                    }
                }
            }
        }

        /// <summary>
        /// With a pending operation, turns its tool into a milling tool with the given holder and
        /// sets the wire heights on the operation info, narrowed from double to float.
        /// </summary>
        public override void SetWireHolder(Serializable<MeldeRix.Tool> holderAsTool, Serializable<Contour2df> holderProfile, bool useWireLowerHolder, double xyHeight, double uvHeight)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetWireHolder(holderAsTool, holderProfile, useWireLowerHolder, xyHeight, uvHeight);
                    if (HasNewOperation())
                    {
                        m_newOperationTool.Type = UBVSToolType.Milling;
                        m_newOperationTool.HolderTool = holderAsTool;
                        m_newOperationTool.ToolInfo.HolderProfile = holderProfile;
                        m_newOperationTool.UseWireLowerHolder = useWireLowerHolder;
                        m_newOperationInfo.XYWireHeight = (float)xyHeight;
                        m_newOperationInfo.UVWireHeight = (float)uvHeight;
                    }
                }
            }
        }

        /// <summary>
        /// Applies only while a block drill is being assembled. The holder is wrapped in a
        /// GenericTool that has a holder part and no arbor, non-cutting or cutting parts, and is
        /// built in the holder's units.
        /// </summary>
        public override void SetBlockDrillHolder(Serializable<ToolHolder> holder, Serializable<Contour2df> holderProfile, double toolUpRetractDistance, double blockDrillHolderZOffset, Color color)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetBlockDrillHolder(holder, holderProfile, toolUpRetractDistance, blockDrillHolderZOffset, color);

                    if (m_currentBlockDrill != null)
                    {
                        m_currentBlockDrill.DisabledDrillZOffset = (float)toolUpRetractDistance;
                        m_currentBlockDrill.BlockDrillHolderZOffset = (float)blockDrillHolderZOffset;
                        m_currentBlockDrill.BlockDrillHolder = new GenericTool(
                            new[] { new GenericTool.HolderPositionedPart(holder) },
                            new GenericTool.ArborPositionedPart[] { },
                            new GenericTool.NonCuttingPositionedPart[] { },
                            new GenericTool.CuttingPositionedPart[] { },
                            holder.Value.Units);

                        m_currentBlockDrill.ToolInfo.HolderProfile = holderProfile;
                        m_currentBlockDrill.ToolInfo.HolderColor = color;
                    }
                }
            }
        }

        /// <summary>
        /// Converted with Cast and kept for the verify moves that are treated as lathe moves.
        /// </summary>
        public override void SetLatheMatrix(Serializable<mw.TransformationMatrixManagedD> matrix)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetLatheMatrix(matrix);
                    m_currentLatheMatrix = matrix.Value.Cast();
                }
            }
        }

        /// <summary>
        /// The batched form of AddMove: the pending operation is flushed once, the lathe decision
        /// is made once from the last verify operation, and each pair of moveDatas and moveInfos at
        /// the same index becomes one verify move.
        /// </summary>
        public override void FlushMoves(List<MeldeRix.Streaming.Model.VerifyMoveData> moveDatas, List<MeldeRix.Streaming.Model.MoveInfo> moveInfos)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    using (InstalledProfiler.EnterScope("FlushMoves"))
                    {
                        base.FlushMoves(moveDatas, moveInfos);

                        FlushPendingVerifyOperation();
                        var previousVerifyOperation = MwDataProvider.VerifyOperations.LastOrDefault();
                        var isLatheTool = previousVerifyOperation.Tool.HasValue && (previousVerifyOperation.Tool.Value.Type == UBVSToolType.Lathe);
                        for (int i = 0; i < moveDatas.Count; ++i)
                        {
                            var verifyMove = CreateNewVerifyMove(moveDatas[i], moveInfos[i], isLatheTool);
                            AppendVerifyMove(verifyMove);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Starts an operation and returns true when its contents must be streamed. Only when the
        /// base could not generate its own id is the cross-session cache searched; a reusable
        /// cached operation is added directly and false is returned. Pending and previous
        /// operations are always closed first, and per-operation state is reset in both cases.
        /// </summary>
        public override bool AddOperation(MeldeRix.Streaming.Model.OperationInfo operationInfo, Optional<IColumnId[]> verifyMoveListFormat)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    var couldGenerateOwnOpId = base.AddOperation(operationInfo, verifyMoveListFormat);

                    FlushPendingVerifyOperation();
                    FinishPreviousVerifyOperation();

                    var verifyOpFromCache = default(VerifyOperation);
                    var machOpFromCache = default(MachineOperation);

                    // Machine simulation needs a complete cached machine operation only when the
                    // Mcsim tab is allowed; see AreVerifyAndMachineOperationValid.
                    var allowCNCSim = AllowedTabs.HasFlag(SimulationTypes.Mcsim);
                    var canOpBeReused = false;
                    if (!couldGenerateOwnOpId)
                    {
                        this.multiSessionData.OperationsCache.Match(operationsCache =>
                        {
                            verifyOpFromCache = operationsCache.VerifyOperations.FirstOrDefault(op => op.OperationInfo.OperationId.IsSameSubOperation(operationInfo.OperationId)
                                                                                                && op.OperationInfo.lastModificationTime == operationInfo.lastModificationTime);

                            machOpFromCache = operationsCache.MachineOperations.FirstOrDefault(op => op.OperationInfo.OperationId.IsSameSubOperation(operationInfo.OperationId)
                                                                                                && op.OperationInfo.lastModificationTime == operationInfo.lastModificationTime);

                            // It is allowed to reuse an Operation from cache only if:
                            // 1. The Operation is complete (verifyOpFromCache could be null so check for that)
                            // 2. MachineSimulation is disabled or there is a cached Operation
                            // 3. Engine has to be the same as in the past 
                            // 4. All predecessor Operations are already reused (If not there might be fixtures and stocks floating around afterwards in the scene)
                            // 5. Id of this Operation was resolved from an WELRIVIK file, or its top-level parent was marked in an WELRIVIK file and was already reused
                            //    (The 5th condition is necessary because it allows the same sub-op (like Idx 2_1) with the same lastModificationTime to appear.
                            //    Its execution would be skipped, which would cause a parsing error.)
                            canOpBeReused = AreVerifyAndMachineOperationValid(verifyOpFromCache, machOpFromCache, allowCNCSim) &&
                                            CheckPredecessorsAreOkForCaching(operationsCache, verifyOpFromCache) &&
                                            WasTheParentOperationReusedFromCache(verifyOpFromCache.OperationInfo.OperationId);
                        });
                    }

                    if (canOpBeReused)
                    {
                        // Taken before adding, so it is the index of the reused operation; the
                        // move list format is filed under it below.
                        var verifyOpIdx = MwDataProvider.VerifyOperations.Count;
                        MwDataProvider.VerifyOperations.AddOperation(verifyOpFromCache);
                        
                        writingOperationsCache.VerifyOperations.Add(verifyOpFromCache);

                        if (machOpFromCache != null)
                        {
                            // Same for the machine operation; the format that was cached under
                            // this index in the old session is copied under it.
                            var machineOpIdx = MwDataProvider.MachineOperations.Count;
                            MwDataProvider.MachineOperations.AddOperation(machOpFromCache);
                            
                            writingOperationsCache.MachineOperations.Add(machOpFromCache);

                            multiSessionData.OperationsCache.Match(cache =>
                            {
                                IColumnId[] format;
                                if (cache.MachineOperationFormats.TryGetValue(machineOpIdx, out format))
                                {
                                    MwDataProvider.MachineMoveListFormats.Add(machineOpIdx, format);
                                    writingOperationsCache.MachineOperationFormats.Add(machineOpIdx, format);
                                }
                            });
                        }

                        // Set the "Backplot"- or "CNC"-Settings to the last move of verifyOperation if it exists,
                        // to ensure a correct state after scrubbing
                        // m_currentActiveDrills is used to set the visibility of block drill specific things.
                        // m_currentMachinePosition indicates positions of parts considering indexing. A scrub
                        // back to this Operation might not trigger this, so it needs to be set here.
                        // centerPointEnabled indicates if, for example, chuck clamping is done by the center or
                        // by the jaws. A scrub back to this Operation might not trigger this, so it needs
                        // to be set here.
                        reusedOperations.Add(verifyOpFromCache);
                        // An empty cached operation has no last move, so the restored state and
                        // the MoveAdded event only happen when it has moves.
                        if (verifyOpFromCache.Count > 0)
                        {
                            var lastVerifyMove = verifyOpFromCache[verifyOpFromCache.Count - 1];
                            m_currentActiveDrills = lastVerifyMove.ActiveBlockDrills;
                            m_currentMachinePosition = lastVerifyMove.MachinePosition;
                            m_isRightClampEngaged = lastVerifyMove.IsRightClampEngaged;
                            m_isLeftClampEngaged = lastVerifyMove.IsLeftClampEngaged;
                            centerPointEnabled = lastVerifyMove.UseCenterPoint;

                            // Counting reused moves keeps EndOfToolpath from reporting an empty
                            // stream when every operation came from the cache.
                            m_numVerifyMoves += verifyOpFromCache.Count;
                            MoveAdded?.Invoke(this, EventArgs.Empty);
                        }

                        // The cache value is present here, because reuse can only be decided
                        // inside the Match that found a cache. The old log's verify moves for this
                        // operation are copied into the new log.
                        writingOperationsCache.ApiLog.AppendVerifyMovesFrom(multiSessionData.OperationsCache.Value.ApiLog, verifyOpFromCache.OperationInfo);

                        verifyMoveListFormat.Match(format => MwDataProvider.VerifyMoveListFormats.Add(verifyOpIdx, format));
                    }
                    else
                    {
                        // Not reused: the operation becomes pending, and tool, tool change and
                        // move list format are collected until it is flushed.
                        m_newOperationInfo = operationInfo;
                        m_newOperationTool = null;
                        m_newOperationToolChange = null;
                        moveListFormat = verifyMoveListFormat.GetValueOrDefault();
                    }

                    // Clears the block drill, lathe matrix, WCS matrix, spindle state and view
                    // name for the new operation, whether or not it was reused.
                    ResetCurrentOperationState();

                    return !canOpBeReused;
                }
            }
            else
            {
                // With processing off, the caller is always told to stream the operation.
                return true;
            }
        }

        /// <summary>
        /// The cached verify operation must exist and be complete. The machine operation is checked
        /// only when CNC simulation is not disabled in the ini, the Mcsim tab is allowed and the
        /// verify operation has moves. Example: a complete verify operation with no moves is valid
        /// even without a cached machine operation.
        /// </summary>
        private bool AreVerifyAndMachineOperationValid(VerifyOperation verifyOpFromCache, MachineOperation machOpFromCache, bool allowCNCSim)
        {
            var verifyOpComplete = verifyOpFromCache != null && verifyOpFromCache.IsComplete;
            var checkMachOp = !UbvsIniParams.DisableCNCSim & allowCNCSim & verifyOpComplete && verifyOpFromCache.Count > 0;
            var machOpComplete = machOpFromCache != null && machOpFromCache.IsComplete;
            return verifyOpComplete && (machOpComplete || !checkMachOp);
        }

        /// <summary>
        /// Valid when neither the old cache nor the writing cache has a predecessor for the
        /// operation, or when both have one with equal OperationInfo and the old cache's
        /// predecessor was reused in this session.
        /// </summary>
        private bool CheckPredecessorsAreOkForCaching(IReadOnlyOperationsCache operationsCache, VerifyOperation verifyOpFromCache)
        {
            // we know that verifyOpFromCache and verifyOp are not equal now, as the initial lastModificationTime condition in "new ApiLog.Operation"
            // takes care of that. The remaining thing to check is if the previous verifyOp has also been reused from the cache in the previous
            // session. This is necessary to synchronize the states.
            // For example, previously there were 2 Operations: Main and Idx1_2. Now there are still 2 Operations, but their Ids are Idx1_1 and Idx1_2.
            // Idx1_2 may have been changed, but since its ApiLog has been reused now too, its execution would get skipped, even if it was never used in
            // the previous session due to the change in Idx1_1.

            var predecessor = operationsCache.FindPredecessor(verifyOpFromCache);

            var writingCachePreviousVerifyOp = writingOperationsCache.FindPredecessor(verifyOpFromCache);
            return (predecessor == null && writingCachePreviousVerifyOp == null) || (predecessor != null && writingCachePreviousVerifyOp != null && predecessor.OperationInfo.Equals(writingCachePreviousVerifyOp.OperationInfo) && reusedOperations.Contains(predecessor));

        }

        /// <summary>
        /// Top-level operations always pass. A sub-operation passes only when the top-level entry
        /// of the same operation is among the operations reused so far.
        /// </summary>
        private bool WasTheParentOperationReusedFromCache(OperationId crtOpId)
        {
            if (!crtOpId.IsSubOperation())
            {
                return true;
            }

            foreach (var op in reusedOperations)
            {
                var opId = op.OperationInfo.OperationId;
                if (opId.IsSameOperation(crtOpId) && !opId.IsSubOperation())
                {
                    return true;
                }
            }

            return false;
        }
   
        /// <summary>
        /// Premultiplies the rotation onto the staged position of the component. The first call of
        /// a group copies the current positions so moves already created are not changed; example:
        /// rotations R1 then R2 on one chuck give R2 * R1 * P. After a cutoff, right chuck
        /// rotations also move the stock.
        /// </summary>
        public override void ModifyComponentPosition(LatheComponents compType, Serializable<TransformationMatrixManagedD> rotationMatrix)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.ModifyComponentPosition(compType, rotationMatrix);
                    if (m_nextMachinePosition == null)
                    {
                        m_nextMachinePosition = m_currentMachinePosition.ToDictionary(x => x.Key, x => x.Value);
                    }
                    m_nextMachinePosition[compType] = rotationMatrix.Value.Cast() * m_nextMachinePosition[compType];
                    if (m_cutoffPartFollowsRightChuck && compType == LatheComponents.RightChuck)
                    {
                        m_nextMachinePosition[LatheComponents.Stock] = rotationMatrix.Value.Cast() * m_nextMachinePosition[LatheComponents.Stock];
                    }
                }
            }
        }

        /// <summary>
        /// If the default stock position differs from the one stored in the previous session's
        /// cache, the whole cache is dropped, since stock placement affects every cached operation.
        /// The position is then stored in the new cache, and launching is forced.
        /// </summary>
        public override void SetStockComplete(bool fromMasterModel)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetStockComplete(fromMasterModel);
                    var defaultStockPosition = MwDataProvider.DefaultStockPosition;
                    if (!defaultStockPosition.Equals(multiSessionData.OperationsCache.GetValueOrDefault()?.StockPosition))
                    {
                        this.InvalidateCacheForRemainingSession();
                    }
                    this.writingOperationsCache.StockPosition = new TransformationMatrixManagedD(defaultStockPosition);
                    receivedStockComplete = true;
                    // Forcing skips the usage mode and tolerance conditions but still needs
                    // launching to be allowed and not yet done.
                    TryLaunch(true);
                    SetStockCompleted?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public override void SetWCSMatrix(Serializable<mw.TransformationMatrixManagedD> WcsMatrix)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetWCSMatrix(WcsMatrix);
                    MwDataProvider.Wcs = WcsMatrix;
                }
            }
        }

        /// <summary>
        /// Kept for the pending operation and its moves until the next AddOperation resets it.
        /// </summary>
        public override void SetOperationWCSMatrix(Serializable<mw.TransformationMatrixManagedD> WcsMatrix, string transformViewName)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetOperationWCSMatrix(WcsMatrix, transformViewName);
                    m_currentWcsMatrix = WcsMatrix.Value.Cast();
                    m_transformViewName = transformViewName;
                }
            }
        }

        /// <summary>
        /// Stores the default stock position and resets every lathe component, one entry per enum
        /// value, to that same position in a new dictionary.
        /// </summary>
        public override void PositionStock(Serializable<mw.TransformationMatrixManagedD> stockPosition)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.PositionStock(stockPosition);
                    MwDataProvider.DefaultStockPosition = (TransformationMatrixManagedD)stockPosition;
                    var allMachineComponents = (LatheComponents[])Enum.GetValues(typeof(LatheComponents));
                    m_currentMachinePosition = allMachineComponents.ToDictionary(x => x , x => stockPosition.Value.Cast());
                }
            }
        }

        /// <summary>
        /// Starts the machine operation for the verify operation with the given sub-operation id.
        /// Every earlier verify operation with no machine operation of the same id and modification
        /// time gets a placeholder machine operation, so machine operation indices follow the
        /// verify operations. The posted moves of reused operations are copied from the old log
        /// before the base call.
        /// </summary>
        public override void SetMachineSimulationOperation(OperationId operationId, MachType machType, List<string> moveCommentHeaders, List<ToolJobInfo> toolJobInfos, SerializableDictionary<string, Serializable<Meshf>> meshReplacements, Optional<IColumnId[]> moveListFormat)
        {
            // The mesh replacements are converted before the gate, and the same dictionary is
            // given to every machine operation created in this call.
            Dictionary<string, Meshf> dictMeshReplacements = meshReplacements.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Value);

            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    FinishPreviousMachineOperation();

                    VerifyOperation verifyOperation = null;
                    // Stays 0 when no verify operation matches.
                    int verifyOpIdx = 0;
                    for (var v = 0; v < MwDataProvider.VerifyOperations.Count; v++)
                    {
                        VerifyOperation op = MwDataProvider.VerifyOperations[v];
                        if (op.OperationInfo.OperationId.IsSameSubOperation(operationId))
                        {
                            verifyOperation = op;
                            verifyOpIdx = v;
                            break;
                        }
                        if (!MwDataProvider.MachineOperations.Any(x => x.OperationInfo.OperationId.IsSameSubOperation(op.OperationInfo.OperationId) && x.OperationInfo.lastModificationTime == op.OperationInfo.lastModificationTime))
                        {
                            // Placeholder built from the verify operation's data with a single job
                            // for its tool on the first tool node; it is completed at once and
                            // holds no moves.
                            var skippedMachineOperation = new MachineOperation(op.OperationInfo, machType, moveCommentHeaders, this.CreateToolJobWithFirstTool(op.Tool), op.ToolChange, dictMeshReplacements)
                            {
                                WCSMatrix = op.WCSMatrix,
                                TransformViewName = op.TransformViewName,
                            };
                            MwDataProvider.MachineOperations.AddOperation(skippedMachineOperation);

                            writingOperationsCache.MachineOperations.Add(skippedMachineOperation);

                            FinishPreviousMachineOperation();
                        }
                    }

                    if (moveListFormat.HasValue)
                    {
                        // The count before the new operation is added, so it is the new machine
                        // operation's index.
                        var operationIndex = MwDataProvider.MachineOperations.Count;
                        MwDataProvider.MachineMoveListFormats.Add(operationIndex, moveListFormat.Value);

                        writingOperationsCache.MachineOperationFormats.Add(operationIndex, moveListFormat.Value);
                    }

                    multiSessionData.OperationsCache.Match(operationsCache =>
                    {
                        // This local list of operation infos hides the field of the same name: the
                        // run of reused operations ending at the matched verify operation.
                        var reusedOperations = GetLastSetOfReusedOperations(verifyOpIdx);
                        writingOperationsCache.ApiLog.AppendPostedMovesFrom(operationsCache.ApiLog, reusedOperations);
                    });
                    
                    base.SetMachineSimulationOperation(operationId, machType, moveCommentHeaders, toolJobInfos, meshReplacements, moveListFormat);

                    m_verifyOpToMatchMachineOp = verifyOperation;
                    // With tool job infos, each tool node gets a matching kinematics tool;
                    // otherwise the verify operation's tool is put on the first tool node.
                    var toolJobs = toolJobInfos.Any() ? CreateToolJobsFromInfos(toolJobInfos, verifyOperation.Tool) : CreateToolJobWithFirstTool(verifyOperation.Tool);
                    var machineOperation = new MachineOperation(verifyOperation.OperationInfo, machType, moveCommentHeaders, toolJobs, verifyOperation.ToolChange, dictMeshReplacements)
                    {
                        WCSMatrix = verifyOperation.WCSMatrix,
                        TransformViewName = verifyOperation.TransformViewName,
                    };
                    MwDataProvider.MachineOperations.AddOperation(machineOperation);

                    writingOperationsCache.MachineOperations.Add(machineOperation);
                }
            }
        }
        
        /// <summary>
        /// Closes the verify stream: the pending operation is flushed, the last one and then the
        /// list completed, and unless operations were skipped the new cache replaces the shared
        /// one. It returns false only when no verify moves arrived and nothing was skipped; with
        /// processing off it returns true.
        /// </summary>
        public override bool EndOfToolpath()
        {
            if (UbvsIniParams.AllowProcessing)
            {
                var result = true;
                using(new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.EndOfToolpath();
                    FlushPendingVerifyOperation();
                    FinishPreviousVerifyOperation();
                    MwDataProvider.VerifyOperations.Complete();

                    if (!operationsSkipped)
                    {
                        multiSessionData.SetNewOperationsCache(writingOperationsCache, isAppendingStream);
                        multiSessionData.DisposeInvalidOperationCaches();
                        ownsWritingOperationCache = false;
                    }
                    result = m_numVerifyMoves != 0 || operationsSkipped;
                }
                // The toolpath watch is stopped outside the scope, after the scope's own time has
                // been added.
                MwDataProvider.StreamingStopWatch.StopToolpathWatch();
                return result;
            }
            return true;
        }

        /// <summary>
        /// Copies the posted moves of the trailing run of reused verify operations from the old
        /// log, then completes the last machine operation and the machine operation list and
        /// notifies listeners.
        /// </summary>
        public override void EndOfPostedData()
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    multiSessionData.OperationsCache.Match(operationsCache =>
                    {
                        var reusedOperations = GetLastSetOfReusedOperations(MwDataProvider.VerifyOperations.Count - 1);
                        writingOperationsCache.ApiLog.AppendPostedMovesFrom(operationsCache.ApiLog, reusedOperations);
                    });

                    base.EndOfPostedData();
                    FinishPreviousMachineOperation();
                    MwDataProvider.MachineOperations.Complete();
                    MoveAdded?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// An appending stream completes its operations of the second flavour here. In the IOF
        /// flavour, outside jog mode, the move length calculator is started with the tree and the
        /// limits streamed so far.
        /// </summary>
        public override void EndOfWelrivikData()
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.EndOfWelrivikData();
                    WelrivikDataCompleted?.Invoke(this, EventArgs.Empty);
                    if (isAppendingStream)
                    {
                        FlushPendingIOFOperation();
                        CompletePreviousIOFOperation();
                        MwDataProvider.IOFData.Operations.Complete();
                    }
                    if (MwDataProvider.IOFFlavour && StartupModel != SimulationType.JogMachine)
                    {
                        MwDataProvider.IOFData.MachineMoveLengthCalculator.Start(MwDataProvider.MachineTree, MwDataProvider.IOFFlavour, MwDataProvider.IOFData.MaxMoveLength, MwDataProvider.IOFData.MaxMoveAngle);
                    }
                }
            }
        }

        /// <summary>
        /// Stores the build info and replaces its build date with the long date and long time form
        /// of the parsed value; if parsing fails, the default DateTime is formatted instead.
        /// </summary>
        public override void ConfigureEPE(EpeInfo buildInfo)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.ConfigureEPE(buildInfo);

                    var date = default(DateTime);
                    DateTime.TryParse(buildInfo.BuildDate, out date);
                    WelrivikUtil.GetWelrivikStartupInfo(MwDataProvider).epeInfo = buildInfo;
                    WelrivikUtil.GetWelrivikStartupInfo(MwDataProvider).epeInfo.BuildDate = string.Concat(date.ToLongDateString(), " ", date.ToLongTimeString());
                }
            }
        }

        /// <summary>
        /// Finishes the session: the base gets null instead of the file name, the last operation of
        /// the second flavour is flushed and completed, DataStreamCompleted is raised, and with a
        /// file name the ApiLog is written to it compressed with Deflate. Stopping the stream watch
        /// and Cleanup run even when processing is off.
        /// </summary>
        public override void EndSession(string apilogFile)
        {
            // Read up front so it is available after the gated block.
            var stopWatch = MwDataProvider.StreamingStopWatch;
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(stopWatch))
                {
                    base.EndSession(null);

                    FlushPendingIOFOperation();
                    CompletePreviousIOFOperation();
                    MwDataProvider.IOFData.Operations.Complete();
                    DataStreamCompleted?.Invoke(this, EventArgs.Empty);
                    if (!string.IsNullOrEmpty(apilogFile))
                    {
                        // FileMode.Create replaces an existing file. The Deflate stream is
                        // disposed before the file stream, which writes out the compressed tail
                        // first.
                        using (var stream = File.Open(apilogFile, FileMode.Create))
                        using (var compressStream = new System.IO.Compression.DeflateStream(stream, System.IO.Compression.CompressionMode.Compress))
                        {
                            mw.Streaming.ApiLogWriter logWriter = new mw.Streaming.ApiLogWriter(compressStream);
                            MwDataProvider.ApiLog.Process(logWriter);
                        }
                    }
                }
            }
            stopWatch.StopStream();
            this.Cleanup();
        }

        /// <summary>
        /// Ends a group of component moves: the staged positions become current, and a verify move
        /// without move data records the new positions.
        /// </summary>
        public override void EndMoveComponentGroup()
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.EndMoveComponentGroup();
                    if (m_nextMachinePosition != null)
                    {
                        m_currentMachinePosition = m_nextMachinePosition;
                        m_nextMachinePosition = null;
                    }
                    FlushPendingVerifyOperation();
                    // Passing true attaches the current lathe matrix, which may be null.
                    var verifyMove = CreateNewVerifyMove(null, null, true);
                    AppendVerifyMove(verifyMove);
                }
            }
        }

        public override void StockTransferToChuck(LatheComponents targetCompType)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.StockTransferToChuck(targetCompType);
                }
            }
        }

        /// <summary>
        /// Only the left and right chuck change a clamp flag. Releasing a clamp while a verify
        /// operation exists, including one flushed just before, adds a verify move that asks for a
        /// clamp check.
        /// </summary>
        public override void SetClampState(LatheComponents chuckComp, bool isClamping)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetClampState(chuckComp, isClamping);
                    switch (chuckComp)
                    {
                        case LatheComponents.LeftChuck:
                            m_isLeftClampEngaged = isClamping;
                            break;
                        case LatheComponents.RightChuck:
                            m_isRightClampEngaged = isClamping;
                            break;
                    }
                    FlushPendingVerifyOperation();
                    if (!isClamping && MwDataProvider.VerifyOperations.Count > 0)
                    {
                        var verifyMove = CreateNewVerifyMove(null, null, true);
                        verifyMove.PerformClampCheck = true;
                        AppendVerifyMove(verifyMove);
                    }
                }
            }
        }

        /// <summary>
        /// The appended verify move carries the cutoff check and strategy. The flag is set last and
        /// only affects later ModifyComponentPosition calls.
        /// </summary>
        public override void CheckForLatheCutoff(LatheCutOffKeepPartStock cutoffInfo)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.CheckForLatheCutoff(cutoffInfo);
                    FlushPendingVerifyOperation();
                    // At cutoff the stock takes over the workpiece position. From then on the
                    // right chuck's rotations are applied to the stock as well. The moves made so
                    // far share the current positions, so the change goes into a copy.
                    m_currentMachinePosition = m_currentMachinePosition.ToDictionary(x => x.Key, x => x.Value);
                    m_currentMachinePosition[LatheComponents.Stock] = m_currentMachinePosition[LatheComponents.Workpiece];
                    var verifyMove = CreateNewVerifyMove(null, null, true);
                    verifyMove.PerformCutoffCheck = true;
                    verifyMove.CutoffStrategy = cutoffInfo;
                    AppendVerifyMove(verifyMove);
                    m_cutoffPartFollowsRightChuck = true;
                }
            }
        }

        /// <summary>
        /// Kept for the pending operation until it is flushed.
        /// </summary>
        public override void SetLatheSpinState(bool isSpinning)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetLatheSpinState(isSpinning);
                    if (isSpinning)
                    {
                        m_newOperationLatheSpinState = VerifierStockSpindleMode.Spinning;
                    }
                    else
                    {
                        m_newOperationLatheSpinState = VerifierStockSpindleMode.NotSpinning;
                    }
                }
            }
        }

        /// <summary>
        /// Copied into each later verify move and restored from the last move of a reused
        /// operation.
        /// </summary>
        public override void SetCenterPointToolState(bool isActive)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetCenterPointToolState(isActive);
                    centerPointEnabled = isActive;
                }
            }
        }

        public override void IgnoreCuttingAndCollisionCheck(int nMoves)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.IgnoreCuttingAndCollisionCheck(nMoves);
                }
            }
        }

        /// <summary>
        /// Limit read later when a move length calculator is started.
        /// </summary>
        public override void SetMaxMoveLength(float value)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetMaxMoveLength(value);
                    MwDataProvider.IOFData.MaxMoveLength = value;
                }
            }
        }

        public override void SetMaxMoveAngle(float value)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetMaxMoveAngle(value);
                    MwDataProvider.IOFData.MaxMoveAngle = value;
                }
            }
        }

        /// <summary>
        /// Applies to the next verify move only.
        /// </summary>
        public override void StopForToolInspection()
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.StopForToolInspection();
                    m_nextMoveStopForToolInspection = true;
                }
            }
        }

        /// <summary>
        /// Drops the previous session's cache, so no later operation in this session can be reused.
        /// </summary>
        public override void InvalidateCache()
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.InvalidateCache();
                    this.InvalidateCacheForRemainingSession();
                }
            }
        }

        /// <summary>
        /// Stores the mode and tabs, prepares empty dictionaries for jog machine sessions and tries
        /// to launch, which succeeds only when tolerances were set too.
        /// </summary>
        public override void SetUsageMode( mw.SimulationType startupModel, mw.SimulationTypes allowTabsFlags )
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetUsageMode(startupModel, allowTabsFlags);

                    this.StartupModel = startupModel;
                    this.AllowedTabs = allowTabsFlags;

                    this.usageModeSet = true;

                    if (startupModel == SimulationType.JogMachine)
                    {
                        InitializeForJogMachine();
                    }

                    this.TryLaunch(false);
                }
            }
        }

        /// <summary>
        /// The base call happens before the check, so a zero-length eye or up vector throws only
        /// after the base has seen the view. The view and background gradient are copied into the
        /// provider.
        /// </summary>
        public override void SetView(Vectorf eye, Vectorf cnt, Vectorf up, float virtualScreenWidth, ColorGradient background)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetView(eye, cnt, up, virtualScreenWidth, background);

                    if (eye.Length == 0)
                    {
                        throw new InvalidOperationException("SetView was called with eye=(0,0,0)");
                    }

                    if (up.Length == 0)
                    {
                        throw new InvalidOperationException("SetView was called with up=(0,0,0)");
                    }

                    MwDataProvider.SceneView.Eye = eye;
                    MwDataProvider.SceneView.Center = cnt;
                    MwDataProvider.SceneView.Up = up;
                    MwDataProvider.SceneView.VirtualScreenWidth = virtualScreenWidth;
                    MwDataProvider.BackgroundColorGradient = new mw.Util.UBVSColorGradient
                    (
                        type: mw.Util.UBVSColorGradient.CastColorGradientToUBVS(background.GradientType),
                        start: background.StartColor,
                        end: background.EndColor
                    );
                }
            }
        }

        public override void SetView(Vectorf eye, Vectorf cnt, Vectorf up, ColorGradient background)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetView(eye, cnt, up, background);

                    if (eye.Length == 0)
                    {
                        throw new InvalidOperationException("SetView was called with eye=(0,0,0)");
                    }

                    if (up.Length == 0)
                    {
                        throw new InvalidOperationException("SetView was called with up=(0,0,0)");
                    }

                    MwDataProvider.SceneView.Eye = eye;
                    MwDataProvider.SceneView.Center = cnt;
                    MwDataProvider.SceneView.Up = up;
                    // This overload has no screen width and stores -1 in its place.
                    MwDataProvider.SceneView.VirtualScreenWidth = -1;
                    MwDataProvider.BackgroundColorGradient = new mw.Util.UBVSColorGradient
                    (
                        type: mw.Util.UBVSColorGradient.CastColorGradientToUBVS(background.GradientType),
                        start: background.StartColor,
                        end: background.EndColor
                    );
                }
            }
        }

        /// <summary>
        /// From now on, EndOfToolpath keeps the previous cache and reports data even without moves.
        /// </summary>
        public override void SkipAllOperations()
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SkipAllOperations();
                    operationsSkipped = true;
                }
            }
        }

        /// <summary>
        /// Checks against the current auto adjust setting before storing the flag; SetUpfrontData
        /// performs the mirror check.
        /// </summary>
        public override void EnableDebugPlayMode(bool enable)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.EnableDebugPlayMode(enable);
                    var settings = this.Settings;
                    CheckDebugPlayModePrecisionAdjustmentConflict(enable, settings.VerifySettings.AllowAutoAdjustPrecision);
                    MwDataProvider.IsDebugPlayModeEnabled = enable;
                }
            }
        }

        /// <summary>
        /// Drops the pending operation so nothing is flushed for it; the spin state stays until the
        /// next flush or AddOperation.
        /// </summary>
        public override void SkipCurrentOperation()
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SkipCurrentOperation();

                    m_newOperationInfo = null;
                    m_newOperationTool = null;
                    m_newOperationToolChange = null;
                }
            }
        }

        /// <summary>
        /// For the first workpiece, stock and tool node found in the tree, copies the reflectivity
        /// and marks a texture as available when its bytes are not empty. A kind that is missing
        /// from the tree leaves its settings unchanged.
        /// </summary>
        private void LinkTextures(MachineTree machineTree)
        {
            var workPiece = machineTree.Root.FindFirstOrDefault<WorkpieceNode>();
            if (workPiece != null)
            {
                Settings.RenderingSettings.WorkpieceTextureReflectivity = workPiece.ReflectivityIndex;
                if (workPiece.TextureBytes.Length != 0)
                {
                    Settings.RenderingSettings.IsWorkpieceTextureAvailable = true;
                }
                else
                {
                    Settings.RenderingSettings.IsWorkpieceTextureAvailable = false;
                }
            }

            var stock = machineTree.Root.FindFirstOrDefault<StockNode>();
            if (stock != null)
            {
                Settings.RenderingSettings.StockTextureReflectivity = stock.ReflectivityIndex;
                if (stock.TextureBytes.Length != 0)
                {
                    Settings.RenderingSettings.IsStockTextureAvailable = true;
                }
                else
                {
                    Settings.RenderingSettings.IsStockTextureAvailable = false;
                }
            }

            var millingTool = machineTree.Root.FindFirstOrDefault<ToolNode>();
            if (millingTool != null)
            {
                Settings.RenderingSettings.MillingTextureReflectivity = millingTool.ReflectivityIndex;
                if (millingTool.TextureBytes.Length != 0)
                {
                    Settings.RenderingSettings.IsToolTextureAvailable = true;
                }
                else
                {
                    Settings.RenderingSettings.IsToolTextureAvailable = false;
                }
            }
        }

        /// <summary>
        /// Outside the IOF flavour, colors are applied, the clonings are required, default meshes
        /// are set and cloning is applied before the tree is stored with them, and the move length
        /// calculator starts here. In the IOF flavour the tree is stored without clonings and the
        /// calculator starts in EndOfWelrivikData.
        /// </summary>
        public override void SetIOFMachineDefinition(MachineTree machineTree)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetIOFMachineDefinition(machineTree);
                    LinkTextures(machineTree);
                    if (!MwDataProvider.IOFFlavour)
                    {
                        MachineTreeInteractor.UpdateColors(machineTree, MwDataProvider);
                        
                        if (clonings == null)
                        {
                            throw new InvalidOperationException("\"SetClonings\" needs to be called before \"SetIOFMachineDefinition\"!");
                        }

                        // The last argument tells whether any cloning exists.
                        MachineTreeInteractor.SetDefaultMeshes(machineTree, MwDataProvider.Kinematics, clonings.Count > 0);
                        Clonings machineClonings = new Clonings(this.clonings, machineTree);
                        MachineTreeInteractor.ApplyCloning(machineTree, machineClonings);

                        MwDataProvider.SetMachineTree(machineTree, machineClonings);
                    }
                    else
                    {
                        MwDataProvider.SetMachineTree(machineTree, null);
                    }

                    if (!MwDataProvider.IOFFlavour)
                    {
                        MwDataProvider.MachineMoveLengthCalculator.Start(MwDataProvider.MachineTree, MwDataProvider.IOFFlavour, MwDataProvider.IOFData.MaxMoveLength, MwDataProvider.IOFData.MaxMoveAngle);
                    }
                }
            }
        }

        public override void SetIOFStocks(SerializableDictionary<string, Serializable<Meshf>> stocks)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetIOFStocks(stocks);
                    // Replaces all stock meshes, unwrapping each serializable value.
                    MwDataProvider.IOFData.Stocks = stocks.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Value);
                }
            }
        }

        public override void SetIOFToolpathExportTransforms(SerializableDictionary<ArmOrTurretStockPair, Serializable<TransformationMatrixManaged>> transforms)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetIOFToolpathExportTransforms(transforms);
                    MwDataProvider.IOFData.ToolpathExportTransforms = transforms.ToDictionary(x => x.Key, x => x.Value.Value);
                }
            }
        }

        public override void SetIOFWorkpieces(SerializableDictionary<string, Serializable<Meshf>> workpieces)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetIOFWorkpieces(workpieces);
                    MwDataProvider.IOFData.Workpieces = workpieces.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Value);
                }
            }
        }

        /// <summary>
        /// In the IOF flavour the mounts belong to the pending operation; otherwise they go
        /// straight to the last machine operation, which must already exist.
        /// </summary>
        public override void SetIOFMounts(SerializableDictionary<string, string> mounts)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetIOFMounts(mounts);
                    var dictMounts = mounts.ToDictionary(x => x.Key, x => x.Value);
                    if (MwDataProvider.IOFFlavour)
                    {
                        m_newIofOperationMounts = dictMounts;
                    }
                    else
                    {
                        MwDataProvider.MachineOperations.Last.Mounts = dictMounts;
                    }
                }
            }
        }

        /// <summary>
        /// Routed like SetIOFMounts: to the pending operation in the IOF flavour, otherwise to the
        /// last machine operation.
        /// </summary>
        public override void SetIOFSpindleModes(SerializableDictionary<string, MeldeRix.Streaming.Model.Enums.SpindleMode> spindleModes)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetIOFSpindleModes(spindleModes);
                    var dictSpindleModes = spindleModes.ToDictionary(x => x.Key, x => x.Value);
                    if (MwDataProvider.IOFFlavour)
                    {
                        m_newIofOperationSpindleModes = dictSpindleModes;
                    }
                    else
                    {
                        MwDataProvider.MachineOperations.Last.SpindleModes = dictSpindleModes;
                    }
                }
            }
        }

        /// <summary>
        /// Stored for the pending operation and given to its MachineOperation at flush.
        /// </summary>
        public override void SetIOFMeshReplacements(SerializableDictionary<string, Serializable<Meshf>> meshReplacements)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetIOFMeshReplacements(meshReplacements);
                    m_newIofMeshReplacements = meshReplacements.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Value);
                }
            }
        }

        /// <summary>
        /// Routed like SetIOFMounts.
        /// </summary>
        public override void SetIOFTransforms(SerializableDictionary<string, Serializable<TransformationMatrixManaged>> transforms)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetIOFTransforms(transforms);
                    var dictTransforms = transforms.ToDictionary(x => x.Key, x => x.Value.Value);
                    if (MwDataProvider.IOFFlavour)
                    {
                        m_newIofOperationTransforms = dictTransforms;
                    }
                    else
                    {
                        MwDataProvider.MachineOperations.Last.Transforms = dictTransforms;
                    }

                }
            }
        }

        /// <summary>
        /// Flushes and completes the previous operation of the second flavour, then starts a new
        /// pending one with empty mounts, transforms, tools, spindle modes and mesh replacements.
        /// </summary>
        public override void AddIOFOperation(MeldeRix.Streaming.Model.OperationInfo opInfo, Optional<IColumnId[]> moveListFormat)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.AddIOFOperation(opInfo, moveListFormat);
                    FlushPendingIOFOperation();
                    CompletePreviousIOFOperation();

                    m_newIofOperation = opInfo;
                    m_newIofOperationMounts = new Dictionary<string, string>();
                    m_newIofOperationTransforms = new Dictionary<string, MeldeRix.TransformationMatrixManaged>();
                    m_newIofOperationTools = new Dictionary<string, ToolJob>();
                    m_newIofOperationSpindleModes = new Dictionary<string, MeldeRix.Streaming.Model.Enums.SpindleMode>();
                    m_newIofMeshReplacements = new Dictionary<string, Meshf>();
                    this.moveListFormat = moveListFormat.GetValueOrDefault();
                }
            }
        }

        /// <summary>
        /// Adds the tool to the pending operation's tools under its tool node.
        /// </summary>
        public override void SetIOFTool(MeldeRix.Streaming.Model.ToolInfo toolInfo, Serializable<Tool> tool, string toolNode, string targetStockId)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetIOFTool(toolInfo, tool, toolNode, targetStockId);
                    InternalSetIOFTool(m_newIofOperationTools, toolInfo, tool, toolNode, targetStockId);
                }
            }
        }

        /// <summary>
        /// Attaches a visual tool to a tool of the pending operation; an unknown tool node is
        /// ignored.
        /// </summary>
        public override void SetIOF3dVisualTool(Serializable<Tool> tool, string toolNode)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetIOF3dVisualTool(tool, toolNode);
                    InternalIOF3dVisualTool(m_newIofOperationTools, tool, toolNode);
                }
            }
        }

        /// <summary>
        /// Same as SetIOF3dVisualTool, for the global tools.
        /// </summary>
        public override void SetIOF3dVisualGlobalTool(Serializable<Tool> tool, string toolNode)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetIOF3dVisualGlobalTool(tool, toolNode);
                    InternalIOF3dVisualTool(m_globalTools, tool, toolNode);
                }
            }
        }

        public override void SetIOFGlobalTransforms(SerializableDictionary<string, Serializable<TransformationMatrixManaged>> transforms)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetIOFGlobalTransforms(transforms);
                    MwDataProvider.IOFData.GlobalTransforms = transforms.ToDictionary(x => x.Key, x => x.Value.Value);
                }
            }
        }

        /// <summary>
        /// Adds the tool to the global tools, which are kept for the whole stream.
        /// </summary>
        public override void SetIOFGlobalTool(MeldeRix.Streaming.Model.ToolInfo toolInfo, Serializable<Tool> tool, string toolNode, string targetStockId)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetIOFGlobalTool(toolInfo, tool, toolNode, targetStockId);
                    InternalSetIOFTool(m_globalTools, toolInfo, tool, toolNode, targetStockId);
                }
            }
        }

        /// <summary>
        /// Publishes the global tools to IOFData.
        /// </summary>
        public override void FinishAddingGlobalTools()
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.FinishAddingGlobalTools();
                    MwDataProvider.IOFData.GlobalTools = m_globalTools;
                }
            }
        }

        /// <summary>
        /// The first failing tool sets the collision, cutting and holder collision tolerances to
        /// the tool profile tolerance and reports it, for the operation or, in the IOF flavour, for
        /// the global tool by name; the IOF flavour also asks for reinstantiation. The next failing
        /// tool reports a too large diameter once, and after that nothing is reported.
        /// </summary>
        private void ChangeCollisionToleranceAndShowWarning(ToolWithMetaData twmd, MeldeRix.Streaming.Model.ToolInfo toolInfo, MeldeRix.Streaming.Model.OperationInfo operation)
        {
            if (m_showInvalidTolleranceWarning)
            {
                var oldTolerance = (float)(Settings.Tolerances.CollisionTolerance);
                var newTolerance = (float)(Settings.Tolerances.CollisionCheckerToolProfileTolerance);
                Settings.Tolerances.CollisionTolerance = newTolerance;
                Settings.Tolerances.CuttingTolerance = newTolerance;
                Settings.Tolerances.HolderCollisionTolerance = newTolerance;

                if (operation != null)
                {
                    ExceptionHandler.GlobalInstance.ReportException(new ToolDiameterTooSmallChangedValueException(twmd.ToolDiameter, oldTolerance, newTolerance, operation.OperationNo));
                }
                else if (MwDataProvider.IOFFlavour)
                {
                    // Without an operation, the tool info is assumed to be a WelrivikToolInfo when
                    // the cast is made.
                    var welrivikToolInfo = (WelrivikToolInfo)(toolInfo);
                    ExceptionHandler.GlobalInstance.ReportException(new GlobalToolDiameterTooSmallChangedValueException(twmd.ToolDiameter, oldTolerance, newTolerance, welrivikToolInfo.ToolName));
                }

                if (MwDataProvider.IOFFlavour)
                {
                    const SettingsCategoryFlags reinstantiationFlags = SettingsCategoryFlags.Tolerances;
                    MwDataProvider.Settings.FireSimulationReinstantiationRequired(reinstantiationFlags);
                }

                m_showInvalidTolleranceWarning = false;
            }
            else if (m_showInvalidProfileWarning)
            {
                // This branch also casts the tool info to WelrivikToolInfo, whether or not an
                // operation is known.
                var welrivikToolInfo = (WelrivikToolInfo)(toolInfo);
                ExceptionHandler.GlobalInstance.ReportException(new ToolDiameterTooBigException(welrivikToolInfo.ToolName));
                m_showInvalidProfileWarning = false;
            }
        }

        /// <summary>
        /// Wraps the tool with an id from GenerateUniqueIOFToolId and, in the IOF flavour, the
        /// stream name of its tool node, then adds it under the node. Dictionary.Add throws when
        /// the node is already present. With the warning enabled, a tool that fails the collision
        /// checker check triggers the tolerance change.
        /// </summary>
        private void InternalSetIOFTool(Dictionary<string, ToolJob> whereToAddTools, MeldeRix.Streaming.Model.ToolInfo toolInfo, Tool tool, string toolNode, string targetStockId)
        {
            // The pending tool dictionary is null between a flush and the next AddIOFOperation, so
            // it counts as 0 then.
            var toolCount = (m_globalTools == null ? 0 : m_globalTools.Count) + (m_newIofOperationTools == null ? 0 : m_newIofOperationTools.Count);
            var toolId = GenerateUniqueIOFToolId(toolCount);
            var twmd = new ToolWithMetaData(toolId, tool, toolInfo);
            if (MwDataProvider.IOFFlavour)
            {
                twmd.StreamName = DetermineToolStreamName(toolNode);
            }
            var toolJob = new ToolJob
            {
                Tool = twmd,
                TargetStockId = string.IsNullOrEmpty(targetStockId) ? Optional.None<string>() : Optional.Some(targetStockId),
            };
            whereToAddTools.Add(toolNode, toolJob);

            // Issue an exception if the CollisionTolerance tolerance is too big compared to the tool profile diameter
            // Only do it once per stream since it'd get super spammy after that
            if (UbvsIniParams.ShowCollTolWarning)
            {
                if (!ToolUtils.ValidateToolForCollisionChecker(twmd, Settings.Tolerances.CollisionCheckerToolProfileTolerance, (float)Settings.Tolerances.CollisionTolerance))
                {
                    ChangeCollisionToleranceAndShowWarning(twmd, toolInfo, m_newIofOperation);
                }
            }
        }

        /// <summary>
        /// Attaches the visual tool only when a job for the node exists.
        /// </summary>
        private void InternalIOF3dVisualTool(Dictionary<string, ToolJob> whereToAddTools, Serializable<Tool> tool, string toolNode)
        {
            if (whereToAddTools.TryGetValue(toolNode, out var job))
            {
                MeldeRix.Tool visual3dTool = tool;
                job.Tool.visual3DTool = Optional.Some(visual3dTool);
            }
        }

        /// <summary>
        /// Flushes the pending operation of the second flavour so the move lands in it, builds the
        /// move from the info and segments with no flags, copies the attribute lists and appends it
        /// to the last such operation.
        /// </summary>
        public override void AddIOFMove(MeldeRix.Streaming.Model.MoveInfo moveInfo, IOFMoveAttributes attributes, List<MachineMoveSegment> segments)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.AddIOFMove(moveInfo, attributes, segments);

                    FlushPendingIOFOperation();

                    var flags = MeldeRix.Streaming.Model.Enums.MoveFlags.None;
                    var machineMove = MachineMove.CreateForIOF(moveInfo, segments, flags);

                    machineMove.ClampCommands = attributes.ClampCommands;
                    machineMove.StockTransferCommand = attributes.StockTransferCommand;
                    machineMove.UncheckedAxes = attributes.UncheckedAxes;
                    machineMove.AxesWithDisabledWarnings = attributes.AxesWithDisabledWarnings;
                    machineMove.RapidSpindleAxes = attributes.RapidSpindleAxes;
                    machineMove.RapidStreams = attributes.RapidStreams;
                    machineMove.ShortestPathRotationCommands = attributes.ShortestPathRotationCommands;
                    machineMove.IgnoredCollisionPairsCommands = attributes.IgnoredCollisionPairsCommands;
                    machineMove.ThreadCommands = attributes.ThreadCommands;
                    machineMove.ArcCommands = attributes.ArcCommands;
                    machineMove.AdditiveCommands = attributes.AdditiveCommands;

                    MwDataProvider.IOFData.Operations.Last.AddMove(machineMove);
                    MoveAdded?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public override void SetIOFWCSOffset(Serializable<mw.TransformationMatrixManagedD> iofWcsMatrix)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetIOFWCSOffset(iofWcsMatrix);
                    // Converted with Cast and stored on IOFData.
                    MwDataProvider.IOFData.WCSOffset = iofWcsMatrix.Value.Cast();
                }
            }
        }

        public override void SetManualControlAxes(List<string> axisNames)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetManualControlAxes(axisNames);
                    // Copied into an array, so later changes to the list are not seen.
                    MwDataProvider.IOFData.ManualControlAxes = axisNames.ToArray();
                    
                    ManualControlAxesSet?.Invoke(this, new ManualControlAxesSetArgs(reusedOperations.Any()));
                }
            }
        }

        public override void SetJawAxisTranslationNames(List<string> jawAxisTranslationNames)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetJawAxisTranslationNames(jawAxisTranslationNames);
                    MwDataProvider.IOFData.AllJawAxisTranslationNames = jawAxisTranslationNames;
                }
            }
        }

        public override void SetMachineCollisionPairsDestPath(string path)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetMachineCollisionPairsDestPath(path);
                    MwDataProvider.MachineCollisionPairsDestPath = path;
                }
            }
        }

        public override void SetSpindleAxisGroups(List<SpindleAxisGroup> spindleAxisGroups)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetSpindleAxisGroups(spindleAxisGroups);
                    MwDataProvider.SpindleAxisGroups = spindleAxisGroups;
                }
            }
        }

        public override void SetArmOrTurretAxisGroups(List<ArmOrTurretAxisGroup> armOrTurretAxisGroups)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetArmOrTurretAxisGroups(armOrTurretAxisGroups);
                    MwDataProvider.ArmOrTurretAxisGroups = armOrTurretAxisGroups;
                }
            }
        }

        public override void SetStreamInfos(SerializableDictionary<int, StreamInfo> streamInfos)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetStreamInfos(streamInfos);
                    MwDataProvider.IOFData.StreamInfos = streamInfos;
                }
            }
        }

        public override void SetClonings(SerializableDictionary<string, string> clonings)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetClonings(clonings);

                    this.clonings = clonings;
                }
            }
        }

        public override void EnableMachineSimulationStart()
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.EnableMachineSimulationStart();
                    MwDataProvider.MachineSimulationStartEnabled = true;
                }
            }
        }

        /// <summary>
        /// Debug play mode and automatic precision adjustment cannot both be on; either setter
        /// throws when the other is already on.
        /// </summary>
        private void CheckDebugPlayModePrecisionAdjustmentConflict(bool isDebugPlayModeEnabled, bool allowAutoAdjustPrecision)
        {
            if (isDebugPlayModeEnabled && allowAutoAdjustPrecision)
            {
                throw new NotSupportedException("Precision auto adjustment is not supported when debug play mode is enabled");
            }
        }

        /// <summary>
        /// Per-operation state that must not leak into the next operation; called by AddOperation
        /// for reused and new operations.
        /// </summary>
        private void ResetCurrentOperationState()
        {
            m_currentBlockDrill = null;
            m_currentLatheMatrix = null;
            m_currentWcsMatrix = new TransformationMatrixManaged();
            m_newOperationLatheSpinState = VerifierStockSpindleMode.Unknown;
            m_transformViewName = null;
        }

        /// <summary>
        /// One more than the largest tool id used by this session's verify operations and by the
        /// cached ones, so reused tools keep their ids; operations without a tool count as -1, and
        /// 0 is returned when there are none. Example: ids 0 and 4 plus a toolless operation give
        /// 5.
        /// </summary>
        private int GenerateUniqueToolId()
        {
            IEnumerable<VerifyOperation> usedVerifyOperations = MwDataProvider.VerifyOperations;
            multiSessionData.OperationsCache.Match(cache =>
            {
                usedVerifyOperations = usedVerifyOperations.Concat(cache.VerifyOperations);
            });
            return usedVerifyOperations.Any() ? usedVerifyOperations.Max(x => x.Tool.HasValue ? x.Tool.Value.ToolId : -1) + 1 : 0;
        }

        /// <summary>
        /// Launches at most once and only while allowed. Without force, usage mode and tolerances
        /// must both have been set; a call while launching is not allowed leaves it unlaunched, so
        /// a later call can still launch.
        /// </summary>
        private void TryLaunch(bool force)
        {
            if ( !this.launched && this.isAllowedToLaunch )
            {
                if (force || (this.usageModeSet && this.tolerancesSet))
                {
                    this.launched = true;
                    this.EnsureSimulationSettings();
                    if (this.CanBeLaunched != null)
                    {
                        this.CanBeLaunched( this, EventArgs.Empty );
                    }
                }
            }
        }

        #endregion

        #region IDisposable implementation

        /// <summary>
        /// If the new cache was never handed over, it is added to the invalid caches. The reused
        /// set is emptied, the provider and event handlers are dropped and a garbage collection is
        /// forced.
        /// </summary>
        public void Cleanup()
        {
            if (ownsWritingOperationCache && this.writingOperationsCache != null)
            {
                multiSessionData.AddInvalidOperationsCache(writingOperationsCache);
                writingOperationsCache = null;
            }

            reusedOperations.Clear();

            this.MwDataProvider = null;
            this.CanBeLaunched = null;
            this.SetCustomSettings = null;
            this.ResetRequired = null;
            this.DataStreamCompleted = null;
            this.WelrivikDataCompleted = null;
            this.MoveAdded = null;
            GC.Collect();
        }
        #endregion

        /// <summary>
        /// Replaces the shared cache with none for the rest of the session, so every later lookup
        /// and copy from the old cache finds nothing.
        /// </summary>
        private void InvalidateCacheForRemainingSession()
        {
            multiSessionData.SetNewOperationsCache(Optional.None<OperationsCache>(), false);
        }

        /// <summary>
        /// Only the first SetTool of a pending operation counts. A tool change creates a tool with
        /// a new id; otherwise the most recent tool of an earlier verify operation is reused, which
        /// may be none. With the warning enabled, a tool that fails validation triggers the
        /// tolerance change.
        /// </summary>
        private void SetRegularTool(MeldeRix.Streaming.Model.ToolInfo toolInfo, Serializable<Tool> tool, float toolCenterCompOffset)
        {
            if (HasNewOperation() && m_newOperationTool == null)
            {
                if (IsToolChange())
                {
                    var id = GenerateUniqueToolId();
                    var twmd = new ToolWithMetaData(id, tool, toolInfo);
                    m_newOperationTool = twmd;
                }
                else
                {
                    m_newOperationTool = GetPreviousOperationTool();
                }

                m_newOperationInfo.toolCenterCompOffset = toolCenterCompOffset;

                // Issue an exception if the CollisionTolerance tolerance is too big compared to the tool profile diameter
                // Only do it once per tool
                if (UbvsIniParams.ShowCollTolWarning)
                {
                    if (m_newOperationTool != null)
                    {
                        if (!ToolUtils.ValidateToolForCollisionChecker(m_newOperationTool, Settings.Tolerances.CollisionCheckerToolProfileTolerance, (float)Settings.Tolerances.CollisionTolerance))
                        {
                            ChangeCollisionToleranceAndShowWarning(m_newOperationTool, toolInfo, m_newOperationInfo);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Like SetRegularTool, but a tool change creates a block drill built from the tool info
        /// only, and a failing check is reported without changing tolerances. The drill in this
        /// call is added to the current block drill on every call, not only the first.
        /// </summary>
        private void SetBlockDrillTool(MeldeRix.Streaming.Model.ToolInfo toolInfo, Serializable<Tool> tool, float toolCenterCompOffset)
        {
            if (HasNewOperation() && m_newOperationTool == null)
            {
                if (IsToolChange())
                {
                    var id = GenerateUniqueToolId();
                    var twmd = new ToolWithMetaData(id, toolInfo);
                    m_currentBlockDrill = twmd;
                    m_newOperationTool = twmd;
                }
                else
                {
                    m_currentBlockDrill = null;
                    m_newOperationTool = GetPreviousOperationTool();
                }

                m_newOperationInfo.toolCenterCompOffset = toolCenterCompOffset;

                // Issue an exception if the CollisionTolerance tolerance is too big compared to the tool profile diameter
                // Only do it once per tool
                if (UbvsIniParams.ShowCollTolWarning)
                {
                    if (m_newOperationTool?.aTool != null)
                    {
                        if (!ToolUtils.ValidateToolForCollisionChecker(m_newOperationTool, Settings.Tolerances.CollisionCheckerToolProfileTolerance, (float)Settings.Tolerances.CollisionTolerance))
                        {
                            ExceptionHandler.GlobalInstance.ReportException(new ToolDiameterTooSmallException(m_newOperationTool.ToolDiameter, (float)Settings.Tolerances.CollisionTolerance, m_newOperationInfo.OperationNo));
                        }
                    }
                }
            }
            // Adds each drill at its drill index while a block drill is being assembled.
            m_currentBlockDrill?.AddBlockDrillTool(toolInfo.DrillIndex, new BlockDrillTool(tool, toolInfo));
        }

        /// <summary>
        /// Walks the verify operations from the last back to the first and returns the first tool
        /// found, or null when no operation has one.
        /// </summary>
        private ToolWithMetaData GetPreviousOperationTool()
        {
            for (int i = MwDataProvider.VerifyOperations.Count - 1; i >= 0; --i)
            {
                var operation = MwDataProvider.VerifyOperations[i];
                if (operation.Tool.HasValue)
                {
                    return operation.Tool.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a verify move from the current positions, matrices, clamp, center point and drill
        /// state. Moves made without move data, as for groups, clamps and cutoffs, get empty
        /// optionals for both move info and move data. The lathe matrix is attached only when
        /// isLatheTool is true.
        /// </summary>
        private MeldeRix.VerifyMove CreateNewVerifyMove(MeldeRix.Streaming.Model.VerifyMoveData moveData, MeldeRix.Streaming.Model.MoveInfo moveInfo, bool isLatheTool)
        {
            var flags = new MeldeRix.Streaming.Model.Enums.MoveFlags();
            // A move without cutting or collision checking gets both flags together.
            if (moveData != null && moveData.CNCData.NoCuttingOrCC)
            {
                flags |= MeldeRix.Streaming.Model.Enums.MoveFlags.NoCutting | MeldeRix.Streaming.Model.Enums.MoveFlags.NoCollisionChecking;
            }
            if (m_nextMoveStopForToolInspection)
            {
                flags |= MeldeRix.Streaming.Model.Enums.MoveFlags.StopForToolInspection;
            }
            var verifyMove = new MeldeRix.VerifyMove(Optional.IsNotNull(moveInfo), flags, Optional.IsNotNull(moveData), m_currentMachinePosition)
            {
                LatheMatrix = isLatheTool ? m_currentLatheMatrix : null,
                WCSMatrix = m_currentWcsMatrix,
                UseCenterPoint = centerPointEnabled,
                IsRightClampEngaged = m_isRightClampEngaged,
                IsLeftClampEngaged = m_isLeftClampEngaged
            };
            // Without an active drill list, the move keeps its own default.
            if (m_currentActiveDrills != null)
            {
                verifyMove.ActiveBlockDrills = m_currentActiveDrills;
            }

            // The counter is decremented and clamped so it never goes below zero. Nothing in this
            // class sets it above zero.
            --m_nMovesWithOutCuttingAndCollisionChecking;
            
            if (m_nMovesWithOutCuttingAndCollisionChecking < 0)
            {
                m_nMovesWithOutCuttingAndCollisionChecking = 0;
            }

            m_nextMoveStopForToolInspection = false;
            return verifyMove;
        }

        /// <summary>
        /// Adds the move to the last verify operation, so an operation must exist or have been
        /// flushed first.
        /// </summary>
        private void AppendVerifyMove(MeldeRix.VerifyMove move)
        {
            MwDataProvider.VerifyOperations.Last.AddMove(move);
            ++m_numVerifyMoves;
            MoveAdded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Completes the last verify operation, if any; called before a new operation starts or the
        /// toolpath ends.
        /// </summary>
        private void FinishPreviousVerifyOperation()
        {
            var previousVerifyOpertaion = MwDataProvider.VerifyOperations.LastOrDefault();
            if (previousVerifyOpertaion != null)
            {
                previousVerifyOpertaion.Complete();
            }
        }

        /// <summary>
        /// Completes the last machine operation, if any.
        /// </summary>
        private void FinishPreviousMachineOperation()
        {
            var previousMachineOpertaion = MwDataProvider.MachineOperations.LastOrDefault();
            if (previousMachineOpertaion != null)
            {
                previousMachineOpertaion.Complete();
            }
        }

        /// <summary>
        /// Builds the VerifyOperation from the pending fields, registers its tool in the kinematics
        /// by id, files the waiting move list format and adds the operation to the provider and the
        /// new cache. The pending info, tool, tool change and spin state are then cleared; matrices
        /// and view name are left for AddOperation to reset.
        /// </summary>
        private void FlushPendingVerifyOperation()
        {
            if (HasNewOperation())
            {
                var verifyOperation = new VerifyOperation(m_newOperationInfo, m_newOperationTool == null ? Optional.None<ToolWithMetaData>() : Optional.Some(m_newOperationTool), m_newOperationToolChange == null ? Optional.None<MeldeRix.Streaming.Model.ToolChangeInfo>() : Optional.Some(m_newOperationToolChange))
                {
                    WCSMatrix = m_currentWcsMatrix,
                    TransformViewName = m_transformViewName,
                    StockSpindleMode = m_newOperationLatheSpinState
                };
                
                // A copy, so later fixture replacements do not change operations already flushed.
                Dictionary<LatheComponents, MeldeRix.Meshf> meshReplacements = new Dictionary<LatheComponents, MeldeRix.Meshf>();
                foreach (var meshReplacement in m_newMeshReplacements)
                {
                    meshReplacements.Add(meshReplacement.Key, meshReplacement.Value);
                }
                verifyOperation.MeshReplacements = meshReplacements;

                if (m_newOperationTool != null)
                {
                    // Indexer assignment: a tool reused from the previous operation overwrites its
                    // own entry with the same id.
                    MwDataProvider.Kinematics.Tools[m_newOperationTool.ToolId] = m_newOperationTool;                    
                }

                if (moveListFormat != null)
                {
                    // The count before the operation is added, so the format is filed under its
                    // index.
                    var operationIndex = MwDataProvider.VerifyOperations.Count;
                    MwDataProvider.VerifyMoveListFormats.Add(operationIndex, moveListFormat);
                    moveListFormat = null;
                }

                MwDataProvider.VerifyOperations.AddOperation(verifyOperation);

                writingOperationsCache.VerifyOperations.Add(verifyOperation);

                m_newOperationInfo = null;
                m_newOperationTool = null;
                m_newOperationToolChange = null;
                m_newOperationLatheSpinState = VerifierStockSpindleMode.Unknown;
            }
        }

        private bool HasNewOperation()
        {
            return m_newOperationInfo != null;
        }

        /// <summary>
        /// No tool change info counts as no tool change.
        /// </summary>
        private bool IsToolChange()
        {
            return m_newOperationToolChange?.ToolChangeState ?? false;
        }

        /// <summary>
        /// Returns one job that puts the tool on the first tool node and targets the first stock
        /// node, or an empty dictionary when there is no tool or no tool node.
        /// </summary>
        private Dictionary<string, ToolJob> CreateToolJobWithFirstTool(Optional<ToolWithMetaData> tool)
        {
            var res = new Dictionary<string, ToolJob>();

            if (tool.HasValue)
            {
                var firstToolNode = MwDataProvider.MachineTree.Root.FindFirstOrDefault<ToolNode>();
                if (firstToolNode != null)
                {
                    var firstStockNode = MwDataProvider.MachineTree.Root.FindFirst<StockNode>();
                    var toolJob = new ToolJob
                    {
                        Tool = tool.Value,
                        TargetStockId = firstStockNode.Id,
                    };
                    res[firstToolNode.Id] = toolJob;
                }
            }

            return res;
        }

        /// <summary>
        /// One job per tool node name. Candidates are kinematics tools whose info has the job's
        /// tool number; the one whose id matches the verify operation's tool is preferred,
        /// otherwise the first candidate is used. ToDictionary throws on duplicate node names, and
        /// First throws when no candidate matches.
        /// </summary>
        private Dictionary<string, ToolJob> CreateToolJobsFromInfos(List<ToolJobInfo> toolJobInfos, Optional<ToolWithMetaData> verifyTool)
        {
            return toolJobInfos.ToDictionary(x => x.ToolNodeName, x =>
            {
                var twdms = MwDataProvider.Kinematics.Tools.Values.Where(y => ((WelrivikToolInfo)y.ToolInfo).HasNumber(x.ToolNumber));
                var preferedToolOfStreamIdx = twdms.Count() > 0 ? twdms.FirstOrDefault(y => y.ToolId == verifyTool.GetValueOrDefault().ToolId) : null;
                var toolToUse = preferedToolOfStreamIdx ?? twdms.First();
                return new ToolJob
                {
                    Tool = toolToUse,
                    TargetStockId = string.IsNullOrEmpty(x.TargetStockName) ? Optional.None<string>() : Optional.Some(x.TargetStockName),
                };
            });
        }

        /// <summary>
        /// Compares only jobs with a target stock by tool number and stream name, in both
        /// directions; the first operation always counts as a change. Example: old targets T1 on
        /// stream A, new targets T1 on A plus untargeted T2: no change; if T2 were targeted too:
        /// change.
        /// </summary>
        private bool DetectToolChange(MeldeRix.OperationList<MachineOperation, MeldeRix.MachineMove> operations, Dictionary<string, ToolJob> newIOFToolJobs)
        {
            if (operations.Count == 0)
            {
                return true;
            }

            var lastMachineOperation = operations[operations.Count - 1];

            foreach (var oldValue in lastMachineOperation.Tools.Values)
            {
                if (oldValue.TargetStockId.HasValue &&
                    !newIOFToolJobs.Values.Any(x => x.Tool.ToolInfo.ToolNumber == oldValue.Tool.ToolInfo.ToolNumber &&
                                                    x.Tool.StreamName == oldValue.Tool.StreamName &&
                                                    x.TargetStockId.HasValue))
                {
                    return true;
                }
            }

            foreach (var newValue in newIOFToolJobs.Values)
            {
                if (newValue.TargetStockId.HasValue &&
                    !lastMachineOperation.Tools.Values.Any(x => x.Tool.ToolInfo.ToolNumber == newValue.Tool.ToolInfo.ToolNumber &&
                                                                x.Tool.StreamName == newValue.Tool.StreamName &&
                                                                x.TargetStockId.HasValue))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Turns the pending operation of the second flavour into a MachineOperation. A detected
        /// tool change becomes a ToolChangeInfo with zero delay, and the waiting move list format
        /// is filed under the index the operation will get.
        /// </summary>
        private void FlushPendingIOFOperation()
        {
            if (m_newIofOperation != null)
            {
                Optional<MeldeRix.Streaming.Model.ToolChangeInfo> toolChange;
                if (DetectToolChange(MwDataProvider.IOFData.Operations, m_newIofOperationTools))
                {
                    toolChange = Optional.Some(new MeldeRix.Streaming.Model.ToolChangeInfo());
                    toolChange.Value.ToolChangeState = true;
                    toolChange.Value.ToolChangeDelay = new TimeSpan(0);
                }
                else
                {
                    toolChange = Optional.None<MeldeRix.Streaming.Model.ToolChangeInfo>();
                }

                if (moveListFormat != null)
                {
                    // The count before adding is the new operation's index.
                    MwDataProvider.MachineMoveListFormats.Add(MwDataProvider.IOFData.Operations.Count, moveListFormat);
                    moveListFormat = null;
                }

                var iofOperation = new MachineOperation(m_newIofOperation, Optional.None<MachType>(), Optional.None<List<string>>(), m_newIofOperationTools, toolChange, m_newIofMeshReplacements)
                {
                    Mounts = m_newIofOperationMounts,
                    Transforms = m_newIofOperationTransforms,
                    SpindleModes = m_newIofOperationSpindleModes
                };
                MwDataProvider.IOFData.Operations.AddOperation(iofOperation);
                m_newIofOperation = null;
                m_newIofOperationTools = null;
                m_newIofOperationTransforms = null;
                m_newIofOperationMounts = null;
            }
        }

        private void CompletePreviousIOFOperation()
        {
            if (MwDataProvider.IOFData.Operations.Count > 0)
            {
                MwDataProvider.IOFData.Operations.Last.Complete();
            }
        }

        /// <summary>
        /// Counts the tools of all finished operations of the second flavour plus the given count,
        /// then adds 1. Example: operations with 3 and 1 tools and a count of 2 give 3 + 1 + 2 + 1
        /// = 7.
        /// </summary>
        private int GenerateUniqueIOFToolId(int count)
        {
            int res = 0;
            for (int i = 0; i < MwDataProvider.IOFData.Operations.Count; ++i)
            {
                res += MwDataProvider.IOFData.Operations[i].Tools.Count;
            }
            res += count;
            return res + 1;
        }

        /// <summary>
        /// Finds the arm or turret group for a tool node by climbing its ancestors. The loop moves
        /// up before testing, so the first node compared is the tool node's grandparent; the
        /// nearest matching ancestor wins, and groups are tried in list order. It throws when the
        /// root is passed without a match.
        /// </summary>
        private string DetermineToolStreamName(string toolNode)
        {
            var node = MwDataProvider.MachineTree.Root.FindChildWithId(toolNode).Parent;
            while (node != null)
            {
                node = node.Parent;
                if (node != null)
                {
                    foreach (var group in MwDataProvider.ArmOrTurretAxisGroups)
                    {
                        if (group.AxesInOrderAsFoundInMachine.Contains(node.Id))
                        {
                            return group.GroupName;
                        }
                    }
                }
            }

            throw new Exception("Failed to determine a tools stream name");
        }

        /// <summary>
        /// Used to copy the posted moves of reused operations from the old log; a maxVerifyOpIdx of
        /// -1 gives an empty list.
        /// </summary>
        private List<OperationInfo> GetLastSetOfReusedOperations(int maxVerifyOpIdx)
        {
            var result = new List<OperationInfo>();
            // Walks backwards from maxVerifyOpIdx and stops at the first operation that was not
            // reused, so only the unbroken run of reused operations ending at that index is
            // returned. Example: with reused operations at indices 2, 3 and 4 and maxVerifyOpIdx
            // 4, the result is the infos of 2, 3 and 4 in ascending order. If index 4 was not
            // reused, the result is empty.
            for (int i = maxVerifyOpIdx; i >= 0; --i)
            {
                if (!reusedOperations.Contains(MwDataProvider.VerifyOperations[i]))
                {
                    break;
                }
                result.Add(MwDataProvider.VerifyOperations[i].OperationInfo);
            }
            result.Reverse();
            return result;
        }

        public override void SetAdditiveSimulation(bool value)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetAdditiveSimulation(value);
                    // Stored on IOFData.
                    MwDataProvider.IOFData.AdditiveSimulation = value;
                }
            }
        }

        public override void SetLegacyArcs(bool value)
        {
            if (UbvsIniParams.AllowProcessing)
            {
                using (new ScopeStopWatch(MwDataProvider.StreamingStopWatch))
                {
                    base.SetLegacyArcs(value);
                    // Stored on IOFData.
                    MwDataProvider.IOFData.LegacyArcs = value;
                }
            }
        }
    }
}
