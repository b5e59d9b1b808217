// Stand-in for the vendor kernel's (MeldeRix) data provider, host listener and handler interfaces, label handler base, exception handler and exceptions: plain data holders, no engine or drawing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MeldeRix.Exceptions;
using MeldeRix.Measure.Tool;
using MeldeRix.Sharing;
using MeldeRix.SimulationSettings;
using MeldeRix.Streaming;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Streaming.Model.MachineTree;
using MeldeRix.UIIntegration;
using MeldeRix.Util;
using MeldeRix.Util.Extensions;
using MeldeRix.Util.Maybe;
using MeldeRix.Util.Profiling;
using MeldeRix.Verify;
using MachineTreeModel = MeldeRix.Streaming.Model.MachineTree.MachineTree;

namespace MeldeRix
{
    /// <summary>
    /// Everything the stream delivers for one session: operations, meshes, colours, machine tree,
    /// view and settings. The stream fills it, the simulations and view models read it.
    /// </summary>
    public class DataProvider : IDisposable
    {
        private bool disposed;

        public DataProvider(INativeEngineAccessor engineAccessor)
        {
            EngineAccessor = engineAccessor;
        }

        /// <summary>Raised by <see cref="SetMachineTree"/> once the tree is stored.</summary>
        public event EventHandler MachineTreeSet;

        public INativeEngineAccessor EngineAccessor { get; private set; }

        /// <summary>Record of every stream call of this session.</summary>
        public CachedSimulation ApiLog { get; } = new CachedSimulation();

        public StreamingStopWatchSummary StreamingStopWatch { get; } = new StreamingStopWatchSummary();

        public NotifierInfo NotifierInfo { get; } = new NotifierInfo();

        public Unit Units { get; set; }

        /// <summary>Null until the stream or the default-settings handler provides settings.</summary>
        public SimulationSettingsProvider Settings { get; set; }

        public UbvsStartupInfo CustomStartupInfo { get; set; }

        public ProgressInfo ProgressInf { get; set; }

        /// <summary>True when the startup info asks for the IOF flavour.</summary>
        public bool IOFFlavour => CustomStartupInfo != null && CustomStartupInfo.IOFFlavour;

        public OperationList<VerifyOperation, VerifyMove> VerifyOperations { get; } = new OperationList<VerifyOperation, VerifyMove>();

        public OperationList<MachineOperation, MachineMove> MachineOperations { get; } = new OperationList<MachineOperation, MachineMove>();

        public IOFData IOFData { get; } = new IOFData();

        public KinematicTree Kinematics { get; } = new KinematicTree();

        /// <summary>Calculator for the machine operations; IOF operations have their own in <see cref="IOFData"/>.</summary>
        public MachineMoveLengthCalculator MachineMoveLengthCalculator { get; } = new MachineMoveLengthCalculator();

        public MachineTreeModel MachineTree { get; private set; }

        /// <summary>Clonings applied to <see cref="MachineTree"/>; null on the IOF path.</summary>
        public Clonings Clonings { get; private set; }

        public SceneView SceneView { get; } = new SceneView();

        public UBVSColorGradient BackgroundColorGradient { get; set; }

        public TransformationMatrixManagedD Wcs { get; set; } = new TransformationMatrixManagedD();

        public TransformationMatrixManagedD DefaultStockPosition { get; set; } = new TransformationMatrixManagedD();

        public Dictionary<LatheComponents, Color> StockAndFixtureColors { get; } = new Dictionary<LatheComponents, Color>();

        public Dictionary<LatheComponents, Color> WorkpieceColors { get; } = new Dictionary<LatheComponents, Color>();

        public List<WireframeGeometry> Geometries { get; } = new List<WireframeGeometry>();

        public SerializableDictionary<MoveType, MoveTypeAttributes> ToolpathDisplayAttributes { get; set; }

        /// <summary>Move list column formats keyed by machine (or IOF) operation index.</summary>
        public Dictionary<int, IColumnId[]> MachineMoveListFormats { get; } = new Dictionary<int, IColumnId[]>();

        /// <summary>Move list column formats keyed by verify operation index.</summary>
        public Dictionary<int, IColumnId[]> VerifyMoveListFormats { get; } = new Dictionary<int, IColumnId[]>();

        /// <summary>Move indices to stop at, keyed by machine operation index.</summary>
        public Dictionary<int, SortedSet<int>> MachineMoveBreakpoints { get; } = new Dictionary<int, SortedSet<int>>();

        public bool MachineSimulationStartEnabled { get; set; }

        /// <summary>Operation and move index where the machine simulation starts, if one was streamed.</summary>
        public (int OperationIndex, int MoveIndex)? StartPosition { get; set; }

        public List<ArmOrTurretAxisGroup> ArmOrTurretAxisGroups { get; set; } = new List<ArmOrTurretAxisGroup>();

        public List<SpindleAxisGroup> SpindleAxisGroups { get; set; } = new List<SpindleAxisGroup>();

        public string MachineCollisionPairsDestPath { get; set; }

        public bool IsDebugPlayModeEnabled { get; set; }

        public bool ExternalPost { get; set; }

        public bool GPUSimulation { get; set; }

        public bool ATFMode { get; set; }

        public void SetMachineTree(MachineTreeModel machineTree, Clonings clonings)
        {
            MachineTree = machineTree;
            Clonings = clonings;
            MachineTreeSet?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Releases the engine accessor and the listeners. Operations and the api log are not
        /// disposed: the operations cache of later sessions may still share them.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            MachineTreeSet = null;
            (EngineAccessor as IDisposable)?.Dispose();
            EngineAccessor = null;
        }
    }

    /// <summary>Data of the IOF flavour: its own operation list, meshes, transforms and tools.</summary>
    public class IOFData
    {
        public OperationList<MachineOperation, MachineMove> Operations { get; } = new OperationList<MachineOperation, MachineMove>();

        public MachineMoveLengthCalculator MachineMoveLengthCalculator { get; } = new MachineMoveLengthCalculator();

        public float MaxMoveLength { get; set; }

        public float MaxMoveAngle { get; set; }

        public Dictionary<string, Meshf> Stocks { get; set; } = new Dictionary<string, Meshf>();

        public Dictionary<string, Meshf> Workpieces { get; set; } = new Dictionary<string, Meshf>();

        public Dictionary<ArmOrTurretStockPair, TransformationMatrixManaged> ToolpathExportTransforms { get; set; } = new Dictionary<ArmOrTurretStockPair, TransformationMatrixManaged>();

        public Dictionary<string, TransformationMatrixManaged> GlobalTransforms { get; set; } = new Dictionary<string, TransformationMatrixManaged>();

        public Dictionary<string, ToolJob> GlobalTools { get; set; } = new Dictionary<string, ToolJob>();

        public TransformationMatrixManaged WCSOffset { get; set; } = new TransformationMatrixManaged();

        public string[] ManualControlAxes { get; set; } = new string[0];

        public List<string> AllJawAxisTranslationNames { get; set; } = new List<string>();

        public SerializableDictionary<int, StreamInfo> StreamInfos { get; set; }

        public bool AdditiveSimulation { get; set; }

        public bool LegacyArcs { get; set; }
    }

    /// <summary>Camera the host asked for; a null eye means no view was given.</summary>
    public class SceneView
    {
        public Vectorf? Eye { get; set; }
        public Vectorf? Center { get; set; }
        public Vectorf? Up { get; set; }

        /// <summary>-1 when no virtual screen width was given.</summary>
        public float VirtualScreenWidth { get; set; } = -1;
    }

    /// <summary>
    /// Records the parameters of a move length calculation. The lengths themselves come from the
    /// engine, which the stand-in does not run, so no calculation is ever in progress.
    /// </summary>
    public class MachineMoveLengthCalculator
    {
        public bool IsStarted { get; private set; }
        public bool IsRunning => false;
        public MachineTreeModel MachineTree { get; private set; }
        public bool IOFFlavour { get; private set; }
        public float MaxMoveLength { get; private set; }
        public float MaxMoveAngle { get; private set; }

        public void Start(MachineTreeModel machineTree, bool iofFlavour, float maxMoveLength, float maxMoveAngle)
        {
            MachineTree = machineTree;
            IOFFlavour = iofFlavour;
            MaxMoveLength = maxMoveLength;
            MaxMoveAngle = maxMoveAngle;
            IsStarted = true;
        }
    }

    /// <summary>Notices collected for the overlay; <see cref="CompleteInfo"/> joins them line by line.</summary>
    public class NotifierInfo
    {
        private readonly List<string> debugInfos = new List<string>();

        public event EventHandler CompleteInfoChanged;

        public string CompleteInfo
        {
            get
            {
                lock (debugInfos)
                    return string.Join(Environment.NewLine, debugInfos);
            }
        }

        public void AddDebugInfo(string info)
        {
            lock (debugInfos)
                debugInfos.Add(info);
            CompleteInfoChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Streaming time summary that also keeps the time at the end of the toolpath and of the stream.</summary>
    public class StreamingStopWatchSummary : ScopeStopWatchSummary
    {
        public TimeSpan? ToolpathTime { get; private set; }
        public TimeSpan? StreamTime { get; private set; }

        public void StopToolpathWatch() => ToolpathTime = Elapsed;

        public void StopStream() => StreamTime = Elapsed;
    }

    /// <summary>Callbacks into the host application.</summary>
    public interface IWelrivikUbvsEventListener
    {
        void FireOnOpen();
        void FireOnClose();
        void FireOnDumpFinished();
        void FireOnEndOfProcessing();
        string GetWelrivikUserDirectory();
        void LogInfo(string msgError);
        void PrintScreenshot(PrintPreviewInfo previewInfo, IPrintHandler printHandler);
        void SaveTool(ICollection<Geometry3dView> lineSegments, Meshf toolMesh);
        void SaveToolpath(ICollection<Geometry3dView> lineSegments);
        void CallHelp();
        void SetUBVSStoredData(string sampleFileNamePath, float collisionTol);
        void SetUpdateViewFromWelrivikCallback(ISyncViewHandler syncViewHandler);
        void SignalEvent(string categoryName, string eventName);
        void UpdateViewToWelrivik(Vectorf centerScene, Vectorf eyeVector, Vectorf upDirection, float virtualScreenWidth);
        void UpdateLastViewUsed(Vectorf centerScene, Vectorf eyeVector, Vectorf upDirection, float virtualScreenWidth);
        void UpdateCodeExpertIOFInputView();
    }

    /// <summary>View updates coming from the host.</summary>
    public interface ISyncViewHandler
    {
        void UpdateView(Vectorf center, Vectorf view, Vectorf up, float width);
        void UpdateCodeExpertIOFInputView(Vectorf center, Vectorf view, Vectorf up, float width);
        void RequestView();
    }

    /// <summary>Handed to the host together with a print request.</summary>
    public interface IPrintHandler
    {
    }

    [Serializable]
    public class PrintPreviewInfo
    {
    }

    /// <summary>Section plane pairs per stock, created on demand.</summary>
    public interface ISectionPlaneMap
    {
        void CreateSectionPlanesIfNotExistOrUpdateShift(Simulations.StockId stockId, Vectorf initialMeshCenter);
    }

    public interface ILabelHandler
    {
        void Move(int winX, int winY, int lastWinX, int lastWinY);
        void ResetMove();
        void RegisterNewPointLabel(Point3d<float> pos, LatheComponents comp);
        void RegisterNewDistanceLabel(Point3d<float> pos, object metaData);
        void ClearLabels();
        bool Remove(int winX, int winY);
    }

    public interface IVerifyLabelHandler
    {
        void Draw(Color? pickingColor = null);
        VerifierSelectionMode SelectionMode { get; set; }
        void Select(int winX, int winY, out Point3d<float> pos, out int selectedIdx);
    }

    /// <summary>
    /// Base of the verifier label handlers: the derived class supplies the texts. Labels are not
    /// drawn or picked here, so a selection never hits a label.
    /// </summary>
    public abstract class SimStreamLabelHandler
    {
        protected SimStreamLabelHandler(object verifier)
        {
            Verifier = verifier;
        }

        public object Verifier { get; }

        public string LineDelimiter { get; protected set; } = Environment.NewLine;

        public VerifierSelectionMode SelectionMode { get; set; }

        /// <summary>Accumulated label drag offset since the last <see cref="ResetMove"/>.</summary>
        public System.Drawing.Point MoveOffset { get; private set; }

        protected abstract string GetGougeText(GougeReport gouge);
        protected abstract string GetExcessText(GougeReport excess);
        protected abstract string GetPointText(MeasurementPoint point);
        protected abstract string GetDistanceText(MeasurementDistance distance);
        protected abstract void ClearSelectedPointsFct();
        protected abstract void ClearSelectedDistancesFct();

        public void ClearSelectedPoints() => ClearSelectedPointsFct();

        public void ClearSelectedDistances() => ClearSelectedDistancesFct();

        public void Draw(Color? pickingColor = null)
        {
        }

        public void Select(int winX, int winY, out Point3d<float> pos, out int selectedIdx)
        {
            pos = default(Point3d<float>);
            selectedIdx = -1;
        }

        public void Move(int winX, int winY, int lastWinX, int lastWinY)
        {
            MoveOffset = new System.Drawing.Point(MoveOffset.X + winX - lastWinX, MoveOffset.Y + winY - lastWinY);
        }

        public void ResetMove() => MoveOffset = System.Drawing.Point.Empty;
    }

    /// <summary>Display, tolerance and checking parameters the simulations read from the host's settings.</summary>
    public interface ISimStreamParameterAdapter
    {
        string GetSmartMeasureFont();
        int GetSmartMeasureFontSize();
        ComponentVisibility GetToolvectorVis();
        Color GetToolVectorColor();
        double GetToolVectorLength();
        float GettoolVectorLineWidth();
        bool GetShowWireframeGeometries();
        bool GetShowGnomon();
        bool GetShowCoordinateSystem();
        bool GetIsAdvancedToolpathDisplayEnabled();
        bool GetIsMoveTypeDisplayed(MoveType moveType);
        LineDisplayAttributes GetRapidMoveColor();
        LineDisplayAttributes GetLinearFeedMoveColor();
        LineDisplayAttributes GetLinearFeedMoveColorTCP();
        LineDisplayAttributes GetClockwiseArcMoveColor();
        LineDisplayAttributes GetCounterClockwiseArcMoveColor();
        LineDisplayAttributes GetAdvancedToolpathDisplay(MoveType moveType);
        ComponentVisibility GetTool();
        bool GetHolderVis();
        Color GetMillingHolderColor();
        bool ShouldUseReceivedColors();
        bool ShouldDisplayNotCollisionCheckedMoves();
        bool GetArborVis();
        Color GetMillingArborColor();
        bool GetShaftVis();
        Color GetMillingShaftColor();
        bool GetFluteVis();
        Color GetMillingFluteColor();
        float GetMillingToolAlpha();
        float GetMillingTextureReflectivity();
        bool GetMillingTextureVisibility();
        bool GetHolderTurningVis();
        Color GetLatheHolderColor();
        bool GetInserterVis();
        Color GetLatheInserterColor();
        float GetLatheToolAlpha();
        float GetBackplotPointWidth();
        OperationShowMode GetshowOperation();
        ToolpathSegmentSelection GetshowToolpathSegment();
        bool GetshowToolVectors();
        bool GetshowPoints();
        bool GetshowRapidMoves();
        bool GetshowQuickVerify();
        int GetnumTrace();
        int GetnumFollow();
        ComponentVisibility GetFixtureVis();
        float GetFixtureAlpha();
        Color GetFixtureColor();
        ComponentVisibility GetMachineVis();
        ComponentVisibility GetMachineHousingVis();
        float GetMachineAlpha();
        ComponentFocus GetautoFocus();
        ComponentVisibility GetToolpathVis();
        ComponentVisibility GetToolContactPointVis();
        bool IsSTLCompareMeshSet();
        SimStreamColorScheme GetStockColorScheme();
        ComponentVisibility GetStockVis();
        Color GetStockColor();
        float GetStockAlpha();
        float GetStockTextureReflectivity();
        bool GetStockTextureVisibility();
        ComponentVisibility GetInitialStockVis();
        Color GetInitialStockColor();
        float GetInitialStockAlpha();
        ComponentVisibility GetWorkpieceVis();
        Color GetWorkpieceColor();
        float GetWorkpieceAlpha();
        float GetWorkpieceTextureReflectivity();
        bool GetWorkpieceTextureVisibility();
        Color GetSectionPlaneColor();
        Color GetCollisionColor();
        bool IsCollisionCheckingEnabled();
        bool IsCollisionCheckingBetweenMovesEnabled();
        bool IsToolAgainstStockEnabled();
        bool IsToolAgainstFixtureEnabled();
        bool IsToolAgainstWorkpieceEnabled();
        bool AreProximityAlertsEnabled();
        bool AreAxisOverrunsEnabled();
        bool AreToolOrientationsEnabled();
        double GetCollisionCheckerToolProfileTolerance();
        double GetCollisionCheckerHolderToolProfileTolerance();
        WorkpieceMeshType GetWorkpieceMeshType();
        VerifierToolBehavior GetToolbehaviour(bool isLatheTool, bool forceCollisionCheck, bool addMaterial);
        bool GetTurningFluteRemovesMaterial();
        float GetCollisionTolerance();
        float GetProximityAlertTolerance();
        float GetCuttingTolerance();
        float GetHolderCollisionTolerance();
        float GetInitialStockToleranceReadOnly();
        float GetLatheCutOffTolerance();
        WorkpieceRepresentation GetDataModel();
        int GetNumSamples(bool forceDexelModel);
        float GetPrecision(BoundingBoxf stockMeshBoundingBox, bool forceDexelModel);
        bool GetTrueThreadCutting();
        bool GetShowEdges();
        int GetTriangulationCaptureLimit();
        float GetToolMeshProfileTolerance();
        float GetArcInterpolationTolerance();
        bool GetStopConditionsEnabled();
        EnrichedSimulationConditions GetStopConditions();
        bool GetAutoBookmarkConditionsEnabled();
        EnrichedSimulationConditions GetAutoBookmarkConditions();
        bool IsInterpolationEnabled();
        float GetInterpolationMaxLength();
        SimStreamLabelHandler CreateLabelHandler(WelrivikVerification verifier);
        bool IsAdaptiveQualityBackgroundEnabled();
        bool IsAdaptiveQualityOnZoomEnabled();
        TimeSpan GetAdaptiveQualityDelay();
        TimeSpan GetAdaptiveQualityZoomDelay();
        bool IsEnabledAutoStart();
        float GetLineWidthScale();
        int RestrictDrawingStepIndex { get; set; }
        int GetRestrictDrawingStepIndex();
        float GetDeviationOffset();
        bool GetShowStockCompareStl();
        bool IsStockAgainstFixtureEnabled();
        RegulatorModeType GetRegulatorMode();
        string GetMachineSimulationOverlayPermanent();
        int GetStreamNumber(string tooljobKey);
        void UpdateColorScheme(bool fireRedrawRequired, IOperationList<IOperation<IMove>, IMove> operations);
        DistanceModes GetSmartMeasureDistanceMode();
        SmartMeasureVisibility GetSmartMeasureVisibilities();
    }
}

namespace MeldeRix.Util
{
    /// <summary>Takes exceptions from any thread and passes them to whoever listens.</summary>
    public interface IExceptionHandler
    {
        event EventHandler<Exception> ExceptionCaught;
        void ReportException(Exception exception);
        void HandleExceptionWithContinuation(Task task);
    }

    /// <summary>Raises <see cref="ExceptionCaught"/> for each reported exception; without listeners it writes to DebugWin.</summary>
    public class ExceptionHandler : IExceptionHandler
    {
        public static ExceptionHandler GlobalInstance { get; } = new ExceptionHandler();

        public event EventHandler<Exception> ExceptionCaught;

        public void ReportException(Exception exception)
        {
            var handler = ExceptionCaught;
            if (handler != null)
                handler(this, exception);
            else
                DebugWin.WriteLine(ExceptionUtils.GetExtendedStackTrace(exception));
        }

        /// <summary>Reports the task's exception if it faults.</summary>
        public void HandleExceptionWithContinuation(Task task)
        {
            task.ContinueWith(t => ReportException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>For AppDomain.UnhandledException, whose exception object need not be an Exception.</summary>
        public static void UnhandledException(object exceptionObject)
        {
            GlobalInstance.ReportException(exceptionObject as Exception ?? new Exception(Convert.ToString(exceptionObject)));
        }
    }

    public static class ExceptionUtils
    {
        /// <summary>Runs the action; a cancellation (also inside an AggregateException) is swallowed and reported through wasCancelled.</summary>
        public static void EatCancellation(Action action, out bool wasCancelled)
        {
            wasCancelled = false;
            try
            {
                action();
            }
            catch (Exception e) when (e is OperationCanceledException || e is AggregateException a && a.Flatten().InnerExceptions.All(x => x is OperationCanceledException))
            {
                wasCancelled = true;
            }
        }

        /// <summary>Keeps the exception's stack trace when it is thrown again (where the runtime supports it).</summary>
        public static void PreserveStackTrace(Exception exception)
        {
            typeof(Exception).GetMethod("InternalPreserveStackTrace", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.Invoke(exception, null);
        }

        /// <summary>Type, message and stack trace of the exception and of each inner exception, outermost first.</summary>
        public static string GetExtendedStackTrace(Exception exception)
        {
            var builder = new StringBuilder();
            for (var current = exception; current != null; current = current.InnerException)
            {
                if (current != exception)
                    builder.AppendLine("--- Inner exception:");
                builder.AppendLine(current.GetType().FullName + ": " + current.Message);
                if (current.StackTrace != null)
                    builder.AppendLine(current.StackTrace);
            }
            return builder.ToString();
        }
    }

    /// <summary>Position of an observed stream after a read, seek or write.</summary>
    public class StreamPositionEventArgs : EventArgs
    {
        public StreamPositionEventArgs(long newPosition)
        {
            NewPosition = newPosition;
        }

        public long NewPosition { get; }
    }
}

namespace MeldeRix.Exceptions
{
    /// <summary>Base of the exceptions the simulation reports to the user.</summary>
    [Serializable]
    public class SimStreamException : Exception
    {
        public SimStreamException()
        {
        }

        public SimStreamException(string message) : base(message)
        {
        }

        public SimStreamException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    [Serializable]
    public class StockTooThinException : SimStreamException
    {
        public StockTooThinException() : base("The stock is too thin.")
        {
        }
    }

    [Serializable]
    public class ErrorOnMoveException : SimStreamException
    {
        public ErrorOnMoveException(int opNo, int moveNo, Exception innerException)
            : base(string.Format("Invalid move {0} in operation {1}.", moveNo, opNo), innerException)
        {
            OpNo = opNo;
            MoveNo = moveNo;
        }

        public int OpNo { get; }
        public int MoveNo { get; }
    }

    [Serializable]
    public class ErrorCutOnMoveException : SimStreamException
    {
        public ErrorCutOnMoveException(int opNo, int moveNo, Exception innerException)
            : base(string.Format("Invalid cut on move {0} in operation {1}.", moveNo, opNo), innerException)
        {
            OpNo = opNo;
            MoveNo = moveNo;
        }

        public int OpNo { get; }
        public int MoveNo { get; }
    }

    [Serializable]
    public class ToolDiameterTooSmallException : SimStreamException
    {
        public ToolDiameterTooSmallException(double toolDiameter, float collTol, int opNumber)
            : base(string.Format("Collision tolerance {0} is too big for tool diameter {1} in operation {2}.", collTol, toolDiameter, opNumber))
        {
            ToolDiameter = toolDiameter;
            CollTol = collTol;
            OpNumber = opNumber;
        }

        public double ToolDiameter { get; }
        public float CollTol { get; }
        public int OpNumber { get; }
    }

    /// <summary>The collision tolerance was too big for the tool and was lowered to NewCollTol.</summary>
    [Serializable]
    public class ToolDiameterTooSmallChangedValueException : SimStreamException
    {
        public ToolDiameterTooSmallChangedValueException(double toolDiameter, float collTol, float newCollTol, int opNumber)
            : base(string.Format("Collision tolerance {0} is too big for tool diameter {1} in operation {2}; changed to {3}.", collTol, toolDiameter, opNumber, newCollTol))
        {
            ToolDiameter = toolDiameter;
            CollTol = collTol;
            NewCollTol = newCollTol;
            OpNumber = opNumber;
        }

        public double ToolDiameter { get; }
        public float CollTol { get; }
        public float NewCollTol { get; }
        public int OpNumber { get; }
    }

    [Serializable]
    public class GlobalToolDiameterTooSmallChangedValueException : SimStreamException
    {
        public GlobalToolDiameterTooSmallChangedValueException(double toolDiameter, float collTol, float newCollTol, string toolName)
            : base(string.Format("Collision tolerance {0} is too big for tool {1} (diameter {2}); changed to {3}.", collTol, toolName, toolDiameter, newCollTol))
        {
            ToolDiameter = toolDiameter;
            CollTol = collTol;
            NewCollTol = newCollTol;
            ToolName = toolName;
        }

        public double ToolDiameter { get; }
        public float CollTol { get; }
        public float NewCollTol { get; }
        public string ToolName { get; }
    }

    [Serializable]
    public class ToolDiameterTooBigException : SimStreamException
    {
        public ToolDiameterTooBigException(string toolName)
            : base(string.Format("The tool profile tolerance is too big for tool {0}.", toolName))
        {
            ToolName = toolName;
        }

        public string ToolName { get; }
    }

    [Serializable]
    public class GenericOpenGLException : SimStreamException
    {
        public GenericOpenGLException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    [Serializable]
    public class DestinationNeedsToBeEmptyException : SimStreamException
    {
        public DestinationNeedsToBeEmptyException() : base("The destination needs to be empty.")
        {
        }
    }

    [Serializable]
    public class AmbiguosInterpolation : SimStreamException
    {
        public AmbiguosInterpolation() : base("The interpolation is ambiguous.")
        {
        }
    }

    [Serializable]
    public class NodeNotFoundException : SimStreamException
    {
        public NodeNotFoundException(string nodeName) : base(string.Format("Node {0} not found.", nodeName))
        {
            NodeName = nodeName;
        }

        public string NodeName { get; }
    }
}
