/*
 * Creates and drives a renderer for each registered simulation. Register may be called from any
 * thread. It records the display arguments and subscribes to the simulation's Initialized event.
 * When that event fires, the handler moves to the WPF context, builds the concrete
 * SimulationRendering for the simulation type, stores it and raises SimulationRenderingCreated.
 * Draw records the current position and end state. The first call only sets up the shared overlays
 * and asks for a redraw; later calls draw through InternalDraw. Each call then disposes the
 * objects queued with RegisterDispose. FreeResources sets cleanedUp, which blocks later renderer
 * creation and InvokeIfNotCleanedUp.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;

using MeldeRix;
using MeldeRix.Streaming.Model;
using MeldeRix.Util;
using UBVS.WpfUtils;

namespace UBVS.Model.Rendering
{
  using CNCSimVisualization = MeldeRix.CNCSimVisualization;
  using Graphics = MeldeRix.Graphics;
  using Simulations = MeldeRix.Simulations;
  using Util = MeldeRix.Util;
  using UBVS.Model.SimStreamData;
  using VELDEREL.Model;

  public partial class Rendering : IRendering, IDisposable, IGraphicsResource
  {
    /// <summary>
    /// Makes Dispose(bool) idempotent: a second call returns at once.
    /// </summary>
    private bool disposed = false;
    /// <summary>
    /// Set by every Draw call. FormatLabelInfo reads operations from it, so labels can only be
    /// formatted after at least one Draw.
    /// </summary>
    private Simulations.Simulation simulationOfLastDrawCall;
    /// <summary>
    /// Position captured by the last Draw. GetMeshRenderer uses it to choose per-operation mesh
    /// replacements and leaves meshes unchanged while it is null.
    /// </summary>
    private SimulationPosition m_simulationPosition;

    private readonly WpfContext context;
    /// <summary>
    /// One renderer per kinematic node, created on first request in GetMeshRenderer and kept until
    /// Dispose. FreeResources releases their resources but keeps the entries.
    /// </summary>
    private readonly Dictionary<KinematicNode, MeshRenderer> nodeVboSet = new Dictionary<KinematicNode, MeshRenderer>();
    private readonly List<MeshRenderer> additionalMeshes = new List<MeshRenderer>();
    /// <summary>
    /// Written on the WPF context in Simulation_Initialized and read by GetSimulationRendering,
    /// possibly from other threads.
    /// </summary>
    private readonly ConcurrentDictionary<Simulations.ISimulation, SimulationRendering> simulationRenderingMap = new ConcurrentDictionary<Simulations.ISimulation, SimulationRendering>();
    /// <summary>
    /// Objects queued from any thread, disposed at the end of the next Draw call.
    /// </summary>
    private readonly ConcurrentBag<IDisposable> disposeAfterThisCall = new ConcurrentBag<IDisposable>();
    /// <summary>
    /// Guards creationArgsMap. It also makes the cleanedUp check and the map replacement in
    /// Simulation_Initialized one step.
    /// </summary>
    private readonly object creationArgsLock = new object();
    private readonly Dictionary<Simulations.ISimulation, SimulationRenderingCreationArgs> creationArgsMap = new Dictionary<Simulations.ISimulation, SimulationRenderingCreationArgs>();
    /// <summary>
    /// While false, Draw performs one-time setup instead of drawing.
    /// </summary>
    private bool didFirstDraw;
    /// <summary>
    /// Set by FreeResources and never reset.
    /// </summary>
    private bool cleanedUp;

    /// <summary>
    /// The tool mesh container shares this instance's Broadcaster. toolMeshProfileTolerance goes
    /// only to that container.
    /// </summary>
    public Rendering(WpfContext context, DataProvider dataProvider, float toolMeshProfileTolerance)
    {
      this.context = context;
      this.didFirstDraw = false;
      this.DataProvider = dataProvider;
      Broadcaster = new Graphics.RedrawRequiredBroadcaster();
      ToolMeshContainer = new ToolMeshRendererContainer(Broadcaster, toolMeshProfileTolerance);
      PickingIdTable = new PickingColorTable();
      TPCreatorProvider = new ToolpathCreatorProvider(dataProvider);
      SharedGraphicsResources = new SharedGraphicsResources();
      NativeVerifyMoveFunctions = new Simulations.NativeVerifyMoveFunctions();
    }

    ~Rendering()
    {
      // With disposing false, only the disposed flag is set; no member objects are touched from
      // the finalizer.
      Dispose(false);
    }

    /// <summary>
    /// Releases tool meshes, additional meshes, node meshes and simulation renderings. It then
    /// unhooks Initialized from every registered simulation and disposes the toolpath provider and
    /// the shared overlays.
    /// </summary>
    protected void Dispose(bool disposing)
    {
      if (disposed) return;
      if (disposing)
      {
        ToolMeshContainer.Dispose();
        if (additionalMeshes != null)
        {
          foreach (var mesh in additionalMeshes)
            mesh.Dispose();
          additionalMeshes.Clear();
        }

        if (nodeVboSet != null)
        {
          foreach (var mesh in nodeVboSet.Values)
            mesh.Dispose();
          nodeVboSet.Clear();
        }
        simulationRenderingMap.Values.Cast<IDisposable>().DisposeAll();
        simulationRenderingMap.Clear();
        lock (this.creationArgsLock)
        {
          foreach (var i in this.creationArgsMap)
          { 
            // Unhooking keeps Simulation_Initialized from creating new renderings for a disposed
            // instance.
            i.Key.Initialized -= this.Simulation_Initialized; 
          }
          this.creationArgsMap.Clear();
        }
        ((IDisposable)this.TPCreatorProvider).Dispose();
        ((IDisposable)this.SharedGraphicsResources).Dispose();
      }
      disposed = true;
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    public event EventHandler<SimulationRenderingEventArgs> SimulationRenderingCreated;

    /// <summary>
    /// Runs the action only until FreeResources has been called; after that the call does nothing.
    /// </summary>
    public void InvokeIfNotCleanedUp(Action<IRendering> action)
    {
      if (!this.cleanedUp)
      {
        action(this);
      }
    }

    /// <summary>
    /// After FreeResources, returns the fallback without calling the function; for example
    /// InvokeIfNotCleanedUp(r =&gt; r.IsAtEnd, false) then yields false.
    /// </summary>
    public T InvokeIfNotCleanedUp<T>(Func<IRendering, T> action, T fallback)
    {
      if (!this.cleanedUp)
      {
        return action(this);
      }
      else
      {
        return fallback;
      }
    }

    public ISharedGraphicsResources SharedGraphicsResources { get; private set; }

    /// <summary>
    /// DataProvider instance, which is passed for this Rendering instance.
    /// </summary>
    public DataProvider DataProvider { get; private set; }

    public IPickingColorTable PickingIdTable { get; private set; }

    /// <summary>
    /// Recomputed on each Draw call.
    /// </summary>
    public bool IsAtEnd { get; private set; }

    public ISimStreamParameterAdapter m_paramAdapter { get; private set; }

    public IToolpathCreatorProvider TPCreatorProvider { get; private set; }

    public Graphics.IRedrawRequiredBroadcaster Broadcaster { get; }

    /// <summary>
    /// Cleared at the start of Draw. It is set again by the first draw or by any Render call that
    /// returns false, and Draw returns its negation.
    /// </summary>
    public bool RedrawRequiredFlag { get; set; }


    public ToolMeshRendererContainer ToolMeshContainer { get; private set; }

    public Simulations.INativeVerifyMoveFunctions NativeVerifyMoveFunctions { get; }

    public void Register(Simulations.ISimulation simulation,
                         Util.IOptional<IMachineDisplayAttributes> machineRenderAdapter,
                         Util.IOptional<Util.IToolpathAnalysisChangedNotifier> toolpathAnalysisChangedNotifier)
    {
      // write down the arguments, because we can only construct the SimulationRendering in the main thread, but Register is potentially called on another thread
      simulation.Initialized += Simulation_Initialized;
      // Registering the same simulation again overwrites its stored arguments.
      lock (this.creationArgsLock)
      {
        creationArgsMap[simulation] = new SimulationRenderingCreationArgs(machineRenderAdapter, toolpathAnalysisChangedNotifier);
      }
    }

    /// <summary>
    /// The object is disposed at the end of the next Draw call, on the thread that calls Draw.
    /// </summary>
    public void RegisterDispose(IDisposable disposable)
    {
      disposeAfterThisCall.Add(disposable);
    }

    public void AddAdditionalMeshes(MeshRenderer addMeshRenderer)
    {
      additionalMeshes.Add(addMeshRenderer);
      // Registering lets the mesh request redraws; the trigger makes the new mesh appear without
      // waiting for other changes.
      Broadcaster.Register(addMeshRenderer);
      Broadcaster.TriggerRedrawRequired();
    }

    public void ClearAdditionalMeshes()
    {
      // Each mesh is unregistered from the broadcaster before its resources are freed and it is
      // disposed.
      if (additionalMeshes != null)
      {
        foreach (var mesh in additionalMeshes)
        {
          Broadcaster.Unregister(mesh);
          mesh.FreeResources();
          mesh.Dispose();
        }
        additionalMeshes.Clear();
      }
    }

    public SimulationRendering GetSimulationRendering(Simulations.Simulation simulation)
    {
      // Returns null until the Initialized handler has created a rendering for this simulation.
      if (!this.simulationRenderingMap.TryGetValue(simulation, out var value)) return null;
      return value;
    }


    public void PrepareDraw(Simulations.Simulation simulation)
    {
      (GetSimulationRendering(simulation) as CNCSimSimulationRendering)?.PrepareDraw();
    }


    public bool Draw(Simulations.Simulation simulation, ISimStreamParameterAdapter paramAdapter, RenderingOptions options)
    {
      this.simulationOfLastDrawCall = simulation;
      // Reference comparison. Mesh lookup, label formatting and section maps all read the
      // DataProvider given to the constructor.
      if (simulation.SimulationData != DataProvider)
      {
        throw new InvalidOperationException("DataProvider must not change");
      }
      RedrawRequiredFlag = false;
      m_simulationPosition = simulation.CurrentPosition;
      // True only for a complete operation list at the last move, fully interpolated: with 100
      // moves, Index must be 99 and InterpolationFactor exactly 1.
      IsAtEnd = simulation.Operations.IsComplete && simulation.CurrentPosition is object &&
        simulation.CurrentPosition.Index == simulation.Operations.NumMoves - 1 && simulation.CurrentPosition.InterpolationFactor == 1;
      m_paramAdapter = paramAdapter;
      // The first call draws nothing. It sets the redraw flag so Draw returns false and asks for
      // another pass. Initialize throws if called twice, and didFirstDraw ensures it runs once.
      if (!didFirstDraw)
      {
        if (UbvsIniParams.ShowDebugUi)
        {
          Util.DebugWin.WriteLine("OpenGL Version: " + Util.OpenGLCapabilitiyChecker.Version);
        }
        didFirstDraw = true;
        RedrawRequiredFlag = true;
        Broadcaster.TriggerRedrawRequired();
        SharedGraphicsResources.Initialize(Broadcaster);
      }
      else
      {
        InternalDraw(simulation, options, paramAdapter);
      }

      // Drained on every call, including the first.
      while (disposeAfterThisCall.TryTake(out var res))
      {
        res.Dispose(); // this is the last time, we can guarantee that the opengl resources are not needed any more
      }

      // True when nothing asked for another draw.
      return !RedrawRequiredFlag;
    }


    /// <summary>
    /// Sets cleanedUp first, so creation work still queued on the context returns early. The
    /// objects stay in place; only their graphics resources are freed, and additional meshes are
    /// not included.
    /// </summary>
    public void FreeResources()
    {
      cleanedUp = true;
      ToolMeshContainer.FreeResources();

      foreach (var meshRenderer in nodeVboSet.Values)
      {
        meshRenderer.FreeResources();
      }

      foreach (var rendering in simulationRenderingMap.Values)
      {
        if (rendering is object) rendering.FreeResources();
      }

      SharedGraphicsResources.FreeResources();
    }

    public object GetPickedObject(int id)
    {
      // Returns the registered item for the picking id, or null if none is registered.
      var res = PickingIdTable.GetItem(id);
      if (res is null) return null;
      return res;
    }

    public void RenderMeshRenderer(Renderer renderer, RenderingOptions renderingOptions)
    {
      // While a picking color is applied, the renderer may not change state, so the color stays in
      // effect for this draw.
      var changedState = UpdatePickingColorIfRequired(renderer, renderingOptions); // if pick color changed, then shader should not change
      renderer.CanChangeState = !changedState;
      if (!renderer.Render()) RedrawRequiredFlag = true;
    }

    /// <summary>
    /// Applies a color only when both IsPicking and IdentifyObject are set. It uses the
    /// fixed-function GL color of the identifier's picking color and reports whether it did so.
    /// </summary>
    public bool UpdatePickingColorIfRequired(object identifier, RenderingOptions renderingOptions)
    {
      if (renderingOptions.IsPicking && renderingOptions.IdentifyObject)
      {
        var renderingColor = PickingIdTable.GetPickingColor(identifier);
        OpenTK.Graphics.OpenGL.GL.Color4(renderingColor.R, renderingColor.G, renderingColor.B, renderingColor.A);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Creates and preprocesses a renderer once per node. On every call it then swaps the mesh to
    /// suit the operation at the current position.
    /// </summary>
    public MeshRenderer GetMeshRenderer(KinematicNode node)
    {
      if (!nodeVboSet.TryGetValue(node, out var res))
      {
        res = new MeshRenderer(node.Mesh);
        res.Preprocess(true);
        Broadcaster.Register(res);
        nodeVboSet.Add(node, res);
      }

      if (m_simulationPosition is object)
      {
        var op = DataProvider.VerifyOperations[m_simulationPosition.OperationIndex];

        if (op is object)
        {
          // Replacements are keyed by the node's Comp. Without one, the node's own mesh is
          // restored, so a replacement from an earlier operation does not carry over.
          if (op.MeshReplacements.TryGetValue(node.Comp, out var replacement))
          {
            res.Mesh = replacement;
          }
          else
          {
            res.Mesh = node.Mesh;
          }
        }
      }

      return res;
    }

    /// <summary>
    /// Builds newline-separated label text. Coordinates are shown in the move's WCS when that
    /// matrix is available.
    /// </summary>
    public string FormatLabelInfo(SmartMeasureLabel info)
    {
      var builder = new StringBuilder();
      // Without a simulation position, operation 0 is used.
      var operation = simulationOfLastDrawCall.Operations[info.SimulationPosition?.OperationIndex ?? 0];
      // mat stays null when there is no position or the move is not a VerifyMove; the coordinates
      // are then shown untransformed.
      var mat = ((info.SimulationPosition is object ? operation[info.SimulationPosition.MoveIndex] : null) as VerifyMove)?.WCSMatrix;

      switch (info)
      {
        case IPointLabel label:
          var point = new Vectorf(label.GetPoint());
          if (mat is object) point = TransformationMatrixManaged.TransformPoint(mat, point);
          builder.Append(string.Format(UbvsResources.MainWindowXaml.LabelHandlerPointPosition, point.X, point.Y, point.Z));

          // Match runs the lambda only when the optional holds a value; a move id of -1 is shown
          // as "-".
          label.GetCutMoveId().Match(x =>
          {
            builder.Append('\n');
            builder.Append(string.Format(UbvsResources.MainWindowXaml.LabelHandlerPointMove, x == -1 ? "-" : x.ToString()));
          });

          label.GetDeviation().Match(x =>
          {
            builder.Append('\n');
            builder.Append(string.Format(UbvsResources.MainWindowXaml.LabelHandlerPointDeviation, x));
          });

          // The tool line is only added for points picked on the stock.
          if (label.GetIsPickedOnStock())
          {
            builder.Append('\n');
            if (label.GetCutToolId().HasValue)
            {
              // First throws if no operation holds a tool with this id. The cast to WelrivikToolInfo
              // below also throws for other tool info types.
              var tool = DataProvider.IOFFlavour
                ? DataProvider.IOFData.Operations.First(x => x.Tools.Any(y => y.Value.Tool.ToolId == label.GetCutToolId().Value)).Tools.Values.First(x => x.Tool.ToolId == label.GetCutToolId().Value).Tool
                : DataProvider.VerifyOperations.First(x => x.Tool.HasValue && x.Tool.Value.ToolId == label.GetCutToolId().Value).Tool.Value;
              builder.Append(string.Format(UbvsResources.MainWindowXaml.LabelHandlerPointTool, string.Format(UbvsResources.TypeFormat.ToolNumberFormat, tool.ToolInfo.ToolNumber, ((WelrivikToolInfo)tool.ToolInfo).ToolName)));
            }
            else
            {
              builder.Append(string.Format(UbvsResources.MainWindowXaml.LabelHandlerPointTool, UbvsResources.MainWindowXaml.LabelHandlerValueToolNone));
            }
          }

          builder.Append('\n');
          // The operation index is shown 1-based: OperationIndex 2 of 5 operations prints 3 and 5.
          builder.Append(string.Format(UbvsResources.MainWindowXaml.LabelHandlerPointRelativeTo, operation.OperationInfo.OperationNo, (info.SimulationPosition?.OperationIndex ?? 0) + 1, simulationOfLastDrawCall.Operations.Count));

          label.GetCollision().Match(x =>
          {
            builder.Append('\n');
            builder.Append(string.Format(UbvsResources.MainWindowXaml.LabelHandlerPointCollision, x ? UbvsResources.MainWindowXaml.LabelHandlerValueCollisionYes : UbvsResources.MainWindowXaml.LabelHandlerValueCollisionNo));
          });
          break;


        case IDistanceLabel label:
          var start = new Vectorf(label.GetStart());
          var end = new Vectorf(label.GetEnd());
          // Start and end are transformed as points. The axis difference is transformed as a
          // vector, so it is not translated.
          var axis = new Vectorf(label.GetAxisDistance());
          if (mat is object)
          {
            start = TransformationMatrixManaged.TransformPoint(mat, start);
            end = TransformationMatrixManaged.TransformPoint(mat, end);
            axis = TransformationMatrixManaged.TransformVector(mat, axis);
          }

          builder.Append(string.Format(UbvsResources.MainWindowXaml.LabelHandlerDistanceAxisDistance, axis.X, axis.Y, axis.Z));
          builder.Append('\n');
          // The direct distance is the length of the transformed axis vector, for example (3,4,0)
          // gives 5.
          builder.Append(string.Format(UbvsResources.MainWindowXaml.LabelHandlerDistanceDirectDistance, axis.Length));
          builder.Append('\n');
          builder.Append(string.Format(UbvsResources.MainWindowXaml.LabelHandlerDistanceRelativeTo, operation.OperationInfo.OperationNo, (info.SimulationPosition?.OperationIndex ?? 0) + 1, simulationOfLastDrawCall.Operations.Count));
          builder.Append('\n');
          builder.Append(string.Format(UbvsResources.MainWindowXaml.LabelHandlerDistanceStart, start.X, start.Y, start.Z));
          builder.Append('\n');
          builder.Append(string.Format(UbvsResources.MainWindowXaml.LabelHandlerDistanceEnd, end.X, end.Y, end.Z));
          break;

        // Only point and distance labels are supported.
        default: throw new InvalidOperationException();
      }

      return builder.ToString();
    }

    public ISectionPlaneMap CreateSectionPlaneMap()
    {
      return new SectionPlaneMap(DataProvider);
    }

    /// <summary>
    /// Runs on whichever thread raises Initialized. Renderer construction is moved onto the WPF
    /// context.
    /// </summary>
    private void Simulation_Initialized(object sender, EventArgs a)
    {
      var simulation = (Simulations.ISimulation)sender;
      context.Invoke(() =>
      {
        SimulationRendering rendering;
        lock (this.creationArgsLock)
        {
          // FreeResources already ran, so no rendering is created and no event is raised.
          if (this.cleanedUp)
          {
            // very quickly clicked cancel
            return;
          }
          // A re-initialized simulation replaces its previous rendering, which is freed and
          // disposed first.
          if (simulationRenderingMap.TryGetValue(simulation, out var previousValue))
          {
            previousValue.FreeResources();
            (previousValue as IDisposable)?.Dispose();
          }

          // Uses the arguments stored by Register for this simulation.
          var args = creationArgsMap[simulation];

          // The machine and IOF renderings need a MachineDisplayAttributes value. The IOF
          // rendering receives the optional notifier itself rather than its value.
          switch (simulation)
          {
            case Simulations.MachineSimulation machineSimulation:
              rendering = new MachineSimulationRendering(machineSimulation, this, args.MachineDisplayAttributes.Value, args.ToolpathAnalysisChangedNotifier.Value);
              break;

            case Simulations.VerificationSimulation verificationSimulation:
              rendering = new VerificationSimulationRendering(verificationSimulation, this, args.ToolpathAnalysisChangedNotifier.Value);
              break;

            case Simulations.CollisionCheckingSimulation collisionCheckingSimulation:
              rendering = new BackplotSimulationRendering(collisionCheckingSimulation, this, args.ToolpathAnalysisChangedNotifier.Value);
              break;


            case Simulations.IOFSimulation iofSimulation:
              rendering = new IOFSimulationRendering(iofSimulation, this, args.MachineDisplayAttributes.Value, args.ToolpathAnalysisChangedNotifier);
              break;

            default:
              throw new InvalidOperationException();
          }

          simulationRenderingMap[simulation] = rendering;

        }
        // Raised outside the lock after the map is updated, so handlers can already find the
        // rendering through GetSimulationRendering.
        this.SimulationRenderingCreated?.Invoke(this, new SimulationRenderingEventArgs(rendering));
      });
    }

    private void DrawAdditionalMeshes()
    {
      if (additionalMeshes != null)
      {
        foreach (var mesh in additionalMeshes)
        {
          // Every additional mesh is drawn half transparent, reset on each pass.
          mesh.AlphaChannel = 0.5f;
          if (!mesh.Render()) RedrawRequiredFlag = true;
        }
      }
    }
  }

  /// <summary>
  /// Holds the gnomon and axis overlays, which are only created when Initialize is called. Before
  /// that, FreeResources and Dispose leave them alone.
  /// </summary>
  public class SharedGraphicsResources : ISharedGraphicsResources, IGraphicsResource, IDisposable
  {
    private bool disposed = false;
    private bool initialized = false;

    public SharedGraphicsResources()
    {
    }

    ~SharedGraphicsResources()
    {
      Dispose(false);
    }

    private void Dispose(bool disposing)
    {
      if (disposed) return;
      if (disposing && initialized)
      {
        XYZGnomon.Dispose();
        UVWGnomon.Dispose();
        TranslationAxisIndication.Dispose();
        RotationAxisIndication.Dispose();
      }
      disposed = true;
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Exposes each overlay to the interface as a draw callback.
    /// </summary>
    CNCSimVisualization.IOverlayDrawCallback ISharedGraphicsResources.XYZGnomon => XYZGnomon;

    CNCSimVisualization.IOverlayDrawCallback ISharedGraphicsResources.UVWGnomon => UVWGnomon;

    CNCSimVisualization.IOverlayDrawCallback ISharedGraphicsResources.TranslationAxisIndication => TranslationAxisIndication;

    CNCSimVisualization.IOverlayDrawCallback ISharedGraphicsResources.RotationAxisIndication => RotationAxisIndication;

    public void FreeResources()
    {
      if (initialized)
      {
        XYZGnomon.FreeResources();
        UVWGnomon.FreeResources();
        TranslationAxisIndication.FreeResources();
        RotationAxisIndication.FreeResources();
      }
    }

    public void Initialize(Graphics.IRedrawRequiredBroadcaster broadcaster)
    {
      // Called once per instance; Rendering.Draw guarantees this with its didFirstDraw flag.
      if (initialized) throw new InvalidOperationException("already initialized");

      initialized = true;
      // Two gnomons with different axis letters share the broadcaster, so each can request
      // redraws.
      this.XYZGnomon = new GnomonOverlay("X", "Y", "Z", broadcaster, new System.Drawing.Font("Arial", 10));
      this.UVWGnomon = new GnomonOverlay("U", "V", "W", broadcaster, new System.Drawing.Font("Arial", 10));
      this.TranslationAxisIndication = new AxisIndicationOverlay(false, broadcaster);
      this.RotationAxisIndication = new AxisIndicationOverlay(true, broadcaster);
    }

    public GnomonOverlay XYZGnomon { get; private set; }

    public GnomonOverlay UVWGnomon { get; private set; }

    public AxisIndicationOverlay TranslationAxisIndication { get; private set; }

    public AxisIndicationOverlay RotationAxisIndication { get; private set; }
  }

  /// <summary>
  /// Arguments captured by Register and used later on the WPF context to build the rendering.
  /// </summary>
  public class SimulationRenderingCreationArgs
  {
    public SimulationRenderingCreationArgs(Util.IOptional<IMachineDisplayAttributes> machineDisplayAttributes, Util.IOptional<Util.IToolpathAnalysisChangedNotifier> toolpathAnalysisChangedNotifier)
    {
      MachineDisplayAttributes = machineDisplayAttributes;
      ToolpathAnalysisChangedNotifier = toolpathAnalysisChangedNotifier;
    }

    public Util.IOptional<IMachineDisplayAttributes> MachineDisplayAttributes { get; }
    public Util.IOptional<Util.IToolpathAnalysisChangedNotifier> ToolpathAnalysisChangedNotifier { get; }
  }
}
