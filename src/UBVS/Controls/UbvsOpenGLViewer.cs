/*
 * OpenGL viewer that adds a busy-cursor override and two lazily built gnomon overlays.
 * OverrideCursor, defaultCursor and OnCursorChanged work together: while an override is set it
 * wins, and any cursor set by other code is remembered as defaultCursor so it comes back when the
 * override clears. Both overlays share one RedrawRequiredBroadcaster, are built on first draw,
 * have their resources freed in Cleanup and are disposed in Dispose.
 */
using MeldeRix;
using MeldeRix.Graphics;
using MeldeRix.Graphics.OpenGL;
using System.Drawing;
using System.Windows.Forms;
using UBVS.Model.Rendering;

namespace UBVS.Controls
{
    /// <summary>
    /// Custom rendering view to OpenGLViewer
    /// </summary>
    public class UbvsOpenGLViewer : OpenGLViewer
    {
        /// <summary>
        /// Guards the overlay disposal so repeated Dispose calls dispose them once, while the base
        /// Dispose is still called every time.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// This flag and the one below are re-entrancy markers: while the viewer writes Cursor
        /// itself, OnCursorChanged must not record that value as defaultCursor.
        /// </summary>
        private bool isInSetOverrideCursor;
        private Cursor defaultCursor;
        private Cursor overrideCursor;
        private bool isInOnCursorChangedToOverwriteCursor;
        private readonly RedrawRequiredBroadcaster broadcaster = new RedrawRequiredBroadcaster();
        private GnomonOverlay gnomonWorld;
        private GnomonOverlay gnomon;

        /// <summary>
        /// The graphics mode asks for 32-bit color, a 24-bit depth buffer, an 8-bit stencil buffer
        /// and 4 samples.
        /// </summary>
        public UbvsOpenGLViewer()
            : base(new OpenTK.Graphics.GraphicsMode(new OpenTK.Graphics.ColorFormat(32), 24, 8, 4), 3, 0, OpenTK.Graphics.GraphicsContextFlags.Default)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    this.gnomon?.Dispose();
                    this.gnomonWorld?.Dispose();
                }

                this.disposed = true;
            }

            base.Dispose(disposing);
        }

        protected override void Cleanup()
        {
            gnomon?.FreeResources();
            gnomonWorld?.FreeResources();

            base.Cleanup();
        }

        public void RegisterBusyCursorContext(IBusyCursorContext context)
        {
            context.BusyCursorChanged += this.Context_BusyCursorChanged;
        }

        private void Context_BusyCursorChanged(object sender, BusyCursorChangedEventArgs e)
        {
            // Busy with the UI blocked gives WaitCursor, busy alone gives AppStarting, and not
            // busy gives null, which restores defaultCursor.
            this.OverrideCursor = e.IsBusy ? e.IsUiBlocked ? Cursors.WaitCursor : Cursors.AppStarting : null;
        }

        public Cursor OverrideCursor
        {
            get => this.overrideCursor;
            set
            {
                // An unchanged value returns early, so repeated busy events do not reset Cursor.
                if (this.OverrideCursor == value)
                {
                    return;
                }

                this.isInSetOverrideCursor = true;
                this.overrideCursor = value;
                this.Cursor = value == null ? this.defaultCursor : value;
                this.isInSetOverrideCursor = false;
            }
        }

        protected override void OnCursorChanged(System.EventArgs e)
        {
            base.OnCursorChanged(e);

            if (!this.isInSetOverrideCursor && !this.isInOnCursorChangedToOverwriteCursor)
            {
                // OnCursorChanged is triggered on every update because in the implementation
                // of Cursor the SetCursor API is called, which always triggers the onCursorChanged event
                // https://referencesource.microsoft.com/#System.Windows.Forms/winforms/Managed/System/WinForms/Cursor.cs,575
                this.defaultCursor = this.Cursor;
            }

            // When other code sets a different cursor while an override is active, that cursor was
            // just saved as the default and is replaced by the override; the flag keeps this
            // nested change from overwriting the saved default.
            if (this.OverrideCursor != null && this.Cursor != this.OverrideCursor)
            {
                this.isInOnCursorChangedToOverwriteCursor = true;
                this.Cursor = this.OverrideCursor;
                this.isInOnCursorChangedToOverwriteCursor = false;
            }
        }

        protected override void DrawGnomon(OpenTK.Matrix4 focusMatrix, OpenTK.Matrix4 wcsMatrix, TransformationMatrixManaged screenCoordinatesMatrix)
        {
            // Built on first draw and reused; Cleanup frees its resources but keeps the instance.
            if (gnomon == null)
            {
                gnomon = new GnomonOverlay("X", "Y", "Z", broadcaster, new Font("Arial", 20f));
            }

            gnomon.DrawOverlay(screenCoordinatesMatrix);
        }

        protected override void DrawGnomonWorld(OpenTK.Matrix4 focusMatrix, OpenTK.Matrix4 wcsMatrix, TransformationMatrixManaged screenCoordinatesMatrix)
        {
            if (gnomonWorld == null)
            {
                // The world gnomon gets three pale axis colours, unlike the screen gnomon above,
                // which uses the overlay's default colours.
                gnomonWorld = new GnomonOverlay(
                    "X",
                    "Y",
                    "Z",
                    broadcaster,
                    System.Drawing.Color.FromArgb(255, 127, 127),
                    System.Drawing.Color.FromArgb(127, 255, 127),
                    System.Drawing.Color.FromArgb(127, 127, 255),
                    new Font("Arial", 20f)
                );
            }

            gnomonWorld.DrawOverlay(screenCoordinatesMatrix);
        }
    }
}
