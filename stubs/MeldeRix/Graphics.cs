// Stand-in for the vendor kernel's renderer and OpenGL viewer (MeldeRix, MeldeRix.Graphics, MeldeRix.Graphics.OpenGL, MeldeRix.Visualization, MeldeRix.CNCSimVisualization, MeldeRix.Util): renderers, redraw broadcasting, picking colours, overlay meshes and the viewer control; no OpenGL context exists and nothing is drawn.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MeldeRix.Graphics;
using MeldeRix.Graphics.OpenGL;
using MeldeRix.Rendering.Toolpath;
using MeldeRix.Util;
using MeldeRix.Visualization;
using Simulations = MeldeRix.Simulations;

namespace MeldeRix
{
    /// <summary>Something that holds graphics resources; FreeResources releases them while the object stays usable.</summary>
    public interface IGraphicsResource
    {
        void FreeResources();
    }

    /// <summary>The host's rendering of a session, as the viewer and the simulation renderings use it.</summary>
    public interface IRendering : IGraphicsResource, IDisposable
    {
        DataProvider DataProvider { get; }
        IRedrawRequiredBroadcaster Broadcaster { get; }
        void InvokeIfNotCleanedUp(Action<IRendering> action);
        T InvokeIfNotCleanedUp<T>(Func<IRendering, T> action, T fallback);
        SimulationRendering GetSimulationRendering(Simulations.Simulation simulation);
        void PrepareDraw(Simulations.Simulation simulation);
        bool Draw(Simulations.Simulation simulation, ISimStreamParameterAdapter paramAdapter, RenderingOptions options);
        void AddAdditionalMeshes(MeshRenderer mesh);
        void ClearAdditionalMeshes();
    }

    /// <summary>What a draw call is for.</summary>
    public class RenderingOptions
    {
        /// <summary>The pass draws ids for picking instead of the visible scene.</summary>
        public bool IsPicking { get; set; }

        /// <summary>In a picking pass: objects are drawn in their picking colours.</summary>
        public bool IdentifyObject { get; set; }

        /// <summary>Device pixels per WPF unit of the view being drawn.</summary>
        public float DIPScalingFactor { get; set; } = 1;
    }

    /// <summary>Base of the renderers. Render answers whether the frame is complete; a renderer that needs another frame raises RedrawRequired.</summary>
    public abstract class Renderer : IRedrawRequiredNotifier, IGraphicsResource, IDisposable
    {
        public event EventHandler RedrawRequired;

        /// <summary>False while the caller has set GL state (e.g. a picking colour) the renderer must keep.</summary>
        public bool CanChangeState { get; set; } = true;

        public bool IsDisposed { get; private set; }

        public abstract bool Render();

        public virtual void FreeResources()
        {
        }

        public void Dispose()
        {
            if (IsDisposed)
                return;
            IsDisposed = true;
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        protected void OnRedrawRequired() => RedrawRequired?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Draws one mesh; the stand-in keeps the mesh and its display attributes and draws nothing.</summary>
    public class MeshRenderer : Renderer
    {
        private Meshf mesh;

        public MeshRenderer(Meshf mesh)
        {
            this.mesh = mesh;
        }

        /// <summary>Replacing the mesh asks for a redraw.</summary>
        public Meshf Mesh
        {
            get => mesh;
            set
            {
                if (ReferenceEquals(mesh, value))
                    return;
                mesh = value;
                OnRedrawRequired();
            }
        }

        public Color MeshFrontColor { get; set; } = Color.Gray;

        public float AlphaChannel { get; set; } = 1f;

        public bool ShowEdges { get; set; } = true;

        /// <summary>True after Preprocess; FreeResources resets it.</summary>
        public bool IsPreprocessed { get; private set; }

        public bool SmoothNormals { get; private set; }

        public void Preprocess(bool smoothNormals)
        {
            SmoothNormals = smoothNormals;
            IsPreprocessed = true;
        }

        /// <summary>Nothing to draw without a GL context: the frame is complete.</summary>
        public override bool Render() => true;

        public override void FreeResources() => IsPreprocessed = false;
    }

    /// <summary>The tool mesh renderers of a session, built with the given profile tolerance.</summary>
    public class ToolMeshRendererContainer : IGraphicsResource, IDisposable
    {
        private readonly Dictionary<int, MeshRenderer> renderers = new Dictionary<int, MeshRenderer>();
        private readonly IRedrawRequiredBroadcaster broadcaster;

        public ToolMeshRendererContainer(IRedrawRequiredBroadcaster broadcaster, float toolMeshProfileTolerance)
        {
            this.broadcaster = broadcaster;
            ToolMeshProfileTolerance = toolMeshProfileTolerance;
        }

        public float ToolMeshProfileTolerance { get; }

        public void FreeResources()
        {
            foreach (var renderer in renderers.Values)
                renderer.FreeResources();
        }

        public void Dispose()
        {
            foreach (var renderer in renderers.Values)
            {
                broadcaster.Unregister(renderer);
                renderer.Dispose();
            }
            renderers.Clear();
        }
    }

    /// <summary>Which scene parts a bounding box covers.</summary>
    public enum SimulationBoundingBoxType
    {
        /// <summary>Stock, fixtures, workpieces, toolpath and machine.</summary>
        ALL,
        /// <summary>Stock, fixtures and workpieces.</summary>
        IncludingModel,
        /// <summary>Everything, including the coordinate axes.</summary>
        Complete,
        /// <summary>The coordinate axes at the origin.</summary>
        CoordinateAxesOnly,
    }

    /// <summary>
    /// The drawing of one simulation. The stand-in draws nothing; it answers bounding boxes from
    /// the session's data and asks for a redraw when the toolpath colouring changes.
    /// </summary>
    public abstract class SimulationRendering : IGraphicsResource, IDisposable
    {
        private readonly IOptional<IToolpathAnalysisChangedNotifier> toolpathAnalysis;
        private bool disposed;

        protected SimulationRendering(Simulations.ISimulation simulation, IRendering rendering, IOptional<IToolpathAnalysisChangedNotifier> toolpathAnalysis)
        {
            Simulation = simulation ?? throw new ArgumentNullException(nameof(simulation));
            Rendering = rendering ?? throw new ArgumentNullException(nameof(rendering));
            this.toolpathAnalysis = toolpathAnalysis;
            if (toolpathAnalysis != null && toolpathAnalysis.HasValue && toolpathAnalysis.Value != null)
                toolpathAnalysis.Value.Changed += ToolpathAnalysis_Changed;
        }

        public Simulations.ISimulation Simulation { get; }

        public IRendering Rendering { get; }

        /// <summary>The colouring last announced by the toolpath analysis; null until then.</summary>
        public ToolpathAnalysisOptions ToolpathAnalysis { get; private set; }

        /// <summary>Draws the simulation's scene; the stand-in draws nothing.</summary>
        public virtual void Draw(RenderingOptions options, ISimStreamParameterAdapter parameters)
        {
        }

        /// <summary>The focus frame of the view; identity, since nothing is focused.</summary>
        public virtual TransformationMatrixManaged GetFocusTransform() => new TransformationMatrixManaged();

        /// <summary>A new box around the requested parts; empty when there is nothing.</summary>
        public virtual BoundingBoxf GetBoundingBox(SimulationBoundingBoxType type)
        {
            var data = Rendering.DataProvider;
            var box = new BoundingBoxf();
            if (data == null)
                return box;
            var model = ModelBox(data);
            if (type == SimulationBoundingBoxType.IncludingModel)
                return model;
            if (type == SimulationBoundingBoxType.CoordinateAxesOnly)
                return AxesBox(model);
            box.Add(model);
            foreach (var operation in data.VerifyOperations.ToArray())
                foreach (var move in operation.ToArray())
                    box.Add(move.GetPosition(false));
            foreach (var node in data.Kinematics.Items)
                box.Add(node.Mesh?.BoundingBox);
            if (type == SimulationBoundingBoxType.Complete)
                box.Add(AxesBox(model));
            return box;
        }

        public virtual void FreeResources()
        {
        }

        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            if (toolpathAnalysis != null && toolpathAnalysis.HasValue && toolpathAnalysis.Value != null)
                toolpathAnalysis.Value.Changed -= ToolpathAnalysis_Changed;
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        private static BoundingBoxf ModelBox(DataProvider data)
        {
            var box = new BoundingBoxf();
            foreach (var mesh in data.Kinematics.Stocks.Values.Concat(data.Kinematics.Fixtures.Values).Concat(data.Kinematics.Workpieces.Values))
                box.Add(mesh?.BoundingBox);
            return box;
        }

        /// <summary>Axes from the origin, a quarter of the model's diagonal long (10 without a model).</summary>
        private static BoundingBoxf AxesBox(BoundingBoxf model)
        {
            var length = model.IsEmpty || float.IsInfinity(model.Diagonal) ? 10f : Math.Max(model.Diagonal / 4, 1e-3f);
            return new BoundingBoxf(new Vectorf(0, 0, 0), new Vectorf(length, length, length));
        }

        private void ToolpathAnalysis_Changed(object sender, ToolpathAnalysisChangedEventArgs e)
        {
            ToolpathAnalysis = e.Options;
            Rendering.Broadcaster.TriggerRedrawRequired();
        }
    }

    /// <summary>Rendering of a simulation with a machine (CNC simulator).</summary>
    public abstract class CNCSimSimulationRendering : SimulationRendering
    {
        protected CNCSimSimulationRendering(Simulations.ISimulation simulation, IRendering rendering, IMachineDisplayAttributes machineDisplayAttributes, IOptional<IToolpathAnalysisChangedNotifier> toolpathAnalysis)
            : base(simulation, rendering, toolpathAnalysis)
        {
            MachineDisplayAttributes = machineDisplayAttributes;
        }

        public IMachineDisplayAttributes MachineDisplayAttributes { get; }

        /// <summary>Number of PrepareDraw calls; the stand-in has no machine state to update.</summary>
        public int PreparedFrames { get; private set; }

        public void PrepareDraw() => PreparedFrames++;
    }

    public class MachineSimulationRendering : CNCSimSimulationRendering
    {
        public MachineSimulationRendering(Simulations.ISimulation simulation, IRendering rendering, IMachineDisplayAttributes machineDisplayAttributes, IToolpathAnalysisChangedNotifier toolpathAnalysis)
            : base(simulation, rendering, machineDisplayAttributes, Optional.Some(toolpathAnalysis))
        {
        }
    }

    public class IOFSimulationRendering : CNCSimSimulationRendering
    {
        public IOFSimulationRendering(Simulations.ISimulation simulation, IRendering rendering, IMachineDisplayAttributes machineDisplayAttributes, IOptional<IToolpathAnalysisChangedNotifier> toolpathAnalysis)
            : base(simulation, rendering, machineDisplayAttributes, toolpathAnalysis)
        {
        }
    }

    public class VerificationSimulationRendering : SimulationRendering
    {
        public VerificationSimulationRendering(Simulations.ISimulation simulation, IRendering rendering, IToolpathAnalysisChangedNotifier toolpathAnalysis)
            : base(simulation, rendering, Optional.Some(toolpathAnalysis))
        {
        }
    }

    public class BackplotSimulationRendering : SimulationRendering
    {
        public BackplotSimulationRendering(Simulations.ISimulation simulation, IRendering rendering, IToolpathAnalysisChangedNotifier toolpathAnalysis)
            : base(simulation, rendering, Optional.Some(toolpathAnalysis))
        {
        }
    }

    public class SimulationRenderingEventArgs : EventArgs
    {
        public SimulationRenderingEventArgs(SimulationRendering rendering)
        {
            Rendering = rendering;
        }

        public SimulationRendering Rendering { get; }
    }

    /// <summary>Overlays every rendering of a session shares; created once by Initialize.</summary>
    public interface ISharedGraphicsResources : IGraphicsResource
    {
        CNCSimVisualization.IOverlayDrawCallback XYZGnomon { get; }
        CNCSimVisualization.IOverlayDrawCallback UVWGnomon { get; }
        CNCSimVisualization.IOverlayDrawCallback TranslationAxisIndication { get; }
        CNCSimVisualization.IOverlayDrawCallback RotationAxisIndication { get; }
        void Initialize(IRedrawRequiredBroadcaster broadcaster);
    }

    /// <summary>Maps drawn objects to picking colours and picked colour ids back to the objects.</summary>
    public interface IPickingColorTable
    {
        Color GetPickingColor(object identifier);
        object GetItem(int id);
    }

    /// <summary>Gives each object its own opaque colour; the id of a colour is its 24-bit RGB value, 0 means nothing.</summary>
    public class PickingColorTable : IPickingColorTable
    {
        private readonly Dictionary<object, int> ids = new Dictionary<object, int>();
        private readonly Dictionary<int, object> items = new Dictionary<int, object>();
        private readonly object sync = new object();

        public Color GetPickingColor(object identifier)
        {
            if (identifier == null)
                throw new ArgumentNullException(nameof(identifier));
            lock (sync)
            {
                if (!ids.TryGetValue(identifier, out var id))
                {
                    id = ids.Count + 1;
                    if (id > 0xFFFFFF)
                        throw new InvalidOperationException("No picking colours left.");
                    ids.Add(identifier, id);
                    items.Add(id, identifier);
                }
                return Color.FromArgb(255, (id >> 16) & 0xFF, (id >> 8) & 0xFF, id & 0xFF);
            }
        }

        /// <summary>The object of a picking colour id, or null.</summary>
        public object GetItem(int id)
        {
            lock (sync)
            {
                return items.TryGetValue(id & 0xFFFFFF, out var item) ? item : null;
            }
        }

        /// <summary>The id of a picked colour.</summary>
        public static int ToId(Color color) => (color.R << 16) | (color.G << 8) | color.B;
    }

    /// <summary>Display attributes of the machine nodes, as the host's machine view supplies them to the rendering.</summary>
    public interface IMachineDisplayAttributes
    {
    }

    /// <summary>How one machine node is shown.</summary>
    public interface INodeDisplayAttributes
    {
        float Opacity { get; }
        ComponentVisibility Visibility { get; }
    }

    /// <summary>A smart-measure label; it refers to the simulation position it was picked at, if any.</summary>
    public abstract class SmartMeasureLabel
    {
        public SimulationPosition SimulationPosition { get; set; }
    }

    /// <summary>A label on a picked point.</summary>
    public interface IPointLabel
    {
        Vectorf GetPoint();
        Optional<int> GetCutMoveId();
        Optional<float> GetDeviation();
        bool GetIsPickedOnStock();
        Optional<int> GetCutToolId();
        Optional<bool> GetCollision();
    }

    /// <summary>A label on a distance between two picked points.</summary>
    public interface IDistanceLabel
    {
        Vectorf GetStart();
        Vectorf GetEnd();
        /// <summary>End minus start, per axis.</summary>
        Vectorf GetAxisDistance();
    }

    /// <summary>How mouse input in the view is used. Some modes have a second name from the host's interface.</summary>
    public enum WelrivikUbvsSelectionMode
    {
        /// <summary>Normal navigation.</summary>
        Off,
        PanIn3DView = Off,
        /// <summary>Two clicks span a rectangle to zoom to.</summary>
        ZoomArea,
        ZOOM_CALLBACK = ZoomArea,
        PICK_CONTROLLER_POINT,
        PICK_DYNAMIC_ROTATION_POINT,
        /// <summary>Attaching labels, excluding one axis from distances.</summary>
        ATT_EXCLUDE_ONE_AXIS,
    }

    /// <summary>Conversions between the managed types and OpenGL (OpenTK) ones.</summary>
    public static class ManagedConverters
    {
        public static Color Convert(System.Windows.Media.Color color) => Color.FromArgb(color.A, color.R, color.G, color.B);

        /// <summary>The verifier's pick mode: the pick modes pick, all others do not.</summary>
        public static VerifierSelectionMode Convert(WelrivikUbvsSelectionMode mode) =>
            mode == WelrivikUbvsSelectionMode.PICK_CONTROLLER_POINT || mode == WelrivikUbvsSelectionMode.PICK_DYNAMIC_ROTATION_POINT || mode == WelrivikUbvsSelectionMode.ATT_EXCLUDE_ONE_AXIS
                ? VerifierSelectionMode.Pick
                : VerifierSelectionMode.None;

        /// <summary>
        /// The matrix in OpenTK's layout: OpenTK multiplies row vectors (v * M), so the column
        /// vector matrix (translation in the last column) is transposed.
        /// </summary>
        public static OpenTK.Matrix4 ConvertToOpenGL(this TransformationMatrixManaged m) => new OpenTK.Matrix4(
            m[0, 0], m[1, 0], m[2, 0], m[3, 0],
            m[0, 1], m[1, 1], m[2, 1], m[3, 1],
            m[0, 2], m[1, 2], m[2, 2], m[3, 2],
            m[0, 3], m[1, 3], m[2, 3], m[3, 3]);

        public static TransformationMatrixManaged ConvertFromOpenGL(OpenTK.Matrix4 m)
        {
            var result = new TransformationMatrixManaged();
            for (int row = 0; row < 4; ++row)
                for (int col = 0; col < 4; ++col)
                    result[row, col] = m[col, row];
            return result;
        }
    }
}

namespace MeldeRix.Graphics
{
    /// <summary>Announces that the scene needs drawing again.</summary>
    public interface IRedrawRequiredNotifier
    {
        event EventHandler RedrawRequired;
    }

    public interface IRedrawRequiredBroadcaster
    {
        /// <summary>Forwards the source's redraw requests; registering twice forwards once.</summary>
        void Register(IRedrawRequiredNotifier source);
        void Unregister(IRedrawRequiredNotifier source);
        void TriggerRedrawRequired();
    }

    /// <summary>Collects redraw requests of registered sources and its own triggers into one event.</summary>
    public class RedrawRequiredBroadcaster : IRedrawRequiredBroadcaster, IRedrawRequiredNotifier
    {
        private readonly HashSet<IRedrawRequiredNotifier> sources = new HashSet<IRedrawRequiredNotifier>();

        public event EventHandler RedrawRequired;

        public void Register(IRedrawRequiredNotifier source)
        {
            if (source == null)
                return;
            lock (sources)
            {
                if (!sources.Add(source))
                    return;
            }
            source.RedrawRequired += Source_RedrawRequired;
        }

        public void Unregister(IRedrawRequiredNotifier source)
        {
            if (source == null)
                return;
            lock (sources)
            {
                if (!sources.Remove(source))
                    return;
            }
            source.RedrawRequired -= Source_RedrawRequired;
        }

        public void TriggerRedrawRequired() => RedrawRequired?.Invoke(this, EventArgs.Empty);

        private void Source_RedrawRequired(object sender, EventArgs e) => TriggerRedrawRequired();
    }
}

namespace MeldeRix.Visualization
{
    /// <summary>Root of a renderable scene graph.</summary>
    public class Node
    {
        public List<Node> Children { get; } = new List<Node>();
    }

    /// <summary>The rendering context a scene graph is drawn in.</summary>
    public class Context
    {
    }

    /// <summary>Meshes of the overlay arrows: 100 units long along an axis, starting at the origin.</summary>
    public static class MeshFactory
    {
        private const int Segments = 12;
        private const float Length = 100, ShaftRadius = 3, HeadLength = 25, HeadRadius = 8;

        public static Meshf CreateArrowInXAxis() => CreateArrow(p => p);

        public static Meshf CreateArrowInYAxis() => CreateArrow(p => new Vectorf(p.Z, p.X, p.Y));

        public static Meshf CreateArrowInZAxis() => CreateArrow(p => new Vectorf(p.Y, p.Z, p.X));

        /// <summary>Two opposite curved arrows around the X axis, showing a rotation.</summary>
        public static Meshf CreateBentArrowsAroundXAxis()
        {
            var mesh = new Meshf();
            const float radius = 50;
            for (int arrow = 0; arrow < 2; ++arrow)
            {
                double start = arrow * Math.PI, sweep = Math.PI * 2 / 3;
                const int steps = 16;
                Vectorf Ring(double angle, double around, float r) => new Vectorf(
                    (float)(Math.Sin(around) * r),
                    (float)(Math.Cos(angle) * (radius + Math.Cos(around) * r)),
                    (float)(Math.Sin(angle) * (radius + Math.Cos(around) * r)));
                for (int i = 0; i < steps; ++i)
                {
                    double a0 = start + sweep * i / steps, a1 = start + sweep * (i + 1) / steps;
                    for (int j = 0; j < Segments; ++j)
                    {
                        double b0 = 2 * Math.PI * j / Segments, b1 = 2 * Math.PI * (j + 1) / Segments;
                        AddQuad(mesh, Ring(a0, b0, ShaftRadius), Ring(a1, b0, ShaftRadius), Ring(a1, b1, ShaftRadius), Ring(a0, b1, ShaftRadius));
                    }
                }
                double end = start + sweep, tipAngle = end + HeadLength / radius;
                var tip = Ring(tipAngle, 0, 0);
                for (int j = 0; j < Segments; ++j)
                {
                    double b0 = 2 * Math.PI * j / Segments, b1 = 2 * Math.PI * (j + 1) / Segments;
                    mesh.AddTriangle(Ring(end, b0, HeadRadius), Ring(end, b1, HeadRadius), tip);
                    mesh.AddTriangle(Ring(end, b1, HeadRadius), Ring(end, b0, HeadRadius), Ring(end, 0, 0));
                }
            }
            return mesh;
        }

        /// <summary>Shaft cylinder and cone head along +X, mapped by place.</summary>
        private static Meshf CreateArrow(Func<Vectorf, Vectorf> place)
        {
            var mesh = new Meshf();
            float shaftEnd = Length - HeadLength;
            Vectorf Circle(float x, double angle, float r) => place(new Vectorf(x, (float)(Math.Cos(angle) * r), (float)(Math.Sin(angle) * r)));
            for (int j = 0; j < Segments; ++j)
            {
                double a0 = 2 * Math.PI * j / Segments, a1 = 2 * Math.PI * (j + 1) / Segments;
                AddQuad(mesh, Circle(0, a0, ShaftRadius), Circle(shaftEnd, a0, ShaftRadius), Circle(shaftEnd, a1, ShaftRadius), Circle(0, a1, ShaftRadius));
                mesh.AddTriangle(Circle(0, a1, ShaftRadius), Circle(0, a0, ShaftRadius), place(new Vectorf(0, 0, 0)));
                mesh.AddTriangle(Circle(shaftEnd, a0, HeadRadius), Circle(Length, 0, 0), Circle(shaftEnd, a1, HeadRadius));
                mesh.AddTriangle(Circle(shaftEnd, a1, HeadRadius), place(new Vectorf(shaftEnd, 0, 0)), Circle(shaftEnd, a0, HeadRadius));
            }
            return mesh;
        }

        private static void AddQuad(Meshf mesh, Vectorf a, Vectorf b, Vectorf c, Vectorf d)
        {
            mesh.AddTriangle(a, b, c);
            mesh.AddTriangle(a, c, d);
        }
    }
}

namespace MeldeRix.CNCSimVisualization
{
    /// <summary>An overlay drawn on top of the scene in screen coordinates, with an optional scene graph of its own.</summary>
    public abstract class IOverlayDrawCallback : IDisposable
    {
        public abstract Node RenderableRootNode { get; }

        public abstract Context Context { get; }

        public abstract void DrawOverlay(TransformationMatrixManaged screenCoordinatesMatrix);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}

namespace MeldeRix.Graphics.OpenGL
{
    /// <summary>Text drawn at a position; the stand-in keeps the font and draws nothing.</summary>
    public class OpenGLText : IGraphicsResource, IDisposable
    {
        public OpenGLText(Font font)
        {
            Font = font;
        }

        public Font Font { get; }

        public void Draw(Vectorf position, string text)
        {
        }

        public void FreeResources()
        {
        }

        public void Dispose() => FreeResources();
    }

    /// <summary>Text in the scene (labels); the stand-in keeps font and colour and draws nothing.</summary>
    public class TextRenderer : IGraphicsResource, IDisposable
    {
        public TextRenderer(Font font)
        {
            Font = font;
        }

        public Font Font { get; }

        public Color Color { get; set; } = Color.Black;

        /// <summary>Text at (x, y, z), shifted by (offsetX, offsetY, offsetZ) pixels.</summary>
        public void Draw(string text, float x, float y, float z, float offsetX, float offsetY, float offsetZ, bool centerHorizontally, bool centerVertically)
        {
        }

        public void FreeResources()
        {
        }

        public void Dispose() => FreeResources();
    }

    public class OpenGLLight
    {
        public Vectorf Position { get; set; } = new Vectorf(0, 0, 1);
        public OpenTK.Graphics.Color4 Ambient { get; set; } = OpenGLUtilities.LightColorFromIntensity(0);
        public OpenTK.Graphics.Color4 Diffuse { get; set; } = OpenGLUtilities.LightColorFromIntensity(1);
        public OpenTK.Graphics.Color4 Specular { get; set; } = OpenGLUtilities.LightColorFromIntensity(0);
    }

    public class OpenGLMaterial
    {
        public OpenTK.Graphics.Color4 Ambient { get; set; } = OpenGLUtilities.LightColorFromIntensity(0.2f);
        public OpenTK.Graphics.Color4 Diffuse { get; set; } = OpenGLUtilities.LightColorFromIntensity(0.8f);
        public OpenTK.Graphics.Color4 Specular { get; set; } = OpenGLUtilities.LightColorFromIntensity(0);
        public float Shininess { get; set; }
    }

    /// <summary>OpenGL helpers. The screen size is the client size of the viewer made current last.</summary>
    public class OpenGLUtilities
    {
        private static readonly OpenGLUtilities instance = new OpenGLUtilities();
        private System.Windows.Size screenSize;

        public static OpenGLUtilities GetInstance() => instance;

        /// <summary>Grey light of the intensity (0..1), opaque.</summary>
        public static OpenTK.Graphics.Color4 LightColorFromIntensity(float intensity) => new OpenTK.Graphics.Color4(intensity, intensity, intensity, 1f);

        public System.Windows.Size GetScreenSize()
        {
            lock (this)
                return screenSize;
        }

        internal void SetScreenSize(int width, int height)
        {
            lock (this)
                screenSize = new System.Windows.Size(Math.Max(width, 0), Math.Max(height, 0));
        }
    }

    /// <summary>
    /// The 3D viewer control. The stand-in is a plain WinForms control without an OpenGL context:
    /// it keeps the camera and the display settings, moves the camera with the bound mouse
    /// gestures and the wheel, and raises the picking and camera events. A paint raises the draw
    /// callbacks (BeginDrawCustom, then DrawCustom); what they draw goes nowhere.
    /// </summary>
    public class OpenGLViewer : UserControl
    {
        private CameraView cameraView = new CameraView();
        private System.Drawing.Point lastMouse;

        public OpenGLViewer(OpenTK.Graphics.GraphicsMode mode, int major, int minor, OpenTK.Graphics.GraphicsContextFlags flags)
        {
            GraphicsMode = mode;
            ContextVersion = new Version(major, minor);
            ContextFlags = flags;
        }

        /// <summary>Buttons, modifiers and keys that make up a mouse move binding; equal when all of them are.</summary>
        public class MouseMoveInteraction : IEquatable<MouseMoveInteraction>
        {
            public bool LeftButtonPressed { get; set; }
            public bool MiddleButtonPressed { get; set; }
            public bool RightButtonPressed { get; set; }
            public bool Alt { get; set; }
            public bool Control { get; set; }
            public bool Shift { get; set; }
            public List<Keys> Keys { get; } = new List<Keys>();

            public bool Equals(MouseMoveInteraction other) => other != null
                && LeftButtonPressed == other.LeftButtonPressed && MiddleButtonPressed == other.MiddleButtonPressed && RightButtonPressed == other.RightButtonPressed
                && Alt == other.Alt && Control == other.Control && Shift == other.Shift && Keys.OrderBy(k => k).SequenceEqual(other.Keys.OrderBy(k => k));

            public override bool Equals(object obj) => Equals(obj as MouseMoveInteraction);

            public override int GetHashCode() => (LeftButtonPressed ? 1 : 0) | (MiddleButtonPressed ? 2 : 0) | (RightButtonPressed ? 4 : 0)
                | (Alt ? 8 : 0) | (Control ? 16 : 0) | (Shift ? 32 : 0) | (Keys.Aggregate(0, (h, k) => h ^ (int)k) << 6);
        }

        /// <summary>What a mouse move does with the camera, as the host's mouse bindings name it.</summary>
        public enum MouseMoveAction
        {
            Pan,
            Rotate,
            RotateAxis,
            RotateX,
            RotateY,
            RotateZ,
            Zoom,
            ZoomInvert,
        }

        public enum MouseWheelAction
        {
            Zoom,
            ZoomInvert,
        }

        public class DrawHandlerEventArgs : EventArgs
        {
            public DrawHandlerEventArgs(bool picking, object customPickingInfo)
            {
                Picking = picking;
                CustomPickingInfo = customPickingInfo;
            }

            /// <summary>The pass draws picking ids.</summary>
            public bool Picking { get; }

            /// <summary>What the picking pass is for, as the picking request gave it.</summary>
            public object CustomPickingInfo { get; }
        }

        public class PickingMouseDownCustomHandlerEventArgs : EventArgs
        {
            public PickingMouseDownCustomHandlerEventArgs(MouseEventArgs args)
            {
                Args = args;
            }

            public MouseEventArgs Args { get; }
        }

        public class PickingMouseMoveCustomHandlerEventArgs : EventArgs
        {
            public PickingMouseMoveCustomHandlerEventArgs(MouseEventArgs args)
            {
                Args = args;
            }

            public MouseEventArgs Args { get; }
        }

        public class MouseOverCustomEventArgs : EventArgs
        {
            public MouseOverCustomEventArgs(MouseEventArgs args)
            {
                Args = args;
            }

            public MouseEventArgs Args { get; }
        }

        public class CameraViewEventArgs : EventArgs
        {
            public CameraViewEventArgs(CameraView cameraView)
            {
                CameraView = cameraView;
            }

            public CameraView CameraView { get; }
        }

        public delegate void BoundingBoxCustomHandler(object sender, out BoundingBoxf boundingBox);

        public delegate void MatrixCustomHandler(object sender, ref OpenTK.Matrix4 matrix);

        public event EventHandler BeginDrawCustom;
        public event EventHandler<DrawHandlerEventArgs> DrawCustom;
        public event EventHandler DrawCustomOverlay;
        public event EventHandler<PickingMouseDownCustomHandlerEventArgs> PickMouseDownCustom;
        public event EventHandler<PickingMouseMoveCustomHandlerEventArgs> PickMouseMoveCustom;
        public event EventHandler<MouseOverCustomEventArgs> MouseOverCustom;
        public event EventHandler<CameraViewEventArgs> CameraViewChanged;
        public event BoundingBoxCustomHandler BoundingBoxCustom;
        public event BoundingBoxCustomHandler CompleteBoundingBoxCustom;
        public event MatrixCustomHandler FocusCustom;
        public event MatrixCustomHandler WcsCustom;

        public OpenTK.Graphics.GraphicsMode GraphicsMode { get; }
        public Version ContextVersion { get; }
        public OpenTK.Graphics.GraphicsContextFlags ContextFlags { get; }

        public bool ParentLoaded { get; set; }
        public bool DrawInPickingMode { get; set; }
        public bool IsInDynamicRotationMode { get; set; }
        public bool ShowGnomon { get; set; }
        public bool ShowGnomonWorld { get; set; }
        public bool ShowCoordinateSystem { get; set; }
        public bool ShowCoordinateSystemWorld { get; set; }
        public bool ShowCheckerboard { get; set; }
        public bool ShowAxisValues { get; set; }
        public bool AutoInvalidate { get; set; }
        public bool ShowFPS { get; set; }
        public bool AntiAliasingEnabled { get; set; }
        public BoundingBoxf CoordinateAxesBoundingBox { get; set; }
        public BoundingBoxf CompleteSceneBoundingBox { get; set; }
        public Vectorf MotionControlRotationCenter { get; set; } = new Vectorf(0, 0, 0);
        public UBVSColorGradient Background { get; set; }
        public OpenTK.Graphics.Color4 GlobalAmbientLight { get; set; }
        public List<OpenGLLight> Lights { get; set; } = new List<OpenGLLight>();
        public OpenGLMaterial FrontMaterial { get; set; } = new OpenGLMaterial();
        public OpenGLMaterial BackMaterial { get; set; } = new OpenGLMaterial();

        public Dictionary<MouseMoveInteraction, MouseMoveAction> InteractionsOnMouseMove { get; } = new Dictionary<MouseMoveInteraction, MouseMoveAction>();

        public Dictionary<MouseMoveInteraction, MouseWheelAction> InteractionsOnMouseWheel { get; } = new Dictionary<MouseMoveInteraction, MouseWheelAction>();

        /// <summary>Makes this viewer the current one; the screen size of <see cref="OpenGLUtilities"/> becomes its client size.</summary>
        public void MakeCurrent() => OpenGLUtilities.GetInstance().SetScreenSize(ClientSize.Width, ClientSize.Height);

        /// <summary>A copy of the camera, sized to the control.</summary>
        public CameraView GetCameraView()
        {
            var view = cameraView.Clone();
            view.UpdateSize(ClientSize.Width, ClientSize.Height);
            return view;
        }

        public void SetCameraView(CameraView view) => SetCameraView(view, false);

        /// <summary>Takes a copy of the view (there is no animation) and raises CameraViewChanged.</summary>
        public void SetCameraView(CameraView view, bool animated)
        {
            if (view == null)
                return;
            cameraView = view.Clone();
            cameraView.UpdateSize(ClientSize.Width, ClientSize.Height);
            OnCameraViewChanged();
        }

        /// <summary>Space mouse input: translation pans (x, y, in pan steps) and zooms (z, percent), rotation turns about the centre (degrees).</summary>
        public void HandleSpaceBallInput(Vectord center, Vectord translation, Vectord rotation)
        {
            var view = cameraView;
            if (translation != null)
            {
                view = view.PaneLocal(new Vector2f((float)translation.X, (float)translation.Y));
                if (translation.Z != 0)
                    view = view.Zoom((float)Math.Pow(1.01, translation.Z));
            }
            if (rotation != null && center != null)
                view = view.Rotate(new Vectorf((float)center.X, (float)center.Y, (float)center.Z), (float)rotation.X, (float)rotation.Y, (float)rotation.Z);
            SetCameraView(view);
        }

        /// <summary>An image of the view: without OpenGL it is blank.</summary>
        public Bitmap GrabScreenshotUsingReadPixels() => new Bitmap(Math.Max(ClientSize.Width, 1), Math.Max(ClientSize.Height, 1));

        /// <summary>Releases the GL resources of derived viewers; called when the control's handle goes.</summary>
        protected virtual void Cleanup()
        {
        }

        protected virtual void DrawGnomon(OpenTK.Matrix4 focusMatrix, OpenTK.Matrix4 wcsMatrix, TransformationMatrixManaged screenCoordinatesMatrix)
        {
        }

        protected virtual void DrawGnomonWorld(OpenTK.Matrix4 focusMatrix, OpenTK.Matrix4 wcsMatrix, TransformationMatrixManaged screenCoordinatesMatrix)
        {
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            Cleanup();
            base.OnHandleDestroyed(e);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            cameraView.UpdateSize(ClientSize.Width, ClientSize.Height);
            base.OnSizeChanged(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            BeginDrawCustom?.Invoke(this, EventArgs.Empty);
            DrawCustom?.Invoke(this, new DrawHandlerEventArgs(DrawInPickingMode, null));
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            lastMouse = e.Location;
            PickMouseDownCustom?.Invoke(this, new PickingMouseDownCustomHandlerEventArgs(e));
        }

        /// <summary>Moves the camera by the binding that matches the pressed buttons, modifiers and keys.</summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            MouseOverCustom?.Invoke(this, new MouseOverCustomEventArgs(e));
            if (e.Button == MouseButtons.None)
                return;
            PickMouseMoveCustom?.Invoke(this, new PickingMouseMoveCustomHandlerEventArgs(e));
            float dx = e.X - lastMouse.X, dy = e.Y - lastMouse.Y;
            lastMouse = e.Location;
            if (InteractionsOnMouseMove.TryGetValue(CurrentInteraction(e.Button), out var action))
                SetCameraView(Navigate(cameraView, action, dx, dy));
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (!InteractionsOnMouseWheel.TryGetValue(CurrentInteraction(MouseButtons.None), out var action))
                return;
            var factor = (float)Math.Pow(1.25, e.Delta / 120.0);
            SetCameraView(cameraView.Zoom(action == MouseWheelAction.Zoom ? factor : 1 / factor));
        }

        protected virtual void OnCameraViewChanged() => CameraViewChanged?.Invoke(this, new CameraViewEventArgs(GetCameraView()));

        /// <summary>The dynamic rotation point while that mode is on, else the view centre.</summary>
        private Vectorf RotationCenter => IsInDynamicRotationMode && MotionControlRotationCenter != null ? MotionControlRotationCenter : cameraView.CameraCenter;

        /// <summary>One pixel pans one pixel's worth of scene, rotates a quarter degree, zooms by 1%.</summary>
        private CameraView Navigate(CameraView view, MouseMoveAction action, float dx, float dy)
        {
            float pixel = view.GetVirtualWidth() / Math.Max(ClientSize.Width, 1);
            switch (action)
            {
                case MouseMoveAction.Pan:
                    return view.PaneLocal(new Vector2f(-dx * pixel / (view.GetVirtualWidth() * CameraView.PanStep), dy * pixel / (view.VirtualHeight * CameraView.PanStep)));
                case MouseMoveAction.Rotate:
                    return view.Rotate(RotationCenter, -dx / 4, -dy / 4, 0);
                case MouseMoveAction.RotateAxis:
                case MouseMoveAction.RotateZ:
                    return view.Rotate(RotationCenter, 0, 0, dx / 4);
                case MouseMoveAction.RotateX:
                    return view.Rotate(RotationCenter, 0, -dy / 4, 0);
                case MouseMoveAction.RotateY:
                    return view.Rotate(RotationCenter, -dx / 4, 0, 0);
                case MouseMoveAction.Zoom:
                    return view.Zoom((float)Math.Pow(1.01, -dy));
                case MouseMoveAction.ZoomInvert:
                    return view.Zoom((float)Math.Pow(1.01, dy));
                default:
                    return view;
            }
        }

        private static MouseMoveInteraction CurrentInteraction(MouseButtons buttons)
        {
            var modifiers = ModifierKeys;
            return new MouseMoveInteraction
            {
                LeftButtonPressed = (buttons & MouseButtons.Left) != 0,
                MiddleButtonPressed = (buttons & MouseButtons.Middle) != 0,
                RightButtonPressed = (buttons & MouseButtons.Right) != 0,
                Alt = (modifiers & Keys.Alt) != 0,
                Control = (modifiers & Keys.Control) != 0,
                Shift = (modifiers & Keys.Shift) != 0,
            };
        }
    }
}

namespace MeldeRix.Util
{
    /// <summary>What OpenGL offers; the stand-in has no context, so only a configured version is known.</summary>
    public static class OpenGLCapabilitiyChecker
    {
        /// <summary>A version to assume instead of asking the driver; empty for none.</summary>
        public static string CustomVersion { get; set; }

        public static bool CapabilitiesLoaded { get; private set; }

        /// <summary>The configured version, else "none" (there is no context to ask).</summary>
        public static string Version => string.IsNullOrEmpty(CustomVersion) ? "none" : CustomVersion;

        public static void PreloadCapabilities() => CapabilitiesLoaded = true;
    }

    /// <summary>WPF brushes for the viewer's background gradients.</summary>
    public static class LinearGradientBrushFactory
    {
        public static System.Windows.Media.Brush CreateForWindowsMedia(UBVSColorGradient gradient)
        {
            System.Windows.Media.Color start = ToMedia(gradient.StartColor), end = ToMedia(gradient.EndColor);
            System.Windows.Media.GradientStopCollection Stops(params System.Windows.Media.Color[] colors) =>
                new System.Windows.Media.GradientStopCollection(colors.Select((c, i) => new System.Windows.Media.GradientStop(c, colors.Length == 1 ? 0 : (double)i / (colors.Length - 1))));
            var horizontal = new System.Windows.Point(1, 0);
            switch (gradient.GradientType)
            {
                case UBVSColorGradientType.Solid:
                    return new System.Windows.Media.SolidColorBrush(start);
                case UBVSColorGradientType.TopBottom:
                    return new System.Windows.Media.LinearGradientBrush(Stops(start, end), new System.Windows.Point(0, 0), new System.Windows.Point(0, 1));
                case UBVSColorGradientType.LeftRight:
                    return new System.Windows.Media.LinearGradientBrush(Stops(start, end), new System.Windows.Point(0, 0), horizontal);
                case UBVSColorGradientType.LeftRightFan:
                    return new System.Windows.Media.LinearGradientBrush(Stops(start, end, start), new System.Windows.Point(0, 0), horizontal);
                case UBVSColorGradientType.LeftRightFanInverted:
                    return new System.Windows.Media.LinearGradientBrush(Stops(end, start, end), new System.Windows.Point(0, 0), horizontal);
                default:
                    throw new ArgumentOutOfRangeException(nameof(gradient));
            }
        }

        private static System.Windows.Media.Color ToMedia(DrawingColorWrapper c) => System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B);
    }

    /// <summary>Sends mouse wheel input to the window under the cursor while active; the stand-in only keeps the switch.</summary>
    public static class MouseWheelRedirector
    {
        public static bool Active { get; set; }
    }
}

namespace MeldeRix.Util.Extensions
{
    public static class TransformationMatrixManagedExtensions
    {
        /// <summary>The matrix in float precision.</summary>
        public static TransformationMatrixManaged Cast(this TransformationMatrixManagedD matrix) => matrix.Cast();

        /// <summary>The matrix in double precision.</summary>
        public static TransformationMatrixManagedD Cast(this TransformationMatrixManaged matrix)
        {
            var result = new TransformationMatrixManagedD();
            for (int i = 0; i < 16; ++i)
                result[i / 4, i % 4] = matrix[i / 4, i % 4];
            return result;
        }
    }
}
