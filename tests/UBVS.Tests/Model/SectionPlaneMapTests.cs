/*
 * Checks how the section plane map builds the planes for each stock from the current view setting,
 * the normal-reversal setting and a centre vector. An existing pair is kept for an unchanged
 * centre, and only its shift follows a new one. Each view is stored separately, so changing the
 * view without creating planes leaves nothing to read.
 */
using System.Collections.Generic;
using MeldeRix;
using MeldeRix.Simulations;
using UBVS.App;
using UBVS.Model;
using VELDEREL.Model;
using Xunit;

namespace UBVS.Tests.Model
{
    public class SectionPlaneMapTests
    {
        [Fact]
        public void SectionPlanesFollowTheViewTheNormalSettingAndTheStockCentre()
        {
            using (var sessions = new MultiSessionData())
            {
                var stream = StreamFixture.NewStream(sessions);
                StreamFixture.Feed(stream, 1, 1);
                var data = stream.MwDataProvider;
                var custom = WelrivikUtil.GetCustomSettings(data);
                var map = new SectionPlaneMap(data);
                var stock = new StockId("Stock");

                custom.SectionPlaneView = SectionPlaneView.View0To90;
                // In View0To90 the primary plane faces -Z with shift -5, the negated z of (2, 3,
                // 5), and the secondary shift is the y value, 3.
                map.CreateSectionPlanesIfNotExistOrUpdateShift(stock, new Vectorf(2, 3, 5));
                var planes = map.GetSectionPlanes(stock);
                Assert.Equal(new Vectorf(0, 0, -1), planes.PrimarySectionPlane.Normal);
                Assert.Equal(-5f, planes.PrimarySectionPlane.Shift);
                Assert.Equal(3f, planes.SecondarySectionPlane.Shift);

                map.CreateSectionPlanesIfNotExistOrUpdateShift(stock, new Vectorf(2, 3, 5));
                // Calling again with the same centre keeps the same object. A new z of 7 only
                // moves the primary shift to -7.
                Assert.Same(planes, map.GetSectionPlanes(stock));
                map.CreateSectionPlanesIfNotExistOrUpdateShift(stock, new Vectorf(2, 3, 7));
                Assert.Equal(-7f, map.GetSectionPlanes(stock).PrimarySectionPlane.Shift);

                // Only the axis-plane views turn round with the normal setting, and a view not
                // made yet has no planes.
                custom.SectionPlaneView = SectionPlaneView.ViewXYPlane;
                custom.IsSectionPlaneNormalReversed = true;
                // The XY-plane view has no planes yet, so the lookup throws.
                Assert.Throws<KeyNotFoundException>(() => map.GetSectionPlanes(stock));
                map.CreateSectionPlanesIfNotExistOrUpdateShift(stock, new Vectorf(2, 3, 5));
                planes = map.GetSectionPlanes(stock);
                // With the normal reversed, the XY view's primary plane faces -Y and is the only
                // active plane.
                Assert.Equal(new Vectorf(0, -1, 0), planes.PrimarySectionPlane.Normal);
                Assert.True(planes.PrimarySectionPlane.IsActive);
                Assert.False(planes.SecondarySectionPlane.IsActive);
            }
        }
    }
}
