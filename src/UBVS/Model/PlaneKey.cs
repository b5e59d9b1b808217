/*
 * Bundles a stock id, a section plane view and a normal-inversion flag as one value.
 */
using MeldeRix.Simulations;

namespace UBVS.Model
{
    public struct PlaneKey
    {
        public StockId StockId { get; set; }
        public SectionPlaneView SectionPlaneView { get; set; }
        public bool IsNormalInverted { get; set; }
    }
}
