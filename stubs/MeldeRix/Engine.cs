// Stand-in for the vendor kernel's (MeldeRix.Simulations) simulation engine: the simulations step
// through the operations and moves of their data provider and keep their position; they cut,
// check and draw nothing. Step results, move lengths and tool frames do real work.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MeldeRix.SimulationSettings;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;

namespace MeldeRix.Simulations
{
    /// <summary>What one step ran into: the warnings it raised and the pairs in collision.</summary>
    public class SimulationStepResult
    {
        public SimulationStepResult(SimulationPosition previousPosition, SimulationPosition position, SimulationConditions conditions, IReadOnlyList<string> collisionPairs)
        {
            PreviousPosition = previousPosition;
            Position = position;
            Conditions = conditions;
            CollisionPairs = collisionPairs ?? new string[0];
        }

        public SimulationPosition PreviousPosition { get; }
        public SimulationPosition Position { get; }
        public SimulationConditions Conditions { get; }
        public IReadOnlyList<string> CollisionPairs { get; }
        public bool IsInCollision => CollisionPairs.Count > 0;
    }

    public interface ISimulation : IDisposable
    {
        event EventHandler Initialized;
        event EventHandler<ReportEventArgs> Report;
        event EventHandler ResetReport;
        string GetCategory();
        DataProvider SimulationData { get; }
        IOperationList<IOperation<IMove>, IMove> Operations { get; }
        ISimStreamParameterAdapter SimulationParameters { get; }
        SimulationType SimType { get; }

        /// <summary>Null before the first step and after a reset.</summary>
        SimulationPosition CurrentPosition { get; }

        /// <summary>True when the current position is the furthest one stepped to.</summary>
        bool IsAtMaxStep { get; }

        bool IsAutoStartEnabled { get; }
        bool ForceStockAndWorkpieceReset { get; set; }
        object SavingStockLock { get; }
        IDispatcher SimulationThreadDispatcher { get; set; }

        void InitializeSimulation(bool reinitialize);
        void InitializeTargets();
        SimulationStepResult NextStep(SimulationPosition position, bool checkConditions);
        void JumpTo(SimulationPosition position);
        SimulationStepResult ResetSimulation();
        void Flush();
        void Triangulate();
        void TriangulateAsNonExpensiveJob();
        void OnSimulationStarting();
        void OnSimulationStopped();
        bool SetUseGPUSimulationFlag(bool useGpu, bool gpuOnly);
        void FireSignalEvent(string eventName);
        void RecreateEngine();
        SimulationStock GetStock(StockId stockId);
    }

    public interface IBookmarkSupportingSimulation
    {
        BookmarkRegister BookmarkRegister { get; }
    }

    public class Bookmark
    {
        public Bookmark(SimulationPosition position)
        {
            Position = position;
        }

        public SimulationPosition Position { get; }
    }

    /// <summary>Bookmarks by position; applying one takes the simulation back to its position.</summary>
    public class BookmarkRegister
    {
        private readonly ISimulation simulation;
        private readonly SortedDictionary<SimulationPosition, Bookmark> bookmarks = new SortedDictionary<SimulationPosition, Bookmark>();

        public BookmarkRegister(ISimulation simulation)
        {
            this.simulation = simulation;
        }

        public IReadOnlyDictionary<SimulationPosition, Bookmark> Bookmarks => bookmarks;

        /// <summary>Bookmarks the current position.</summary>
        public void Create()
        {
            var position = simulation.CurrentPosition;
            if (position != null)
                bookmarks[position] = new Bookmark(position);
        }

        public void Apply(Bookmark bookmark) => simulation.JumpTo(bookmark.Position);
    }

    /// <summary>A stock of the simulation: its mesh stays as streamed, since nothing is cut.</summary>
    public class SimulationStock
    {
        private readonly Meshf mesh;

        public SimulationStock(StockId id, Meshf mesh)
        {
            Id = id;
            this.mesh = mesh;
        }

        public StockId Id { get; }
        public BoundingBoxf ZoomBox { get; private set; }

        public Meshf GetMesh(float tolerance) => mesh != null ? mesh.Clone() : new Meshf();

        public void Zoom(BoundingBoxf boundingBox) => ZoomBox = boundingBox;
    }

    /// <summary>
    /// Steps through the operation list it is given. A step sets the position and reports the
    /// operation change, tool change and tool inspection it passes; there is no collision.
    /// </summary>
    public abstract class Simulation : ISimulation, IBookmarkSupportingSimulation
    {
        private readonly object sync = new object();
        private SimulationPosition currentPosition;
        private SimulationPosition maxPosition;

        protected Simulation(DataProvider dataProvider, ISimStreamParameterAdapter parameters, SimulationType simType, IOperationList<IOperation<IMove>, IMove> operations)
        {
            SimulationData = dataProvider;
            SimulationParameters = parameters;
            SimType = simType;
            Operations = operations;
            BookmarkRegister = new BookmarkRegister(this);
        }

        public DataProvider SimulationData { get; }
        public IOperationList<IOperation<IMove>, IMove> Operations { get; }
        public ISimStreamParameterAdapter SimulationParameters { get; }
        public SimulationType SimType { get; }
        public BookmarkRegister BookmarkRegister { get; }
        public bool IsAutoStartEnabled => true;
        public bool ForceStockAndWorkpieceReset { get; set; }
        public object SavingStockLock { get; } = new object();
        public IDispatcher SimulationThreadDispatcher { get; set; }
        public bool IsInitialized { get; private set; }
        public bool IsDisposed { get; private set; }

        public SimulationPosition CurrentPosition
        {
            get { lock (sync) return currentPosition; }
        }

        public bool IsAtMaxStep
        {
            get { lock (sync) return currentPosition != null && currentPosition >= maxPosition; }
        }

        public event EventHandler Initialized;

        /// <summary>Never raised: the stand-in finds no collisions to report.</summary>
        public event EventHandler<ReportEventArgs> Report;

        public event EventHandler ResetReport;

        /// <summary>The name this kind of simulation is known by in events and messages.</summary>
        public string GetCategory() => SimType.ToString();

        public void InitializeSimulation(bool reinitialize)
        {
            IsInitialized = true;
            Initialized?.Invoke(this, EventArgs.Empty);
        }

        public virtual void InitializeTargets()
        {
        }

        public SimulationStepResult NextStep(SimulationPosition position, bool checkConditions)
        {
            lock (sync)
            {
                var previous = currentPosition;
                currentPosition = position;
                if (maxPosition == null || position > maxPosition)
                    maxPosition = position;
                return new SimulationStepResult(previous, position, StepConditions(previous, position), null);
            }
        }

        public void JumpTo(SimulationPosition position)
        {
            lock (sync)
                currentPosition = position;
        }

        /// <summary>
        /// Back to before the first move; no position counts as reached any more.
        /// </summary>
        public SimulationStepResult ResetSimulation()
        {
            lock (sync)
            {
                var previous = currentPosition;
                currentPosition = null;
                maxPosition = null;
                ResetReport?.Invoke(this, EventArgs.Empty);
                return new SimulationStepResult(previous, null, SimulationConditions.None, null);
            }
        }

        public void Flush()
        {
        }

        public void Triangulate()
        {
        }

        public void TriangulateAsNonExpensiveJob()
        {
        }

        public void OnSimulationStarting()
        {
        }

        public void OnSimulationStopped()
        {
        }

        /// <summary>There is no GPU simulation: always false.</summary>
        public bool SetUseGPUSimulationFlag(bool useGpu, bool gpuOnly) => false;

        public void FireSignalEvent(string eventName) => DebugWin.WriteLine(this, eventName);

        public void RecreateEngine()
        {
        }

        /// <summary>The IOF stock of that name, else the lathe component stock of that name.</summary>
        public SimulationStock GetStock(StockId stockId)
        {
            if (!SimulationData.IOFData.Stocks.TryGetValue(stockId.Name ?? string.Empty, out var mesh))
                mesh = SimulationData.Kinematics.Stocks.FirstOrDefault(x => x.Key.ToString() == stockId.Name).Value;
            return new SimulationStock(stockId, mesh);
        }

        public void Dispose() => IsDisposed = true;

        private SimulationConditions StepConditions(SimulationPosition previous, SimulationPosition position)
        {
            var conditions = SimulationConditions.None;
            var operation = Operations[position.OperationIndex];
            if (previous != null && previous.OperationIndex != position.OperationIndex)
            {
                conditions |= SimulationConditions.WarnOperationChange;
                if (ToolNumber(Operations[previous.OperationIndex]) != ToolNumber(operation))
                    conditions |= SimulationConditions.WarnToolChange;
            }
            if (position.InterpolationFactor == 1 && operation[position.MoveIndex].Flags.HasFlag(MoveFlags.CallToolInspection))
                conditions |= SimulationConditions.WarnToolInspection;
            return conditions;
        }

        internal static int? ToolNumber(IOperation<IMove> operation) =>
            operation.Tool.HasValue ? operation.Tool.Value.ToolInfo?.ToolNumber ?? operation.Tool.Value.ToolId : (int?)null;
    }

    /// <summary>Selection mode of the verifiers of a verification simulation.</summary>
    public class Verifiers
    {
        private readonly Dictionary<LatheComponents, WelrivikVerification> verifiers = new Dictionary<LatheComponents, WelrivikVerification>();

        public VerifierSelectionMode SelectionMode { get; set; }

        /// <summary>The verifier of a stock, made when first asked for.</summary>
        public WelrivikVerification this[LatheComponents stock]
        {
            get
            {
                if (!verifiers.TryGetValue(stock, out var verifier))
                    verifiers[stock] = verifier = new WelrivikVerification();
                return verifier;
            }
        }

        public IEnumerable<WelrivikVerification> AllInstances => verifiers.Values;
    }

    /// <summary>Backplot or verification over the verify operations.</summary>
    public class VerificationSimulation : Simulation
    {
        public VerificationSimulation(DataProvider dataProvider, ISimStreamParameterAdapter parameters, SimulationType simType)
            : base(dataProvider, parameters, simType, dataProvider.VerifyOperations)
        {
        }

        public Verifiers Verifier { get; } = new Verifiers();

        /// <summary>
        /// One verifier per stock, with the streamed workpiece of that stock as its target.
        /// </summary>
        public override void InitializeTargets()
        {
            foreach (var stock in SimulationData.Kinematics.Stocks.Keys)
                Verifier[stock].Target = SimulationData.Kinematics.Workpieces.TryGetValue(stock, out var target) ? target : null;
        }

        /// <summary>One stock per streamed lathe component stock.</summary>
        public IEnumerable<StockId> StockIds => SimulationData.Kinematics.Stocks.Keys.Select(x => new StockId(x.ToString()));

        public bool FirstOperationIsWire() =>
            SimulationData.VerifyOperations.Count > 0 && SimulationData.VerifyOperations[0].Tool.Has(x => x.Type == UBVSToolType.Wire);

        public bool OperationsContainsDrillBlockTools() =>
            SimulationData.VerifyOperations.Any(x => x.Tool.Has(t => t.ToolInfo != null && t.ToolInfo.AggregateToolType == AggregateToolTypes.BlockDrill));
    }

    /// <summary>A simulation that reads its moves through the machine tree.</summary>
    public abstract class CNCSimSimulation : Simulation
    {
        private readonly Dictionary<string, float> axisValues = new Dictionary<string, float>();

        protected CNCSimSimulation(DataProvider dataProvider, ISimStreamParameterAdapter parameters, SimulationType simType, IOperationList<IOperation<IMove>, IMove> operations)
            : base(dataProvider, parameters, simType, operations)
        {
        }

        public IReadOnlyDictionary<string, float> AxisValues => axisValues;

        public CNCSim.Simulator Simulator { get; } = new CNCSim.Simulator();

        /// <summary>Writes the axis values the engine holds, one per line.</summary>
        public void DumpEngine(System.IO.TextWriter writer)
        {
            foreach (var axis in axisValues)
                writer.WriteLine("{0}={1}", axis.Key, axis.Value);
        }

        public void UpdateAxisValue(string axisName, float value) => axisValues[axisName] = value;
    }

    /// <summary>Machine simulation over the posted machine operations.</summary>
    public class MachineSimulation : CNCSimSimulation
    {
        public MachineSimulation(DataProvider dataProvider, ISimStreamParameterAdapter parameters)
            : base(dataProvider, parameters, SimulationType.MachineSimulation, dataProvider.MachineOperations)
        {
        }

        /// <summary>The machine's stocks with the workpiece of the same component as target.</summary>
        public IEnumerable<MachineStock> Stocks => SimulationData.Kinematics.Stocks.Select(x =>
            new MachineStock(new StockId(x.Key.ToString()), x.Value, SimulationData.Kinematics.Workpieces.TryGetValue(x.Key, out var target) ? target : null));

        /// <summary>Writes the tool jobs of the machine operations, one line per operation.</summary>
        public void ExportJobSetup(string fileName)
        {
            System.IO.File.WriteAllLines(fileName, SimulationData.MachineOperations.Select(op => op.OperationInfo.OperationNo + ": " + string.Join(", ", op.Tools.Keys)));
        }

        public bool MachineSimulationHaveRTCPDataOnFirstMove() =>
            SimulationData.MachineOperations.Count > 0 && SimulationData.MachineOperations[0].Count > 0
            && SimulationData.MachineOperations[0][0].PostedMoveInfo.Has(x => x.RtcpInfo.Has(r => r.RtcpState.HasValue));
    }

    /// <summary>Simulation of the IOF flavour over its own operations.</summary>
    public class IOFSimulation : CNCSimSimulation
    {
        public IOFSimulation(DataProvider dataProvider, ISimStreamParameterAdapter parameters, SimulationType simType)
            : base(dataProvider, parameters, simType, dataProvider.IOFData.Operations)
        {
        }

        /// <summary>The IOF stocks with the workpiece of the same name as target.</summary>
        public IEnumerable<IOFStock> Stocks => SimulationData.IOFData.Stocks.Select((x, index) =>
            new IOFStock(new StockId(x.Key), x.Value, SimulationData.IOFData.Workpieces.TryGetValue(x.Key, out var target) ? target : null, index));
    }

    /// <summary>A simulation that only checks for collisions.</summary>
    public class CollisionCheckingSimulation : CNCSimSimulation
    {
        public CollisionCheckingSimulation(DataProvider dataProvider, ISimStreamParameterAdapter parameters)
            : base(dataProvider, parameters, SimulationType.Collision, dataProvider.MachineOperations)
        {
        }
    }

    /// <summary>A machine stock and its compare target. Nothing is cut, so there are no gouges or excess.</summary>
    public class MachineStock
    {
        public MachineStock(StockId id, Meshf mesh, Meshf target)
        {
            Id = id;
            IsEmpty = mesh == null || mesh.VertexCount == 0;
            Target = target;
        }

        public StockId Id { get; }
        public Meshf Target { get; }
        public bool IsEmpty { get; }
        public float Precision { get; set; } = 0.01f;
        public float GougeThreshold { get; set; }
        public float ExcessThreshold { get; set; }

        public Dictionary<int, List<CNCSim.GougeReport>> GetGougeList() => new Dictionary<int, List<CNCSim.GougeReport>>();
        public Dictionary<int, List<CNCSim.GougeReport>> GetExcessList() => new Dictionary<int, List<CNCSim.GougeReport>>();
    }

    /// <summary>An IOF stock, its engine chunk and its compare target.</summary>
    public class IOFStock
    {
        private readonly Meshf target;

        public IOFStock(StockId id, Meshf mesh, Meshf target, int chunkId)
        {
            Id = id;
            IsEmpty = mesh == null || mesh.VertexCount == 0;
            this.target = target;
            Node = new StockChunk(chunkId);
        }

        public StockId Id { get; }
        public bool IsEmpty { get; }
        public float StockPrecision { get; set; } = 0.01f;
        public StockChunk Node { get; }

        public Meshf GetTargetMesh() => target;
    }

    /// <summary>The engine's piece of a stock. Nothing is cut, so there are no gouges or excess.</summary>
    public class StockChunk
    {
        public StockChunk(int id)
        {
            Id = id;
        }

        public int Id { get; }

        public List<CNCSim.GougeReport> GetGougeList() => new List<CNCSim.GougeReport>();
        public List<CNCSim.GougeReport> GetExcessList() => new List<CNCSim.GougeReport>();
    }

    public static class StockIdExtensions
    {
        public static string ToName(this StockId id) => id.Name;

        public static LatheComponents ToLatheComponent(this StockId id) => (LatheComponents)Enum.Parse(typeof(LatheComponents), id.Name);
    }

    /// <summary>Position and orientation (a quaternion W, X, Y, Z) of a tool frame.</summary>
    public class Frame
    {
        public Frame(Vectorf position, Quaternionf orientation)
        {
            Position = position;
            Orientation = orientation;
        }

        public Vectorf Position { get; }
        public Quaternionf Orientation { get; }
    }

    public struct Quaternionf
    {
        public Quaternionf(float w, float x, float y, float z)
        {
            W = w;
            X = x;
            Y = y;
            Z = z;
        }

        public float W { get; }
        public float X { get; }
        public float Y { get; }
        public float Z { get; }
    }

    public interface INativeVerifyMoveFunctions
    {
        TransformationMatrixManaged GetToolMatrix(VerifyMove move);
        TransformationMatrixManaged GetWireHolderMatrix(VerifyMove move, bool upper);
        Frame GetFrame(VerifyMove move, LatheComponents component);
        Frame GetWireHolderFrame(VerifyMove move, LatheComponents component, bool upper);
    }

    /// <summary>
    /// Tool frames of verify moves: origin at the tool (or wire guide) position, Z along the tool
    /// axis; GetFrame gives it in the coordinates of a lathe component.
    /// </summary>
    public class NativeVerifyMoveFunctions : INativeVerifyMoveFunctions
    {
        public TransformationMatrixManaged GetToolMatrix(VerifyMove move) => Matrix(move.GetPosition(false), move.GetOrientation(false));

        public TransformationMatrixManaged GetWireHolderMatrix(VerifyMove move, bool upper) => Matrix(move.GetPosition(upper), move.GetOrientation(upper));

        public Frame GetFrame(VerifyMove move, LatheComponents component) => InComponent(move, component, move.GetPosition(false));

        public Frame GetWireHolderFrame(VerifyMove move, LatheComponents component, bool upper) => InComponent(move, component, move.GetPosition(upper));

        private static Frame InComponent(VerifyMove move, LatheComponents component, Vectorf position)
        {
            var toComponent = move.GetGlobalTransform(component).InvertedAffine();
            var axis = VectorMath.Normalize(VectorMath.TransformDirection(toComponent, move.GetOrientation(false)));
            return new Frame(VectorMath.TransformPoint(toComponent, position), RotationFromZ(axis));
        }

        // The shortest rotation that takes the Z axis to the unit axis.
        private static Quaternionf RotationFromZ(Vectorf axis)
        {
            if (axis.Z < -0.999999f)
                return new Quaternionf(0, 1, 0, 0);
            var w = 1 + axis.Z;
            var norm = (float)Math.Sqrt(w * w + axis.X * axis.X + axis.Y * axis.Y);
            return new Quaternionf(w / norm, -axis.Y / norm, axis.X / norm, 0);
        }

        private static TransformationMatrixManaged Matrix(Vectorf position, Vectorf orientation)
        {
            var z = VectorMath.Normalize(orientation);
            var x = VectorMath.Normalize(VectorMath.Cross(Math.Abs(z.Y) < 0.9f ? Vectorf.UnitY : Vectorf.UnitX, z));
            var y = VectorMath.Cross(z, x);
            var m = new TransformationMatrixManaged();
            var columns = new[] { x, y, z, position };
            for (int col = 0; col < 4; ++col)
            {
                m[0, col] = columns[col].X;
                m[1, col] = columns[col].Y;
                m[2, col] = columns[col].Z;
            }
            return m;
        }
    }
}

namespace MeldeRix
{
    /// <summary>Path length and machining time from the start of the program to a position.</summary>
    public class MoveLengthData
    {
        public MoveLengthData(double elapsedLength, TimeSpan elapsedTime)
        {
            ElapsedLength = elapsedLength;
            ElapsedTime = elapsedTime;
        }

        public double ElapsedLength { get; }
        public TimeSpan ElapsedTime { get; }
    }

    public interface IMoveLengthCalculator<out TOperation, out TMove>
        where TOperation : IOperation<TMove>
        where TMove : IMove
    {
        MoveLengthResults MoveResults { get; }

        /// <summary>The selector's result, once the calculator has its results.</summary>
        Task<TResult> Select<TResult>(Func<IMoveLengthCalculator<TOperation, TMove>, TResult> selector);
    }

    /// <summary>
    /// Elapsed lengths and times of an operation list, summed move by move: a verify move runs
    /// from the move before it at its feed rate (per minute; no time without one), a machine move
    /// takes its segments' lengths and durations. An interpolated position adds its share of its
    /// move.
    /// </summary>
    public class MoveLengthResults
    {
        private readonly IOperationList<IOperation<IMove>, IMove> operations;
        private readonly List<MoveLengthData> ends = new List<MoveLengthData>();
        private IMove previousMove;

        public MoveLengthResults(IOperationList<IOperation<IMove>, IMove> operations)
        {
            this.operations = operations;
        }

        public MoveLengthData GetResult(SimulationPosition position)
        {
            lock (ends)
            {
                while (ends.Count <= position.Index)
                    AddNextMove();
                var before = position.Index > 0 ? ends[position.Index - 1] : new MoveLengthData(0, TimeSpan.Zero);
                var end = ends[position.Index];
                double f = position.InterpolationFactor;
                return new MoveLengthData(before.ElapsedLength + f * (end.ElapsedLength - before.ElapsedLength),
                    before.ElapsedTime + TimeSpan.FromTicks((long)(f * (end.ElapsedTime - before.ElapsedTime).Ticks)));
            }
        }

        private void AddNextMove()
        {
            var (opIdx, moveIdx) = operations.GetOperationAndMoveIndex(ends.Count);
            var move = operations[opIdx][moveIdx];
            double length = 0;
            TimeSpan time = TimeSpan.Zero;
            if (move is MachineMove machineMove)
            {
                length = machineMove.Segments.Sum(x => (double)x.MaxLength);
                time = TimeSpan.FromTicks(machineMove.Segments.Sum(x => x.Duration.Ticks));
            }
            else if (move is VerifyMove verifyMove && previousMove is VerifyMove from && from.MoveData.HasValue && verifyMove.MoveData.HasValue)
            {
                length = new VerifyMoveInterpolator(from, verifyMove, false).GetLength(false);
                var feedRate = verifyMove.MoveData.Value.CNCData.FeedRate;
                time = feedRate > 0 ? TimeSpan.FromMinutes(length / feedRate) : TimeSpan.Zero;
            }
            var last = ends.Count > 0 ? ends[ends.Count - 1] : new MoveLengthData(0, TimeSpan.Zero);
            ends.Add(new MoveLengthData(last.ElapsedLength + length, last.ElapsedTime + time));
            previousMove = move;
        }
    }

    /// <summary>Move lengths of an operation list, worked out when asked for.</summary>
    public class MoveLengthCalculator : IMoveLengthCalculator<IOperation<IMove>, IMove>
    {
        public MoveLengthCalculator(IOperationList<IOperation<IMove>, IMove> operations)
        {
            MoveResults = new MoveLengthResults(operations);
        }

        public MoveLengthResults MoveResults { get; }

        public Task<TResult> Select<TResult>(Func<IMoveLengthCalculator<IOperation<IMove>, IMove>, TResult> selector) =>
            Task.FromResult(selector(this));
    }

}

namespace MeldeRix.Util
{
    /// <summary>A state that can be read from any thread; StateUpdated tells that it changed.</summary>
    public interface IThreadSafeStateProvider<T>
    {
        event EventHandler StateUpdated;
        T GetState();
    }

    /// <summary>Counts the live instances of each type that creates one.</summary>
    public class InstanceTrackerProxy
    {
        private static readonly Dictionary<Type, int> liveInstances = new Dictionary<Type, int>();
        private readonly Type type;

        public InstanceTrackerProxy(Type type)
        {
            this.type = type;
            lock (liveInstances)
                liveInstances[type] = LiveInstances(type) + 1;
        }

        ~InstanceTrackerProxy()
        {
            lock (liveInstances)
                liveInstances[type]--;
        }

        public static int LiveInstances(Type type)
        {
            lock (liveInstances)
                return liveInstances.TryGetValue(type, out var count) ? count : 0;
        }
    }

    public static class MathUtil
    {
        public static bool IsEq(float a, float b, float epsilon = 1e-6f) => System.Math.Abs(a - b) <= epsilon;
    }

    /// <summary>Collects log lines: texts, exceptions and key/value pairs, one "key: value" line each.</summary>
    public class KeyValueTextWriter : IDisposable
    {
        private readonly System.Text.StringBuilder log = new System.Text.StringBuilder();

        public void Log(string text) => log.AppendLine(text);

        public void Log(Exception exception) => log.Append(ExceptionUtils.GetExtendedStackTrace(exception));

        public void Log(IEnumerable<(string, object)> keyValuePairs)
        {
            foreach (var (key, value) in keyValuePairs)
                log.AppendLine(key + ": " + (value is IFormattable f ? f.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : value?.ToString() ?? "null"));
        }

        public string GetLog() => log.ToString();

        public void Dispose() => log.Clear();
    }
}

namespace MeldeRix.Util.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>The largest item, or none for an empty sequence.</summary>
        public static Optional<T> MaxOrNone<T>(this IEnumerable<T> items) => items.Any() ? Optional.Some(items.Max()) : Optional.None<T>();
    }
}
