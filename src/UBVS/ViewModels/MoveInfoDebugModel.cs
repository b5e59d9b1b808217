/*
 * Holds debug, performance and tolerance values for one move as plain auto-properties, grouped
 * into three categories through System.ComponentModel Category and DisplayName attributes that
 * property-grid style views read. Setters raise no change event, so whoever fills the properties
 * must call NotifyPropertyChanged afterwards for bound views to refresh.
 */
using System.ComponentModel;

namespace UBVS.ViewModels
{
    /// <summary>
    /// This section is used for debug information properties.
    /// </summary>
    public class MoveInfoDebugModel : INotifyPropertyChanged
    {
        #region Constants

        // Private constants for categories
        private const string CAT_DEBUG_INFO = "Debug Info";
        /// <summary>
        /// Category needs a compile-time constant argument, so these names must stay const; the
        /// text of each constant is the group heading shown, so changing it renames the group.
        /// </summary>
        private const string CAT_PERFORMANCE = "Performance";
        private const string CAT_TOLERANCES = "Tolerances";

        #endregion

        #region Methods 
        /// <summary>
        /// Raised only through NotifyPropertyChanged below, never by the property setters
        /// themselves.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifies that a property value has changed.
        /// </summary>
        /// <param name="propertyName">(Optional) The property name.</param>
        public void NotifyPropertyChanged(string propertyName = null)
        {
            // With no handler attached the event field is null, and this check skips raising it
            // instead of throwing.
            if (this.PropertyChanged != null)
            {
                // Passing no name sends a null property name, which by the INotifyPropertyChanged
                // convention tells listeners that every property may have changed, so one call can
                // refresh all the values after a batch of assignments.
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

        #region Debug Info Properties

        /// <summary>
        /// Each property in this region uses CAT_DEBUG_INFO, so a grid lists them under one
        /// heading; DisplayName supplies the label in place of the property name.
        /// </summary>
        [Category(CAT_DEBUG_INFO)]
        [DisplayName("Tool Orient World")]
        public string ToolOrientationWorld { get; set; }

        [Category(CAT_DEBUG_INFO)]
        [DisplayName("Tool Pos World")]
        public string ToolPositionWorld { get; set; }

        [Category(CAT_DEBUG_INFO)]
        [DisplayName("Verbose XYZ")]
        public string XyzCoordinates { get; set; }

        [Category(CAT_DEBUG_INFO)]
        [DisplayName("Units")]
        public string Units { get; set; }

        [Category(CAT_DEBUG_INFO)]
        [DisplayName("Cutting and Collision Checking")]
        public bool IsCuttingAndCollisionChecking { get; set; }

        [Category(CAT_DEBUG_INFO)]
        [DisplayName("Has Lathe Matrix")]
        public bool HasLatheMatrix { get; set; }

        /// <summary>
        /// Kept as a float rather than preformatted text, so the grid shows the raw numeric value.
        /// </summary>
        [Category(CAT_DEBUG_INFO)]
        [DisplayName("MoveId (exact)")]
        public float ExactMoveId { get; set; }

        /// <summary>
        /// The three memory figures are strings, so any formatting or unit must be applied before
        /// assignment.
        /// </summary>
        [Category(CAT_DEBUG_INFO)]
        [DisplayName("Toolpath Memory Usage")]
        public string MemoryUsageByModel { get; set; }

        [Category(CAT_DEBUG_INFO)]
        [DisplayName("Memory in Use by GC")]
        public string TotalMemoryUsageByGC { get; set; }

        [Category(CAT_DEBUG_INFO)]
        [DisplayName("Memory in Use by Process")]
        public string TotalMemoryUsageByProcess { get; set; }

        [Category(CAT_DEBUG_INFO)]
        [DisplayName("Verification DataModel")]
        public string DataModel { get; set; }

        [Category(CAT_DEBUG_INFO)]
        [DisplayName("Verification Precision [left]")]
        public string LeftPrecision { get; set; }

        [Category(CAT_DEBUG_INFO)]
        [DisplayName("Verification Precision [right]")]
        public string RightPrecision { get; set; }

        [Category(CAT_DEBUG_INFO)]
        [DisplayName("Speed Slider")]
        public string SpeedSlider { get; set; }

        [Category(CAT_DEBUG_INFO)]
        [DisplayName("Speed Factor Verify")]
        public string SpeedFactorLengthBasedVerify { get; set; }

        [Category(CAT_DEBUG_INFO)]
        [DisplayName("Speed Factor Machine")]
        public string SpeedFactorLengthBasedMachine { get; set; }

        [Category(CAT_DEBUG_INFO)]
        [DisplayName("Segment Length")]
        public string SegmentLength { get; set; }

        #endregion

        #region Performance Properties

        /// <summary>
        /// The three streaming times are long milliseconds, while the simulation times below are
        /// int milliseconds; assigning a long source to an int property needs an explicit cast.
        /// </summary>
        [Category(CAT_PERFORMANCE)]
        [DisplayName("Streaming SimStream time [ms]")]
        public long StreamingSimulationStreamTime { get; set; }

        [Category(CAT_PERFORMANCE)]
        [DisplayName("Streaming toolpath time [ms]")]
        public long StreamingToolpathTime { get; set; }

        [Category(CAT_PERFORMANCE)]
        [DisplayName("Streaming total time [ms]")]
        public long StreamingTotalTime { get; set; }

        [Category(CAT_PERFORMANCE)]
        [DisplayName("Simulation Simulate time [ms]")]
        public int LastSimTime { get; set; }

        [Category(CAT_PERFORMANCE)]
        [DisplayName("Cutsim SimulateBufferedCuts [ms]")]
        public int LastSimBuffCutsTime { get; set; }

        [Category(CAT_PERFORMANCE)]
        [DisplayName("Cutsim Buffer Moves time [ms]")]
        public int LastSimMovesBuffTime { get; set; }

        [Category(CAT_PERFORMANCE)]
        [DisplayName("Cutsim Total time [ms]")]
        public int LastSimCutsimTime { get; set; }

        [Category(CAT_PERFORMANCE)]
        [DisplayName("Simulation Integration time [ms]")]
        public int LastSimIntegrationTime { get; set; }

        [Category(CAT_PERFORMANCE)]
        [DisplayName("Simulation Rendering time [ms]")]
        public int LastSimRenderTime { get; set; }

        /// <summary>
        /// Desired and actual regulator values come in pairs: MoveRateDesired with MoveRate,
        /// FrameRateDesired with FrameRate.
        /// </summary>
        [Category(CAT_PERFORMANCE)]
        [DisplayName("Regulator MoveRate [Desired]")]
        public string MoveRateDesired { get; set; }

        [Category(CAT_PERFORMANCE)]
        [DisplayName("Regulator FPS [Desired]")]
        public string FrameRateDesired { get; set; }

        [Category(CAT_PERFORMANCE)]
        [DisplayName("Regulator MoveRate")]
        public string MoveRate { get; set; }

        [Category(CAT_PERFORMANCE)]
        [DisplayName("Regulator FPS")]
        public string FrameRate { get; set; }

        /// <summary>
        /// Stored as text like the regulator figures, so the caller decides its format.
        /// </summary>
        [Category(CAT_PERFORMANCE)]
        [DisplayName("Real Time Offset")]
        public string RealTimeOffset { get; set; }

        #endregion

        #region Tolerances Properties

        /// <summary>
        /// Each tolerance is a float and its DisplayName matches its property name, so renaming a
        /// property leaves the shown label unchanged unless the attribute is edited too.
        /// </summary>
        [Category(CAT_TOLERANCES)]
        [DisplayName("CollisionTolerance")]
        public float CollisionTolerance { get; set; }

        [Category(CAT_TOLERANCES)]
        [DisplayName("ProximityAlertTolerance")]
        public float ProximityAlertTolerance { get; set; }

        [Category(CAT_TOLERANCES)]
        [DisplayName("TargetTolerance")]
        public float TargetTolerance { get; set; }

        [Category(CAT_TOLERANCES)]
        [DisplayName("HolderCollisionTolerance")]
        public float HolderCollisionTolerance { get; set; }

        [Category(CAT_TOLERANCES)]
        [DisplayName("RapidCollisionTolerance")]
        public float RapidCollisionTolerance { get; set; }

        [Category(CAT_TOLERANCES)]
        [DisplayName("CollisionCheckerToolProfileTolerance")]
        public float CollisionCheckerToolProfileTolerance { get; set; }

        [Category(CAT_TOLERANCES)]
        [DisplayName("CollisionCheckerHolderToolProfileTolerance")]
        public float CollisionCheckerHolderToolProfileTolerance { get; set; }

        [Category(CAT_TOLERANCES)]
        [DisplayName("ToolMeshProfileTolerance")]
        public float ToolMeshProfileTolerance { get; set; }

        [Category(CAT_TOLERANCES)]
        [DisplayName("ArcInterpolationTolerance")]
        public float ArcInterpolationTolerance { get; set; }

        /// <summary>
        /// Last member of CAT_TOLERANCES; a new tolerance added after it joins that group only if
        /// it carries the same Category attribute.
        /// </summary>
        [Category(CAT_TOLERANCES)]
        [DisplayName("InitialStockTolerance")]
        public float InitialStockTolerance { get; set; }

        #endregion
    }
}
