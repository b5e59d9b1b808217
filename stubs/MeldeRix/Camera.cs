// Stand-in for the vendor kernel's (MeldeRix, MeldeRix.Util) camera: an orthographic view camera with real maths (eye, centre, up, visible width, fit, zoom, pan, rotate, preset views).
using System;
using System.Globalization;

namespace MeldeRix
{
    /// <summary>Two-component float vector.</summary>
    [Serializable]
    public class Vector2f
    {
        public float X;
        public float Y;

        public Vector2f()
        {
        }

        public Vector2f(float x, float y)
        {
            X = x;
            Y = y;
        }

        public float LengthSq => X * X + Y * Y;

        public float Length => (float)Math.Sqrt(LengthSq);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1})", X, Y);
    }
}

namespace MeldeRix.Util
{
    /// <summary>
    /// Camera steps and preset views. The preset views name the side the scene is seen from; the
    /// viewport names (Top, Front, ...) are second names of the same values.
    /// </summary>
    public enum CameraMode
    {
        ZoomIn,
        ZoomOut,
        PanUp,
        PanDown,
        PanLeft,
        PanRight,
        RotateLeft,
        RotateRight,
        RotateUp,
        RotateDown,
        ViewFromXplus,
        ViewFromXminus,
        ViewFromYplus,
        ViewFromYminus,
        ViewFromZplus,
        ViewFromZminus,
        ViewFromIsoRight,
        ViewFromIsoLeft,
        ViewLatheTurnSpindle,
        /// <summary>Eye above (+Z), up +Y.</summary>
        Top = ViewFromYplus,
        /// <summary>Eye below (-Z).</summary>
        Bottom = ViewFromYminus,
        /// <summary>Eye at -Y, up +Z.</summary>
        Front = ViewFromXplus,
        /// <summary>Eye at +Y, up +Z.</summary>
        Back = ViewFromXminus,
        /// <summary>Eye at -X, up +Z.</summary>
        Left = ViewFromZplus,
        /// <summary>Eye at +X, up +Z.</summary>
        Right = ViewFromZminus,
        /// <summary>Eye at (+X, -Y, +Z).</summary>
        Isometric = ViewFromIsoRight,
    }

    /// <summary>
    /// An orthographic camera: the eye looks at the centre with an up direction; the visible
    /// width in scene units (the virtual width) and the viewport size in pixels give the visible
    /// rectangle around the centre. Every change returns a new view; only UpdateSize changes this
    /// one. <see cref="ViewDirection"/> points from the centre to the eye, the side the scene is
    /// seen from, which is also what <see cref="SetViewDirUp"/> takes.
    /// </summary>
    [Serializable]
    public class CameraView
    {
        /// <summary>Margin around a fitted box, as a factor of its projected size.</summary>
        public const float FitMargin = 1.1f;

        /// <summary>One pan step, as a fraction of the visible width or height.</summary>
        public const float PanStep = 0.05f;

        private Vectorf eye = new Vectorf(0, 0, 100);
        private Vectorf center = new Vectorf(0, 0, 0);
        private Vectorf up = new Vectorf(0, 1, 0);
        private float virtualWidth = 100;

        public CameraView()
        {
        }

        public CameraView(Vectorf eye, Vectorf center, Vectorf up, float virtualWidth)
        {
            SetEyeCenterUpInPlace(eye, center, up);
            this.virtualWidth = virtualWidth > 0 ? virtualWidth : 1;
        }

        private CameraView(CameraView other)
        {
            eye = new Vectorf(other.eye);
            center = new Vectorf(other.center);
            up = new Vectorf(other.up);
            virtualWidth = other.virtualWidth;
            Width = other.Width;
            Height = other.Height;
            Near = other.Near;
            Far = other.Far;
        }

        /// <summary>The origin, as a pivot for <see cref="Rotate"/>.</summary>
        public static Vectorf WorldCenter => new Vectorf(0, 0, 0);

        public Vectorf CameraEye => new Vectorf(eye);

        public Vectorf CameraCenter => new Vectorf(center);

        /// <summary>Unit up direction, perpendicular to the view direction.</summary>
        public Vectorf CameraUpDir => new Vectorf(up);

        /// <summary>Unit vector from the centre to the eye.</summary>
        public Vectorf ViewDirection => Normalized(eye - center);

        /// <summary>Unit vector to the right on the screen.</summary>
        public Vectorf RightDir => Cross(up, ViewDirection);

        /// <summary>Viewport size in pixels.</summary>
        public int Width { get; private set; } = 800;

        public int Height { get; private set; } = 600;

        public float VirtualHeight => virtualWidth * Height / System.Math.Max(Width, 1);

        /// <summary>Visible rectangle in view coordinates around the centre.</summary>
        public float Left => -virtualWidth / 2;

        public float Right => virtualWidth / 2;

        public float Bottom => -VirtualHeight / 2;

        public float Top => VirtualHeight / 2;

        /// <summary>Clipping planes as distances from the eye along the line of sight.</summary>
        public float Near { get; private set; } = 0.1f;

        public float Far { get; private set; } = 1000f;

        public CameraView Clone() => new CameraView(this);

        /// <summary>Sets the viewport size in pixels; the virtual width is kept.</summary>
        public void UpdateSize(int width, int height)
        {
            Width = System.Math.Max(width, 1);
            Height = System.Math.Max(height, 1);
        }

        public float GetVirtualWidth() => virtualWidth;

        public CameraView SetVirtualWidth(float width)
        {
            var result = Clone();
            if (width > 0)
                result.virtualWidth = width;
            return result;
        }

        public CameraView SetEyeCenterUp(Vectorf eye, Vectorf center, Vectorf up)
        {
            var result = Clone();
            result.SetEyeCenterUpInPlace(eye, center, up);
            return result;
        }

        /// <summary>Looks from the given side (centre to eye) with the given up; centre and eye distance stay.</summary>
        public CameraView SetViewDirUp(Vectorf viewDir, Vectorf upDir)
        {
            var result = Clone();
            var distance = (eye - center).Length;
            if (!(distance > 0))
                distance = 1;
            var dir = (object)viewDir != null && viewDir.Length > 0 ? Normalized(viewDir) : ViewDirection;
            result.eye = center + dir * distance;
            result.up = Orthonormal(upDir, dir, up);
            return result;
        }

        /// <summary>A factor above 1 zooms in (shows less), below 1 zooms out.</summary>
        public CameraView Zoom(float factor)
        {
            var result = Clone();
            if (factor > 0)
                result.virtualWidth = virtualWidth / factor;
            return result;
        }

        /// <summary>Moves eye and centre in the screen plane; one unit is <see cref="PanStep"/> of the visible width (x) or height (y).</summary>
        public CameraView PaneLocal(Vector2f pan)
        {
            var shift = RightDir * (pan.X * virtualWidth * PanStep) + up * (pan.Y * VirtualHeight * PanStep);
            var result = Clone();
            result.eye = eye + shift;
            result.center = center + shift;
            return result;
        }

        /// <summary>
        /// Orbits the camera about the pivot by the angles in degrees: x about the up direction,
        /// y about the screen's right direction, z about the line of sight (right-handed).
        /// </summary>
        public CameraView Rotate(Vectorf pivot, float x, float y, float z)
        {
            var result = Clone();
            var p = (object)pivot != null ? pivot : center;
            result.RotateInPlace(up, p, x);
            result.RotateInPlace(result.RightDir, p, y);
            result.RotateInPlace(result.ViewDirection, p, z);
            return result;
        }

        /// <summary>Centres the box, keeps the direction and sets the width so that the box fills the view with a margin.</summary>
        public CameraView FitToScreen(BoundingBoxf box)
        {
            if (box == null || box.IsEmpty)
                return Clone();
            var result = Clone();
            var dir = ViewDirection;
            var right = RightDir;
            var c = box.Center;
            float extentX = 0, extentY = 0;
            foreach (var corner in Corners(box))
            {
                var d = corner - c;
                extentX = System.Math.Max(extentX, System.Math.Abs(d * right));
                extentY = System.Math.Max(extentY, System.Math.Abs(d * up));
            }
            float aspect = (float)Width / System.Math.Max(Height, 1);
            float width = System.Math.Max(2 * extentX, 2 * extentY * aspect) * FitMargin;
            result.virtualWidth = width > 0 && !float.IsInfinity(width) ? width : virtualWidth;
            result.center = c;
            result.eye = c + dir * System.Math.Max(box.Diagonal, 1);
            return result.UpdateFarNearPlane(box);
        }

        /// <summary>Sets near and far so that the whole box lies between them, with a margin.</summary>
        public CameraView UpdateFarNearPlane(BoundingBoxf box)
        {
            var result = Clone();
            if (box == null || box.IsEmpty)
                return result;
            var sight = -ViewDirection;
            float near = float.MaxValue, far = float.MinValue;
            foreach (var corner in Corners(box))
            {
                var t = (corner - eye) * sight;
                near = System.Math.Min(near, t);
                far = System.Math.Max(far, t);
            }
            var margin = System.Math.Max(box.Diagonal * 0.1f, 1e-3f);
            result.Near = near - margin;
            result.Far = far + margin;
            return result;
        }

        /// <summary>Centres the pixel rectangle (origin top left) and zooms so that it fills the view.</summary>
        public CameraView ZoomToWindow(System.Drawing.Rectangle rectangle)
        {
            if (rectangle.Width <= 0 || rectangle.Height <= 0)
                return Clone();
            float cx = rectangle.Left + rectangle.Width / 2f, cy = rectangle.Top + rectangle.Height / 2f;
            float dx = (cx / Width - 0.5f) * virtualWidth, dy = (0.5f - cy / Height) * VirtualHeight;
            var shift = RightDir * dx + up * dy;
            var result = Clone();
            result.eye = eye + shift;
            result.center = center + shift;
            result.virtualWidth = virtualWidth * System.Math.Max((float)rectangle.Width / Width, (float)rectangle.Height / Height);
            return result;
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture,
            "Eye: {0}\nCenter: {1}\nUp: {2}\nVirtualWidth: {3}\nSize: {4} x {5}\nNear: {6}\nFar: {7}",
            eye, center, up, virtualWidth, Width, Height, Near, Far);

        private void SetEyeCenterUpInPlace(Vectorf newEye, Vectorf newCenter, Vectorf newUp)
        {
            var dir = ViewDirection;
            if ((object)newCenter != null)
                center = new Vectorf(newCenter);
            if ((object)newEye != null && (newEye - center).Length > 0)
            {
                eye = new Vectorf(newEye);
                dir = ViewDirection;
            }
            else
            {
                eye = center + dir * System.Math.Max((eye - center).Length, 1);
            }
            up = Orthonormal(newUp, dir, up);
        }

        private void RotateInPlace(Vectorf axis, Vectorf pivot, float degrees)
        {
            if (degrees == 0)
                return;
            var rotation = MatrixMath.Rotation(axis, pivot, degrees);
            eye = TransformationMatrixManaged.TransformPoint(rotation, eye);
            center = TransformationMatrixManaged.TransformPoint(rotation, center);
            up = Normalized(TransformationMatrixManaged.TransformVector(rotation, up));
        }

        private static Vectorf[] Corners(BoundingBoxf box)
        {
            var a = box.LowerLeft;
            var b = box.UpperRight;
            return new[]
            {
                new Vectorf(a.X, a.Y, a.Z), new Vectorf(b.X, a.Y, a.Z), new Vectorf(a.X, b.Y, a.Z), new Vectorf(b.X, b.Y, a.Z),
                new Vectorf(a.X, a.Y, b.Z), new Vectorf(b.X, a.Y, b.Z), new Vectorf(a.X, b.Y, b.Z), new Vectorf(b.X, b.Y, b.Z),
            };
        }

        private static Vectorf Normalized(Vectorf v)
        {
            var length = v.Length;
            return length > 0 ? v / length : new Vectorf(0, 0, 1);
        }

        private static Vectorf Cross(Vectorf a, Vectorf b) => new Vectorf(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        /// <summary>The part of the wanted up perpendicular to dir, normalised; falls back to the old up, then to any perpendicular.</summary>
        private static Vectorf Orthonormal(Vectorf wanted, Vectorf dir, Vectorf fallback)
        {
            foreach (var candidate in new[] { wanted, fallback, Vectorf.UnitZ, Vectorf.UnitY, Vectorf.UnitX })
            {
                if ((object)candidate == null)
                    continue;
                var perpendicular = candidate - dir * (candidate * dir);
                if (perpendicular.Length > 1e-6f)
                    return Normalized(perpendicular);
            }
            return Vectorf.UnitY;
        }
    }
}
