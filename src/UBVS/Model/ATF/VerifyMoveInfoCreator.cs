/*
 * Describes one verify move at a simulation position as a sequence of name and value pairs. The
 * constructor picks the operation and the move using the position's operation and move indices,
 * and it keeps the data provider, whose kinematics supply the stocks and machine items.
 * GetKeyValuePairs reads the properties below. Most of them are computed from the move's optional
 * move data and the operation's optional tool each time they are read, so nothing is cached
 * between enumerations. Frame, wire holder and bounding box values come from
 * NativeVerifyMoveFunctions and the kinematics, and only while the pairs are being enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MeldeRix;
using MeldeRix.Simulations;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;

namespace UBVS.Model.ATF
{
    /// <summary>
    /// Note: Every property we add to here adds the memory footprint. 
    /// Creating new VerifyMoveInfo for each move uses a lot of memory & time
    /// </summary>
    public class VerifyMoveInfoCreator : MoveInfoCreatorBase
    {
        /// <summary>
        /// Its kinematics supply the stock keys for the Frames entries and the items whose bounding
        /// boxes appear in the machine position entries.
        /// </summary>
        private readonly DataProvider dataProvider;
        private readonly VerifyMove move;
        private readonly VerifyOperation operation;

        /// <summary>
        /// Each creator gets its own instance, which computes the tool matrix, frame and wire
        /// holder values from the move.
        /// </summary>
        private readonly NativeVerifyMoveFunctions nativeVerifyMoveFunctions;

        /// <summary>
        /// The base receives the raw entry operations[OperationIndex][MoveIndex], while the move
        /// field is resolved through VerifyMoveUtil.GetMove from the same list and position.
        /// </summary>
        public VerifyMoveInfoCreator(SimulationPosition simulationPosition, IOperationList<VerifyOperation, VerifyMove> operations, DataProvider dataProvider) : base(simulationPosition, operations[simulationPosition.OperationIndex][simulationPosition.MoveIndex])
        {
            this.dataProvider = dataProvider;
            this.move = VerifyMoveUtil.GetMove(operations, simulationPosition);
            this.operation = operations[simulationPosition.OperationIndex];

            nativeVerifyMoveFunctions = new NativeVerifyMoveFunctions();
        }

        /// <summary>
        /// Pairs come out in a fixed order: scalar properties, then the frames per stock, then one
        /// machine position entry per LatheComponents value. Because this is an iterator, none of
        /// it runs until enumeration, and each pass evaluates every property again.
        /// </summary>
        protected override IEnumerable<(string, object)> GetKeyValuePairs()
        {
            yield return ("Move", Move);
            yield return ("FeedRate", FeedRate);
            yield return ("ToolInfo", ToolInfo);
            yield return ("MoveInfo", MoveInfo);
            yield return ("ToolChangeInfo", ToolChangeInfo);
            yield return ("OperationInfo", OperationInfo);
            yield return ("InterpolationFactor", InterpolationFactor);
            
            yield return ("IsInterpolatedPosition", IsInterpolatedPosition);
            yield return ("MoveIndex", MoveIndex);
            yield return ("OperationNumber", OperationNumber);
            yield return ("OperationIndex", OperationIndex);
            yield return ("MoveId", MoveId);
            yield return ("StepNumber", StepNumber);
            yield return ("StepIndex", StepIndex);
            yield return ("ToolOrientationWorld", ToolOrientationWorld);
            yield return ("ToolPositionWorld", ToolPositionWorld);
            yield return ("ToolOrientation", ToolOrientation);
            yield return ("ToolPosition", ToolPosition);
            yield return ("BaxisAngle", BaxisAngle);
            yield return ("WireUpperPosition", WireUpperPosition);
            yield return ("WireLowerPosition", WireLowerPosition);
            yield return ("ToolLowerWireHolderMatrix", ToolLowerWireHolderMatrix);
            yield return ("ToolUpperWireHolderMatrix", ToolUpperWireHolderMatrix);
            yield return ("ToolMatrix", ToolMatrix);
            yield return ("UseCenterPoint", UseCenterPoint);
            yield return ("ShouldStopForToolInspection", ShouldStopForToolInspection);
            yield return ("IsCuttingAndCollisionChecking", IsCuttingAndCollisionChecking);
            yield return ("HasRotaryComponent", HasRotaryComponent);
            yield return ("HasLatheMatrix", HasLatheMatrix);


            yield return ("IsThreadMove", IsThreadMove);
            yield return ("IsArcMove", IsArcMove);
            yield return ("IsRapidMove", IsRapidMove);
            yield return ("StockSpindleMode", StockSpindleMode);
            yield return ("HasToolAndMoveData", HasToolAndMoveData);
            yield return ("HasTool", HasTool);
            yield return ("ToolId", ToolId);
            yield return ("CurrentTool", CurrentTool);

            // These three entries hold a fixed text instead of a value read from the move.
            yield return ("Move", "System.Reflection.Pointer");
            yield return ("OperationIter", "System.Reflection.Pointer");
            yield return ("CurrentOperationToolpathIter", "System.Reflection.Pointer");
            // Frames need both a tool and move data. If either is missing, no Frames entries
            // appear, and the listing goes straight on to the machine positions.
            if (CurrentTool != null)
            {
                var moveData = move.MoveData;
                if (moveData.HasValue)
                {
                    // Yields one entry per stock component key, labelled with the enum name, for
                    // example Frames[comp].
                    foreach (LatheComponents comp in dataProvider.Kinematics.Stocks.Keys)
                    {
                        var frame = nativeVerifyMoveFunctions.GetFrame(move, comp);
                        var stringBuilder = new StringBuilder($"Pos: {frame.Position}; Ori: ({frame.Orientation.W}; {frame.Orientation.X}; {frame.Orientation.Y}; {frame.Orientation.Z})");
                        // For a wire tool the upper holder frame is always appended and the lower
                        // one only when the tool uses the lower holder, so the text holds two or
                        // three frames.
                        if (CurrentTool.Type == UBVSToolType.Wire)
                        {
                            if (CurrentTool.UseWireLowerHolder)
                            {
                                var lowerHolderFrame = nativeVerifyMoveFunctions.GetWireHolderFrame(move, comp, false);
                                stringBuilder.Append($"LH: Pos: {lowerHolderFrame.Position}; Ori: ({lowerHolderFrame.Orientation.W}; {lowerHolderFrame.Orientation.X}; {lowerHolderFrame.Orientation.Y}; {lowerHolderFrame.Orientation.Z})");
                            }
                            var upperHolderFrame = nativeVerifyMoveFunctions.GetWireHolderFrame(move, comp, true);
                            stringBuilder.Append($"UH: Pos: {upperHolderFrame.Position}; Ori: ({upperHolderFrame.Orientation.W}; {upperHolderFrame.Orientation.X}; {upperHolderFrame.Orientation.Y}; {upperHolderFrame.Orientation.Z})");
                        }
                        // The StringBuilder itself is yielded as the value, not a string built
                        // from it.
                        yield return ($"Frames[{comp}]", stringBuilder);
                    }
                }
            }

            // Unlike the frames, this loop runs for every enum value whatever the tool or move
            // data, and the key uses the component's integer value rather than its name.
            foreach (LatheComponents comp in Enum.GetValues(typeof(LatheComponents)))
            {
                var machinePosition = move.MachinePosition[comp];
                var key = $"MachinePos Matrix[{(int)comp}]";
                // Only the first kinematic item for this component that is not a workpiece is
                // used.
                var item = dataProvider.Kinematics.Items.FirstOrDefault(x => x.Comp == comp && !x.IsWorkpiece);
                if (item != null)
                {
                    // Both corners of the mesh's bounding box are transformed by the machine
                    // position matrix. The entry therefore shows the two moved corner points, not
                    // a new axis-aligned box.
                    var worldBox = item.Mesh.BoundingBox;
                    var transformedVecLowerLeft = worldBox.LowerLeft.TransformedPoint(machinePosition);
                    var transformedVecUpperRight = worldBox.UpperRight.TransformedPoint(machinePosition);
                    yield return ((key), $"{machinePosition}Bbox: {transformedVecLowerLeft} | {transformedVecUpperRight}");
                }
                else
                {
                    // A component without such an item still gets an entry carrying its matrix.
                    yield return ((key), $"{machinePosition}No Item at this position");
                }
            }
        }

        /// <summary>
        /// Zero when the move has no move data.
        /// </summary>
        public float FeedRate => move.MoveData.Select(x => x.CNCData.FeedRate).GetValueOrDefault();

        /// <summary>
        /// Falls back to the default ToolInfo when the operation has no tool.
        /// </summary>
        public ToolInfo ToolInfo => operation.Tool.Select(x => x.ToolInfo).GetValueOrDefault();

        public ToolChangeInfo ToolChangeInfo => operation.ToolChange.GetValueOrDefault();

        public OperationInfo OperationInfo => operation.OperationInfo;

        /// <summary>
        /// Null without move data; like ToolPositionWorld, it passes false to the move.
        /// </summary>
        public Vectorf ToolOrientationWorld => !move.MoveData.HasValue ? null : move.GetOrientation(false);

        /// <summary>
        /// For a wire tool this makes the same GetPosition(false) call as WireLowerPosition, so the
        /// two values match.
        /// </summary>
        public Vectorf ToolPositionWorld => !move.MoveData.HasValue ? null : move.GetPosition(false);

        /// <summary>
        /// Converted to the work coordinate system by VerifyMoveUtil, with the default when that
        /// yields no value.
        /// </summary>
        public Vectorf ToolOrientation => VerifyMoveUtil.GetOrientationInWCS(move).GetValueOrDefault();

        /// <summary>
        /// Unlike the orientation, the position conversion also needs the operation.
        /// </summary>
        public Vectorf ToolPosition => VerifyMoveUtil.GetPositionInWCS(operation, move).GetValueOrDefault();

        /// <summary>
        /// Angle of the 5 axis wire
        /// </summary>
        public float BaxisAngle => move.MoveData.Select(x => x.CNCData.ToolAngle).GetValueOrDefault(); // B5th axis rotation angle for 5 axis wire cutting

        /// <summary>
        /// Position of the wire guide on the upper side of the workpiece
        /// </summary>
        public Vectorf WireUpperPosition => operation.Tool.Has(x => x.Type == UBVSToolType.Wire)? move.GetPosition(true) : null;

        /// <summary>
        /// Position of the wire guide on the lower side of the workpiece
        /// </summary>
        public Vectorf WireLowerPosition => operation.Tool.Has(x => x.Type == UBVSToolType.Wire) ? move.GetPosition(false) : null;

        /// <summary>
        /// Transformation of the lower wire guide holder
        /// </summary>
        public TransformationMatrixManaged ToolLowerWireHolderMatrix => operation.Tool.Has(x => x.Type == UBVSToolType.Wire) && move.MoveData.HasValue  ? nativeVerifyMoveFunctions.GetWireHolderMatrix(move, false) : null;

        /// <summary>
        /// Transformation of the upper wire guide holder
        /// </summary>
        public TransformationMatrixManaged ToolUpperWireHolderMatrix => operation.Tool.Has(x => x.Type == UBVSToolType.Wire) && move.MoveData.HasValue ? nativeVerifyMoveFunctions.GetWireHolderMatrix(move, true) : null;

        /// <summary>
        /// Null unless the operation has a tool and the move has move data, which is the same test
        /// as HasToolAndMoveData.
        /// </summary>
        public TransformationMatrixManaged ToolMatrix => operation.Tool.HasValue && move.MoveData.HasValue ? nativeVerifyMoveFunctions.GetToolMatrix(move) : null;


        /// <summary>
        /// Read straight from the move without checking move data.
        /// </summary>
        public bool UseCenterPoint => move.UseCenterPoint;

        /// <summary>
        /// Returns true if the current move has rotary data
        /// </summary>
        public bool HasRotaryComponent => HasToolAndMoveData ? move.MoveData.Value.RotaryData.HasValue : false;

        /// <summary>
        /// Checks only whether a lathe matrix is present, not its contents.
        /// </summary>
        public bool HasLatheMatrix => move.LatheMatrix != null;

        /// <summary>
        /// Returns the StockSpindleMode for the current operation. 
        /// Or, if StockSpindleModeAutoSelect is true, returns D.
        /// </summary>
        public VerifierStockSpindleMode StockSpindleMode => UbvsIniParams.StockSpindleModeAutoSelect ? VerifierStockSpindleMode.D : operation.StockSpindleMode;

        /// <summary>
        /// Returns true if the current operation has a tool and the current move has tool data
        /// </summary>
        public bool HasToolAndMoveData => operation.Tool.HasValue && move.MoveData.HasValue;

        /// <summary>
        /// Returns true if the current operation uses a tool
        /// </summary>
        public bool HasTool => operation.Tool.HasValue;

        /// <summary>
        /// Gives -1 when the operation has no tool.
        /// </summary>
        public int ToolId => operation.Tool.Select(x => x.ToolId).GetValueOrDefault(-1);

        /// <summary>
        /// Gives the default when the operation has no tool. The Frames section tests this against
        /// null before reading Type or UseWireLowerHolder.
        /// </summary>
        public ToolWithMetaData CurrentTool => operation.Tool.GetValueOrDefault();
    }
}
