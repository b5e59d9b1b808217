/*
 * Implements ISimulationStream as a checker that keeps none of the data passed in and only tests
 * the order and state of the calls made to it. Almost every interface method first requires that
 * StartSession has run and EndSession has not. Some methods also record their own name in a shared
 * history list, and other methods search that list to demand that a step came earlier or has not
 * happened yet. Any broken rule throws an InvalidOperationException that names the interface
 * method called and the condition it expected. The two bool-returning methods always return false.
 */
#nullable enable

using MeldeRix.Streaming.Model;
using MeldeRix;
using MeldeRix.Util;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using MachineTree = MeldeRix.Streaming.Model.MachineTree.MachineTree;

namespace UBVS.Model
{
    /// <summary>
    /// This class can be used to ensure the consumer of `ISimulationStream` calls the interface functions in the
    /// right order and with the right arguments. 
    /// Drop this into your simulation stream and set breakpoints wherever an assert gets triggered to debug
    /// when certain function expectations are not met.
    ///
    /// If you encounter missing functions please feel free to add them.
    /// </summary>
    public class SimulationStreamCallingOrderChecker : ISimulationStream
    {
        //////////////////////////////////////////////////////////////////
        // Member Variables
        //////////////////////////////////////////////////////////////////

        private bool isSessionOpen;
        /// <summary>
        /// Holds the names of tracked calls in call order, repeats included. Only methods that call
        /// TrackMethod appear here, so untracked calls such as AddWorkpiece or SetClonings can
        /// never satisfy or break an order check. Nothing ever removes entries, not even
        /// EndSession.
        /// </summary>
        private readonly List<string> calledMethods = new List<string>();


        //////////////////////////////////////////////////////////////////
        // ISimulationStream Implementation
        //////////////////////////////////////////////////////////////////

        public void StartSession(Unit units, UbvsStartupInfo startupInfo)
        {
            // Requires an empty history, so StartSession must come before every tracked call.
            // StartSession records itself and EndSession never clears the list, so a second
            // StartSession on the same instance throws; one instance checks one session.
            Assert(() => !calledMethods.Any(), "called first");
            // From here until EndSession, every AssertSessionOpen check passes.
            isSessionOpen = true;

            TrackMethod(nameof(StartSession));
        }

        /// <summary>
        /// Stock meshes may arrive any number of times, but only until the stock is declared
        /// complete or the WELRIVIK data has ended.
        /// </summary>
        public void AddStock(LatheComponents compType, Serializable<Meshf> mesh, Color color)
        {
            AssertSessionOpen();
            // Once the stock is declared complete or the WELRIVIK data has ended, any further
            // stock mesh is rejected.
            AssertNotCalled(nameof(SetStockComplete));
            AssertNotCalled(nameof(EndOfWelrivikData));

            // Each call appends another entry, so three stock meshes leave three "AddStock" names
            // in the history. The Contains-based checks do not care about the count.
            TrackMethod(nameof(AddStock));
        }

        /// <summary>
        /// Unlike AddStock, fixtures are never closed off by SetStockComplete or EndOfWelrivikData;
        /// the only requirement is an open session.
        /// </summary>
        public void AddFixture(LatheComponents compType, Serializable<Meshf> mesh, Color color)
        {
            AssertSessionOpen();
        }

        /// <summary>
        /// Workpieces are also closed off by EndOfWelrivikData, but not by SetStockComplete.
        /// </summary>
        public void AddWorkpiece(LatheComponents compType, Serializable<Meshf> mesh, Color color)
        {
            AssertSessionOpen();
            AssertNotCalled(nameof(EndOfWelrivikData));
        }

        public void AddGeometries(List<WireframeGeometry> list)
        {
            AssertSessionOpen();
        }

        public void SetBlockDrillToolsActive(List<int> list)
        {
            AssertSessionOpen();
        }

        public void SimulateCrash(int code)
        {
            AssertSessionOpen();
        }

        public void SetProgressInfo(ProgressInfo progressInfo)
        {
            AssertSessionOpen();
        }

        public void SelectEngine(bool useDexelblock, Optional<int> pIndex)
        {
            AssertSessionOpen();
        }

        public void SetUpfrontData(bool allowAutoAdjustPrecision)
        {
            AssertSessionOpen();
        }

        /// <summary>
        /// Has no checks at all, so it is accepted before StartSession, during the session and
        /// after EndSession alike.
        /// </summary>
        public void SetExternalSettings(ExternalSettings externalSettings)
        {
        }

        public void SetToolpathDisplayAttributes(
            SerializableDictionary<MeldeRix.Streaming.Model.Enums.MoveType, MoveTypeAttributes> moveTypeAttrs)
        {
            AssertSessionOpen();
        }

        public void DefineDisplayColors(DisplayColors colors)
        {
            AssertSessionOpen();
        }

        public void AddMove(VerifyMoveData moveData, MoveInfo moveInfo)
        {
            // Moves are rejected once EndOfToolpath has been recorded. This check runs before the
            // session check, so after both conditions fail, the reported message concerns
            // EndOfToolpath.
            AssertNotCalled(nameof(EndOfToolpath));
            AssertSessionOpen();
        }

        public void AddPostedMove(List<MachineMoveSegment> segments,
                                  MeldeRix.Streaming.Model.Enums.MoveFlags flags, PostedMoveInfo postedMoveInfo,
                                  IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes)
        {
            AssertSessionOpen();
        }

        public void AddPostedMove(List<MachineMoveSegment> segments, int originalMoveIdx,
                                  PostedMoveInfo postedMoveInfo,
                                  IOFMoveAttributes attributes, ExtMoveAttributes extMoveAttributes)
        {
            AssertSessionOpen();
        }

        public void SetToolChange(ToolChangeInfo toolChangeInfo)
        {
            AssertSessionOpen();
        }

        public void SetTool(ToolInfo toolInfo, Serializable<Tool> tool, float toolCenterCompOffset)
        {
            AssertSessionOpen();
        }

        public void Set3dVisualTool(Serializable<Tool> tool)
        {
            AssertSessionOpen();
        }

        public void SetIOF3dVisualTool(Serializable<Tool> tool, string toolNode)
        {
            AssertSessionOpen();
        }

        public virtual void SetIOF3dVisualGlobalTool(Serializable<Tool> tool, string toolNode)
        {
            AssertSessionOpen();
        }

        public void SetWireHolder(Serializable<Tool> holderAsTool, Serializable<Contour2df> holderProfile,
                                  bool useWireLowerHolder,
                                  double xyHeight, double uvHeight)
        {
            AssertSessionOpen();
        }

        public void SetBlockDrillHolder(Serializable<ToolHolder> holder, Serializable<Contour2df> holderProfile,
                                        double toolUpRetractDistance,
                                        double blockDrillHolderZOffset, Color color)
        {
            AssertSessionOpen();
        }

        public void SetLatheMatrix(Serializable<TransformationMatrixManagedD> matrix)
        {
            AssertSessionOpen();
        }

        /// <summary>
        /// Operations follow the same cut-off as moves: none may be added after EndOfToolpath.
        /// </summary>
        public bool AddOperation(OperationInfo operationInfo, Optional<IColumnId[]> moveListFormat)
        {
            AssertSessionOpen();
            AssertNotCalled(nameof(EndOfToolpath));
            // Always reports false, whatever operation is passed.
            return false;
        }

        /// <summary>
        /// A batch flush is held to the same rule as single moves, so nothing may be flushed after
        /// EndOfToolpath.
        /// </summary>
        public void FlushMoves(List<VerifyMoveData> moveDatas, List<MoveInfo> moveInfos)
        {
            AssertSessionOpen();
            AssertNotCalled(nameof(EndOfToolpath));
        }

        public void ModifyComponentPosition(LatheComponents compType,
                                            Serializable<TransformationMatrixManagedD> rotationMatrix)
        {
            AssertSessionOpen();
        }

        public void EndMoveComponentGroup()
        {
            AssertSessionOpen();
        }

        public void StockTransferToChuck(LatheComponents targetCompType)
        {
            AssertSessionOpen();
        }

        public void SetClampState(LatheComponents chuckComp, bool isClamping)
        {
            AssertSessionOpen();
        }

        public void CheckForLatheCutoff(LatheCutOffKeepPartStock cutoffInfo)
        {
            AssertSessionOpen();
        }

        public void SetLatheSpinState(bool isSpinning)
        {
            AssertSessionOpen();
        }

        public void SetCenterPointToolState(bool isActive)
        {
            AssertSessionOpen();
        }

        /// <summary>
        /// Stock may be declared complete only once. Both move limits must already have been set.
        /// For example, StartSession, SetMaxMoveLength, SetStockComplete throws with
        /// "SetMaxMoveAngle already called", naming SetStockComplete.
        /// </summary>
        public void SetStockComplete(bool fromMasterModel)
        {
            AssertSessionOpen();
            AssertNotCalled(nameof(SetStockComplete));
            AssertAlreadyCalled(nameof(SetMaxMoveLength));
            AssertAlreadyCalled(nameof(SetMaxMoveAngle));

            // Recording this closes off later AddStock, SetIOFStocks and SetIOFMachineDefinition
            // calls, and a second SetStockComplete.
            TrackMethod(nameof(SetStockComplete));
        }

        public void SetWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix)
        {
            AssertSessionOpen();
        }

        public void SetOperationWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix, string transformViewName)
        {
            AssertSessionOpen();
        }

        public void PositionStock(Serializable<TransformationMatrixManagedD> stockPosition)
        {
            AssertSessionOpen();
        }

        public void SetMachineSimulationOperation(OperationId operationId, MeldeRix.Streaming.Model.Enums.MachType machType,
            List<string> moveCommentHeaders,
            List<ToolJobInfo> toolJobInfos, SerializableDictionary<string, Serializable<Meshf>> meshReplacements,
            Optional<IColumnId[]> moveListFormat)
        {
            AssertSessionOpen();
            // Recorded so that SetMachineSimulationStopAt can require at least one operation to
            // have been set before it.
            TrackMethod(nameof(SetMachineSimulationOperation));
        }

        public bool EndOfToolpath()
        {
            AssertSessionOpen();
            // Recording the end of the toolpath makes later AddMove, AddOperation and FlushMoves
            // calls throw. EndOfToolpath itself may be called again without error.
            TrackMethod(nameof(EndOfToolpath));

            // Always returns false.
            return false;
        }

        public void EndOfWelrivikData()
        {
            AssertSessionOpen();
            // Recording this closes off later AddStock, AddWorkpiece and SetIOFStocks calls.
            TrackMethod(nameof(EndOfWelrivikData));
        }

        public void EndOfPostedData()
        {
            AssertSessionOpen();
        }

        public void ConfigureEPE(EpeInfo buildInfo)
        {
            AssertSessionOpen();
        }

        public void EndSession(string apilogFile)
        {
            AssertSessionOpen();
            // After this, every method that calls AssertSessionOpen throws. The history is kept,
            // which also blocks a fresh StartSession on this instance.
            isSessionOpen = false;
        }

        public void SetTolerances(float poligonizationTolerance, float meshTolerance, string thirdTabMsg,
                                  bool isAllowedToLaunch,
                                  bool externalPost)
        {
            AssertSessionOpen();
        }

        public void IgnoreCuttingAndCollisionCheck(int nMoves)
        {
            AssertSessionOpen();
        }

        public void SetMaxMoveLength(float value)
        {
            AssertSessionOpen();

            // One of the two prerequisites checked by SetStockComplete.
            TrackMethod(nameof(SetMaxMoveLength));
        }

        public void SetMaxMoveAngle(float value)
        {
            AssertSessionOpen();

            // The other prerequisite checked by SetStockComplete. The order between the two limits
            // is not checked.
            TrackMethod(nameof(SetMaxMoveAngle));
        }

        public void StopForToolInspection()
        {
            AssertSessionOpen();
        }

        public void InvalidateCache()
        {
            AssertSessionOpen();
        }

        public void SetUsageMode(SimulationType startupModel, SimulationTypes allowTabsFlags)
        {
            AssertSessionOpen();
        }

        public void SetView(Vectorf eye, Vectorf cnt, Vectorf up, float virtualScreenWidth, ColorGradient background)
        {
            AssertSessionOpen();
        }

        public void SetView(Vectorf eye, Vectorf cnt, Vectorf up, ColorGradient background)
        {
            AssertSessionOpen();
        }

        public void SkipCurrentOperation()
        {
            AssertSessionOpen();
        }

        public void SkipAllOperations()
        {
            AssertSessionOpen();
        }

        public void EnableDebugPlayMode(bool enable)
        {
            AssertSessionOpen();
        }

        public void DebugLog(string msg)
        {
            AssertSessionOpen();
        }

        public void SetIOFMachineDefinition(MachineTree machineTree)
        {
            AssertSessionOpen();
            // The machine definition must arrive before the stock is declared complete.
            AssertNotCalled(nameof(SetStockComplete));

            // Recorded so that SetClonings, which must come before the machine definition, throws
            // if called after it.
            TrackMethod(nameof(SetIOFMachineDefinition));
        }

        public void SetIOFStocks(SerializableDictionary<string, Serializable<Meshf>> stocks)
        {
            AssertSessionOpen();
            // Stocks may be set only once, and only before SetStockComplete or EndOfWelrivikData.
            AssertNotCalled(nameof(SetIOFStocks));
            AssertNotCalled(nameof(SetStockComplete));
            AssertNotCalled(nameof(EndOfWelrivikData));

            TrackMethod(nameof(SetIOFStocks));
        }

        public void SetIOFToolpathExportTransforms(
            SerializableDictionary<ArmOrTurretStockPair, Serializable<TransformationMatrixManaged>> transforms)
        {
            AssertSessionOpen();
        }

        public void SetIOFWorkpieces(SerializableDictionary<string, Serializable<Meshf>> workpieces)
        {
            AssertSessionOpen();
        }

        public void AddIOFOperation(OperationInfo opInfo, Optional<IColumnId[]> moveListFormat)
        {
            AssertSessionOpen();
        }

        public void SetIOFMounts(SerializableDictionary<string, string> mounts)
        {
            AssertSessionOpen();
        }

        public void SetIOFTransforms(
            SerializableDictionary<string, Serializable<TransformationMatrixManaged>> transforms)
        {
            AssertSessionOpen();
        }

        public void SetIOFSpindleModes(
            SerializableDictionary<string, MeldeRix.Streaming.Model.Enums.SpindleMode> spindleModes)
        {
            AssertSessionOpen();
        }

        public void SetIOFMeshReplacements(SerializableDictionary<string, Serializable<Meshf>> meshReplacements)
        {
            AssertSessionOpen();
        }

        public void SetIOFTool(ToolInfo toolInfo, Serializable<Tool> tool, string toolNode, string targetStockId)
        {
            AssertSessionOpen();
        }

        public void SetIOFGlobalTransforms(
            SerializableDictionary<string, Serializable<TransformationMatrixManaged>> transforms)
        {
            AssertSessionOpen();
        }

        public void SetIOFGlobalTool(ToolInfo toolInfo, Serializable<Tool> tool, string toolNode,
                                     string targetStockId)
        {
            AssertSessionOpen();
            // Global tools are accepted only until FinishAddingGlobalTools has been recorded.
            AssertNotCalled(nameof(FinishAddingGlobalTools));
        }

        public void FinishAddingGlobalTools()
        {
            AssertSessionOpen();
            // Recording this closes off SetIOFGlobalTool. Calling FinishAddingGlobalTools again is
            // not checked.
            TrackMethod(nameof(FinishAddingGlobalTools));
        }

        public void AddIOFMove(MoveInfo moveInfo, IOFMoveAttributes attributes,
                               List<MachineMoveSegment> segments)
        {
            AssertSessionOpen();
        }

        public virtual void SetIOFWCSOffset(Serializable<TransformationMatrixManagedD> iofWcsOffsetMatrix)
        {
            AssertSessionOpen();
        }

        public void SetManualControlAxes(List<string> axisNames)
        {
            AssertSessionOpen();
        }

        public void SetJawAxisTranslationNames(List<string> axisNames)
        {
            AssertSessionOpen();
        }

        public void SetMachineCollisionPairsDestPath(string path)
        {
            AssertSessionOpen();
        }

        public void SetSpindleAxisGroups(List<SpindleAxisGroup> spindleAxisGroups)
        {
            AssertSessionOpen();
        }

        public void SetArmOrTurretAxisGroups(List<ArmOrTurretAxisGroup> armOrTurretAxisGroup)
        {
            AssertSessionOpen();
        }

        public void SetStreamInfos(SerializableDictionary<int, StreamInfo> streamInfos)
        {
            AssertSessionOpen();
        }

        public void SetClonings(SerializableDictionary<string, string> clonings)
        {
            AssertSessionOpen();

            // Clonings must be set before SetIOFMachineDefinition. SetClonings itself is not
            // recorded, so it may be repeated freely before that point.
            AssertNotCalled(nameof(SetIOFMachineDefinition));
        }

        public void SetMachineSimulationStartAt(int operationIdx, int moveIdx)
        {
            AssertSessionOpen();

            // The start position may be set only once per instance. The check runs before
            // recording, so the first call passes and the second throws.
            AssertNotCalled(nameof(SetMachineSimulationStartAt));
            TrackMethod(nameof(SetMachineSimulationStartAt));
        }

        public void SetMachineSimulationStopAt(List<int> moveIdx)
        {
            AssertSessionOpen();

            // Needs at least one earlier SetMachineSimulationOperation. The stop call itself is
            // not recorded and may repeat.
            AssertAlreadyCalled(nameof(SetMachineSimulationOperation));
        }

        public void EnableMachineSimulationStart()
        {
            AssertSessionOpen();
            // Like SetMachineSimulationStartAt, this may happen only once: the first call passes
            // the check and then records itself.
            AssertNotCalled(nameof(EnableMachineSimulationStart));
            TrackMethod(nameof(EnableMachineSimulationStart));
        }

        public void FlushAllPostedMoves(List<List<MachineMoveSegment>> segments,
                                        List<int> originalMoveIndex,
                                        List<PostedMoveInfo> postedMoveInfos, List<IOFMoveAttributes> attributes,
                                        List<ExtMoveAttributes> extMoveAttributes)
        {
            AssertSessionOpen();
        }

        public void FlushAllExtPostedMoves(List<List<MachineMoveSegment>> segments,
                                           List<MeldeRix.Streaming.Model.Enums.MoveFlags> moveFlags,
                                           List<PostedMoveInfo> postedMoveInfos,
                                           List<IOFMoveAttributes> attributes,
                                           List<ExtMoveAttributes> extMoveAttributes)
        {
            AssertSessionOpen();
        }

        public void SetAdditiveSimulation(bool value)
        {
            AssertSessionOpen();
            // Only needs an open session; the call is appended to the history.
            TrackMethod(nameof(SetAdditiveSimulation));
        }

        public void SetLegacyArcs(bool value)
        {
            AssertSessionOpen();
            // Only needs an open session; the call is appended to the history.
            TrackMethod(nameof(SetLegacyArcs));
        }
        
        /// <summary>
        /// Evaluates the predicate once, at the moment of the call. skipFrames counts stack frames
        /// above Assert itself to find the interface method to name. A value of 1 names a method
        /// that calls Assert directly, such as StartSession. A value of 2 skips one helper, so
        /// AddStock calling AssertNotCalled is reported as AddStock.
        /// </summary>
        private void Assert(Func<bool> predicate, string message, int skipFrames = 1)
        {
            if (!predicate.Invoke())
            {               
                // Frame 0 would be Assert itself, which is why the default is 1.
                var frame = new StackFrame(skipFrames);
                throw new InvalidOperationException(
                    $"Assertion failed in {frame.GetMethod().Name}: {message}");
            }
        }

        /// <summary>
        /// The message states the expected condition. A failure reading "SetMaxMoveAngle already
        /// called" means that the method had to have been called and was not.
        /// </summary>
        private void AssertAlreadyCalled(string functionName)
        {
            Assert(() => calledMethods.Contains(functionName), $"{functionName} already called", 2);
        }

        /// <summary>
        /// Again the message states the expectation: "EndOfToolpath not yet called" fails when
        /// EndOfToolpath is already in the history.
        /// </summary>
        private void AssertNotCalled(string functionName)
        {
            Assert(() => !calledMethods.Contains(functionName), $"{functionName} not yet called", 2);
        }
        
        /// <summary>
        /// Fails both before StartSession and after EndSession. The text "Session is open" is the
        /// condition that was expected.
        /// </summary>
        private void AssertSessionOpen()
        {
            Assert(() => isSessionOpen, "Session is open", 2);
        }

        /// <summary>
        /// Appends without filtering duplicates. The checks only ask whether a name appears at
        /// least once, so repeats never change an outcome.
        /// </summary>
        private void TrackMethod(string methodName)
        {
            calledMethods.Add(methodName);
        }
    }
}
