/*
 * Checks the eye and up directions that SetCameraMode gives for fixed camera modes, first under an
 * identity work coordinate system and then under one turned about Z. Expected vectors are written
 * unnormalised and compared as unit vectors to four decimal places.
 */
using MeldeRix;
using MeldeRix.Util;
using UBVS.ViewModels;
using Xunit;

namespace UBVS.Tests.ViewModels
{
    public class CameraViewExtensionsTests
    {
        /// <summary>
        /// A default matrix is taken as the identity WCS, so directions come out in world axes
        /// unchanged.
        /// </summary>
        private static readonly TransformationMatrixManagedD Identity = new TransformationMatrixManagedD();

        private static void AssertDirection(Vectorf expected, Vectorf actual)
        {
            // Only the expected vector is normalised, so the check also requires SetCameraMode to
            // return unit vectors.
            var unit = expected / expected.Length;
            Assert.Equal(unit.X, actual.X, 4);
            Assert.Equal(unit.Y, actual.Y, 4);
            Assert.Equal(unit.Z, actual.Z, 4);
        }

        [Fact]
        public void TheViewportPresetsLookFromTheirSideWithTheirUp()
        {
            // The presets OpenGLViewportViewModel.SetDefaultCameraView passes, with the eye side and up each asks for.
            var presets = new[]
            {
                (CameraMode.Isometric, new Vectorf(1, -1, 1), new Vectorf(-1, 1, 2)),
                (CameraMode.Top, new Vectorf(0, 0, 1), new Vectorf(0, 1, 0)),
                (CameraMode.Front, new Vectorf(0, -1, 0), new Vectorf(0, 0, 1)),
                (CameraMode.Right, new Vectorf(1, 0, 0), new Vectorf(0, 0, 1)),
            };
            // For Isometric the expected eye direction (1, -1, 1) normalises to about (0.5774,
            // -0.5774, 0.5774), and its up (-1, 1, 2) is perpendicular to it: -1 - 1 + 2 = 0.
            foreach (var (mode, side, up) in presets)
            {
                var view = new CameraView().SetCameraMode(mode, Identity);
                AssertDirection(side, view.ViewDirection);
                AssertDirection(up, view.CameraUpDir);
            }
        }

        [Fact]
        public void AFixedViewFollowsARotatedWcs()
        {
            // Work X along world Y: the front view (eye at work -Y) looks from world +X.
            var wcs = new TransformationMatrixManagedD();
            // Column 0 becomes (0, 1, 0) and column 1 becomes (-1, 0, 0): work X lies along world
            // Y and work Y along world -X, so work -Y is world +X.
            wcs[0, 0] = 0; wcs[0, 1] = -1;
            wcs[1, 0] = 1; wcs[1, 1] = 0;

            var view = new CameraView().SetCameraMode(CameraMode.ViewFromXplus, wcs);

            AssertDirection(new Vectorf(1, 0, 0), view.ViewDirection);
            // The rotation leaves Z alone, so the up direction stays world Z.
            AssertDirection(new Vectorf(0, 0, 1), view.CameraUpDir);
        }
    }
}
