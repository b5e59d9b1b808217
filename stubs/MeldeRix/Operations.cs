// Stand-in for the vendor kernel's (MeldeRix, MeldeRix.Streaming.Model, MeldeRix.Util.AsyncOperationWalker) operations, moves, tools, toolpath creators and operation walkers: real lists, data and maths; no cutting, no drawing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MeldeRix.Simulations;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;

namespace MeldeRix.Streaming.Model.Enums
{
    /// <summary>Kind of a streamed move.</summary>
    public enum MoveType
    {
        Undefined,
        Rapid,
        Line,
        Arc,
        Thread,
    }

    /// <summary>Move flags; the pairs Rapid/IsRapidMove, NoCutting/NoMaterialRemoval, NoCollisionChecking/NoCollisionCheck and StopForToolInspection/CallToolInspection are one value each.</summary>
    [Flags]
    public enum MoveFlags
    {
        None = 0,
        Rapid = 1 << 0,
        IsRapidMove = Rapid,
        CircularMove = 1 << 1,
        IsThreadMove = 1 << 2,
        NoMaterialRemoval = 1 << 3,
        NoCutting = NoMaterialRemoval,
        NoCollisionCheck = 1 << 4,
        NoCollisionChecking = NoCollisionCheck,
        CallToolInspection = 1 << 5,
        StopForToolInspection = CallToolInspection,
        SimulateMove = 1 << 6,
    }

    /// <summary>A move property shown as a move list column.</summary>
    public enum MoveProperty
    {
        Type,
        FeedRate,
        MoveLength,
        MachiningTime,
    }
}

namespace MeldeRix.Streaming.Model
{
    /// <summary>Progress data the host sends; hosts derive their own info from it.</summary>
    [Serializable]
    public class ProgressInfo
    {
    }

    /// <summary>What the host streams about a move; derived hosts add their own fields.</summary>
    [Serializable]
    public class MoveInfo
    {
        public MoveType type;

        /// <summary>Cutter compensation direction as the host numbers it.</summary>
        public int ccDir;

        public override string ToString() => string.Format("MoveType:{0} ccDir:{1}", type, ccDir);
    }

    /// <summary>Identifies an operation and, for a sub-operation, its index below that operation.</summary>
    [Serializable]
    public class OperationId : IEquatable<OperationId>
    {
        public OperationId(long id)
            : this(id, null)
        {
        }

        public OperationId(long id, int? subOperationIndex)
        {
            Id = id;
            SubOperationIndex = subOperationIndex;
        }

        public long Id { get; }
        public int? SubOperationIndex { get; }

        public bool IsSubOperation() => SubOperationIndex.HasValue;

        /// <summary>True for the same operation, whatever the sub-operation.</summary>
        public bool IsSameOperation(OperationId other) => other != null && other.Id == Id;

        /// <summary>True for the same operation and the same sub-operation (or both none).</summary>
        public bool IsSameSubOperation(OperationId other) => IsSameOperation(other) && other.SubOperationIndex == SubOperationIndex;

        public bool Equals(OperationId other) => IsSameSubOperation(other);
        public override bool Equals(object obj) => Equals(obj as OperationId);
        public override int GetHashCode() => Id.GetHashCode() ^ (SubOperationIndex ?? -1).GetHashCode() * 397;
        public override string ToString() => SubOperationIndex.HasValue ? string.Format("{0}_{1}", Id, SubOperationIndex.Value) : Id.ToString();
    }

    /// <summary>What the host streams about an operation; derived hosts add their own fields.</summary>
    [Serializable]
    public class OperationInfo
    {
        public int OperationNo;
        public OperationId OperationId;
        public DateTime lastModificationTime;
        public float toolCenterCompOffset;
        public float XYWireHeight;
        public float UVWireHeight;

        public override string ToString() => string.Format("ID:{0}", OperationNo);
    }

    /// <summary>Tool change at the start of an operation.</summary>
    [Serializable]
    public class ToolChangeInfo
    {
        public bool ToolChangeState { get; set; }
        public TimeSpan ToolChangeDelay { get; set; }
    }

    /// <summary>What the host streams about a tool; derived hosts add their own fields.</summary>
    [Serializable]
    public class ToolInfo
    {
        public int ToolNumber;
        public float Diameter;
        public UBVSToolType ToolType = UBVSToolType.Milling;
        public AggregateToolTypes AggregateToolType = AggregateToolTypes.Regular;

        /// <summary>Index of the drill within a block drill.</summary>
        public int DrillIndex;

        public Point3d<float> ToolpathRenderingOffset = new Point3d<float>(0, 0, 0);
        public Serializable<Contour2df> HolderProfile;
        public Color HolderColor;

        /// <summary>Same number, kind, drill index and diameter.</summary>
        public virtual bool IsTheSameTool(ToolInfo t1)
        {
            return t1 != null
                && t1.ToolNumber == ToolNumber
                && t1.AggregateToolType == AggregateToolType
                && t1.DrillIndex == DrillIndex
                && t1.Diameter == Diameter;
        }

        public virtual bool HasNumber(int newToolNumber) => ToolNumber == newToolNumber;

        public override string ToString() => string.Format("ID={0}", ToolNumber);
    }

    /// <summary>Tool state of a verify move. Positions and directions are in world coordinates.</summary>
    [Serializable]
    public class CNCData
    {
        public Vectorf Position { get; set; } = new Vectorf(0, 0, 0);

        /// <summary>Tool axis (for a wire, from the lower to the upper guide).</summary>
        public Vectorf Orientation { get; set; } = new Vectorf(0, 0, 1);

        public Optional<Vectorf> ToolContactPoint { get; set; } = Optional.None<Vectorf>();

        /// <summary>Upper wire guide position of a wire move.</summary>
        public Optional<Vectorf> WireUpperPosition { get; set; } = Optional.None<Vectorf>();

        /// <summary>Arc centre of a circular move.</summary>
        public Vectorf ArcCenter { get; set; } = new Vectorf(0, 0, 0);

        /// <summary>Arc axis of a circular move; the arc runs counter-clockwise about it.</summary>
        public Vectorf ArcNormal { get; set; } = new Vectorf(0, 0, 1);

        /// <summary>Feed in length units per minute.</summary>
        public float FeedRate { get; set; }

        /// <summary>Wire tilt (B axis) angle.</summary>
        public float ToolAngle { get; set; }

        public bool NoCuttingOrCC { get; set; }

        public CNCData Clone() => (CNCData)MemberwiseClone();
    }

    /// <summary>Rotary axis state of a verify move.</summary>
    [Serializable]
    public class RotaryData
    {
        public Vectorf Axis { get; set; } = new Vectorf(1, 0, 0);
        public float Angle { get; set; }
    }

    /// <summary>Data of a verify move.</summary>
    [Serializable]
    public class VerifyMoveData
    {
        public CNCData CNCData { get; set; } = new CNCData();
        public Optional<RotaryData> RotaryData { get; set; } = Optional.None<RotaryData>();

        public VerifyMoveData Clone()
        {
            var clone = (VerifyMoveData)MemberwiseClone();
            clone.CNCData = CNCData?.Clone();
            return clone;
        }
    }

    /// <summary>A named axis value.</summary>
    [Serializable]
    public class AxisValue
    {
        public AxisValue()
        {
        }

        public AxisValue(string name, float value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public float Value { get; set; }

        public override string ToString() => string.Format("({0}={1})", Name, Value);
    }

    public enum ClampState
    {
        Open,
        Closed,
    }

    /// <summary>Opens or closes the jaws of a spindle subtree.</summary>
    [Serializable]
    public class ClampCommand
    {
        public string SpindleSubtree { get; set; }
        public List<AxisValue> JawPositions { get; set; } = new List<AxisValue>();
        public ClampState State { get; set; }
    }

    /// <summary>Moves a stock from one node to another.</summary>
    [Serializable]
    public class StockTransferCommand
    {
        public string Source { get; set; }
        public string Target { get; set; }
    }

    /// <summary>Rotary axes that take the shortest way.</summary>
    [Serializable]
    public class ShortestPathRotationCommand
    {
        public List<string> RotationAxis { get; set; } = new List<string>();
    }

    public enum KindOfIgnorance
    {
        Collision,
        Proximity,
        CollisionAndProximity,
    }

    /// <summary>A pair of objects whose collisions (or proximities) are ignored.</summary>
    [Serializable]
    public class PairAndKindOfIgnorance
    {
        public KindOfIgnorance Kind { get; set; }
        public string ObjectNameOne { get; set; }
        public string ObjectNameTwo { get; set; }
    }

    /// <summary>Couples a translation axis to a spindle axis for thread cutting.</summary>
    [Serializable]
    public class ThreadCommand
    {
        public float Offset { get; set; }
        public float Pitch { get; set; }
        public string ThreadSpindleAxis { get; set; }
        public string ThreadTranslationAxis { get; set; }
    }

    /// <summary>Arc command of a posted move; carried through unchanged.</summary>
    [Serializable]
    public class ArcCommand
    {
    }

    /// <summary>Additive (material deposition) command of a posted move; carried through unchanged.</summary>
    [Serializable]
    public class AdditiveCommand
    {
    }

    /// <summary>RTCP (tool centre point) state of a posted move.</summary>
    [Serializable]
    public class RtcpInfo
    {
        public Optional<bool> RtcpState { get; set; } = Optional.None<bool>();
        public bool RespectRTCPOnDuringRapidMoves { get; set; }
        public bool InfiniteLengthAndAngleChangeLimits { get; set; }
    }

    /// <summary>Move list column of one move property.</summary>
    [Serializable]
    public class MovePropertyColumnId : IColumnId, IEquatable<MovePropertyColumnId>
    {
        public MovePropertyColumnId(MoveProperty property)
        {
            Property = property;
        }

        public MoveProperty Property { get; }

        public bool Equals(MovePropertyColumnId other) => other != null && other.Property == Property;
        public override bool Equals(object obj) => Equals(obj as MovePropertyColumnId);
        public override int GetHashCode() => Property.GetHashCode();
        public override string ToString() => Property.ToString();
    }
}

namespace MeldeRix
{
    /// <summary>Identifies a move list column.</summary>
    public interface IColumnId
    {
    }

    /// <summary>Lathe components that carry a position (and a mesh, for stocks, fixtures and workpieces).</summary>
    public enum LatheComponents
    {
        Stock,
        Workpiece,
        Fixture,
        LeftChuck,
        RightChuck,
        TailStock,
    }

    /// <summary>Which side of a lathe cut-off is kept.</summary>
    public enum LatheCutOffKeepPartStock
    {
        KeepPart,
        KeepStock,
        KeepBoth,
    }

    /// <summary>Whether the stock spins during an operation; D lets the verifier decide.</summary>
    public enum VerifierStockSpindleMode
    {
        Unknown,
        Spinning,
        NotSpinning,
        D,
    }

    /// <summary>Kind of a tool; Wire and WireEDM are one value.</summary>
    public enum UBVSToolType
    {
        Milling,
        Lathe,
        Wire,
        WireEDM = Wire,
    }

    public enum AggregateToolTypes
    {
        Regular,
        BlockDrill,
    }

    /// <summary>Build information of the host's post engine.</summary>
    [Serializable]
    public class EpeInfo
    {
        public string BuildDate = "";
    }

    /// <summary>A stream (arm or turret) of a multi-stream machine.</summary>
    [Serializable]
    public class StreamInfo
    {
        public string Name { get; set; }
    }

    /// <summary>Line width and colour of a toolpath line.</summary>
    [Serializable]
    public class LineDisplayAttributes
    {
        public int LineWidth { get; set; }
        public Color Color { get; set; }
    }

    /// <summary>How moves of one move type are displayed.</summary>
    [Serializable]
    public class MoveTypeAttributes
    {
        public bool IsEnabled { get; set; }
        public LineDisplayAttributes LineDisplayAttributes { get; set; } = new LineDisplayAttributes();
    }

    /// <summary>An inclusive range.</summary>
    [Serializable]
    public class Range<T>
    {
        public Range(T minimum, T maximum)
        {
            Minimum = minimum;
            Maximum = maximum;
        }

        public T Minimum { get; set; }
        public T Maximum { get; set; }

        public override string ToString() => string.Format("{0}-{1}", Minimum, Maximum);
    }

    /// <summary>A gouge or excess found by the verifier.</summary>
    [Serializable]
    public class GougeReport
    {
        public Vectorf Position { get; set; }
        public float GougeSize { get; set; }
        public int BlockNumber { get; set; }
        public string BlockDescription { get; set; }
        public int ToolNumber { get; set; }
        public int MoveId { get; set; }
    }


    /// <summary>Tool geometry as the host streams it.</summary>
    [Serializable]
    public class Tool
    {
        public Tool()
        {
        }

        public Tool(Unit units)
        {
            Units = units;
        }

        public Unit Units { get; set; }
    }

    /// <summary>Holder geometry as the host streams it.</summary>
    [Serializable]
    public class ToolHolder
    {
        public ToolHolder()
        {
        }

        public ToolHolder(Unit units)
        {
            Units = units;
        }

        public Unit Units { get; set; }
    }

    /// <summary>A tool assembled from positioned parts.</summary>
    [Serializable]
    public class GenericTool : Tool
    {
        public GenericTool(HolderPositionedPart[] holders, ArborPositionedPart[] arbors, NonCuttingPositionedPart[] nonCuttingParts, CuttingPositionedPart[] cuttingParts, Unit units)
            : base(units)
        {
            Holders = holders ?? new HolderPositionedPart[0];
            Arbors = arbors ?? new ArborPositionedPart[0];
            NonCuttingParts = nonCuttingParts ?? new NonCuttingPositionedPart[0];
            CuttingParts = cuttingParts ?? new CuttingPositionedPart[0];
        }

        public IReadOnlyList<HolderPositionedPart> Holders { get; }
        public IReadOnlyList<ArborPositionedPart> Arbors { get; }
        public IReadOnlyList<NonCuttingPositionedPart> NonCuttingParts { get; }
        public IReadOnlyList<CuttingPositionedPart> CuttingParts { get; }

        [Serializable]
        public abstract class PositionedPart
        {
            /// <summary>Offset of the part along the tool axis.</summary>
            public float ZOffset { get; set; }
        }

        [Serializable]
        public class HolderPositionedPart : PositionedPart
        {
            public HolderPositionedPart(ToolHolder holder)
            {
                Holder = holder;
            }

            public ToolHolder Holder { get; }
        }

        [Serializable]
        public class ArborPositionedPart : PositionedPart
        {
        }

        [Serializable]
        public class NonCuttingPositionedPart : PositionedPart
        {
        }

        [Serializable]
        public class CuttingPositionedPart : PositionedPart
        {
        }
    }

    /// <summary>One drill of a block drill.</summary>
    public class BlockDrillTool
    {
        public BlockDrillTool(Tool tool, ToolInfo toolInfo)
        {
            Tool = tool;
            ToolInfo = toolInfo;
        }

        public Tool Tool { get; }
        public ToolInfo ToolInfo { get; }
    }

    /// <summary>A tool with its id and information.</summary>
    public interface ITool
    {
        int ToolId { get; }
        ToolInfo ToolInfo { get; }
    }

    /// <summary>A tool of the simulation: its geometry, the streamed information and what the viewer adds.</summary>
    public class ToolWithMetaData : ITool
    {
        private readonly Dictionary<int, BlockDrillTool> blockDrillTools = new Dictionary<int, BlockDrillTool>();

        public ToolWithMetaData(int toolId, Tool tool, ToolInfo toolInfo)
        {
            ToolId = toolId;
            aTool = tool;
            ToolInfo = toolInfo;
            Type = toolInfo != null ? toolInfo.ToolType : UBVSToolType.Milling;
        }

        /// <summary>A tool without geometry of its own (a block drill).</summary>
        public ToolWithMetaData(int toolId, ToolInfo toolInfo)
            : this(toolId, null, toolInfo)
        {
        }

        public int ToolId { get; }
        public ToolInfo ToolInfo { get; }

        /// <summary>The tool geometry; null for a block drill.</summary>
        public Tool aTool;

        /// <summary>Geometry shown instead of aTool, if the host sent one.</summary>
        public Optional<Tool> visual3DTool = Optional.None<Tool>();

        public UBVSToolType Type { get; set; }
        public Tool HolderTool { get; set; }
        public bool UseWireLowerHolder { get; set; }
        public float DisabledDrillZOffset { get; set; }
        public float BlockDrillHolderZOffset { get; set; }
        public Tool BlockDrillHolder { get; set; }
        public string StreamName { get; set; }

        public float ToolDiameter => ToolInfo != null ? ToolInfo.Diameter : 0;

        public IReadOnlyDictionary<int, BlockDrillTool> BlockDrillTools => blockDrillTools;

        /// <summary>Adds (or replaces) the drill at drillIndex.</summary>
        public void AddBlockDrillTool(int drillIndex, BlockDrillTool tool)
        {
            blockDrillTools[drillIndex] = tool;
        }

        public override string ToString() => string.Format("Tool {0} ({1})", ToolId, ToolInfo);
    }

    public static class ToolUtils
    {
        /// <summary>
        /// The collision checker needs the tool radius to exceed both the profile tolerance and
        /// the collision tolerance. Tools without a diameter are not checked.
        /// </summary>
        public static bool ValidateToolForCollisionChecker(ToolWithMetaData tool, double toolProfileTolerance, double collisionTolerance)
        {
            if (tool == null)
            {
                return true;
            }
            double radius = tool.ToolDiameter / 2.0;
            if (radius <= 0)
            {
                return true;
            }
            return toolProfileTolerance < radius && collisionTolerance < radius;
        }
    }

    /// <summary>A tool of a machine operation and the stock it works on.</summary>
    public class ToolJob
    {
        public ToolWithMetaData Tool { get; set; }
        public Optional<string> TargetStockId { get; set; } = Optional.None<string>();

        public override string ToString() => string.Format("{0} -> {1}", Tool, TargetStockId.HasValue ? TargetStockId.Value : "-");
    }

    /// <summary>Which tool (by number) is mounted on which tool node, and the stock it works on.</summary>
    [Serializable]
    public class ToolJobInfo
    {
        public string ToolNodeName { get; set; }
        public int ToolNumber { get; set; }
        public string TargetStockName { get; set; }
    }

    /// <summary>Colour index of a tool.</summary>
    public class ToolColorInfo
    {
        public ToolColorInfo(int toolId, int colorIndex)
        {
            ToolId = toolId;
            ColorIndex = colorIndex;
        }

        public int ToolId { get; }
        public int ColorIndex { get; }
    }

    /// <summary>Key of a machine toolpath: a stock and a tool.</summary>
    [Serializable]
    public struct ToolStockPair : IEquatable<ToolStockPair>
    {
        public ToolStockPair(StockId stockId, string stockName, int toolId)
        {
            StockId = stockId;
            StockName = stockName;
            ToolId = toolId;
        }

        public StockId StockId { get; }
        public string StockName { get; }
        public int ToolId { get; }

        public bool Equals(ToolStockPair other) => StockId.Equals(other.StockId) && string.Equals(StockName, other.StockName) && ToolId == other.ToolId;
        public override bool Equals(object obj) => obj is ToolStockPair other && Equals(other);
        public override int GetHashCode() => (StockId.GetHashCode() * 397) ^ (StockName?.GetHashCode() ?? 0) ^ (ToolId * 7919);
        public override string ToString() => string.Format("{0}/{1}/{2}", StockId, StockName, ToolId);
    }


    /// <summary>Information the post adds to a posted move.</summary>
    [Serializable]
    public class PostedMoveInfo
    {
        public Optional<RtcpInfo> RtcpInfo { get; set; } = Optional.None<RtcpInfo>();
    }

    /// <summary>Start and stop marks of an externally posted move.</summary>
    [Serializable]
    public class ExtMoveAttributes
    {
        public bool Start { get; set; }
        public bool Stop { get; set; }
    }

    /// <summary>Machine commands that come with a posted or IOF move.</summary>
    [Serializable]
    public class IOFMoveAttributes
    {
        public List<ClampCommand> ClampCommands { get; set; } = new List<ClampCommand>();
        public Optional<StockTransferCommand> StockTransferCommand { get; set; } = Optional.None<StockTransferCommand>();
        public List<string> UncheckedAxes { get; set; } = new List<string>();
        public List<string> AxesWithDisabledWarnings { get; set; } = new List<string>();
        public List<string> RapidSpindleAxes { get; set; } = new List<string>();
        public List<int> RapidStreams { get; set; } = new List<int>();
        public List<ShortestPathRotationCommand> ShortestPathRotationCommands { get; set; } = new List<ShortestPathRotationCommand>();
        public List<PairAndKindOfIgnorance> IgnoredCollisionPairsCommands { get; set; } = new List<PairAndKindOfIgnorance>();
        public List<ThreadCommand> ThreadCommands { get; set; } = new List<ThreadCommand>();
        public List<ArcCommand> ArcCommands { get; set; } = new List<ArcCommand>();
        public List<AdditiveCommand> AdditiveCommands { get; set; } = new List<AdditiveCommand>();
    }

    /// <summary>One step of a machine move: the axis values it reaches and how long it takes.</summary>
    [Serializable]
    public class MachineMoveSegment
    {
        public MachineMoveSegment()
        {
        }

        public MachineMoveSegment(List<AxisValue> axisValues, TimeSpan duration, float maxLength)
        {
            AxisValues = axisValues ?? new List<AxisValue>();
            Duration = duration;
            MaxLength = maxLength;
        }

        public List<AxisValue> AxisValues { get; set; } = new List<AxisValue>();
        public TimeSpan Duration { get; set; }
        public float MaxLength { get; set; }
    }


    public interface IMove
    {
        MoveInfo MoveInfo { get; }
        MoveFlags Flags { get; }
    }

    /// <summary>Base of verify and machine moves. The flags also get Rapid, CircularMove or IsThreadMove from the move type.</summary>
    public abstract class Move : IMove
    {
        protected Move(MoveInfo moveInfo, MoveFlags flags)
        {
            MoveInfo = moveInfo;
            Flags = flags | FlagsOf(moveInfo);
        }

        /// <summary>The streamed move information, or null.</summary>
        public MoveInfo MoveInfo { get; }

        public MoveFlags Flags { get; }

        private static MoveFlags FlagsOf(MoveInfo moveInfo)
        {
            switch (moveInfo?.type)
            {
                case MoveType.Rapid:
                    return MoveFlags.Rapid;
                case MoveType.Arc:
                    return MoveFlags.CircularMove;
                case MoveType.Thread:
                    return MoveFlags.IsThreadMove;
                default:
                    return MoveFlags.None;
            }
        }
    }

    /// <summary>A toolpath move with its lathe component positions.</summary>
    public class VerifyMove : Move
    {
        public VerifyMove(Optional<MoveInfo> moveInfo, MoveFlags flags, Optional<VerifyMoveData> moveData, IDictionary<LatheComponents, TransformationMatrixManaged> machinePosition)
            : base(moveInfo.HasValue ? moveInfo.Value : null, flags)
        {
            MoveInfo = moveInfo;
            MoveData = moveData;
            MachinePosition = machinePosition;
        }

        public new Optional<MoveInfo> MoveInfo { get; }
        public Optional<VerifyMoveData> MoveData { get; }

        /// <summary>Position of each lathe component; shared by the moves streamed between two component moves.</summary>
        public IDictionary<LatheComponents, TransformationMatrixManaged> MachinePosition { get; }

        public TransformationMatrixManaged LatheMatrix { get; set; }

        /// <summary>World to work coordinate system.</summary>
        public TransformationMatrixManaged WCSMatrix { get; set; }

        public bool UseCenterPoint { get; set; }
        public bool IsRightClampEngaged { get; set; }
        public bool IsLeftClampEngaged { get; set; }
        public List<int> ActiveBlockDrills { get; set; } = new List<int>();
        public bool PerformClampCheck { get; set; }
        public bool PerformCutoffCheck { get; set; }
        public LatheCutOffKeepPartStock CutoffStrategy { get; set; }

        /// <summary>Tool position in world coordinates; the upper wire guide if asked for and known.</summary>
        public Vectorf GetPosition(bool upperWireHolder)
        {
            var data = RequireData();
            return upperWireHolder && data.WireUpperPosition.HasValue ? data.WireUpperPosition.Value : data.Position;
        }

        /// <summary>Tool axis in world coordinates.</summary>
        public Vectorf GetOrientation(bool upperWireHolder)
        {
            return RequireData().Orientation;
        }

        /// <summary>Position of the component at this move; identity if none is known.</summary>
        public TransformationMatrixManaged GetGlobalTransform(LatheComponents component)
        {
            if (MachinePosition != null && MachinePosition.TryGetValue(component, out var matrix) && matrix != null)
            {
                return matrix;
            }
            return new TransformationMatrixManaged();
        }

        /// <summary>This move with other move data (for interpolated moves).</summary>
        public VerifyMove WithMoveData(VerifyMoveData moveData)
        {
            return new VerifyMove(MoveInfo, Flags, Optional.Some(moveData), MachinePosition)
            {
                LatheMatrix = LatheMatrix,
                WCSMatrix = WCSMatrix,
                UseCenterPoint = UseCenterPoint,
                IsRightClampEngaged = IsRightClampEngaged,
                IsLeftClampEngaged = IsLeftClampEngaged,
                ActiveBlockDrills = ActiveBlockDrills,
                CutoffStrategy = CutoffStrategy,
            };
        }

        private CNCData RequireData()
        {
            if (!MoveData.HasValue || MoveData.Value.CNCData == null)
            {
                throw new InvalidOperationException("The move has no move data.");
            }
            return MoveData.Value.CNCData;
        }
    }

    /// <summary>A machine move: the axis values of its segments and the machine commands that come with it.</summary>
    public class MachineMove : Move
    {
        private MachineMove(MoveInfo moveInfo, List<MachineMoveSegment> segments, MoveFlags flags, Optional<int> verifyMoveIdx, PostedMoveInfo postedMoveInfo, ExtMoveAttributes extMoveAttributes)
            : base(moveInfo, flags)
        {
            Segments = segments ?? new List<MachineMoveSegment>();
            VerifyMoveIdx = verifyMoveIdx;
            PostedMoveInfo = postedMoveInfo != null ? Optional.Some(postedMoveInfo) : Optional.None<PostedMoveInfo>();
            ExtMoveAttributes = extMoveAttributes;
        }

        /// <summary>A move posted by an external post: it belongs to no verify move.</summary>
        public static MachineMove CreateForExternalPosting(List<MachineMoveSegment> segments, MoveFlags flags, PostedMoveInfo postedMoveInfo, ExtMoveAttributes extMoveAttributes)
        {
            return new MachineMove(null, segments, flags, Optional.None<int>(), postedMoveInfo, extMoveAttributes);
        }

        /// <summary>A move posted from the verify move at verifyMoveIdx of the matching verify operation.</summary>
        public static MachineMove CreateForInternalPosting(MoveInfo moveInfo, List<MachineMoveSegment> segments, MoveFlags flags, int verifyMoveIdx, PostedMoveInfo postedMoveInfo, ExtMoveAttributes extMoveAttributes)
        {
            return new MachineMove(moveInfo, segments, flags, Optional.Some(verifyMoveIdx), postedMoveInfo, extMoveAttributes);
        }

        public static MachineMove CreateForIOF(MoveInfo moveInfo, List<MachineMoveSegment> segments, MoveFlags flags)
        {
            return new MachineMove(moveInfo, segments, flags, Optional.None<int>(), null, null);
        }

        public List<MachineMoveSegment> Segments { get; }

        /// <summary>Index of the verify move this move was posted from.</summary>
        public Optional<int> VerifyMoveIdx { get; }

        public Optional<PostedMoveInfo> PostedMoveInfo { get; }
        public ExtMoveAttributes ExtMoveAttributes { get; }

        public List<ClampCommand> ClampCommands { get; set; } = new List<ClampCommand>();
        public Optional<StockTransferCommand> StockTransferCommand { get; set; } = Optional.None<StockTransferCommand>();
        public List<string> UncheckedAxes { get; set; } = new List<string>();
        public List<string> AxesWithDisabledWarnings { get; set; } = new List<string>();
        public List<string> RapidSpindleAxes { get; set; } = new List<string>();
        public List<int> RapidStreams { get; set; } = new List<int>();
        public List<ShortestPathRotationCommand> ShortestPathRotationCommands { get; set; } = new List<ShortestPathRotationCommand>();
        public List<PairAndKindOfIgnorance> IgnoredCollisionPairsCommands { get; set; } = new List<PairAndKindOfIgnorance>();
        public List<ThreadCommand> ThreadCommands { get; set; } = new List<ThreadCommand>();
        public List<ArcCommand> ArcCommands { get; set; } = new List<ArcCommand>();
        public List<AdditiveCommand> AdditiveCommands { get; set; } = new List<AdditiveCommand>();
    }


    public interface IOperation<out TMove> : IReadOnlyList<TMove>
        where TMove : IMove
    {
        OperationInfo OperationInfo { get; }
        Optional<ITool> Tool { get; }
        Optional<TransformationMatrixManaged> WCSMatrix { get; }
        Optional<string> TransformViewName { get; }
        bool IsComplete { get; }
        IEnumerable<ITool> GetTools();
    }

    /// <summary>An operation: its information, tool and moves. Moves are added while it is streamed; readers may read concurrently.</summary>
    public abstract class Operation<TMove> : IOperation<TMove>, IDisposable
        where TMove : IMove
    {
        /// <summary>The moves of the operation.</summary>
        public readonly MotionStore _motions = new MotionStore();

        private volatile bool isComplete;

        protected Operation(OperationInfo operationInfo, Optional<ToolWithMetaData> tool, Optional<ToolChangeInfo> toolChange)
        {
            OperationInfo = operationInfo;
            Tool = tool;
            ToolChange = toolChange;
        }

        public OperationInfo OperationInfo { get; }
        public Optional<ToolWithMetaData> Tool { get; }
        public Optional<ToolChangeInfo> ToolChange { get; }
        public Optional<TransformationMatrixManaged> WCSMatrix { get; set; } = Optional.None<TransformationMatrixManaged>();
        public Optional<string> TransformViewName { get; set; } = Optional.None<string>();

        /// <summary>True once Complete was called: no more moves follow.</summary>
        public bool IsComplete => isComplete;

        public int Count => _motions.Selection.Count;

        public TMove this[int index] => _motions.Selection[index];

        Optional<ITool> IOperation<TMove>.Tool => Tool.HasValue ? Optional.Some<ITool>(Tool.Value) : Optional.None<ITool>();

        public void AddMove(TMove move)
        {
            _motions.Add(move);
        }

        public void Complete()
        {
            isComplete = true;
        }

        /// <summary>The tools the operation uses.</summary>
        public virtual IEnumerable<ITool> GetTools()
        {
            if (Tool.HasValue)
            {
                yield return Tool.Value;
            }
        }

        public IEnumerator<TMove> GetEnumerator() => _motions.Selection.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Releases the moves.</summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _motions.Clear();
            }
        }

        public override string ToString() => string.Format("{0} ({1} moves)", OperationInfo, Count);

        /// <summary>Thread-safe move store; Selection is the (live) list of moves.</summary>
        public sealed class MotionStore : IReadOnlyList<TMove>
        {
            private readonly List<TMove> moves = new List<TMove>();

            public IReadOnlyList<TMove> Selection => this;

            public int Count
            {
                get
                {
                    lock (moves)
                    {
                        return moves.Count;
                    }
                }
            }

            public TMove this[int index]
            {
                get
                {
                    lock (moves)
                    {
                        return moves[index];
                    }
                }
            }

            internal void Add(TMove move)
            {
                lock (moves)
                {
                    moves.Add(move);
                }
            }

            internal void Clear()
            {
                lock (moves)
                {
                    moves.Clear();
                }
            }

            /// <summary>Enumerates the moves present when enumeration starts.</summary>
            public IEnumerator<TMove> GetEnumerator()
            {
                TMove[] snapshot;
                lock (moves)
                {
                    snapshot = moves.ToArray();
                }
                return ((IEnumerable<TMove>)snapshot).GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }

    /// <summary>A toolpath operation.</summary>
    public class VerifyOperation : Operation<VerifyMove>
    {
        public VerifyOperation(OperationInfo operationInfo, Optional<ToolWithMetaData> tool, Optional<ToolChangeInfo> toolChange)
            : base(operationInfo, tool, toolChange)
        {
        }

        public VerifierStockSpindleMode StockSpindleMode { get; set; } = VerifierStockSpindleMode.Unknown;

        /// <summary>Meshes that replace component meshes from this operation on.</summary>
        public Dictionary<LatheComponents, Meshf> MeshReplacements { get; set; } = new Dictionary<LatheComponents, Meshf>();
    }

    /// <summary>A machine simulation (or IOF) operation: tool jobs by tool node, mounts, transforms and spindle modes.</summary>
    public class MachineOperation : Operation<MachineMove>
    {
        public MachineOperation(OperationInfo operationInfo, Optional<MachType> machType, Optional<List<string>> moveCommentHeaders, Dictionary<string, ToolJob> tools, Optional<ToolChangeInfo> toolChange, Dictionary<string, Meshf> meshReplacements)
            : base(operationInfo, FirstTool(tools), toolChange)
        {
            MachType = machType;
            MoveCommentHeaders = moveCommentHeaders;
            Tools = tools ?? new Dictionary<string, ToolJob>();
            MeshReplacements = meshReplacements ?? new Dictionary<string, Meshf>();
        }

        public Optional<MachType> MachType { get; }
        public Optional<List<string>> MoveCommentHeaders { get; }

        /// <summary>Tool jobs by tool node name.</summary>
        public Dictionary<string, ToolJob> Tools { get; }

        /// <summary>Meshes by node name that replace the machine's meshes from this operation on.</summary>
        public Dictionary<string, Meshf> MeshReplacements { get; }

        /// <summary>Mounting entity name to target node name.</summary>
        public Dictionary<string, string> Mounts { get; set; } = new Dictionary<string, string>();

        /// <summary>Node name to the base matrix it takes during this operation.</summary>
        public Dictionary<string, TransformationMatrixManaged> Transforms { get; set; } = new Dictionary<string, TransformationMatrixManaged>();

        /// <summary>Spindle modes by spindle node name; may be null.</summary>
        public Dictionary<string, SpindleMode> SpindleModes { get; set; }

        public override IEnumerable<ITool> GetTools()
        {
            return Tools.Values.Where(job => job?.Tool != null).Select(job => job.Tool).Distinct().Cast<ITool>().ToList();
        }

        private static Optional<ToolWithMetaData> FirstTool(Dictionary<string, ToolJob> tools)
        {
            var first = tools?.Values.FirstOrDefault(job => job?.Tool != null);
            return first != null ? Optional.Some(first.Tool) : Optional.None<ToolWithMetaData>();
        }
    }

    public interface IOperationList<out TOperation, out TMove> : IReadOnlyList<TOperation>
        where TOperation : IOperation<TMove>
        where TMove : IMove
    {
        /// <summary>Number of moves of all operations.</summary>
        int NumMoves { get; }

        /// <summary>True once Complete was called: no more operations follow.</summary>
        bool IsComplete { get; }

        /// <summary>Colour index by tool id: one index per distinct tool, in order of appearance; ids of the same tool share it.</summary>
        IReadOnlyDictionary<int, int> ToolColorIndex { get; }

        /// <summary>Colour index by WCS matrix: one index per distinct matrix, in order of appearance.</summary>
        IReadOnlyDictionary<TransformationMatrixManaged, int> WCSColorIndex { get; }

        TMove GetMove(SimulationPosition position);

        /// <summary>Index of a move counted over all operations.</summary>
        int GetGlobalMoveIndex(int operationIndex, int moveIndex);

        /// <summary>Operation and move of a move index counted over all operations.</summary>
        (int OperationIndex, int MoveIndex) GetOperationAndMoveIndex(int globalMoveIndex);
    }

    /// <summary>The operations of a simulation. Operations are added while streaming; readers may read concurrently.</summary>
    public class OperationList<TOperation, TMove> : IOperationList<TOperation, TMove>
        where TOperation : IOperation<TMove>
        where TMove : IMove
    {
        private readonly List<TOperation> operations = new List<TOperation>();
        private readonly List<KeyValuePair<ToolInfo, int>> distinctTools = new List<KeyValuePair<ToolInfo, int>>();
        private Dictionary<int, int> toolColorIndex = new Dictionary<int, int>();
        private Dictionary<TransformationMatrixManaged, int> wcsColorIndex = new Dictionary<TransformationMatrixManaged, int>();
        private volatile bool isComplete;

        public int Count
        {
            get
            {
                lock (operations)
                {
                    return operations.Count;
                }
            }
        }

        public TOperation this[int index]
        {
            get
            {
                lock (operations)
                {
                    return operations[index];
                }
            }
        }

        /// <summary>The last operation; throws when there is none.</summary>
        public TOperation Last
        {
            get
            {
                lock (operations)
                {
                    if (operations.Count == 0)
                    {
                        throw new InvalidOperationException("The operation list is empty.");
                    }
                    return operations[operations.Count - 1];
                }
            }
        }

        public int NumMoves => Snapshot().Sum(operation => operation.Count);

        public bool IsComplete => isComplete;

        public IReadOnlyDictionary<int, int> ToolColorIndex => toolColorIndex;

        public IReadOnlyDictionary<TransformationMatrixManaged, int> WCSColorIndex => wcsColorIndex;

        public void AddOperation(TOperation operation)
        {
            lock (operations)
            {
                operations.Add(operation);
                AddColorIndices(operation);
            }
        }

        public void Complete()
        {
            isComplete = true;
        }

        /// <summary>Reopens a completed list for more operations.</summary>
        public void Incopmlete()
        {
            isComplete = false;
        }

        public TMove GetMove(SimulationPosition position)
        {
            return this[position.OperationIndex][position.MoveIndex];
        }

        public int GetGlobalMoveIndex(int operationIndex, int moveIndex)
        {
            var snapshot = Snapshot();
            if (operationIndex < 0 || operationIndex >= snapshot.Length || moveIndex < 0 || moveIndex >= snapshot[operationIndex].Count)
            {
                throw new ArgumentOutOfRangeException(nameof(moveIndex));
            }
            int index = moveIndex;
            for (int i = 0; i < operationIndex; ++i)
            {
                index += snapshot[i].Count;
            }
            return index;
        }

        public (int OperationIndex, int MoveIndex) GetOperationAndMoveIndex(int globalMoveIndex)
        {
            if (globalMoveIndex >= 0)
            {
                int remaining = globalMoveIndex;
                var snapshot = Snapshot();
                for (int i = 0; i < snapshot.Length; ++i)
                {
                    int count = snapshot[i].Count;
                    if (remaining < count)
                    {
                        return (i, remaining);
                    }
                    remaining -= count;
                }
            }
            throw new ArgumentOutOfRangeException(nameof(globalMoveIndex));
        }

        /// <summary>Enumerates the operations present when enumeration starts.</summary>
        public IEnumerator<TOperation> GetEnumerator() => ((IEnumerable<TOperation>)Snapshot()).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private TOperation[] Snapshot()
        {
            lock (operations)
            {
                return operations.ToArray();
            }
        }

        // Readers get the dictionaries without a lock, so each change builds new ones.
        private void AddColorIndices(TOperation operation)
        {
            var tools = operation.GetTools().Where(tool => tool != null && !toolColorIndex.ContainsKey(tool.ToolId)).ToList();
            if (tools.Count > 0)
            {
                var newToolColorIndex = new Dictionary<int, int>(toolColorIndex);
                foreach (var tool in tools)
                {
                    if (newToolColorIndex.ContainsKey(tool.ToolId))
                    {
                        continue;
                    }
                    var same = distinctTools.FindIndex(entry => tool.ToolInfo != null && tool.ToolInfo.IsTheSameTool(entry.Key));
                    int colorIndex;
                    if (same >= 0)
                    {
                        colorIndex = distinctTools[same].Value;
                    }
                    else
                    {
                        colorIndex = distinctTools.Count;
                        distinctTools.Add(new KeyValuePair<ToolInfo, int>(tool.ToolInfo, colorIndex));
                    }
                    newToolColorIndex[tool.ToolId] = colorIndex;
                }
                toolColorIndex = newToolColorIndex;
            }

            if (operation.WCSMatrix.HasValue && operation.WCSMatrix.Value != null && !wcsColorIndex.ContainsKey(operation.WCSMatrix.Value))
            {
                var matrix = new TransformationMatrixManaged(operation.WCSMatrix.Value);
                wcsColorIndex = new Dictionary<TransformationMatrixManaged, int>(wcsColorIndex) { { matrix, wcsColorIndex.Count } };
            }
        }
    }


    /// <summary>Moves between two verify moves: a straight line, or an arc (helix) for a circular move.</summary>
    public class VerifyMoveInterpolator
    {
        private const double Epsilon = 1e-9;

        private readonly VerifyMove from;
        private readonly VerifyMove to;
        private readonly bool sameMove;
        private readonly CNCData start;
        private readonly CNCData end;

        /// <param name="sameMove">True when from and to stand for the same position: nothing lies between them.</param>
        public VerifyMoveInterpolator(VerifyMove from, VerifyMove to, bool sameMove)
        {
            this.from = from ?? throw new ArgumentNullException(nameof(from));
            this.to = to ?? throw new ArgumentNullException(nameof(to));
            this.sameMove = sameMove;
            start = from.MoveData.HasValue ? from.MoveData.Value.CNCData : null;
            end = to.MoveData.HasValue ? to.MoveData.Value.CNCData : null;
        }

        private bool IsArc => !sameMove && start != null && end != null && to.Flags.HasFlag(MoveFlags.CircularMove) && Radius(start.Position) > Epsilon;

        /// <summary>Both moves have data, the same rotary axes in use and the same lathe mode.</summary>
        public bool IsKinematicallyCompatible()
        {
            return start != null && end != null
                && from.MoveData.Value.RotaryData.HasValue == to.MoveData.Value.RotaryData.HasValue
                && (from.LatheMatrix == null) == (to.LatheMatrix == null);
        }

        /// <summary>Segments needed so that no chord of the arc leaves it by more than tolerance; 1 for a line.</summary>
        public int GetNumArcSegments(float tolerance, bool useToolContactPoint)
        {
            if (!IsArc)
            {
                return 1;
            }
            var (a, b) = Ends(useToolContactPoint);
            double radius = Math.Max(Radius(a), Radius(b));
            double sweep = Sweep(a, b);
            if (tolerance <= 0 || radius <= Epsilon)
            {
                return Math.Max(1, (int)Math.Ceiling(sweep / (Math.PI / 2)));
            }
            double maxAngle = tolerance >= radius ? Math.PI : 2 * Math.Acos(1 - tolerance / radius);
            return Math.Max(1, (int)Math.Ceiling(sweep / maxAngle));
        }

        /// <summary>Steps of at most maxLength along the path; at least 1.</summary>
        public int GetNumInterpolationSteps(float maxLength, bool useToolContactPoint)
        {
            double length = GetLength(useToolContactPoint);
            if (maxLength <= 0 || length <= maxLength)
            {
                return 1;
            }
            return (int)Math.Ceiling(length / maxLength);
        }

        /// <summary>Path length from the first to the second move.</summary>
        public double GetLength(bool useToolContactPoint)
        {
            if (sameMove || start == null || end == null)
            {
                return 0;
            }
            var (a, b) = Ends(useToolContactPoint);
            if (!IsArc)
            {
                return (b - a).Length;
            }
            double sweep = Sweep(a, b);
            double radius = (Radius(a) + Radius(b)) / 2;
            double rise = Height(b) - Height(a);
            return Math.Sqrt(sweep * radius * sweep * radius + rise * rise);
        }

        /// <summary>numSteps moves at equal steps after the first move; the last is the second move itself.</summary>
        public IEnumerable<VerifyMove> GetInterpolatedMoves(int numSteps)
        {
            if (sameMove || numSteps <= 1)
            {
                yield return to;
                yield break;
            }
            for (int i = 1; i < numSteps; ++i)
            {
                yield return GetInterpolatedMove((float)i / numSteps);
            }
            yield return to;
        }

        /// <summary>The move at factor (0 the first move, 1 the second) along the path.</summary>
        public VerifyMove GetInterpolatedMove(float factor)
        {
            if (factor >= 1 || sameMove || start == null || end == null)
            {
                return to;
            }
            if (factor <= 0)
            {
                return to.WithMoveData(WithCNCData(to.MoveData.Value, start.Clone()));
            }
            var data = end.Clone();
            data.Position = PointAt(start.Position, end.Position, factor);
            data.Orientation = VectorMath.Normalize(VectorMath.Lerp(start.Orientation, end.Orientation, factor));
            if (start.ToolContactPoint.HasValue && end.ToolContactPoint.HasValue)
            {
                data.ToolContactPoint = Optional.Some(PointAt(start.ToolContactPoint.Value, end.ToolContactPoint.Value, factor));
            }
            if (start.WireUpperPosition.HasValue && end.WireUpperPosition.HasValue)
            {
                data.WireUpperPosition = Optional.Some(PointAt(start.WireUpperPosition.Value, end.WireUpperPosition.Value, factor));
            }
            data.FeedRate = end.FeedRate;
            data.ToolAngle = start.ToolAngle + (end.ToolAngle - start.ToolAngle) * factor;
            return to.WithMoveData(WithCNCData(to.MoveData.Value, data));
        }

        private static VerifyMoveData WithCNCData(VerifyMoveData moveData, CNCData data)
        {
            var clone = moveData.Clone();
            clone.CNCData = data;
            return clone;
        }

        private (Vectorf, Vectorf) Ends(bool useToolContactPoint)
        {
            if (useToolContactPoint && start.ToolContactPoint.HasValue && end.ToolContactPoint.HasValue)
            {
                return (start.ToolContactPoint.Value, end.ToolContactPoint.Value);
            }
            return (start.Position, end.Position);
        }

        private Vectorf PointAt(Vectorf a, Vectorf b, float factor)
        {
            if (!IsArc)
            {
                return VectorMath.Lerp(a, b, factor);
            }
            var normal = VectorMath.Normalize(end.ArcNormal);
            var ra = Radial(a);
            var rb = Radial(b);
            double sweep = Sweep(a, b);
            double radius = ra.Length + (rb.Length - ra.Length) * factor;
            var direction = VectorMath.Normalize(VectorMath.Rotate(ra, normal, sweep * factor));
            double height = Height(a) + (Height(b) - Height(a)) * factor;
            return end.ArcCenter + direction * (float)radius + normal * (float)height;
        }

        // Counter-clockwise angle about the arc normal from a to b, in (0, 2 pi]; equal ends make a full circle.
        private double Sweep(Vectorf a, Vectorf b)
        {
            var normal = VectorMath.Normalize(end.ArcNormal);
            var ra = Radial(a);
            var rb = Radial(b);
            double angle = Math.Atan2(VectorMath.Cross(ra, rb) * normal, ra * rb);
            if (angle <= 1e-6)
            {
                angle += 2 * Math.PI;
            }
            return angle;
        }

        private Vectorf Radial(Vectorf point)
        {
            var normal = VectorMath.Normalize(end.ArcNormal);
            var relative = point - end.ArcCenter;
            return relative - normal * (relative * normal);
        }

        private double Radius(Vectorf point) => Radial(point).Length;

        private double Height(Vectorf point) => (point - end.ArcCenter) * VectorMath.Normalize(end.ArcNormal);
    }

    /// <summary>Toolpath points, lengths and geometry of verify moves.</summary>
    public static class ToolpathGeometry
    {
        private const float GeometryArcTolerance = 0.001f;

        /// <summary>
        /// Tool position (world). For the upper wire guide without a streamed upper position,
        /// the lower position is carried along the wire axis by UVWireHeight - XYWireHeight.
        /// </summary>
        public static Vectorf GetPosition(VerifyMove move, OperationInfo operationInfo, bool isUpperWireHolder)
        {
            var data = move.MoveData.Value.CNCData;
            if (!isUpperWireHolder || data.WireUpperPosition.HasValue || operationInfo == null)
            {
                return move.GetPosition(isUpperWireHolder);
            }
            float height = operationInfo.UVWireHeight - operationInfo.XYWireHeight;
            var axis = data.Orientation;
            if (height == 0 || Math.Abs(axis.Z) < 1e-6f)
            {
                return data.Position;
            }
            return data.Position + axis * (height / axis.Z);
        }

        /// <summary>The tool contact point, or the position when the move has none.</summary>
        public static Vectorf GetToolContactPoint(VerifyMove move, OperationInfo operationInfo, bool isUpperWireHolder)
        {
            var data = move.MoveData.Value.CNCData;
            return data.ToolContactPoint.HasValue && !isUpperWireHolder ? data.ToolContactPoint.Value : GetPosition(move, operationInfo, isUpperWireHolder);
        }

        public static Vectorf GetOrientation(VerifyMove move, bool isUpperWireHolder)
        {
            return move.GetOrientation(isUpperWireHolder);
        }

        /// <summary>Path length from one move to the next (arc length for a circular move).</summary>
        public static double GetLength(VerifyMove from, VerifyMove to, OperationInfo operationInfo, bool isUpperWireHolder)
        {
            if (isUpperWireHolder || to.Flags.HasFlag(MoveFlags.CircularMove))
            {
                var interpolator = new VerifyMoveInterpolator(from, to, false);
                if (!isUpperWireHolder)
                {
                    return interpolator.GetLength(false);
                }
                double length = 0;
                var previous = GetPosition(from, operationInfo, true);
                foreach (var move in interpolator.GetInterpolatedMoves(interpolator.GetNumArcSegments(GeometryArcTolerance, false)))
                {
                    var point = GetPosition(move, operationInfo, true);
                    length += (point - previous).Length;
                    previous = point;
                }
                return length;
            }
            return (to.GetPosition(false) - from.GetPosition(false)).Length;
        }

        /// <summary>The path from one move to the next as a polyline.</summary>
        public static Geometry3d GetGeometry(VerifyMove from, VerifyMove to, OperationInfo operationInfo, bool isUpperWireHolder, bool isToolContactPoint)
        {
            var interpolator = new VerifyMoveInterpolator(from, to, false);
            var polyline = new Polyline3dd();
            foreach (var move in new[] { from }.Concat(interpolator.GetInterpolatedMoves(interpolator.GetNumArcSegments(GeometryArcTolerance, isToolContactPoint))))
            {
                var point = isToolContactPoint ? GetToolContactPoint(move, operationInfo, isUpperWireHolder) : GetPosition(move, operationInfo, isUpperWireHolder);
                polyline.AddPoint(new Point3d<double>(point.X, point.Y, point.Z));
            }
            return polyline;
        }
    }

    public static class VerifyMoveUtil
    {
        /// <summary>The move at the position; between two moves of an operation it is interpolated by the position's factor.</summary>
        public static VerifyMove GetMove(IOperationList<VerifyOperation, VerifyMove> operations, SimulationPosition simulationPosition)
        {
            var operation = operations[simulationPosition.OperationIndex];
            var move = operation[simulationPosition.MoveIndex];
            float factor = simulationPosition.InterpolationFactor;
            if (factor >= 1 || simulationPosition.MoveIndex == 0)
            {
                return move;
            }
            var previous = operation[simulationPosition.MoveIndex - 1];
            if (!previous.MoveData.HasValue || !move.MoveData.HasValue)
            {
                return move;
            }
            return new VerifyMoveInterpolator(previous, move, false).GetInterpolatedMove(factor);
        }

        /// <summary>Tool position in the work coordinate system of the move (or of the operation).</summary>
        public static Optional<Vectorf> GetPositionInWCS(VerifyOperation operation, VerifyMove move)
        {
            if (!move.MoveData.HasValue)
            {
                return Optional.None<Vectorf>();
            }
            var wcs = move.WCSMatrix ?? (operation != null && operation.WCSMatrix.HasValue ? operation.WCSMatrix.Value : null);
            var position = move.GetPosition(false);
            return Optional.Some(wcs != null ? VectorMath.TransformPoint(wcs, position) : position);
        }

        /// <summary>Tool axis in the work coordinate system of the move.</summary>
        public static Optional<Vectorf> GetOrientationInWCS(VerifyMove move)
        {
            if (!move.MoveData.HasValue)
            {
                return Optional.None<Vectorf>();
            }
            var orientation = move.GetOrientation(false);
            return Optional.Some(move.WCSMatrix != null ? VectorMath.TransformDirection(move.WCSMatrix, orientation) : orientation);
        }
    }

    /// <summary>Vector helpers; matrices act on column vectors with the translation in column 3.</summary>
    internal static class VectorMath
    {
        public static Vectorf Cross(Vectorf a, Vectorf b) => new Vectorf(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static Vectorf Normalize(Vectorf v)
        {
            float length = v.Length;
            return length > 0 ? v / length : v;
        }

        public static Vectorf Lerp(Vectorf a, Vectorf b, float t) => a + (b - a) * t;

        /// <summary>Rotates v about the unit axis by angle (right hand).</summary>
        public static Vectorf Rotate(Vectorf v, Vectorf axis, double angle)
        {
            float cos = (float)Math.Cos(angle);
            float sin = (float)Math.Sin(angle);
            return v * cos + Cross(axis, v) * sin + axis * ((axis * v) * (1 - cos));
        }

        public static Vectorf TransformPoint(TransformationMatrixManaged m, Vectorf p)
        {
            return new Vectorf(
                m[0, 0] * p.X + m[0, 1] * p.Y + m[0, 2] * p.Z + m[0, 3],
                m[1, 0] * p.X + m[1, 1] * p.Y + m[1, 2] * p.Z + m[1, 3],
                m[2, 0] * p.X + m[2, 1] * p.Y + m[2, 2] * p.Z + m[2, 3]);
        }

        public static Vectorf TransformDirection(TransformationMatrixManaged m, Vectorf d)
        {
            return new Vectorf(
                m[0, 0] * d.X + m[0, 1] * d.Y + m[0, 2] * d.Z,
                m[1, 0] * d.X + m[1, 1] * d.Y + m[1, 2] * d.Z,
                m[2, 0] * d.X + m[2, 1] * d.Y + m[2, 2] * d.Z);
        }
    }


    /// <summary>Something that creates toolpath display data for a list of operations.</summary>
    public interface IToolpathCreator
    {
        /// <summary>True once the data of the move is available.</summary>
        bool HasFinished(int operationIdx, int moveIdx);
    }

    public interface IToolpathLineCreator
    {
        /// <summary>One polyline per move after fromMoveIdx up to toMoveIdx; None where a move has none.</summary>
        Task<Optional<Vectorf[]>[]> GetPolylinesAsync(int opIdx, int fromMoveIdx, int toMoveIdx, bool isToolContactPoint, CancellationToken cancellationToken);
    }

    public interface IToolpathPointCreator
    {
        /// <summary>One point per move from fromMoveIdx to toMoveIdx (both included).</summary>
        Task<Optional<Vectorf>[]> GetPointsAsync(int opIdx, int fromMoveIdx, int toMoveIdx, CancellationToken cancellationToken);
    }

    public interface IToolpathVectorCreator
    {
        /// <summary>One tool axis per move from fromMoveIdx to toMoveIdx (both included).</summary>
        Task<Optional<Vectorf>[]> GetOrientationsAsync(int opIdx, int fromMoveIdx, int toMoveIdx, CancellationToken cancellationToken);
    }

    /// <summary>Tool axes of wire moves.</summary>
    public interface IToolpathWireVectorCreator : IToolpathVectorCreator
    {
    }

    public interface IQuickVerifyCreator
    {
        /// <summary>The path of move toMoveIdx (from the move before it) as geometry.</summary>
        Optional<Geometry3d> GetGeometry(int opIdx, int toMoveIdx, bool isToolContactPoint);
    }

    public interface IToolpathCreatorProvider
    {
        IToolpathCreator GetVerifyTPCreator();
        IToolpathCreator GetVerifyWireTPCreator();
        IToolpathCreator GetMachineTPCreator(ToolStockPair key);
        IToolpathCreator GetIOFTPCreator(ArmOrTurretStockPair key);
    }

    /// <summary>Lengths and times of a toolpath, collected by walking its operations.</summary>
    public interface IToolpathInfo
    {
        BoundingBoxf TotalBoundingBox { get; }
        double RapidLength { get; }
        double FeedLength { get; }
        double TotalLength { get; }
        TimeSpan RapidTime { get; }
        TimeSpan FeedTime { get; }
        TimeSpan TotalTime { get; }
        bool IsComplete { get; }
        int TotalOperationCount { get; }
        int TotalMoveCount { get; }
        Optional<ToolColorInfo> GetToolColorIndex(int operationIdx);
        TimeSpan GetElapsedTime(int operationIdx, int moveIdx);
    }


    /// <summary>The verifier behind a verification; the stand-in has no engine.</summary>
    public class NativeVerifier
    {
        public VerifierExperimentalMethods ExperimentalMethods { get; } = new VerifierExperimentalMethods();
    }

    /// <summary>Time spent in one verifier scope, in seconds.</summary>
    public class VerifierBenchmark
    {
        public VerifierBenchmark(string name, long callCount, double totalTime, double maxTime)
        {
            Name = name;
            CallCount = callCount;
            TotalTime = totalTime;
            MaxTime = maxTime;
        }

        public string Name { get; }
        public long CallCount { get; }
        public double TotalTime { get; }
        public double MaxTime { get; }
    }

    /// <summary>The verifier's benchmarks; the stand-in verifier runs no measured scopes, so there are none until added.</summary>
    public class VerifierExperimentalMethods
    {
        private readonly List<VerifierBenchmark> benchmarks = new List<VerifierBenchmark>();

        public void AddBenchmark(VerifierBenchmark benchmark)
        {
            lock (benchmarks)
                benchmarks.Add(benchmark);
        }

        public List<VerifierBenchmark> GetBenchmarks()
        {
            lock (benchmarks)
                return benchmarks.ToList();
        }

        public void ResetBenchmarks()
        {
            lock (benchmarks)
                benchmarks.Clear();
        }
    }

    /// <summary>Material verification of one stock. The stand-in does not cut, so it finds no gouges or excess.</summary>
    public class WelrivikVerification
    {
        private readonly List<GougeReport> gouges = new List<GougeReport>();
        private readonly List<GougeReport> excesses = new List<GougeReport>();

        public WelrivikVerification()
            : this(new NativeVerifier())
        {
        }

        public WelrivikVerification(NativeVerifier internalVerifier)
        {
            InternalVerifier = internalVerifier;
        }

        public NativeVerifier InternalVerifier { get; }

        /// <summary>The workpiece the stock is compared against, if any.</summary>
        public Meshf Target { get; set; }

        public float Precision { get; set; }
        public float GougeThreshold { get; private set; }
        public float ExcessThreshold { get; private set; }
        public bool ShowGougeExcessLabels { get; private set; }

        /// <summary>Set by ForceRedraw, cleared by whoever draws.</summary>
        public bool RedrawRequested { get; set; }

        public bool HasTarget() => Target != null;

        public void SetGougeThreshold(float threshold) => GougeThreshold = threshold;

        public void SetExcessThreshold(float threshold) => ExcessThreshold = threshold;

        public List<GougeReport> GetGougeList() => gouges.ToList();

        public List<GougeReport> GetExcessList() => excesses.ToList();

        public void MakeGougeExcessLabels(bool show) => ShowGougeExcessLabels = show;

        public void ForceRedraw() => RedrawRequested = true;

        /// <summary>The stock model the verifier works with.</summary>
        public WorkpieceRepresentation DataModel { get; set; }

        /// <summary>Writes the verifier's state (model, precision, thresholds, target mesh), serialized.</summary>
        public void SaveStock(System.IO.Stream stream)
        {
            new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Serialize(stream, new object[] { DataModel, Precision, GougeThreshold, ExcessThreshold, Target });
        }
    }
}

namespace MeldeRix.Util.AsyncOperationWalker
{
    /// <summary>What a walk over an operation list works with.</summary>
    public class OperationWalkerSettings<TOperation, TMove>
        where TOperation : IOperation<TMove>
        where TMove : IMove
    {
        /// <param name="parallelism">Walks the caller allows at once; the stand-in always walks in one sequential pass.</param>
        public OperationWalkerSettings(IOperationList<TOperation, TMove> operationList, IExceptionHandler exceptionHandler, int parallelism)
        {
            OperationList = operationList ?? throw new ArgumentNullException(nameof(operationList));
            ExceptionHandler = exceptionHandler;
            Parallelism = parallelism;
        }

        public IOperationList<TOperation, TMove> OperationList { get; }
        public IExceptionHandler ExceptionHandler { get; }
        public int Parallelism { get; }
    }

    /// <summary>One pass over the operations and moves; override the steps needed.</summary>
    public abstract class OperationWalk<TOperation, TMove> : IDisposable
        where TOperation : IOperation<TMove>
        where TMove : IMove
    {
        protected OperationWalk(OperationWalkerSettings<TOperation, TMove> settings)
        {
            Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        protected OperationWalkerSettings<TOperation, TMove> Settings { get; }

        public virtual Task SetUpAsync(CancellationToken token) => Task.CompletedTask;

        public virtual Task OperationBeginAsync(TOperation operation, int opIdx, CancellationToken token) => Task.CompletedTask;

        public virtual Task ProcessMoveAsync(TOperation operation, int opIdx, TMove move, int moveIdx, CancellationToken token) => Task.CompletedTask;

        public virtual Task OperationCompleteAsync(TOperation operation, int opIdx, CancellationToken token) => Task.CompletedTask;

        /// <summary>Called once every operation and move was processed.</summary>
        public virtual void Complete()
        {
        }

        /// <summary>Called at the end of the pass, finished or not.</summary>
        public virtual void TearDown()
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>
    /// Runs a walk over the operation list on a background task: SetUp, then per operation
    /// OperationBegin, ProcessMove for each move and OperationComplete, then Complete and TearDown.
    /// Operations and moves streamed while walking are followed until the list (or the operation)
    /// is complete. Start again to begin a new walk; the previous one is cancelled.
    /// </summary>
    public abstract class TypedAsyncOperationWalker<TOperation, TMove, TSettings, TWalk, TWalkInterface> : IDisposable
        where TOperation : IOperation<TMove>
        where TMove : IMove
        where TSettings : OperationWalkerSettings<TOperation, TMove>
        where TWalk : OperationWalk<TOperation, TMove>, TWalkInterface
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(20);

        private readonly object sync = new object();
        private TWalk walk;
        private CancellationTokenSource cancellation;
        private Task collectingTask = Task.CompletedTask;
        private long progress = -1;
        private bool disposed;

        protected TypedAsyncOperationWalker(TSettings settings)
        {
            Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        protected TSettings Settings { get; }

        /// <summary>The task of the current walk.</summary>
        public Task CollectingTask
        {
            get
            {
                lock (sync)
                {
                    return collectingTask;
                }
            }
        }

        /// <summary>Cancels the current walk.</summary>
        public CancellationToken CancellationToken
        {
            get
            {
                lock (sync)
                {
                    return cancellation?.Token ?? CancellationToken.None;
                }
            }
        }

        /// <summary>True when the current walk ran to its end.</summary>
        public bool IsComplete
        {
            get
            {
                lock (sync)
                {
                    return walk != null && collectingTask.Status == TaskStatus.RanToCompletion;
                }
            }
        }

        protected abstract TWalk CreateTypedWalk(TSettings settings);

        /// <summary>True once the current walk has processed the move (or has ended normally).</summary>
        public bool HasFinished(int operationIdx, int moveIdx)
        {
            lock (sync)
            {
                if (walk == null)
                {
                    return false;
                }
                if (collectingTask.Status == TaskStatus.RanToCompletion)
                {
                    return true;
                }
            }
            return (((long)operationIdx << 32) | (uint)moveIdx) <= Interlocked.Read(ref progress);
        }

        public void Start()
        {
            Start(null);
        }

        /// <summary>Applies configure to the settings and starts a new walk.</summary>
        public void Start(Action<TSettings> configure)
        {
            lock (sync)
            {
                if (disposed)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }
                StopCurrent();
                configure?.Invoke(Settings);
                var newWalk = CreateTypedWalk(Settings);
                var newCancellation = new CancellationTokenSource();
                walk = newWalk;
                cancellation = newCancellation;
                Interlocked.Exchange(ref progress, -1);
                collectingTask = Task.Run(() => RunAsync(newWalk, newCancellation.Token));
            }
        }

        /// <summary>Blocks until the current walk ends; its failure was reported to the exception handler.</summary>
        public void Wait()
        {
            var task = CollectingTask;
            try
            {
                task.Wait();
            }
            catch (AggregateException)
            {
            }
        }

        /// <summary>Waits up to the timeout for the current walk; true when it has ended.</summary>
        public bool Wait(TimeSpan timeout)
        {
            var task = CollectingTask;
            try
            {
                return task.Wait(timeout);
            }
            catch (AggregateException)
            {
                return true;
            }
        }

        /// <summary>The current walk's data, held while the session is not disposed (Start waits for it).</summary>
        public LockedSession GetLockedSession()
        {
            Monitor.Enter(sync);
            return new LockedSession(this, walk);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            lock (sync)
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
                StopCurrent();
            }
        }

        // Cancels the running walk and disposes it once its task has ended.
        private void StopCurrent()
        {
            var oldWalk = walk;
            var oldCancellation = cancellation;
            var oldTask = collectingTask;
            walk = null;
            cancellation = null;
            if (oldCancellation != null)
            {
                oldCancellation.Cancel();
                oldTask.ContinueWith(_ =>
                {
                    oldWalk?.Dispose();
                    oldCancellation.Dispose();
                }, TaskScheduler.Default);
            }
        }

        private async Task RunAsync(TWalk currentWalk, CancellationToken token)
        {
            var operations = Settings.OperationList;
            try
            {
                await currentWalk.SetUpAsync(token).ConfigureAwait(false);
                for (int opIdx = 0; ; ++opIdx)
                {
                    bool listComplete = operations.IsComplete;
                    if (opIdx >= operations.Count)
                    {
                        if (listComplete)
                        {
                            break;
                        }
                        await Task.Delay(PollInterval, token).ConfigureAwait(false);
                        --opIdx;
                        continue;
                    }

                    var operation = operations[opIdx];
                    await currentWalk.OperationBeginAsync(operation, opIdx, token).ConfigureAwait(false);
                    for (int moveIdx = 0; ;)
                    {
                        token.ThrowIfCancellationRequested();
                        bool operationComplete = operation.IsComplete || operations.IsComplete || opIdx + 1 < operations.Count;
                        if (moveIdx < operation.Count)
                        {
                            await currentWalk.ProcessMoveAsync(operation, opIdx, operation[moveIdx], moveIdx, token).ConfigureAwait(false);
                            if (!token.IsCancellationRequested)
                            {
                                Interlocked.Exchange(ref progress, ((long)opIdx << 32) | (uint)moveIdx);
                            }
                            ++moveIdx;
                        }
                        else if (operationComplete)
                        {
                            break;
                        }
                        else
                        {
                            await Task.Delay(PollInterval, token).ConfigureAwait(false);
                        }
                    }
                    await currentWalk.OperationCompleteAsync(operation, opIdx, token).ConfigureAwait(false);
                }
                token.ThrowIfCancellationRequested();
                currentWalk.Complete();
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception exception)
            {
                Settings.ExceptionHandler?.ReportException(exception);
                throw;
            }
            finally
            {
                currentWalk.TearDown();
            }
        }

        /// <summary>Holds the walker's lock until disposed; dispose on the thread that took it.</summary>
        public sealed class LockedSession : IDisposable
        {
            private readonly TypedAsyncOperationWalker<TOperation, TMove, TSettings, TWalk, TWalkInterface> owner;
            private bool released;

            internal LockedSession(TypedAsyncOperationWalker<TOperation, TMove, TSettings, TWalk, TWalkInterface> owner, TWalk walk)
            {
                this.owner = owner;
                Data = walk;
            }

            /// <summary>The current walk; default when none was started.</summary>
            public TWalkInterface Data { get; }

            public void Dispose()
            {
                if (!released)
                {
                    released = true;
                    Monitor.Exit(owner.sync);
                }
            }
        }
    }
}
