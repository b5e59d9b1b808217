// Stand-in for the vendor kernel's (MeldeRix, MeldeRix.Streaming) stream API: ISimulationStream, the forwarding proxy and the apilog (record, replay, write, read).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization.Formatters.Binary;
using MeldeRix.Streaming.Model;
using MeldeRix.Util;
using Enums = MeldeRix.Streaming.Model.Enums;
using MachineTreeModel = MeldeRix.Streaming.Model.MachineTree.MachineTree;

namespace MeldeRix
{
    /// <summary>The streaming API: a host pushes a whole simulation session through these calls.</summary>
    public interface ISimulationStream
    {
        void StartSession(Unit units, UbvsStartupInfo startupInfo);
        void AddStock(LatheComponents compType, Serializable<Meshf> mesh, Color color);
        void AddFixture(LatheComponents compType, Serializable<Meshf> mesh, Color color);
        void AddWorkpiece(LatheComponents compType, Serializable<Meshf> mesh, Color color);
        void AddGeometries(List<WireframeGeometry> list);
        void SetBlockDrillToolsActive(List<int> list);
        void SimulateCrash(int code);
        void SetProgressInfo(ProgressInfo progressInfo);
        void SelectEngine(bool useDexelblock, Optional<int> pIndex);
        void SetUpfrontData(bool allowAutoAdjustPrecision);
        void SetExternalSettings(ExternalSettings externalSettings);
        void SetToolpathDisplayAttributes(SerializableDictionary<Enums.MoveType, MoveTypeAttributes> moveTypeAttrs);
        void DefineDisplayColors(DisplayColors colors);
        void AddMove(VerifyMoveData moveData, MoveInfo moveInfo);
        void AddPostedMove(List<MachineMoveSegment> segments, Enums.MoveFlags flags, PostedMoveInfo postedMoveInfo, IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes);
        void AddPostedMove(List<MachineMoveSegment> segments, int originalMoveIdx, PostedMoveInfo postedMoveInfo, IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes);
        void SetToolChange(ToolChangeInfo toolChangeInfo);
        void SetTool(ToolInfo toolInfo, Serializable<Tool> tool, float toolCenterCompOffset);
        void Set3dVisualTool(Serializable<Tool> tool);
        void SetIOF3dVisualTool(Serializable<Tool> tool, string toolNode);
        void SetIOF3dVisualGlobalTool(Serializable<Tool> tool, string toolNode);
        void SetWireHolder(Serializable<Tool> holderAsTool, Serializable<Contour2df> holderProfile, bool useWireLowerHolder, double xyHeight, double uvHeight);
        void SetBlockDrillHolder(Serializable<ToolHolder> holder, Serializable<Contour2df> holderProfile, double toolUpRetractDistance, double blockDrillHolderZOffset, Color color);
        void SetLatheMatrix(Serializable<TransformationMatrixManagedD> matrix);
        bool AddOperation(OperationInfo operationInfo, Optional<IColumnId[]> moveListFormat);
        void FlushMoves(List<VerifyMoveData> moveDatas, List<MoveInfo> moveInfos);
        void ModifyComponentPosition(LatheComponents compType, Serializable<TransformationMatrixManagedD> rotationMatrix);
        void EndMoveComponentGroup();
        void StockTransferToChuck(LatheComponents targetCompType);
        void SetClampState(LatheComponents chuckComp, bool isClamping);
        void CheckForLatheCutoff(LatheCutOffKeepPartStock cutoffInfo);
        void SetLatheSpinState(bool isSpinning);
        void SetCenterPointToolState(bool isActive);
        void SetStockComplete(bool fromMasterModel);
        void SetWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix);
        void SetOperationWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix, string transformViewName);
        void PositionStock(Serializable<TransformationMatrixManagedD> stockPosition);
        void SetMachineSimulationOperation(OperationId operationId, Enums.MachType machType, List<string> moveCommentHeaders, List<ToolJobInfo> toolJobInfos, SerializableDictionary<string, Serializable<Meshf>> meshReplacements, Optional<IColumnId[]> moveListFormat);
        bool EndOfToolpath();
        void EndOfWelrivikData();
        void EndOfPostedData();
        void ConfigureEPE(EpeInfo buildInfo);
        void EndSession(string apilogFile);
        void SetTolerances(float poligonizationTolerance, float meshTolerance, string thirdTabMsg, bool isAllowedToLaunch, bool externalPost);
        void IgnoreCuttingAndCollisionCheck(int nMoves);
        void SetMaxMoveLength(float value);
        void SetMaxMoveAngle(float value);
        void StopForToolInspection();
        void InvalidateCache();
        void SetUsageMode(SimulationType startupModel, SimulationTypes allowTabsFlags);
        void SetView(Vectorf eye, Vectorf cnt, Vectorf up, float virtualScreenWidth, ColorGradient background);
        void SetView(Vectorf eye, Vectorf cnt, Vectorf up, ColorGradient background);
        void SkipCurrentOperation();
        void SkipAllOperations();
        void EnableDebugPlayMode(bool enable);
        void DebugLog(string msg);
        void SetIOFMachineDefinition(MachineTreeModel machineTree);
        void SetIOFStocks(SerializableDictionary<string, Serializable<Meshf>> stocks);
        void SetIOFToolpathExportTransforms(SerializableDictionary<ArmOrTurretStockPair, Serializable<TransformationMatrixManaged>> transforms);
        void SetIOFWorkpieces(SerializableDictionary<string, Serializable<Meshf>> workpieces);
        void AddIOFOperation(OperationInfo opInfo, Optional<IColumnId[]> moveListFormat);
        void SetIOFMounts(SerializableDictionary<string, string> mounts);
        void SetIOFTransforms(SerializableDictionary<string, Serializable<TransformationMatrixManaged>> transforms);
        void SetIOFSpindleModes(SerializableDictionary<string, Enums.SpindleMode> spindleModes);
        void SetIOFMeshReplacements(SerializableDictionary<string, Serializable<Meshf>> meshReplacements);
        void SetIOFTool(ToolInfo toolInfo, Serializable<Tool> tool, string toolNode, string targetStockId);
        void SetIOFGlobalTransforms(SerializableDictionary<string, Serializable<TransformationMatrixManaged>> transforms);
        void SetIOFGlobalTool(ToolInfo toolInfo, Serializable<Tool> tool, string toolNode, string targetStockId);
        void FinishAddingGlobalTools();
        void AddIOFMove(MoveInfo moveInfo, IOFMoveAttributes attributes, List<MachineMoveSegment> segments);
        void SetIOFWCSOffset(Serializable<TransformationMatrixManagedD> iofWcsOffsetMatrix);
        void SetManualControlAxes(List<string> axisNames);
        void SetJawAxisTranslationNames(List<string> axisNames);
        void SetMachineCollisionPairsDestPath(string path);
        void SetSpindleAxisGroups(List<SpindleAxisGroup> spindleAxisGroups);
        void SetArmOrTurretAxisGroups(List<ArmOrTurretAxisGroup> armOrTurretAxisGroups);
        void SetStreamInfos(SerializableDictionary<int, StreamInfo> streamInfos);
        void SetClonings(SerializableDictionary<string, string> clonings);
        void SetMachineSimulationStartAt(int operationIdx, int moveIdx);
        void SetMachineSimulationStopAt(List<int> moveIdx);
        void EnableMachineSimulationStart();
        void FlushAllPostedMoves(List<List<MachineMoveSegment>> segments, List<int> originalMoveIndex, List<PostedMoveInfo> postedMoveInfos, List<IOFMoveAttributes> attributes, List<ExtMoveAttributes> extMoveAttributes);
        void FlushAllExtPostedMoves(List<List<MachineMoveSegment>> segments, List<Enums.MoveFlags> moveFlags, List<PostedMoveInfo> postedMoveInfos, List<IOFMoveAttributes> attributes, List<ExtMoveAttributes> extMoveAttributes);
        void SetAdditiveSimulation(bool value);
        void SetLegacyArcs(bool value);
    }

    /// <summary>
    /// Base of the apilog recorders: every stream call is handed to Record as (member name,
    /// arguments). AddOperation answers false and EndOfToolpath true, the values that leave a
    /// combined answer of several listeners unchanged.
    /// </summary>
    public abstract class SimulationStreamRecorder : ISimulationStream
    {
        protected internal abstract void Record(string method, params object[] arguments);

        public void StartSession(Unit units, UbvsStartupInfo startupInfo) => Record(nameof(StartSession), units, startupInfo);
        public void AddStock(LatheComponents compType, Serializable<Meshf> mesh, Color color) => Record(nameof(AddStock), compType, mesh, color);
        public void AddFixture(LatheComponents compType, Serializable<Meshf> mesh, Color color) => Record(nameof(AddFixture), compType, mesh, color);
        public void AddWorkpiece(LatheComponents compType, Serializable<Meshf> mesh, Color color) => Record(nameof(AddWorkpiece), compType, mesh, color);
        public void AddGeometries(List<WireframeGeometry> list) => Record(nameof(AddGeometries), list);
        public void SetBlockDrillToolsActive(List<int> list) => Record(nameof(SetBlockDrillToolsActive), list);
        public void SimulateCrash(int code) => Record(nameof(SimulateCrash), code);
        public void SetProgressInfo(ProgressInfo progressInfo) => Record(nameof(SetProgressInfo), progressInfo);
        public void SelectEngine(bool useDexelblock, Optional<int> pIndex) => Record(nameof(SelectEngine), useDexelblock, pIndex);
        public void SetUpfrontData(bool allowAutoAdjustPrecision) => Record(nameof(SetUpfrontData), allowAutoAdjustPrecision);
        public void SetExternalSettings(ExternalSettings externalSettings) => Record(nameof(SetExternalSettings), externalSettings);
        public void SetToolpathDisplayAttributes(SerializableDictionary<Enums.MoveType, MoveTypeAttributes> moveTypeAttrs) => Record(nameof(SetToolpathDisplayAttributes), moveTypeAttrs);
        public void DefineDisplayColors(DisplayColors colors) => Record(nameof(DefineDisplayColors), colors);
        public void AddMove(VerifyMoveData moveData, MoveInfo moveInfo) => Record(nameof(AddMove), moveData, moveInfo);
        public void AddPostedMove(List<MachineMoveSegment> segments, Enums.MoveFlags flags, PostedMoveInfo postedMoveInfo, IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes) => Record(nameof(AddPostedMove), segments, flags, postedMoveInfo, attributes, extMoveAttributes);
        public void AddPostedMove(List<MachineMoveSegment> segments, int originalMoveIdx, PostedMoveInfo postedMoveInfo, IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes) => Record(nameof(AddPostedMove), segments, originalMoveIdx, postedMoveInfo, attributes, extMoveAttributes);
        public void SetToolChange(ToolChangeInfo toolChangeInfo) => Record(nameof(SetToolChange), toolChangeInfo);
        public void SetTool(ToolInfo toolInfo, Serializable<Tool> tool, float toolCenterCompOffset) => Record(nameof(SetTool), toolInfo, tool, toolCenterCompOffset);
        public void Set3dVisualTool(Serializable<Tool> tool) => Record(nameof(Set3dVisualTool), tool);
        public void SetIOF3dVisualTool(Serializable<Tool> tool, string toolNode) => Record(nameof(SetIOF3dVisualTool), tool, toolNode);
        public void SetIOF3dVisualGlobalTool(Serializable<Tool> tool, string toolNode) => Record(nameof(SetIOF3dVisualGlobalTool), tool, toolNode);
        public void SetWireHolder(Serializable<Tool> holderAsTool, Serializable<Contour2df> holderProfile, bool useWireLowerHolder, double xyHeight, double uvHeight) => Record(nameof(SetWireHolder), holderAsTool, holderProfile, useWireLowerHolder, xyHeight, uvHeight);
        public void SetBlockDrillHolder(Serializable<ToolHolder> holder, Serializable<Contour2df> holderProfile, double toolUpRetractDistance, double blockDrillHolderZOffset, Color color) => Record(nameof(SetBlockDrillHolder), holder, holderProfile, toolUpRetractDistance, blockDrillHolderZOffset, color);
        public void SetLatheMatrix(Serializable<TransformationMatrixManagedD> matrix) => Record(nameof(SetLatheMatrix), matrix);
        public bool AddOperation(OperationInfo operationInfo, Optional<IColumnId[]> moveListFormat) { Record(nameof(AddOperation), operationInfo, moveListFormat); return false; }
        public void FlushMoves(List<VerifyMoveData> moveDatas, List<MoveInfo> moveInfos) => Record(nameof(FlushMoves), moveDatas, moveInfos);
        public void ModifyComponentPosition(LatheComponents compType, Serializable<TransformationMatrixManagedD> rotationMatrix) => Record(nameof(ModifyComponentPosition), compType, rotationMatrix);
        public void EndMoveComponentGroup() => Record(nameof(EndMoveComponentGroup));
        public void StockTransferToChuck(LatheComponents targetCompType) => Record(nameof(StockTransferToChuck), targetCompType);
        public void SetClampState(LatheComponents chuckComp, bool isClamping) => Record(nameof(SetClampState), chuckComp, isClamping);
        public void CheckForLatheCutoff(LatheCutOffKeepPartStock cutoffInfo) => Record(nameof(CheckForLatheCutoff), cutoffInfo);
        public void SetLatheSpinState(bool isSpinning) => Record(nameof(SetLatheSpinState), isSpinning);
        public void SetCenterPointToolState(bool isActive) => Record(nameof(SetCenterPointToolState), isActive);
        public void SetStockComplete(bool fromMasterModel) => Record(nameof(SetStockComplete), fromMasterModel);
        public void SetWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix) => Record(nameof(SetWCSMatrix), wcsMatrix);
        public void SetOperationWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix, string transformViewName) => Record(nameof(SetOperationWCSMatrix), wcsMatrix, transformViewName);
        public void PositionStock(Serializable<TransformationMatrixManagedD> stockPosition) => Record(nameof(PositionStock), stockPosition);
        public void SetMachineSimulationOperation(OperationId operationId, Enums.MachType machType, List<string> moveCommentHeaders, List<ToolJobInfo> toolJobInfos, SerializableDictionary<string, Serializable<Meshf>> meshReplacements, Optional<IColumnId[]> moveListFormat) => Record(nameof(SetMachineSimulationOperation), operationId, machType, moveCommentHeaders, toolJobInfos, meshReplacements, moveListFormat);
        public bool EndOfToolpath() { Record(nameof(EndOfToolpath)); return true; }
        public void EndOfWelrivikData() => Record(nameof(EndOfWelrivikData));
        public void EndOfPostedData() => Record(nameof(EndOfPostedData));
        public void ConfigureEPE(EpeInfo buildInfo) => Record(nameof(ConfigureEPE), buildInfo);
        public void EndSession(string apilogFile) => Record(nameof(EndSession), apilogFile);
        public void SetTolerances(float poligonizationTolerance, float meshTolerance, string thirdTabMsg, bool isAllowedToLaunch, bool externalPost) => Record(nameof(SetTolerances), poligonizationTolerance, meshTolerance, thirdTabMsg, isAllowedToLaunch, externalPost);
        public void IgnoreCuttingAndCollisionCheck(int nMoves) => Record(nameof(IgnoreCuttingAndCollisionCheck), nMoves);
        public void SetMaxMoveLength(float value) => Record(nameof(SetMaxMoveLength), value);
        public void SetMaxMoveAngle(float value) => Record(nameof(SetMaxMoveAngle), value);
        public void StopForToolInspection() => Record(nameof(StopForToolInspection));
        public void InvalidateCache() => Record(nameof(InvalidateCache));
        public void SetUsageMode(SimulationType startupModel, SimulationTypes allowTabsFlags) => Record(nameof(SetUsageMode), startupModel, allowTabsFlags);
        public void SetView(Vectorf eye, Vectorf cnt, Vectorf up, float virtualScreenWidth, ColorGradient background) => Record(nameof(SetView), eye, cnt, up, virtualScreenWidth, background);
        public void SetView(Vectorf eye, Vectorf cnt, Vectorf up, ColorGradient background) => Record(nameof(SetView), eye, cnt, up, background);
        public void SkipCurrentOperation() => Record(nameof(SkipCurrentOperation));
        public void SkipAllOperations() => Record(nameof(SkipAllOperations));
        public void EnableDebugPlayMode(bool enable) => Record(nameof(EnableDebugPlayMode), enable);
        public void DebugLog(string msg) => Record(nameof(DebugLog), msg);
        public void SetIOFMachineDefinition(MachineTreeModel machineTree) => Record(nameof(SetIOFMachineDefinition), machineTree);
        public void SetIOFStocks(SerializableDictionary<string, Serializable<Meshf>> stocks) => Record(nameof(SetIOFStocks), stocks);
        public void SetIOFToolpathExportTransforms(SerializableDictionary<ArmOrTurretStockPair, Serializable<TransformationMatrixManaged>> transforms) => Record(nameof(SetIOFToolpathExportTransforms), transforms);
        public void SetIOFWorkpieces(SerializableDictionary<string, Serializable<Meshf>> workpieces) => Record(nameof(SetIOFWorkpieces), workpieces);
        public void AddIOFOperation(OperationInfo opInfo, Optional<IColumnId[]> moveListFormat) => Record(nameof(AddIOFOperation), opInfo, moveListFormat);
        public void SetIOFMounts(SerializableDictionary<string, string> mounts) => Record(nameof(SetIOFMounts), mounts);
        public void SetIOFTransforms(SerializableDictionary<string, Serializable<TransformationMatrixManaged>> transforms) => Record(nameof(SetIOFTransforms), transforms);
        public void SetIOFSpindleModes(SerializableDictionary<string, Enums.SpindleMode> spindleModes) => Record(nameof(SetIOFSpindleModes), spindleModes);
        public void SetIOFMeshReplacements(SerializableDictionary<string, Serializable<Meshf>> meshReplacements) => Record(nameof(SetIOFMeshReplacements), meshReplacements);
        public void SetIOFTool(ToolInfo toolInfo, Serializable<Tool> tool, string toolNode, string targetStockId) => Record(nameof(SetIOFTool), toolInfo, tool, toolNode, targetStockId);
        public void SetIOFGlobalTransforms(SerializableDictionary<string, Serializable<TransformationMatrixManaged>> transforms) => Record(nameof(SetIOFGlobalTransforms), transforms);
        public void SetIOFGlobalTool(ToolInfo toolInfo, Serializable<Tool> tool, string toolNode, string targetStockId) => Record(nameof(SetIOFGlobalTool), toolInfo, tool, toolNode, targetStockId);
        public void FinishAddingGlobalTools() => Record(nameof(FinishAddingGlobalTools));
        public void AddIOFMove(MoveInfo moveInfo, IOFMoveAttributes attributes, List<MachineMoveSegment> segments) => Record(nameof(AddIOFMove), moveInfo, attributes, segments);
        public void SetIOFWCSOffset(Serializable<TransformationMatrixManagedD> iofWcsOffsetMatrix) => Record(nameof(SetIOFWCSOffset), iofWcsOffsetMatrix);
        public void SetManualControlAxes(List<string> axisNames) => Record(nameof(SetManualControlAxes), axisNames);
        public void SetJawAxisTranslationNames(List<string> axisNames) => Record(nameof(SetJawAxisTranslationNames), axisNames);
        public void SetMachineCollisionPairsDestPath(string path) => Record(nameof(SetMachineCollisionPairsDestPath), path);
        public void SetSpindleAxisGroups(List<SpindleAxisGroup> spindleAxisGroups) => Record(nameof(SetSpindleAxisGroups), spindleAxisGroups);
        public void SetArmOrTurretAxisGroups(List<ArmOrTurretAxisGroup> armOrTurretAxisGroups) => Record(nameof(SetArmOrTurretAxisGroups), armOrTurretAxisGroups);
        public void SetStreamInfos(SerializableDictionary<int, StreamInfo> streamInfos) => Record(nameof(SetStreamInfos), streamInfos);
        public void SetClonings(SerializableDictionary<string, string> clonings) => Record(nameof(SetClonings), clonings);
        public void SetMachineSimulationStartAt(int operationIdx, int moveIdx) => Record(nameof(SetMachineSimulationStartAt), operationIdx, moveIdx);
        public void SetMachineSimulationStopAt(List<int> moveIdx) => Record(nameof(SetMachineSimulationStopAt), moveIdx);
        public void EnableMachineSimulationStart() => Record(nameof(EnableMachineSimulationStart));
        public void FlushAllPostedMoves(List<List<MachineMoveSegment>> segments, List<int> originalMoveIndex, List<PostedMoveInfo> postedMoveInfos, List<IOFMoveAttributes> attributes, List<ExtMoveAttributes> extMoveAttributes) => Record(nameof(FlushAllPostedMoves), segments, originalMoveIndex, postedMoveInfos, attributes, extMoveAttributes);
        public void FlushAllExtPostedMoves(List<List<MachineMoveSegment>> segments, List<Enums.MoveFlags> moveFlags, List<PostedMoveInfo> postedMoveInfos, List<IOFMoveAttributes> attributes, List<ExtMoveAttributes> extMoveAttributes) => Record(nameof(FlushAllExtPostedMoves), segments, moveFlags, postedMoveInfos, attributes, extMoveAttributes);
        public void SetAdditiveSimulation(bool value) => Record(nameof(SetAdditiveSimulation), value);
        public void SetLegacyArcs(bool value) => Record(nameof(SetLegacyArcs), value);
    }

    /// <summary>One recorded stream call: the ISimulationStream member name and its argument values.</summary>
    [Serializable]
    public sealed class ApiCall
    {
        private static readonly ILookup<string, (MethodInfo Method, Type[] Parameters)> Members =
            typeof(ISimulationStream).GetMethods().ToLookup(m => m.Name, m => (m, m.GetParameters().Select(p => p.ParameterType).ToArray()));

        public ApiCall(string method, object[] arguments)
        {
            Method = method ?? throw new ArgumentNullException(nameof(method));
            Arguments = arguments ?? new object[0];
        }

        public string Method { get; }

        public object[] Arguments { get; }

        /// <summary>Calls the recorded member on target (the overload whose parameters fit the arguments) and returns its result.</summary>
        public object InvokeOn(ISimulationStream target)
        {
            var method = Resolve();
            try
            {
                return method.Invoke(target, Arguments);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        public override string ToString() => Method + "(" + string.Join(", ", Arguments.Select(a => a ?? "null")) + ")";

        private MethodInfo Resolve()
        {
            foreach (var (method, parameters) in Members[Method])
            {
                if (parameters.Length == Arguments.Length && parameters.Select((type, i) => Fits(type, Arguments[i])).All(fits => fits))
                {
                    return method;
                }
            }
            throw new MissingMethodException(typeof(ISimulationStream).FullName, Method);
        }

        private static bool Fits(Type type, object argument) =>
            argument == null ? !type.IsValueType || Nullable.GetUnderlyingType(type) != null : type.IsInstanceOfType(argument);
    }

    /// <summary>
    /// The in-memory apilog of a session: records every stream call with its arguments (by
    /// reference) and can replay them into any stream.
    /// </summary>
    public class CachedSimulation : SimulationStreamRecorder
    {
        /// <summary>Number of replayed calls between two progress reports of Process.</summary>
        private const int ProgressInterval = 256;

        /// <summary>The recorded calls in arrival order; lock the list when touching it from outside.</summary>
        public List<ApiCall> CachedApiCalls { get; } = new List<ApiCall>();

        protected internal override void Record(string method, params object[] arguments) => Append(new[] { new ApiCall(method, arguments) });

        /// <summary>
        /// Replays all recorded calls into target. progress gets the done fraction (0..1) now and
        /// then; when it returns false the replay stops.
        /// </summary>
        public void Process(ISimulationStream target, Func<float, bool> progress = null)
        {
            var calls = Snapshot();
            for (int i = 0; i < calls.Length; ++i)
            {
                if (progress != null && i % ProgressInterval == 0 && !progress((float)i / calls.Length))
                {
                    return;
                }
                calls[i].InvokeOn(target);
            }
            progress?.Invoke(1f);
        }

        /// <summary>
        /// Appends the calls that followed source's AddOperation of the given operation (same
        /// sub-operation and modification time), up to its next AddOperation, the posted data
        /// (SetMachineSimulationOperation, EndOfPostedData), EndOfToolpath or EndSession.
        /// </summary>
        public void AppendVerifyMovesFrom(CachedSimulation source, OperationInfo operation)
        {
            Append(source.Segment(call => call.Method == nameof(AddOperation) && call.Arguments[0] is OperationInfo info && IsSameOperation(info, operation), false,
                                  nameof(AddOperation), nameof(SetMachineSimulationOperation), nameof(EndOfPostedData), nameof(EndOfToolpath), nameof(EndSession)));
        }

        /// <summary>
        /// Appends, for each operation, source's SetMachineSimulationOperation call of that
        /// operation and the calls that followed it, up to the next SetMachineSimulationOperation,
        /// the next operation's verify data (AddOperation, EndOfToolpath), EndOfPostedData or
        /// EndSession.
        /// </summary>
        public void AppendPostedMovesFrom(CachedSimulation source, IEnumerable<OperationInfo> operations)
        {
            foreach (var operation in operations)
            {
                Append(source.Segment(call => call.Method == nameof(SetMachineSimulationOperation) && call.Arguments[0] is OperationId id && id.IsSameSubOperation(operation.OperationId), true,
                                      nameof(SetMachineSimulationOperation), nameof(AddOperation), nameof(EndOfToolpath), nameof(EndOfPostedData), nameof(EndSession)));
            }
        }

        private static bool IsSameOperation(OperationInfo a, OperationInfo b) =>
            ReferenceEquals(a, b) || a.OperationId.IsSameSubOperation(b.OperationId) && Equals(a.lastModificationTime, b.lastModificationTime);

        private ApiCall[] Snapshot()
        {
            lock (CachedApiCalls)
            {
                return CachedApiCalls.ToArray();
            }
        }

        private void Append(IEnumerable<ApiCall> calls)
        {
            lock (CachedApiCalls)
            {
                CachedApiCalls.AddRange(calls);
            }
        }

        /// <summary>The calls from the first one matching start (itself only if includeStart) up to, not including, the next call named in end.</summary>
        private List<ApiCall> Segment(Func<ApiCall, bool> start, bool includeStart, params string[] end)
        {
            var calls = Snapshot();
            var first = Array.FindIndex(calls, call => start(call));
            var segment = new List<ApiCall>();
            if (first < 0)
            {
                return segment;
            }
            if (includeStart)
            {
                segment.Add(calls[first]);
            }
            for (int i = first + 1; i < calls.Length && !end.Contains(calls[i].Method); ++i)
            {
                segment.Add(calls[i]);
            }
            return segment;
        }
    }
}

namespace MeldeRix.Streaming
{
    /// <summary>Stream listener that records every call into the session's apilog.</summary>
    public class CachedSimulationStream : SimulationStreamRecorder
    {
        private readonly CachedSimulation apiLog;

        public CachedSimulationStream(CachedSimulation apiLog)
        {
            this.apiLog = apiLog;
        }

        protected internal override void Record(string method, params object[] arguments) => apiLog.Record(method, arguments);

        /// <summary>Two recorders of the same apilog are one listener.</summary>
        public override bool Equals(object obj) => obj is CachedSimulationStream other && other.apiLog == apiLog;

        public override int GetHashCode() => apiLog.GetHashCode();
    }

    /// <summary>
    /// Writes every stream call to a stream (an apilog file, normally inside a DeflateStream):
    /// per call a record marker byte, then the BinaryFormatter image of an ApiCall. The stream is
    /// not closed by the writer.
    /// </summary>
    public class ApiLogWriter : SimulationStreamRecorder
    {
        internal const byte RecordMarker = 0xA1;

        private readonly Stream stream;
        private readonly BinaryFormatter formatter = new BinaryFormatter();

        public ApiLogWriter(Stream stream)
        {
            this.stream = stream ?? throw new ArgumentNullException(nameof(stream));
        }

        protected internal override void Record(string method, params object[] arguments)
        {
            lock (formatter)
            {
                stream.WriteByte(RecordMarker);
                formatter.Serialize(stream, new ApiCall(method, arguments));
            }
        }
    }

    /// <summary>Replays an apilog written by ApiLogWriter into a stream.</summary>
    public static class ApiLogReader
    {
        /// <summary>
        /// Reads call after call from stream and invokes it on target, until the log ends or
        /// continueReading (asked before each call) returns false.
        /// </summary>
        public static void Read(Stream stream, ISimulationStream target, Func<bool> continueReading = null)
        {
            var formatter = new BinaryFormatter();
            int marker;
            while ((continueReading == null || continueReading()) && (marker = stream.ReadByte()) >= 0)
            {
                if (marker != ApiLogWriter.RecordMarker)
                {
                    throw new InvalidDataException("Not an apilog record (marker " + marker + ").");
                }
                ((ApiCall)formatter.Deserialize(stream)).InvokeOn(target);
            }
        }
    }
}
