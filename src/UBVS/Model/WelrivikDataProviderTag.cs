using MeldeRix.Graphics.Scene;
using VELDEREL.Model;

namespace UBVS.Model {
    /// <summary>
    /// Model specific data provider tag.
    /// </summary>
    public class WelrivikDataProviderTag {
        #region Constructor
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="dataProvider">Data Provider.</param>
        public WelrivikDataProviderTag(MeldeRix.DataProvider dataProvider) {
            // Each tag builds its own section plane map from the data provider it is given. The
            // map cannot be replaced after construction.
            this.planeMap = new SectionPlaneMap(dataProvider);
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets section plane map.
        /// </summary>
        public SectionPlaneMap planeMap { get; private set; }

        #endregion
    }
}
