/*
 * Draws an axis gnomon as a screen overlay: three arrow meshes along X, Y and Z, each in its own
 * color, plus a text label near the tip of each arrow. The constructor builds the meshes and
 * renderers, registers each renderer with the redraw broadcaster and creates the text renderer
 * from the given font. DrawOverlay renders the arrows first and then the labels with depth testing
 * and lighting turned off. FreeResources undoes the registrations and frees the GPU-side
 * resources, and Dispose releases the mesh and renderer objects.
 */
using MeldeRix.CNCSimVisualization;
using MeldeRix.Graphics;
using MeldeRix.Graphics.OpenGL;
using MeldeRix.Util;
using MeldeRix.Visualization;
using MeldeRix;
using OpenTK.Graphics.OpenGL;
using System.Drawing;

namespace UBVS.Model.Rendering
{
    public class GnomonOverlay : IOverlayDrawCallback, IGraphicsResource
    {
        private bool disposed;

        private readonly TextRenderer textRenderer;
        /// <summary>
        /// Index 0 is X, 1 is Y and 2 is Z; meshRenderer uses the same indices, and each renderer
        /// is built on the mesh at its index.
        /// </summary>
        private readonly Meshf[] meshes = new Meshf[3];
        private readonly MeshRenderer[] meshRenderer = new MeshRenderer[3];
        private readonly string xLetter;
        private readonly string yLetter;
        private readonly string zLetter;
        private readonly IRedrawRequiredBroadcaster broadcaster;

        /// <summary>
        /// Uses red, lime and blue for the X, Y and Z arrows.
        /// </summary>
        public GnomonOverlay(string xLetter, string yLetter, string zLetter, IRedrawRequiredBroadcaster broadcaster, Font font)
            : this(xLetter, yLetter, zLetter, broadcaster, Color.Red, Color.Lime, Color.Blue, font)
        {
        }

        public GnomonOverlay(string xLetter, string yLetter, string zLetter, IRedrawRequiredBroadcaster broadcaster, Color xColor, Color yColor, Color zColor, Font font)
        {
            this.xLetter = xLetter;
            this.yLetter = yLetter;
            this.zLetter = zLetter;
            this.broadcaster = broadcaster;
            meshes[0] = MeshFactory.CreateArrowInXAxis();
            meshes[1] = MeshFactory.CreateArrowInYAxis();
            meshes[2] = MeshFactory.CreateArrowInZAxis();
            meshRenderer[0] = new MeshRenderer(meshes[0])
            {
                MeshFrontColor = xColor
            };
            meshRenderer[1] = new MeshRenderer(meshes[1])
            {
                MeshFrontColor = yColor
            };
            meshRenderer[2] = new MeshRenderer(meshes[2])
            {
                MeshFrontColor = zColor
            };
            broadcaster.Register(meshRenderer[0]);
            broadcaster.Register(meshRenderer[1]);
            broadcaster.Register(meshRenderer[2]);

            // The font is used by the text renderer; the labels' colors are set in DrawOverlay and
            // do not follow the arrow colors passed in.
            textRenderer = new TextRenderer(font);
        }

        /// <summary>
        /// Null, so the gnomon has no scene node; it is drawn through DrawOverlay.
        /// </summary>
        public override Node RenderableRootNode
        {
            get { return null; }
        }

        public override Context Context
        {
            get { return null; }
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    DisposeHelper.DisposeAll(meshRenderer);
                    DisposeHelper.DisposeAll(meshes);
                }
                disposed = true;
            }
            base.Dispose(disposing);
        }

        public void FreeResources()
        {
            // Each of the three renderers registered in the constructor is unregistered here
            // before its resources are freed.
            broadcaster.Unregister(meshRenderer[0]);
            broadcaster.Unregister(meshRenderer[1]);
            broadcaster.Unregister(meshRenderer[2]);
            textRenderer.FreeResources();
            foreach (var renderer in meshRenderer)
                renderer.FreeResources();
        }

        public override void DrawOverlay(MeldeRix.TransformationMatrixManaged screenCoordinatesMatrix)
        {
            foreach (var renderer in meshRenderer)
                renderer.Render();

            // Saves all OpenGL attribute state so the state changes below are undone by PopAttrib
            // and do not leak into later drawing.
            GL.PushAttrib(AttribMask.AllAttribBits);
            // With depth writes and the depth test off, the labels are drawn over the arrows
            // already rendered instead of being hidden by them; with lighting and color material
            // off, they keep the flat colors set below.
            GL.DepthMask(false);
            GL.Disable(EnableCap.DepthTest);
            GL.Disable(EnableCap.ColorMaterial);
            GL.Disable(EnableCap.Lighting);
            // Label colors are fixed here: a red for X, a green for Y and a blue for Z, whatever
            // arrow colors were passed in.
            textRenderer.Color = Color.FromArgb(255, 230, 26, 26);
            // The label is placed 80 units along its axis; the Y and Z labels follow the same
            // pattern on their own axes.
            textRenderer.Draw(xLetter, 80, 0, 0, 0, 0, 0, true, true);
            textRenderer.Color = Color.FromArgb(255, 26, 230, 26);
            textRenderer.Draw(yLetter, 0, 80, 0, 0, 0, 0, true, true);
            textRenderer.Color = Color.FromArgb(255, 26, 26, 230);
            textRenderer.Draw(zLetter, 0, 0, 80, 0, 0, 0, true, true);
            GL.PopAttrib();
        }
    }
}
