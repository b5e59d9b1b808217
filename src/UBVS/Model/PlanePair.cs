using MeldeRix;

namespace UBVS.Model {
    /// <summary>
    /// Contains plane pair information.
    /// </summary>
    public class PlanePair : Pair<SectionPlaneDefinition, SectionPlaneDefinition> {
        #region Constructors
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="primary">Primary section plane</param>
        /// <param name="secondary">Secondary section plane</param>
        public PlanePair(SectionPlaneDefinition primary, SectionPlaneDefinition secondary) : base(primary, secondary) {
            // The base Pair receives the same two planes. These properties give them named access.
            this.PrimarySectionPlane = primary;
            this.SecondarySectionPlane = secondary;
            // The length stays zero until code in this assembly assigns it. Other assemblies can
            // only read it.
            this.DiagonalLength = 0;
        }

        #endregion

        #region Public Properties
        /// <summary>
        /// Gets primary section plane.
        /// </summary>
        public SectionPlaneDefinition PrimarySectionPlane { get; private set; }
        /// <summary>
        /// Gets secondary section plane.
        /// </summary>
        public SectionPlaneDefinition SecondarySectionPlane { get; private set; }
        /// <summary>
        /// Gets diagonal length in default camera view.
        /// </summary>
        public float DiagonalLength { get; internal set; }
        #endregion
    }

}
