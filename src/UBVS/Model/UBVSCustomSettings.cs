/*
 * Holds the UBVS-specific simulation settings as public fields serialized to XML, with defaults
 * given by field initializers; fields marked XmlIgnore are left out of the saved file. The color
 * loop is one logical list made of Scheme followed by SchemeExtension1. GetColorLoop concatenates
 * them, and the entry get and set methods map a global index onto the owning array and a local
 * position. Edits made through the set method therefore land directly in those arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Xml.Serialization;
using MeldeRix;
using MeldeRix.Measure.Tool;
using MeldeRix.SimulationSettings;
using MeldeRix.Util;

namespace UBVS.Model
{
    [Serializable]
    public class UbvsCustomSettings
    {
        /// <summary>
        /// XmlIgnore keeps this field and the next out of the XML file, so they reset to their
        /// defaults on each load.
        /// </summary>
        [XmlIgnore]
        [ObjectChangeTrackerIgnore]
        public string StockCompareSTLFile;
        [XmlIgnore]
        [ObjectChangeTrackerIgnore]
        public bool UseWorkpieceForCompare;
        public float StockToLeave;
        public ColorSchemeType drawMode;
        public bool IsColorLoop;
        public bool ShowStlCompareMesh = true;
        public RegulatorModeType RegulatorMode;
        public bool SaveStockToSTLinWCS;
        public bool ProximityAlerts;
        public bool CollCheckStockFixture;
        public bool MwSimCollCheckAgainstFixture;
        public bool MwSimCollCheckAgainstWorkpiece;
        public bool ShowWorldAxes;
        public bool AdaptiveQualityDisabled;
        public bool EnableAutoStart;
        public string MachineSimulationOverlayPermanent;
        public ViewportMode Viewports;
        public SectionPlaneView SectionPlaneView;
        public bool IsSectionPlaneNormalReversed;
        [XmlIgnore]
        [ObjectChangeTrackerIgnore]
        public DistanceModes SmartMeasureDistanceMode;
        [XmlIgnore]
        [ObjectChangeTrackerIgnore]
        public Vectord MotionControlRotCenter = new Vectord(0, 0, 0);
        /// <summary>
        /// Default bands rise by end value, and the last band is open-ended at positive infinity.
        /// End values are in ToleranceUnit and are rescaled in place when the unit changes, e.g.
        /// -0.04 inch becomes -1.016 mm; infinity stays infinite.
        /// </summary>
        [StopReflectionAndCloneUsingSerializazion(true)]
        public StockCompareColor[] StockCompareColors = new[]
        {
            new StockCompareColor(-0.04f, Colors.DarkRed),
            new StockCompareColor(-0.02f, Colors.Red),
            new StockCompareColor(-0.01f, Colors.Yellow),
            new StockCompareColor(+0.01f, Colors.Green),
            new StockCompareColor(+0.02f, Colors.LightBlue),
            new StockCompareColor(+0.04f, Colors.Blue),
            new StockCompareColor(float.PositiveInfinity, Colors.DarkBlue)
        };
        /// <summary>
        /// The twelve entries are color loop indices 0 to 11. Each Colors value converts implicitly
        /// to MediaColorWrapper, and XmlArrayItem names every serialized element SchemeColor.
        /// </summary>
        [StopReflectionAndCloneUsingSerializazion(true)]
        [XmlArrayItem("SchemeColor")]
        public MediaColorWrapper[] Scheme = new MediaColorWrapper[]
        {
            Colors.Yellow, Colors.Blue, Colors.DarkMagenta, Colors.Green, Colors.Pink, Colors.Cyan, Colors.Orange, Colors.Lime,
            Colors.Maroon, Colors.Navy, Colors.Gold, Colors.Fuchsia
        };

        /// <summary>
        /// The six entries continue the color loop at indices 12 to 17.
        /// </summary>
        [StopReflectionAndCloneUsingSerializazion(true)]
        [XmlArrayItem("SchemeColor")]
        public MediaColorWrapper[] SchemeExtension1 = new MediaColorWrapper[]
        {
            Colors.LightGreen, Colors.Chocolate, Colors.HotPink, Colors.LimeGreen, Colors.CadetBlue, Colors.LightSalmon
        };

        /// <summary>
        /// Records the unit that the length-valued settings are currently expressed in. Unit
        /// conversion reads it to pick the direction and then overwrites it.
        /// </summary>
        public Unit ToleranceUnit = Unit.Inches;

        /// <summary>
        /// The default 0.001 is in inches, matching ToleranceUnit; switching to millimeters turns
        /// it into 0.0254.
        /// </summary>
        public float SaveStlTolerance = 0.001f;

        public int PerformanceIndexVerification = 10;

        public int PerformanceIndexBackplot = 10;

        public int PerformanceIndexSimulation = 10;

        public int TriangulationCaptureFrameLimit = 10000;

        public bool CollCheck = true;

        public bool AxisOverruns = true;

        public bool ToolOrientations = true;

        public bool MwSimCollCheckAgainstStock = true;

        public bool MwSimCollCheckBetweenMoves = true;

        public bool SyncViews = true;

        public bool UseMasterModelMesh = true;

        public bool UseScreenModelMesh = true;

        /// <summary>
        /// Holds the quick access toolbar layout as XAML markup, with three buttons by default:
        /// Backplot, Verify and Simulation.
        /// </summary>
        public string QuickAccessToolbarItems { get; set; } = @"<RibbonControlPathList Capacity=""4""  xmlns=""clr-namespace:ActiproSoftware.Windows.Controls.Ribbon.Customization;assembly=ActiproSoftware.Ribbon.Wpf"" xmlns:ribbon=""http://schemas.actiprosoftware.com/winfx/xaml/ribbon"">
	<RibbonControlPath SourceLocation=""RibbonQuickAccessToolBarCommonItems"" Capacity=""4"">
		<RibbonControlPathItem Id=""Backplot"" Label=""Backplot"" Type=""ribbon:Button"" />
	</RibbonControlPath>
	<RibbonControlPath SourceLocation=""RibbonQuickAccessToolBarCommonItems"" Capacity=""4"">
		<RibbonControlPathItem Id=""Verify"" Label=""Verify"" Type=""ribbon:Button"" />
	</RibbonControlPath>
	<RibbonControlPath SourceLocation=""RibbonQuickAccessToolBarCommonItems"" Capacity=""4"">
		<RibbonControlPathItem Id=""MachineSimulation"" Label=""Simulation"" Type=""ribbon:Button"" />
	</RibbonControlPath>
</RibbonControlPathList>";

        public bool QuickAccessToolbarIsAboveRibbon = true;

        public float OverlayControlOpactiy = 0.5f;

        public bool IsShowWCSGnomonPerOperationEnabled = true;

        /// <summary>
        /// Video capture quality setting.
        /// </summary>
        public QualitySetting VideoCaptureQuality = QualitySetting.High;

        /// <summary>
        /// True if captured video is full window, False if only the Canvas is captured.
        /// </summary>
        public bool IsFullWindowCapture = true;

        /// <summary>
        /// True if captured video includes audio, False if only video.
        /// </summary>
        public bool IsMicrophoneCaptured = true;
        
        public int MaximumVideoCaptureFrameRate = 10;

        /// <summary>
        /// Returns the color loop arrays in order and null past the last one; that null ends the
        /// loops in the callers.
        /// </summary>
        private MediaColorWrapper[] GetColorLoopExtensionArray(int idxOfArray)
        {
            return idxOfArray == 0
                    ? Scheme
                    : idxOfArray == 1
                        ? SchemeExtension1
                        : null;
        }
        
        /// <summary>
        /// Subtracts each array's length until the index falls inside one, e.g. idx 14 skips
        /// Scheme's 12 entries and gives position 2 of SchemeExtension1. An idx of 18 or more runs
        /// out of arrays and throws. A negative idx is returned as a position in Scheme and fails
        /// only when the array is indexed.
        /// </summary>
        private Pair<int, MediaColorWrapper[]> GetColorLoopEntryStore(int idx)
        {
            int idxOfArray = 0;
            MediaColorWrapper[] store;
            while ((store = GetColorLoopExtensionArray(idxOfArray++)) != null)
            {
                if (idx < store.Length)
                    return new Pair<int, MediaColorWrapper[]>(idx, store);

                idx -= store.Length;
            }

            throw new IndexOutOfRangeException();
        }
        
        public IEnumerable<MediaColorWrapper> GetColorLoop()
        {
            // Starts from an empty sequence so that Concat can be chained once per array.
            IEnumerable<MediaColorWrapper> colorLoop = new MediaColorWrapper[0];
            int idxOfArray = 0;
            MediaColorWrapper[] store;
            while ((store = GetColorLoopExtensionArray(idxOfArray++)) != null)
            {
                // Concat is deferred but holds the array references taken now. Later edits to
                // entries show when the result is enumerated, while assigning a new array to a
                // field afterwards does not.
                colorLoop = colorLoop.Concat(store);
            }

            return colorLoop;
        }

        public MediaColorWrapper GetColorLoopEntry(int idx)
        {
            var store = GetColorLoopEntryStore(idx);
            // First holds the local position and Second holds the owning array.
            return store.Second[store.First];
        }

        public void SetColorLoopEntry(int idx, Color color)
        {
            var store = GetColorLoopEntryStore(idx);
            // Writes into the array itself, so the change is visible through Scheme or
            // SchemeExtension1 and in what gets serialized.
            store.Second[store.First] = color;
        }
    }
}
