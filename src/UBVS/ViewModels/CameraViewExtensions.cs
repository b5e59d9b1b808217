/*
 * Builds a new CameraView from the current one for one CameraMode step. The switch sets exactly
 * one of these: a zoom factor, a pan offset, a rotation vector, or a preset view and up direction
 * pair. The if-chain after it applies the first of these that differs from its neutral value (zoom
 * 1, zero pan, zero rotation). If none does, it maps the preset directions through the given
 * coordinate system and sets them. An optional bounding box is then fitted after any mode, and any
 * unlisted mode throws.
 */
namespace UBVS.ViewModels
{
    using MeldeRix;
    using MeldeRix.Util;
    using MeldeRix.Util.Extensions;
    using OpenTK;

    internal static class CameraViewExtensions
    {
        public static CameraView SetCameraMode(this CameraView thisView, CameraMode mode, TransformationMatrixManagedD wcs, BoundingBoxf bbox = null)
        {
            // The value 1 is the neutral zoom that the check below compares against, so modes that
            // leave it unchanged skip zooming.
            var zoomFactor = 1f;
            var panFactor = new Vector2f();
            var rotateVector = new Vectorf();
            // Both start from the current view but are read only in the preset branch, and every
            // preset case replaces both of them.
            var upDir = thisView.CameraUpDir;
            var viewDir = thisView.ViewDirection;

            switch (mode)
            {
                case CameraMode.ZoomOut:
                    // 0.8 × 1.25 = 1, so the ZoomOut and ZoomIn factors are reciprocals of each
                    // other.
                    zoomFactor = 0.8f;
                    break;
                case CameraMode.ZoomIn:
                    zoomFactor = 1.25f;
                    break;
                case CameraMode.PanUp:
                    // Pans move 2 units along the local screen axes passed to PaneLocal.
                    panFactor = new Vector2f(0, 2);
                    break;
                case CameraMode.PanDown:
                    panFactor = new Vector2f(0, -2);
                    break;
                case CameraMode.PanLeft:
                    panFactor = new Vector2f(-2, 0);
                    break;
                case CameraMode.PanRight:
                    panFactor = new Vector2f(2, 0);
                    break;
                case CameraMode.RotateLeft:
                    // Left and right rotations use X and up and down use Y; Z stays 0 for every
                    // mode.
                    rotateVector.X = -2;
                    break;
                case CameraMode.RotateRight:
                    rotateVector.X = 2;
                    break;
                case CameraMode.RotateUp:
                    rotateVector.Y = -2;
                    break;
                case CameraMode.RotateDown:
                    rotateVector.Y = 2;
                    break;
                case CameraMode.ViewFromXplus:
                    viewDir = new Vectorf(0, -1, 0);
                    upDir = new Vectorf(0, 0, 1);
                    break;
                case CameraMode.ViewFromXminus:
                    viewDir = new Vectorf(0, 1, 0);
                    upDir = new Vectorf(0, 0, 1);
                    break;
                case CameraMode.ViewFromYplus:
                    viewDir = new Vectorf(0, 0, 1);
                    upDir = new Vectorf(0, 1, 0);
                    break;
                case CameraMode.ViewFromYminus:
                    viewDir = new Vectorf(0, 0, -1);
                    upDir = new Vectorf(0, -1, 0);
                    break;
                case CameraMode.ViewFromZplus:
                    viewDir = new Vectorf(-1, 0, 0);
                    upDir = new Vectorf(0, 0, 1);
                    break;
                case CameraMode.ViewFromZminus:
                    viewDir = new Vectorf(1, 0, 0);
                    upDir = new Vectorf(0, 0, 1);
                    break;
                case CameraMode.ViewFromIsoRight:
                    // Both isometric pairs are orthogonal, for example (1, -1, 1)·(-1, 1, 2) = -1
                    // - 1 + 2 = 0.
                    viewDir = new Vectorf(1, -1, 1);
                    upDir = new Vectorf(-1, 1, 2);
                    break;
                case CameraMode.ViewFromIsoLeft:
                    viewDir = new Vectorf(-1, -1, 1);
                    upDir = new Vectorf(1, 1, 2);
                    break;
                // Up (-0.75, 2, 3) is nearly perpendicular to view (1.5, -4, 3): -1.125 - 8 + 9 =
                // -0.125 is not zero, so SetViewDirUp receives a slightly non-orthogonal pair.
                case CameraMode.ViewLatheTurnSpindle:
                    viewDir = new Vectorf(1.5f, -4, 3);
                    upDir = new Vectorf(-.75f, 2, 3);
                    break;
                default:
                    // This throws before any clone is made or any view operation runs.
                    throw new System.NotImplementedException(System.Enum.GetName(typeof(CameraMode), mode) + " is not implemented");
            }

            var newView = thisView.Clone();

            // The exact float comparisons hold because each value is either its initial constant
            // or a constant assigned in the switch.
            if (zoomFactor != 1f)
            {
                newView = newView.Zoom(zoomFactor);
            }
            else if (panFactor.LengthSq != 0f)
            {
                newView = newView.PaneLocal(panFactor);
            }
            else if (rotateVector.LengthSq != 0f)
            {
                newView = newView.Rotate(CameraView.WorldCenter, rotateVector.X, rotateVector.Y, rotateVector.Z);
            }
            else
            {
                var wcsGL = wcs.Cast().ConvertToOpenGL();

                // A w of 0 marks these as directions, so Vector4.Transform applies the rotation
                // and scale of wcsGL but not its translation.
                Vector4 viewDir_v4 = new Vector4(viewDir.X, viewDir.Y, viewDir.Z, 0.0f);
                Vector4 upDir_v4 = new Vector4(upDir.X, upDir.Y, upDir.Z, 0.0f);

                viewDir_v4 = Vector4.Transform(viewDir_v4, wcsGL);
                upDir_v4 = Vector4.Transform(upDir_v4, wcsGL);

                // The w component is dropped after the transform.
                viewDir = new Vectorf(viewDir_v4.X, viewDir_v4.Y, viewDir_v4.Z);
                upDir = new Vectorf(upDir_v4.X, upDir_v4.Y, upDir_v4.Z);

                newView = newView.SetViewDirUp(viewDir, upDir);
            }

            // When bbox is null, no fitting is done and the result of the mode step is returned as
            // is.
            if (bbox != null)
            {
                newView = newView.FitToScreen(bbox);
            }

            return newView;
        }
    }
}
