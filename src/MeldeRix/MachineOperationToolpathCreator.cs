/*
 * Replays machine operations through a kinematic simulator and records, for one stock and its
 * selected tool, the tool's path in stock coordinates for every move. The nested Walk is driven
 * per operation: OperationBeginAsync mounts entities, applies transforms and picks the tool and
 * stock nodes, ProcessMoveAsync sets axes for each segment and samples the tool position, and
 * OperationCompleteAsync unmounts and may restore transforms. Results holds one entry per
 * operation index, which the creator's query methods read after waiting for CollectingTask to
 * finish. The polyline, point and orientation getters slice that per-move list with different
 * index ranges.
 */
using MeldeRix;
using MeldeRix.CNCSim;
using MeldeRix.Simulations;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Streaming.Model.MachineTree;
using MeldeRix.Util;
using MeldeRix.Util.AsyncOperationWalker;
using MeldeRix.Util.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Threading;
using System.Threading.Tasks;

namespace MeldeRix
{
  /// <summary>
  /// Per-move output; its fields stay null when the operation had no matching tool or stock node.
  /// </summary>
  public class MachineOperationToolpathCreatorResult
  {
    /// <summary>
    /// Tool position after the move's last segment, in stock coordinates.
    /// </summary>
    public Vectorf Point;
    /// <summary>
    /// Starts with the previous recorded move's end point (when there is one), followed by one
    /// point per segment.
    /// </summary>
    public List<Vectorf> Polyline;
    /// <summary>
    /// Tool +Z direction in stock coordinates at the move's end; stays null for WireEDM tools.
    /// </summary>
    public Vectorf Orientation;
  }

  public class MachineOperationToolpathCreator :
    TypedAsyncOperationWalker<MachineOperation, MachineMove,
      MachineOperationToolpathCreator.MySettings,
      MachineOperationToolpathCreator.Walk,
      MachineOperationToolpathCreator.IWalk>,
    IToolpathCreator, IToolpathLineCreator, IToolpathPointCreator,
    IToolpathVectorCreator, IToolpathWireVectorCreator, IQuickVerifyCreator
  {
    /// <summary>
    /// Stream-based flavour: the tool is chosen by stream name and the stock id is built from
    /// stockName.
    /// </summary>
    public MachineOperationToolpathCreator(
      IOperationList<MachineOperation, MachineMove> operationList,
      MachineTree machineTree, string stockName, string streamName,
      IExceptionHandler exceptionHandler, bool removeTransformsByOperation)
      : base(new MySettings(operationList, exceptionHandler, machineTree,
        stockName, streamName, removeTransformsByOperation))
    {
      // Called last, after the base constructor has stored the complete settings.
      Start();
    }

    /// <summary>
    /// Tool-id flavour: the tool is chosen by toolId and the stock id is passed in directly.
    /// </summary>
    public MachineOperationToolpathCreator(
      IOperationList<MachineOperation, MachineMove> operationList,
      MachineTree machineTree, StockId stockId, string stockName,
      int toolId, IExceptionHandler exceptionHandler,
      bool removeTransformsByOperation)
      : base(new MySettings(operationList, exceptionHandler, machineTree,
        stockId, stockName, toolId, removeTransformsByOperation))
    {
      Start();
    }

    protected override Walk CreateTypedWalk(MySettings settings)
    {
      return new Walk(settings);
    }

    /// <summary>
    /// Returns polylines for moves fromMoveIdx+1 through toMoveIdx, e.g. from=2, to=5 gives moves
    /// 3, 4 and 5.
    /// </summary>
    public async Task<Optional<Vectorf[]>[]> GetPolylinesAsync(
      int opIdx,
      int fromMoveIdx,
      int toMoveIdx,
      Boolean isToolContactPoint,
      CancellationToken cancellationToken)
    {
      // The walk data, token and task are copied under the lock so that waiting below happens
      // without holding it.
      IWalk copiedData;
      CancellationToken copiedToken;
      Task copiedTask;
      using (var lockedSession = GetLockedSession())
      {
        copiedData = lockedSession.Data;
        copiedToken = CancellationToken;
        copiedTask = CollectingTask;
      }

      // Polls every 100 ms; cancellationToken aborts the wait itself, while copiedToken is not
      // checked here.
      while (!copiedTask.IsCompleted)
        await Task.Delay(100, cancellationToken).ConfigureAwait(false);
      // A faulted or cancelled collection is reported as OperationCanceledException, not with its
      // original exception.
      if (copiedTask.IsFaulted || copiedTask.IsCanceled)
        throw new OperationCanceledException("Task canceled before starting.");

      // An opIdx the walk has not reached is also reported as cancellation.
      if (opIdx >= copiedData.Results.Count)
        throw new OperationCanceledException("Data not correct.");

      var opResults = copiedData.Results[opIdx];
      if (opResults.HasValue)
      {
        // Skip and Take truncate silently if the recorded list is shorter than the requested
        // range.
        return opResults.Value
          .Skip(fromMoveIdx + 1)
          .Take(toMoveIdx - fromMoveIdx)
          .Select(result =>
          {
            cancellationToken.ThrowIfCancellationRequested();
            return result.Polyline != null
              ? Optional.Some(result.Polyline.ToArray())
              : Optional<Vectorf[]>.None();
          }).ToArray();
      }

      else if (Settings.OperationList[opIdx].Count < toMoveIdx)
        throw new ArgumentOutOfRangeException();
      // When the operation had no tool or stock match, every slot is a default Optional; the
      // length matches the populated case (to - from).
      return new Optional<Vectorf[]>[toMoveIdx - fromMoveIdx];
    }

    /// <summary>
    /// Synchronous variant that blocks in Wait() and returns the single polyline of move toMoveIdx
    /// as double-precision geometry.
    /// </summary>
    public Optional<Geometry3d> GetGeometry(int opIdx, int toMoveIdx,
      bool isToolContactPoint = false)
    {
      Wait();
      Optional<List<MachineOperationToolpathCreatorResult>> results;
      using (var lockedSession = GetLockedSession())
      {
        // Only the list reference is taken under the lock; the walk has finished by now, so it is
        // read after the lock is released.
        results = lockedSession.Data.Results[opIdx];
      }
      if (results.HasValue)
      {
        var result = results.Value[toMoveIdx];
        var polyline = new Polyline3dd();
        if (result.Polyline != null)
        {
          foreach (var point in result.Polyline)
          {
            polyline.AddPoint(
              new Point3d<double>(point.X, point.Y, point.Z));
          }
        }
        // A move whose polyline is empty or null yields None rather than an empty polyline.
        if (polyline.PointCount > 0)
          return Optional.Some<Geometry3d>(polyline);
        else
          return Optional<Geometry3d>.None();
      }

      else if (Settings.OperationList[opIdx].Count <= toMoveIdx)
        throw new ArgumentOutOfRangeException();
      // Here the range check uses <=, because toMoveIdx itself must be a valid move index.
      return Optional<Geometry3d>.None();
    }

    /// <summary>
    /// Returns end points for moves fromMoveIdx through toMoveIdx inclusive, e.g. from=2, to=5
    /// gives four entries.
    /// </summary>
    public async Task<Optional<Vectorf>[]> GetPointsAsync(int opIdx,
      int fromMoveIdx, int toMoveIdx, CancellationToken cancellationToken)
    {
      IWalk copiedData;
      CancellationToken copiedToken;
      Task copiedTask;
      using (var lockedSession = GetLockedSession())
      {
        copiedData = lockedSession.Data;
        copiedToken = CancellationToken;
        copiedTask = CollectingTask;
      }

      while (!copiedTask.IsCompleted)
        await Task.Delay(100, cancellationToken).ConfigureAwait(false);
      // Unlike the other getters, this one also fails if the walker's own token was cancelled.
      if (copiedTask.IsFaulted || copiedTask.IsCanceled
        || copiedToken.IsCancellationRequested)
        throw new OperationCanceledException("Task canceled before starting.");

      // Indexes Results directly, so an opIdx beyond it throws from the list indexer.
      var opResults = copiedData.Results[opIdx];
      if (opResults.HasValue)
      {
        return opResults.Value
          .Skip(fromMoveIdx)
          .Take(toMoveIdx - fromMoveIdx + 1)
          .Select(result =>
          {
            cancellationToken.ThrowIfCancellationRequested();
            return result.Point != null
              ? Optional.Some(result.Point)
              : Optional<Vectorf>.None();
          }).ToArray();
      }
      else if (Settings.OperationList[opIdx].Count < toMoveIdx)
        throw new ArgumentOutOfRangeException();

      // Same inclusive length as the populated case: to - from + 1 default slots.
      return new Optional<Vectorf>[toMoveIdx - fromMoveIdx + 1];
    }

    /// <summary>
    /// Same inclusive range and waiting scheme as GetPointsAsync, but returns the Orientation
    /// field.
    /// </summary>
    public async Task<Optional<Vectorf>[]> GetOrientationsAsync(int opIdx,
      int fromMoveIdx, int toMoveIdx, CancellationToken cancellationToken)
    {
      IWalk copiedData;
      CancellationToken copiedToken;
      Task copiedTask;
      using (var lockedSession = GetLockedSession())
      {
        copiedData = lockedSession.Data;
        copiedToken = CancellationToken;
        copiedTask = CollectingTask;
      }

      while (!copiedTask.IsCompleted)
        await Task.Delay(100, cancellationToken).ConfigureAwait(false);
      if (copiedTask.IsFaulted || copiedTask.IsCanceled)
        throw new OperationCanceledException("Task canceled before starting.");

      var opResults = copiedData.Results[opIdx];
      if (opResults.HasValue)
      {
        return opResults.Value
          .Skip(fromMoveIdx).Take(toMoveIdx - fromMoveIdx + 1)
          .Select(result =>
          {
            cancellationToken.ThrowIfCancellationRequested();
            return result.Orientation != null
              ? Optional.Some(result.Orientation)
              : Optional<Vectorf>.None();
          }).ToArray();
      }
      else if (Settings.OperationList[opIdx].Count < toMoveIdx)
        throw new ArgumentOutOfRangeException();

      return new Optional<Vectorf>[toMoveIdx - fromMoveIdx + 1];
    }

    /// <summary>
    /// Settings for both constructor flavours; exactly one of StreamName and ToolId is set, which
    /// drives the tool filter in OperationBeginAsync.
    /// </summary>
    public class MySettings : OperationWalkerSettings<MachineOperation,
      MachineMove>
    {
      public MySettings(IOperationList<MachineOperation,
        MachineMove> operationList, IExceptionHandler exceptionHandler,
        MachineTree machineTree, string stockName, string streamName, bool removeTransformsByOperation) :
        base(operationList, exceptionHandler, 1)
      {
        // Passed to InitializeMachine as the machine flavour flag.
        IofFlavour = true;
        MachineTree = machineTree;
        StockId = new StockId(stockName);
        StockName = stockName;
        StreamName = streamName;
        RemoveTransformsByOperation = removeTransformsByOperation;
      }

      public MySettings(IOperationList<MachineOperation,
        MachineMove> operationList, IExceptionHandler exceptionHandler,
        MachineTree machineTree, StockId stockId, string stockName, int toolId, bool removeTransformsByOperation)
        : base(operationList, exceptionHandler, 1)
      {
        // The tool-id flavour sets no StreamName, so that part of the tool filter never applies.
        IofFlavour = false;
        MachineTree = machineTree;
        StockId = stockId;
        StockName = stockName;
        ToolId = toolId;
        RemoveTransformsByOperation = removeTransformsByOperation;
      }

      public bool IofFlavour { get; private set; }
      public MachineTree MachineTree { get; private set; }
      public StockId StockId { get; private set; }
      public string StockName { get; private set; }
      public Optional<string> StreamName { get; private set; }
      public bool RemoveTransformsByOperation { get; private set; }
      public Optional<int> ToolId { get; private set; }
    }

    /// <summary>
    /// Keeps simulator state across all operations; mounts, dummy nodes and, unless
    /// RemoveTransformsByOperation is set, transforms carry over from one operation to the next.
    /// </summary>
    public class Walk : OperationWalk<MachineOperation, MachineMove>,
      IWalk
    {
      private bool disposed;
      /// <summary>
      /// One entry per operation, added in OperationBeginAsync, so the list index equals opIdx.
      /// </summary>
      public List<Optional<List<MachineOperationToolpathCreatorResult>>> Results { get; } =
          new List<Optional<List<MachineOperationToolpathCreatorResult>>>();
      private bool enableVectors;
      private Vectorf toolpathOffset;
      private MachineItemNode stockNode;
      private MachineItemNode toolNode;
      /// <summary>
      /// Not reset between operations, so an operation's first polyline can start at the last point
      /// recorded in an earlier operation.
      /// </summary>
      private Vectorf prevMoveLastPoint;

      private Simulator simulator;
      private INativeEngineAccessor nativeEngineAccessor;
      private NodeCache nodeCache;
      private Dictionary<string, TransformationNode> dummyNodes;
      private Dictionary<int, TransformationMatrixManaged> transforms;
      private Dictionary<string, MountInfo> mountInfos;

      public Walk(MySettings settings) : base(settings)
      {
      }

      /// <summary>
      /// Only the managed Results list is cleared here; simulator resources are released in
      /// TearDown.
      /// </summary>
      protected override void Dispose(bool disposing)
      {
        if (!disposed)
        {
          if (disposing)
          {
            Results.Clear();
          }

          disposed = true;
        }
        base.Dispose(disposing);
      }

      /// <summary>
      /// Records a result only when OperationBeginAsync found both nodes; otherwise the axes are
      /// still driven so that later operations see the correct machine state.
      /// </summary>
      public override Task ProcessMoveAsync(MachineOperation operation, int opIdx,
        MachineMove move, int moveIdx, CancellationToken token)
      {
        var result = new MachineOperationToolpathCreatorResult();
        if (stockNode != null && toolNode != null)
        {
          result.Polyline = new List<Vectorf>(move.Segments.Count);
          if (prevMoveLastPoint != null)
            result.Polyline.Add(prevMoveLastPoint);
        }
        // The stock transfer is applied before this move's segments are simulated, so the target
        // node takes the source's world pose first.
        if (move.StockTransferCommand != null)
        {
          var transferCommand = move.StockTransferCommand.Value;
          MachineItemNode newNode = nodeCache.GetNodeByName(transferCommand.Target);
          MachineItemNode oldNode = nodeCache.GetNodeByName(transferCommand.Source);
          SetGlobalMatrix(newNode, oldNode.GlobalMatrix);
        }
        if (stockNode != null && toolNode != null)
        {
          // Passed to SetAxes for every segment of the move.
          var simulate = move.Flags.HasFlag(MoveFlags.SimulateMove);

          for (Int32 segIdx = 0; segIdx < move.Segments.Count; ++segIdx)
          {
            // Each segment's axis values move the machine before the tool position is sampled.
            nativeEngineAccessor.SetAxes(simulator,
              nodeCache.ConvertAxisValuesCancelOperation(move.Segments[segIdx].AxisValues), simulate);

            // get relative position

            Vectorf point = GetRelativePosition(toolNode, stockNode, toolpathOffset);
            result.Polyline.Add(point);
            // Only the last segment sets the move's Point, the carry-over point and the
            // orientation.
            if (segIdx == move.Segments.Count - 1)
            {
              result.Point = point;
              prevMoveLastPoint = point;
              if (enableVectors)
              {
                Vectorf point2 = GetRelativePosition(toolNode, stockNode,
                  toolpathOffset + new Vectorf(0, 0, -1.0f));
                // point minus the position of (offset - Z) gives the tool's local +Z axis in stock
                // coordinates, e.g. an untilted tool on an unrotated stock gives (0,0,1).
                result.Orientation = -point2 + point;
              }
            }

            token.ThrowIfCancellationRequested();
          }
          // Appends to the list that OperationBeginAsync added for this operation, which has a
          // value because both nodes are set.
          Results.Last().Value.Add(result);
        }
        else
        {
          // Without a tool or stock, only the final segment is applied, and only on the
          // operation's last move or on a move with a stock transfer.
          Boolean last = (moveIdx == operation.Count - 1);
          Boolean stockTransferAtEnd = operation[moveIdx].StockTransferCommand != null;
          var simulate = move.Flags.HasFlag(MoveFlags.SimulateMove);
          if (last || stockTransferAtEnd)
          {
            nativeEngineAccessor.SetAxes(simulator,
              nodeCache.ConvertAxisValuesCancelOperation(move.Segments[move.Segments.Count-1].AxisValues), simulate);
          }
        }

        return Task.CompletedTask;
      }

      /// <summary>
      /// Prepares the per-walk dictionaries before the simulator is built; Mount and the transform
      /// handling rely on them.
      /// </summary>
      public override Task SetUpAsync(CancellationToken token)
      {
        dummyNodes = new Dictionary<string, TransformationNode>();
        transforms = new Dictionary<Int32, TransformationMatrixManaged>();
        mountInfos = new Dictionary<String, MountInfo>();

        CreateSimulator();

        return Task.CompletedTask;
      }

      /// <summary>
      /// Order matters: mounts and transforms must be in place before the stock node lookup checks
      /// IsAttachedToSimulator.
      /// </summary>
      public override Task OperationBeginAsync(MachineOperation operation, int opIdx, CancellationToken token)
      {

        // Cleared so that a missing tool or stock in this operation does not reuse nodes from the
        // previous one.
        toolNode = null;
        stockNode = null;
        enableVectors = false;
        toolpathOffset = null;

        Mount(operation);
        // Each matching node's original BaseMatrix is saved by node id before it is overwritten,
        // so OperationCompleteAsync can restore it.
        foreach (var transform in operation.Transforms)
        {
          var nodes = simulator.GetNodesByName(transform.Key);
          foreach (TransformationNode transNode in nodes.Cast<TransformationNode>())
          {
            transforms[transNode.Id] = transNode.BaseMatrix;
            transNode.BaseMatrix = transform.Value;
          }
        }

        if (operation.Tools.Count > 0)
        {
          foreach (var tool in operation.Tools)
          {
            // Only tools aimed at this stock are considered, and the first one that passes the
            // filter wins.
            if (Settings.StockName.Equals(tool.Value.TargetStockId.GetValueOrDefault()))
            {
              // Skips a tool when its id differs from the set ToolId, or, with no ToolId, when the
              // set StreamName differs from the tool's stream.
              if ((Settings.ToolId.HasValue
                || (Settings.StreamName.HasValue
                && !Settings.StreamName.Value.Equals(tool.Value.Tool.StreamName)))
                && !Settings.ToolId.Equals(Optional.Some(tool.Value.Tool.ToolId)))
              {
                continue;
              }
              toolNode = nodeCache.GetNodeByName(tool.Key);
              toolpathOffset = new Vectorf(tool.Value.Tool.ToolInfo.ToolpathRenderingOffset);
              // WireEDM tools get polylines and points but no orientation vectors.
              enableVectors = tool.Value.Tool.Type != UBVSToolType.WireEDM;
              break;
            }
          }
        }
        // Accepts either a real stock with the configured StockId or a dummy mount node named
        // after the stock, as long as it is attached.
        stockNode = simulator.GetAllNodes(x => (x is StockNode s && s.GetStockId() == Settings.StockId)
            || (x.GetIsDummyNode() && x.Name == Settings.StockName))
            .FirstOrDefault(x => x.IsAttachedToSimulator);
        // The list is created with a capacity of operation.Count, one slot per move.
        if (stockNode != null && toolNode != null)
        {
          var results = new List<MachineOperationToolpathCreatorResult>(operation.Count);
          Results.Add(results);
        }
        else
        {
          // null keeps Results aligned with opIdx even for operations without a matching tool or
          // stock.
          Results.Add(null);
        }
        return Task.CompletedTask;
      }

      /// <summary>
      /// Undoes this operation's non-dummy mounts and, optionally, its transforms.
      /// </summary>
      public override Task OperationCompleteAsync(
        MachineOperation operation, int opIdx, CancellationToken token)
      {
        UnMount(operation);
        // When the flag is false the transformed base matrices stay in effect for the following
        // operations.
        if (Settings.RemoveTransformsByOperation)
        {
          foreach (var transformPair in transforms)
          {
            simulator.GetNodeById(transformPair.Key)
              .BaseMatrix = transformPair.Value;
          }
        }

        // Always cleared, so saved originals never leak into the next operation's bookkeeping.
        transforms.Clear();

        return Task.CompletedTask;
      }

      /// <summary>
      /// Releases the node cache, simulator and dummy nodes; the null checks allow TearDown when
      /// SetUpAsync never ran.
      /// </summary>
      public override void TearDown()
      {
        nodeCache?.Dispose();
        simulator?.Dispose();
        dummyNodes?.Values.DisposeAll();
        dummyNodes?.Clear();
        mountInfos?.Clear();
      }

      /// <summary>
      /// Hides the base property with a cast to this walker's settings type.
      /// </summary>
      protected new MySettings Settings
      {
        get { return (MySettings) base.Settings; }
      }

      private static void SetGlobalMatrix(MachineItemNode node, TransformationMatrixManaged matrix)
      {
        // Solves BaseMatrix so that the node's world matrix becomes the given matrix: parent world
        // inverse times the target.
        node.BaseMatrix = node.Parent.GlobalMatrix.InvertedAffine() * matrix;
      }

      /// <summary>
      /// Each mount maps a mounting-entity name (key) to a target node name (value).
      /// </summary>
      private void Mount(MachineOperation operation)
      {
        foreach (KeyValuePair<string, string> mountEntry in operation.Mounts)
        {
          MachineItemNode target = nodeCache.GetNodeByName(mountEntry.Value);
          String mountingEntityName = mountEntry.Key;
          // An entity that had to be replaced by a dummy earlier is re-mounted to the new target.
          if (dummyNodes.TryGetValue(mountingEntityName, out TransformationNode dummy))
          {
            var mountInfo = mountInfos[mountingEntityName];
            mountInfo.UpdateTarget(target);
            // re-mount
            TransformationMatrixManaged globalMatrix = dummy.GlobalMatrix;
            simulator.Mount(mountInfo);
            // Restores the dummy's pre-mount world pose so that re-parenting does not move it.
            SetGlobalMatrix(dummy, globalMatrix);
          }
          else
          {
            // A real entity reuses its MountInfo if one is still registered, otherwise gets a new
            // one.
            MachineItemNode mountingEntity = simulator.TryGetMountingEntity(mountingEntityName);
            if (mountingEntity != null)
            {
              if (!mountInfos.TryGetValue(mountingEntityName, out MountInfo mountInfo))
              {
                mountInfo = new MountInfo(mountingEntity, target);
                mountInfos.Add(mountingEntityName, mountInfo);
              }
              simulator.Mount(mountInfo);
            }
            else
            {
              // Names unknown to the simulator get a dummy transform node that stays registered
              // for later operations.
              TransformationNode dummyNode = simulator.NodeFactory.CreateTransformNode();
              dummyNode.SetIsDummyNode();
              dummyNode.Name = mountingEntityName;
              dummyNodes.Add(mountingEntityName, dummyNode);
              MountInfo mountInfo = new MountInfo(dummyNode, target);
              simulator.Mount(mountInfo);
              mountInfos.Add(mountingEntityName, mountInfo);
            }
          }
        }
      }

      /// <summary>
      /// Only real entities are unmounted; dummy nodes and their MountInfo stay mounted so that
      /// later Mount calls can re-parent them.
      /// </summary>
      private void UnMount(MachineOperation operation)
      {
        foreach (KeyValuePair<string, string> mountEntry in operation.Mounts)
        {
          String mountingEntityName = mountEntry.Key;
          if (!dummyNodes.ContainsKey(mountingEntityName))
          {
            MountInfo mountInfo = mountInfos[mountingEntityName];
            mountInfos.Remove(mountingEntityName);
            simulator.Unmount(mountInfo);
          }
        }
      }

      /// <summary>
      /// Maps the offset point from the tool's local frame to world space and then into the
      /// reference node's local frame.
      /// </summary>
      private static Vectorf GetRelativePosition(MachineItemNode node, MachineItemNode referenceNode, Point3d<float> toolpathOffset)
      {

        // Transform source into target space
        Vectorf point = new Vectorf(toolpathOffset);
        point = TransformationMatrixManaged.TransformPoint(node.GlobalMatrix, point);
        point = TransformationMatrixManaged.TransformPoint(referenceNode.GlobalMatrix.Inverted(), point);
        return point;
      }

      /// <summary>
      /// Builds the simulator used for the whole walk from the settings' machine tree.
      /// </summary>
      private void CreateSimulator()
      {
        simulator = new Simulator();
        nativeEngineAccessor = new NativeEngineAccessor();
        nodeCache = new NodeCache(simulator);
        simulator.InitializeMachine(nodeCache, Settings.MachineTree,
          Settings.IofFlavour, true, true);

        SimulatorOptions options = simulator.Options;
        // Collision checking, cutting and additive processing are switched off and move length and
        // angle limits are set to float.MaxValue; the walk only reads node matrices after setting
        // axes.
        options.IsCollisionCheckingEnabled = false;
        options.IsCuttingEnabled = false;
        options.MaxMoveAngle = float.MaxValue;
        options.MaxMoveLength = float.MaxValue;
        options.SpindleModeChangeMinimumAnimationTime = TimeSpan.FromSeconds(0);
        options.SynchronizeVisualAxis = true;
        options.IncrementalChunkDetectionMode = IncrementalChunkDetectionMode.Disabled;
        options.IsAdditiveEnabled = false;
      }
    }

    public interface IWalk
    {
      List<Optional<List<MachineOperationToolpathCreatorResult>>> Results { get; }
    }
  }
}
