/*
 * Draws a yellow marker for a single machine axis as a screen overlay: bent arrows around X when
 * the axis rotates, a straight X arrow otherwise. The constructor builds the mesh and its renderer
 * and registers the renderer with the redraw broadcaster. DrawOverlay renders it each frame, and
 * FreeResources unregisters it before releasing its graphics resources.
 */
using MeldeRix;
using MeldeRix.CNCSimVisualization;
using MeldeRix.Graphics;
using MeldeRix.Util;
using MeldeRix.Visualization;

namespace UBVS.Model.Rendering
{
    public class AxisIndicationOverlay : IOverlayDrawCallback, IGraphicsResource
    {
        private bool disposed;

        private readonly Meshf mesh;
        private readonly MeshRenderer meshRenderer;
        private readonly IRedrawRequiredBroadcaster broadcaster;

        public AxisIndicationOverlay(bool isRotationAxis, IRedrawRequiredBroadcaster broadcaster)
        {
            this.broadcaster = broadcaster;
            // The axis kind is fixed at construction; a different kind needs a new overlay.
            mesh = isRotationAxis ? MeshFactory.CreateBentArrowsAroundXAxis() : MeshFactory.CreateArrowInXAxis();
            // Doubles the mesh in place before the renderer is built from it.
            mesh.Scale(2);
            meshRenderer = new MeshRenderer(mesh)
            {
                MeshFrontColor = System.Drawing.Color.Yellow
            };
            broadcaster.Register(meshRenderer);
        }

        /// <summary>
        /// Null: the marker is not attached to a scene node and is drawn through DrawOverlay
        /// instead.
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
                    meshRenderer.Dispose();
                    mesh.Dispose();
                }
                disposed = true;
            }
            base.Dispose(disposing);
        }

        public void FreeResources()
        {
            // Unregisters before freeing, so the broadcaster does not keep a renderer whose
            // resources are released.
            broadcaster.Unregister(meshRenderer);
            meshRenderer.FreeResources();
        }

        public override void DrawOverlay(MeldeRix.TransformationMatrixManaged screenCoordinatesMatrix)
        {
            meshRenderer.Render();
        }
    }
}
