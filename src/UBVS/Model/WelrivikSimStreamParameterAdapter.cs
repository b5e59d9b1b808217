/*
 * Exposes simulation, backplot and verification parameters to the simulation stream by reading
 * them on demand from the settings reachable through dataProvider, so each settings getter
 * reflects the settings at call time rather than a cached copy. Most members are one-line
 * conversions of a settings field into the type the interface expects. A few combine several
 * flags: the tool behaviour per element, the sample count for stock precision, and the stop and
 * bookmark condition masks. The class itself keeps only the current color scheme, the gouge and
 * compare-mesh flags and a drawing step index, all set by callers. The color scheme starts as a
 * single-color scheme in the constructor and is replaced as a whole only by UpdateColorScheme, so
 * the stock colors change only after that method runs again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using MeldeRix;
using MeldeRix.Measure.Tool;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using MachineTree = MeldeRix.Streaming.Model.MachineTree;

namespace UBVS.Model
{
    /// <summary>
    /// The two flags passed in gate the backplot-only and interpolation getters, whatever the
    /// settings say; everything else depends only on dataProvider and on the properties set by
    /// callers.
    /// </summary>
    public class WelrivikSimStreamParameterAdapter : ISimStreamParameterAdapter
    {
        /// <summary>
        /// Source of every settings object read below; it also supplies the toolpath display
        /// attributes, the machine tree, the arm or turret axis groups and the redraw event.
        /// </summary>
        private readonly DataProvider dataProvider;
        /// <summary>
        /// True for a backplot adapter; GetshowQuickVerify and IsInterpolationEnabled depend on it.
        /// </summary>
        private readonly bool isBackplot;
        /// <summary>
        /// Read only by IsInterpolationEnabled, where either this or isBackplot allows
        /// interpolation.
        /// </summary>
        private readonly bool isVerify;

        /// <summary>
        /// Lower bound on the number of entries UpdateColorScheme puts into a loop scheme while the
        /// operation list is still incomplete, so that operations arriving later already have a
        /// color.
        /// </summary>
        public const int MIN_COLORSCHEME_COLORS = 50;

        public WelrivikSimStreamParameterAdapter(DataProvider dataProvider, bool isBackplot, bool isVerify)
        {
            this.dataProvider = dataProvider;
            this.isBackplot = isBackplot;
            this.isVerify = isVerify;
            // Starts in Init mode with one entry at key 0, the same layout UpdateColorScheme
            // builds for a single color, so GetStockColorScheme has a scheme before the first
            // update; First throws if the color loop is empty.
            ColorScheme = new SimStreamColorScheme(WorkpieceDrawMode.Init);
            // initialize with the color of the first tool on start.
            ColorScheme.Colors.Add(Tuple.Create(0f, WelrivikUtil.GetCustomSettings(dataProvider).GetColorLoop().First().ToDrawingColor()));
        }

        public string GetSmartMeasureFont() => WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.SmartMeasureFont.ToString();

        public int GetSmartMeasureFontSize() => (int)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.SmartMeasureFontSize;

        public ComponentVisibility GetToolvectorVis() => (ComponentVisibility)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.ToolvectorVis;

        /// <summary>
        /// GetValueOrDefault yields the wrapper's default when no color is stored, so the cast to
        /// Color works on an unset setting; the other color getters below follow the same pattern.
        /// </summary>
        public Color GetToolVectorColor() => (Color)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.ToolVectorColor.GetValueOrDefault();

        public double GetToolVectorLength() => WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.ToolVectorLength;

        public float GettoolVectorLineWidth() => (float)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.toolVectorLineWidth;

        public bool GetShowWireframeGeometries() => WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.ShowWireframeGeometries;

        public bool GetShowGnomon() => WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.ShowGnomon;

        public bool GetShowCoordinateSystem() => WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.ShowCoordinateSystem;

        public bool GetIsAdvancedToolpathDisplayEnabled() => WelrivikUtil.GetSimulationSettings(dataProvider).BackplotSettings.advancedToolpathDisplay;

        /// <summary>
        /// Reads the per-move-type table kept on dataProvider rather than the simulation settings;
        /// GetAdvancedToolpathDisplay reads the same table.
        /// </summary>
        public bool GetIsMoveTypeDisplayed(MoveType moveType) => dataProvider.ToolpathDisplayAttributes[moveType].IsEnabled;

        /// <summary>
        /// The width setting is cast to float and then truncated to int, so a width of 2.9 becomes
        /// 2; the linear and arc variants share backplotlineWidth, while the TCP variant uses
        /// backplotlineWidthTCP.
        /// </summary>
        public LineDisplayAttributes GetRapidMoveColor() => new LineDisplayAttributes() { LineWidth = (int)(float)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.backplotlineWidth, Color = (Color)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.RapidMoveColor.GetValueOrDefault() };

        public LineDisplayAttributes GetLinearFeedMoveColor() => new LineDisplayAttributes() { LineWidth = (int)(float)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.backplotlineWidth, Color = (Color)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.LinearFeedMoveColor.GetValueOrDefault() };

        public LineDisplayAttributes GetLinearFeedMoveColorTCP() => new LineDisplayAttributes() { LineWidth = (int)(float)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.backplotlineWidthTCP, Color = (Color)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.LinearFeedMoveColorTCP.GetValueOrDefault() };

        public LineDisplayAttributes GetClockwiseArcMoveColor() => new LineDisplayAttributes() { LineWidth = (int)(float)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.backplotlineWidth, Color = (Color)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.ClockwiseArcMoveColor.GetValueOrDefault() };

        public LineDisplayAttributes GetCounterClockwiseArcMoveColor() => new LineDisplayAttributes() { LineWidth = (int)(float)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.backplotlineWidth, Color = (Color)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.CounterClockwiseArcMoveColor.GetValueOrDefault() };

        public LineDisplayAttributes GetAdvancedToolpathDisplay(MoveType moveType) => dataProvider.ToolpathDisplayAttributes[moveType].LineDisplayAttributes;

        public ComponentVisibility GetTool() => (ComponentVisibility)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.Tool;

        public bool GetHolderVis() => WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.HolderVis;

        public Color GetMillingHolderColor() => (Color)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.MillingHolderColor.GetValueOrDefault();

        public bool ShouldUseReceivedColors() => WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.UseReceivedColors;

        public bool ShouldDisplayNotCollisionCheckedMoves() => WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.UseDashedLinesForNotCollisionCheckedMoves;

        public bool GetArborVis() => WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.ArborVis;

        public Color GetMillingArborColor() => (Color)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.MillingArborColor.GetValueOrDefault();

        public bool GetShaftVis() => WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.ShaftVis;

        public Color GetMillingShaftColor() => (Color)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.MillingShaftColor.GetValueOrDefault();

        public bool GetFluteVis() => WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.FluteVis;

        public Color GetMillingFluteColor() => (Color)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.MillingFluteColor.GetValueOrDefault();

        public float GetMillingToolAlpha() => (float)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.MillingToolAlpha;

        public float GetMillingTextureReflectivity() => (float)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.MillingTextureReflectivity;

        public bool GetMillingTextureVisibility() => WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.MillingTextureVis;

        public bool GetHolderTurningVis() => WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.HolderTurningVis;

        public Color GetLatheHolderColor() => (Color)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.LatheHolderColor.GetValueOrDefault();

        public bool GetInserterVis() => WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.InserterVis;

        public Color GetLatheInserterColor() => (Color)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.LatheInserterColor.GetValueOrDefault();

        public float GetLatheToolAlpha() => (float)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.LatheToolAlpha;

        public float GetBackplotPointWidth() => (float)WelrivikUtil.GetSimulationSettings(dataProvider).BackplotSettings.PointThinkness;

        public OperationShowMode GetshowOperation() => (OperationShowMode)WelrivikUtil.GetSimulationSettings(dataProvider).BackplotSettings.showOperation;

        public ToolpathSegmentSelection GetshowToolpathSegment() => (ToolpathSegmentSelection)WelrivikUtil.GetSimulationSettings(dataProvider).BackplotSettings.showToolpathSegment;

        public bool GetshowToolVectors() => WelrivikUtil.GetSimulationSettings(dataProvider).BackplotSettings.showToolVectors;

        public bool GetshowPoints() => WelrivikUtil.GetSimulationSettings(dataProvider).BackplotSettings.showPoints;

        public bool GetshowRapidMoves() => WelrivikUtil.GetSimulationSettings(dataProvider).BackplotSettings.showRapidMoves;

        /// <summary>
        /// Quick verify is offered only in backplot mode; in any other mode this returns false
        /// whatever the setting says.
        /// </summary>
        public bool GetshowQuickVerify() => this.isBackplot && WelrivikUtil.GetSimulationSettings(dataProvider).BackplotSettings.showQuickVerify;

        public int GetnumTrace() => (int)WelrivikUtil.GetSimulationSettings(dataProvider).BackplotSettings.numTrace;

        public int GetnumFollow() => (int)WelrivikUtil.GetSimulationSettings(dataProvider).BackplotSettings.numFollow;

        public ComponentVisibility GetFixtureVis() => (ComponentVisibility)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.FixtureVis;

        public float GetFixtureAlpha() => (float)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.FixtureVisAlpha;

        public Color GetFixtureColor() => (Color)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.FixtureColor.GetValueOrDefault();

        public ComponentVisibility GetMachineVis() => (ComponentVisibility)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.MachineVis;

        public ComponentVisibility GetMachineHousingVis() => (ComponentVisibility)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.MachineHousingVis;

        public float GetMachineAlpha() => (float)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.MachineVisAlpha;

        public ComponentFocus GetautoFocus() => (ComponentFocus)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.autoFocus;

        public ComponentVisibility GetToolpathVis() => (ComponentVisibility)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.ToolpathVis;

        public ComponentVisibility GetToolContactPointVis() => (ComponentVisibility)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.ToolContactPointVis;

        /// <summary>
        /// Set by the constructor and replaced as a whole by UpdateColorScheme; GetStockColorScheme
        /// returns it as is.
        /// </summary>
        internal SimStreamColorScheme ColorScheme { get; set; }
        
        /// <summary>
        /// When true, UpdateColorScheme builds a stock compare scheme instead of a color loop, and
        /// GetShowStockCompareStl can return true.
        /// </summary>
        internal bool ShowGouges { get; set; }
        
        /// <summary>
        /// Set by callers; read by IsSTLCompareMeshSet and as one of the three conditions in
        /// GetShowStockCompareStl.
        /// </summary>
        internal bool IsStlCompareMeshSet { get; set; }

        public bool IsSTLCompareMeshSet() => this.IsStlCompareMeshSet;

        public SimStreamColorScheme GetStockColorScheme()
        {
            return this.ColorScheme;
        }

        public ComponentVisibility GetStockVis() => (ComponentVisibility)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.StockVis;

        public Color GetStockColor() => (Color)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.StockColor.GetValueOrDefault();

        public float GetStockAlpha() => (float)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.StockAlpha;

        public float GetStockTextureReflectivity() => (float)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.StockTextureReflectivity;

        public bool GetStockTextureVisibility() => WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.StockTextureVis;

        public ComponentVisibility GetInitialStockVis() => (ComponentVisibility)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.InitialStockVis;

        public Color GetInitialStockColor() => (Color)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.InitialStockColor.GetValueOrDefault();

        public float GetInitialStockAlpha() => (float)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.InitialStockAlpha;

        public ComponentVisibility GetWorkpieceVis() => (ComponentVisibility)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.WorkpieceVis;

        public Color GetWorkpieceColor() => (Color)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.WorkpieceColor.GetValueOrDefault();

        public float GetWorkpieceAlpha() => (float)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.WorkpieceAlpha;

        public float GetWorkpieceTextureReflectivity() => (float)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.WorkpieceTextureReflectivity;

        public bool GetWorkpieceTextureVisibility() => WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.WorkpieceTextureVis;

        public Color GetSectionPlaneColor()
        {
            MeldeRix.SimulationSettings.SimulationSettings settings = WelrivikUtil.GetSimulationSettings(dataProvider);
            // When received colors are off, a fixed red given as an HTML code replaces the
            // configured section plane color; GetCollisionColor applies the same rule.
            return (Color)(settings.RenderingSettings.UseReceivedColors ? settings.RenderingSettings.SectionPlaneColor.GetValueOrDefault() : DrawingColorWrapper.FromHtml("#FF0000"));
        }

        public Color GetCollisionColor()
        {
            MeldeRix.SimulationSettings.SimulationSettings settings = WelrivikUtil.GetSimulationSettings(dataProvider);
            return (Color)(settings.RenderingSettings.UseReceivedColors ? settings.RenderingSettings.CollisionColor.GetValueOrDefault() : DrawingColorWrapper.FromHtml("#FF0000"));
        }

        /// <summary>
        /// Master switch: every collision and proximity flag computed in GetToolbehaviour also
        /// requires it.
        /// </summary>
        public bool IsCollisionCheckingEnabled() => WelrivikUtil.GetCustomSettings(dataProvider).CollCheck;

        public bool IsCollisionCheckingBetweenMovesEnabled()
        {
            // An ini value other than -1 overrides the custom setting: 1 enables checking, and any
            // other value, such as 0, disables it. Only -1 falls through to
            // MwSimCollCheckBetweenMoves.
            if (UbvsIniParams.MSimBetweenMovesChecking != -1)
            {
                return UbvsIniParams.MSimBetweenMovesChecking == 1;
            }
            return WelrivikUtil.GetCustomSettings(dataProvider).MwSimCollCheckBetweenMoves;
        }

        public bool IsToolAgainstStockEnabled() => WelrivikUtil.GetCustomSettings(dataProvider).MwSimCollCheckAgainstStock;

        public bool IsToolAgainstFixtureEnabled() => WelrivikUtil.GetCustomSettings(dataProvider).MwSimCollCheckAgainstFixture;

        public bool IsToolAgainstWorkpieceEnabled() => WelrivikUtil.GetCustomSettings(dataProvider).MwSimCollCheckAgainstWorkpiece;

        public bool AreProximityAlertsEnabled() => WelrivikUtil.GetCustomSettings(dataProvider).ProximityAlerts;

        public bool AreAxisOverrunsEnabled() => WelrivikUtil.GetCustomSettings(dataProvider).AxisOverruns;

        public bool AreToolOrientationsEnabled() => WelrivikUtil.GetCustomSettings(dataProvider).ToolOrientations;

        public double GetCollisionCheckerToolProfileTolerance() => WelrivikUtil.GetSimulationSettings(dataProvider).Tolerances.CollisionCheckerToolProfileTolerance;

        public double GetCollisionCheckerHolderToolProfileTolerance() => WelrivikUtil.GetSimulationSettings(dataProvider).Tolerances.CollisionCheckerHolderToolProfileTolerance;

        public WorkpieceMeshType GetWorkpieceMeshType()
        {
            // The compare mesh flag is set in every case and the two optional meshes are ORed in,
            // so with both settings on, the result holds all three flags; the casts throw
            // InvalidCastException if CustomSettings is not a UbvsCustomSettings.
            WorkpieceMeshType result = WorkpieceMeshType.CompareMesh;
            if (((UbvsCustomSettings)WelrivikUtil.GetSimulationSettings(dataProvider).CustomSettings).UseMasterModelMesh)
            {
                result |= WorkpieceMeshType.MasterModel;
            }
            if (((UbvsCustomSettings)WelrivikUtil.GetSimulationSettings(dataProvider).CustomSettings).UseScreenModelMesh)
            {
                result |= WorkpieceMeshType.ScreenModel;
            }
            return result;
        }

        /// <summary>
        /// Builds a behaviour for each tool element (flute, holder, shaft, arbor) from the verify
        /// settings. Every flag computed here needs IsCollisionCheckingEnabled, and each proximity
        /// flag also needs AreProximityAlertsEnabled, so turning off collision checking clears both
        /// kinds even when the per-element settings are on.
        /// </summary>
        public VerifierToolBehavior GetToolbehaviour(bool isLatheTool, bool forceCollisionCheck, bool addMaterial)
        {
            MeldeRix.SimulationSettings.SimulationSettings settings = WelrivikUtil.GetSimulationSettings(dataProvider);
            VerifierToolBehavior behaviour = default(VerifierToolBehavior);
            // Ini switch passed to several elements below in the same argument position where the
            // non-lathe flute and shaft receive a literal true.
            bool cuttingHolder = UbvsIniParams.SimulateHolesInTool;
            if (isLatheTool)
            {
                bool fluteCutActive = (bool)settings.VerifySettings.LatheFluteCollCheck && IsCollisionCheckingEnabled();
                bool holderActive = (bool)settings.VerifySettings.LatheHolderCollCheck && IsCollisionCheckingEnabled();
                bool holderProxActive = (bool)settings.VerifySettings.LatheHolderCollCheck && AreProximityAlertsEnabled() && IsCollisionCheckingEnabled();
                behaviour.Flute = new VerifierToolElementBehavior((bool)settings.VerifySettings.LatheFluteCut, false, !fluteCutActive, cuttingHolder);
                behaviour.Holder = new VerifierToolElementBehavior((bool)settings.VerifySettings.LatheHolderCut, holderActive, !holderActive, cuttingHolder, true, holderProxActive);
                // Shaft and arbor take the holder's behaviour, so on lathe tools the holder
                // settings govern all three and only the flute is set up separately.
                behaviour.Shaft = behaviour.Holder;
                behaviour.Arbor = behaviour.Holder;
            }
            else
            {
                if (addMaterial)
                {
                    // When adding material, only the flute is marked with AddMaterial, shaft and
                    // arbor get default behaviour, and the holder passes false where the other
                    // branches pass the cut setting but keeps its collision and proximity flags.
                    bool cuttingFlute = true;
                    behaviour.Flute = new VerifierToolElementBehavior(false, false, cuttingFlute) { AddMaterial = true };
                    behaviour.Shaft = new VerifierToolElementBehavior();
                    behaviour.Arbor = new VerifierToolElementBehavior();
                    bool holderActive = (bool)settings.VerifySettings.TurningHolderCollCheck && IsCollisionCheckingEnabled();
                    bool holderProxActive = (bool)settings.VerifySettings.TurningHolderCollCheck && AreProximityAlertsEnabled() && IsCollisionCheckingEnabled();
                    behaviour.Holder = new VerifierToolElementBehavior(false, holderActive, !holderActive, false, false, holderProxActive);
                }
                else
                {

                    bool fluteCutActive = (bool)settings.VerifySettings.TurningFluteCollCheck && IsCollisionCheckingEnabled();
                    bool shaftCutActive = (bool)settings.VerifySettings.TurningShaftCollCheck && IsCollisionCheckingEnabled();
                    bool arborCutActive = (bool)settings.VerifySettings.TurningArborCollCheck && IsCollisionCheckingEnabled();
                    bool holderActive = (bool)settings.VerifySettings.TurningHolderCollCheck && IsCollisionCheckingEnabled();

                    // Unlike the other elements, flute proximity also needs forceCollisionCheck.
                    // In the flute's constructor call, forceCollisionCheck itself fills the
                    // collision position, while fluteCutActive appears only negated.
                    bool fluteProxActive = (bool)settings.VerifySettings.TurningFluteCollCheck && AreProximityAlertsEnabled() && IsCollisionCheckingEnabled() && forceCollisionCheck;                    
                    bool shaftProxActive = (bool)settings.VerifySettings.TurningShaftCollCheck && AreProximityAlertsEnabled() && IsCollisionCheckingEnabled();
                    bool arborProxActive = (bool)settings.VerifySettings.TurningArborCollCheck && AreProximityAlertsEnabled() && IsCollisionCheckingEnabled();
                    bool holderProxActive = (bool)settings.VerifySettings.TurningHolderCollCheck && AreProximityAlertsEnabled() && IsCollisionCheckingEnabled();
                    
                    behaviour.Flute = new VerifierToolElementBehavior((bool)settings.VerifySettings.TurningFluteCut, forceCollisionCheck, !fluteCutActive, true, false, fluteProxActive);
                    behaviour.Shaft = new VerifierToolElementBehavior((bool)settings.VerifySettings.TurningShaftCut, shaftCutActive, !shaftCutActive, true, false, shaftProxActive);
                    // Arbor and holder take cuttingHolder from the ini switch, whereas flute and
                    // shaft pass true in that position; only the holder passes true in the fifth
                    // position.
                    behaviour.Arbor = new VerifierToolElementBehavior((bool)settings.VerifySettings.TurningArborCut, arborCutActive, !arborCutActive, cuttingHolder, false, arborProxActive);
                    behaviour.Holder = new VerifierToolElementBehavior((bool)settings.VerifySettings.TurningHolderCut, holderActive, !holderActive, cuttingHolder, true, holderProxActive);

                }
            }
            return behaviour;
        }

        public bool GetTurningFluteRemovesMaterial() => (bool)WelrivikUtil.GetSimulationSettings(dataProvider).VerifySettings.TurningFluteCut;

        public float GetCollisionTolerance() => (float)WelrivikUtil.GetSimulationSettings(dataProvider).Tolerances.CollisionTolerance;

        public float GetProximityAlertTolerance() => (float)WelrivikUtil.GetSimulationSettings(dataProvider).Tolerances.ProximityAlertTolerance;

        public float GetCuttingTolerance() => (float)WelrivikUtil.GetSimulationSettings(dataProvider).Tolerances.CuttingTolerance;

        public float GetHolderCollisionTolerance() => (float)WelrivikUtil.GetSimulationSettings(dataProvider).Tolerances.HolderCollisionTolerance;

        public float GetInitialStockToleranceReadOnly() => WelrivikUtil.GetSimulationSettings(dataProvider).Tolerances.InitialStockToleranceReadOnly;

        public float GetLatheCutOffTolerance() => WelrivikUtil.GetSimulationSettings(dataProvider).Tolerances.LatheCutOffTolerance;

        public WorkpieceRepresentation GetDataModel() => WelrivikUtil.GetSimulationSettings(dataProvider).VerifySettings.DataModel;

        public int GetNumSamples(bool forceDexelModel)
        {
            // forceDexelModel makes the count behave as for the dexel model whatever DataModel is
            // set to, which lowers it through the 0.75 factor.
            int datamodel = forceDexelModel ? (int)WorkpieceRepresentation.Dexel : (int)WelrivikUtil.GetSimulationSettings(dataProvider).VerifySettings.DataModel;
            ImplicitNullable<int> precision = WelrivikUtil.GetSimulationSettings(dataProvider).VerifySettings.PrecisionIndex;
            ImplicitNullable<float> precfactor = WelrivikUtil.GetSimulationSettings(dataProvider).VerifySettings.PrecisionFactor;
            float factor = datamodel == (int)WorkpieceRepresentation.Dexel ? 0.75f : 1f;
            // Linear in the precision index. With index 2, precision factor 1, the dexel factor
            // and an ini divisor of 1: (222.22223*2 + 177.77777)*0.75 = 466.67, truncated to 466.
            // The same input without dexel gives 622, and index 0 without dexel gives 177.
            int numSamples = (int)(((222.22223f * (int)precision) + 177.77777f) * factor * (float)precfactor / UbvsIniParams.StockPrecisionFactor);
            if (WelrivikUtil.GetWelrivikStartupInfo(dataProvider).IOFFlavour)
            {
                // This flavour reduces the count by a further factor of 1.4 with truncation, so
                // 466 becomes 332.
                numSamples = (int)(numSamples / 1.4);
            }
            return numSamples;
        }

        /// <summary>
        /// Precision is the stock's bounding box diagonal divided by the sample count; a diagonal
        /// of 622 with the 622 samples of the non-dexel example gives 1.0, and a higher precision
        /// index gives more samples and a smaller value.
        /// </summary>
        public float GetPrecision(BoundingBoxf stockMeshBoundingBox, bool forceDexelModel) => stockMeshBoundingBox.Diagonal / GetNumSamples( forceDexelModel);

        public bool GetTrueThreadCutting() => (bool)WelrivikUtil.GetSimulationSettings(dataProvider).VerifySettings.TrueThreadCutting;

        public bool GetShowEdges() => (bool)WelrivikUtil.GetSimulationSettings(dataProvider).VerifySettings.ShowEdges;

        public int GetTriangulationCaptureLimit() => WelrivikUtil.GetCustomSettings(dataProvider).TriangulationCaptureFrameLimit;

        public float GetToolMeshProfileTolerance() => WelrivikUtil.GetSimulationSettings(dataProvider).Tolerances.ToolMeshProfileTolerance;

        public float GetArcInterpolationTolerance() => WelrivikUtil.GetSimulationSettings(dataProvider).Tolerances.ArcInterpolationTolerance;

        public bool GetStopConditionsEnabled()
        {
            var settings = WelrivikUtil.GetSimulationSettings(dataProvider);
            // A move breakpoint alone counts as enabling stop conditions, even when Enabled is
            // false.
            return (bool)settings.StopConditions.Enabled || (bool)settings.StopConditions.MoveBreakpoint;
        }
        

        /// <summary>
        /// Shared by stop conditions and auto bookmark conditions. Each true flag contributes one
        /// bit to the SimulationConditions mask, and each checked value is copied into the matching
        /// field; comparing nullable flags with == true treats an unset flag as off.
        /// </summary>
        private EnrichedSimulationConditions ConvertSimulationConditions(MeldeRix.SimulationSettings.SimulationConditionsType settingsType)
        {
            EnrichedSimulationConditions result = new EnrichedSimulationConditions();
            // For each axis value check, the ExactMatchOnly flag selects one of two bits: true
            // sets the exact bit, false sets the sign-change bit, and an unset flag sets neither,
            // while the axis value below is still stored.
            result.Conditions =
                (SimulationConditions)(
                (settingsType.OperationChange == true ? /* CheckChangeOperation */ 0x00000001 : 0x0) |
                (settingsType.ToolChange == true ? /* CheckChangeTool */ 0x00000002 : 0x0) |
                (settingsType.ToolInspection == true ? /* ToolChange */ 0x00004000 : 0x0) |
                (settingsType.PartHandling == true ? /* PartHandling */ 0x000040000 : 0x0) |
                (settingsType.CheckChangeXDelta == true ? /* CheckChangeXDelta */ 0x00000020 : 0x0) |
                (settingsType.CheckChangeYDelta == true ? /* CheckChangeYDelta */ 0x00000040 : 0x0) |
                (settingsType.CheckChangeZDelta == true ? /* CheckChangeZDelta */ 0x00000080 : 0x0) |
                (settingsType.Collision == true ? /* CheckCollision */ 0x00000004 : 0x0) |
                (settingsType.ProximityAlert == true ? /* CheckProximity */ 0x00000008 : 0x0) |
                (settingsType.AxisOverrun == true ? /* CheckOverrun */ 0x00000010 : 0x0) |
                (settingsType.ToolOrientation == true ? /* CheckOrientation */ 0x00080000 : 0x0) |
                (settingsType.CheckChangeXValue == true && settingsType.XValueExactMatchOnly == true ? /* ChangeXValueExact */ 0x00000100 : 0x0) |
                (settingsType.CheckChangeYValue == true && settingsType.YValueExactMatchOnly == true ? /* ChangeYValueExact */ 0x00000200 : 0x0) |
                (settingsType.CheckChangeZValue == true && settingsType.ZValueExactMatchOnly == true ? /* ChangeZValueExact */ 0x00000400 : 0x0) |
                (settingsType.CheckChangeXValue == true && settingsType.XValueExactMatchOnly == false ? /* ChangeXValueSignChange */ 0x00008000 : 0x0) |
                (settingsType.CheckChangeYValue == true && settingsType.YValueExactMatchOnly == false ? /* ChangeYValueSignChange */ 0x00010000 : 0x0) |
                (settingsType.CheckChangeZValue == true && settingsType.ZValueExactMatchOnly == false ? /* ChangeZValueSignChange */ 0x00020000 : 0x0) |
                (settingsType.CheckOpNoValue == true ? /* ChangeOperationNumber */ 0x00001000 : 0x0) |
                (settingsType.CheckToolNoValue == true ? /* ChangeToolNumber */ 0x00002000 : 0x0) |
                (settingsType.ChangeStep == true ? /* ChangeStep */ 0x00000800 : 0x0) |
                (settingsType.MoveBreakpoint == true ? /* MoveBreakpoint */ 0x00100000 : 0x0));

            // Operation numbers are parsed only when that check is on; otherwise the list is null
            // rather than empty, so readers must test for null.
            result.OperationNumbers = settingsType.CheckOpNoValue == true ? ParseRangeList(settingsType.OpNoValue) : null;
            // Each value is read only when its flag is on and is 0 otherwise, so the condition
            // bits, not the value, tell whether the field applies.
            result.ToolNumber = settingsType.CheckToolNoValue == true ? settingsType.ToolNoValue.Value : 0;
            result.StepNumber = settingsType.ChangeStep == true ? settingsType.ChangeStepOneBasedValue.Value : 0;
            result.XValue = settingsType.CheckChangeXValue == true ? settingsType.ChangeXValue.Value : 0;
            result.YValue = settingsType.CheckChangeYValue == true ? settingsType.ChangeYValue.Value : 0;
            result.ZValue = settingsType.CheckChangeZValue == true ? settingsType.ChangeZValue.Value : 0;
            return result;
        }

        /// <summary>
        /// Splits on commas and semicolons and turns each piece into a Range from its first number
        /// to the number after a dash, or to itself when there is no dash. For example, "1-3;7"
        /// yields 1 to 3 and 7 to 7, and "5-2" stays 5 to 2 without reordering.
        /// </summary>
        private List<Range<int>> ParseRangeList(string rangeListString)
        {
            List<Range<int>> result = new List<Range<int>>();
            string[] splitted = rangeListString.Split(new[] { ',', ';' });
            foreach (string s in splitted)
            {
                // The pattern is not anchored, so it takes the first run of digits anywhere in the
                // piece: " op 4x" gives 4 to 4, "-3" gives 3 to 3 because the minus sign is not
                // captured, and a piece with no digits, such as the empty one from ",,", is
                // skipped.
                Regex regex = new Regex(@"([0-9]+)(-([0-9]+))?");
                int start;
                Match match = regex.Match(s);
                if (match.Success)
                {
                    // The regex admits only digits, so Parse cannot hit a format error, but it
                    // throws OverflowException for a start beyond int range, which aborts the
                    // whole list.
                    start = int.Parse(match.Groups[1].Value);
                    int end;
                    // Group 3 is empty when there is no dash part, and TryParse also fails for an
                    // end beyond int range; in both cases the end falls back to the start.
                    if (!int.TryParse(match.Groups[3].Value, out end))
                    {
                        end = start;
                    }
                    result.Add(new Range<int>(start, end));
                }
            }
            return result;
        }


        /// <summary>
        /// Reads the stop condition settings on each call and converts them;
        /// GetStopConditionsEnabled decides separately whether they apply.
        /// </summary>
        public EnrichedSimulationConditions GetStopConditions()
        {
            var settings = WelrivikUtil.GetSimulationSettings(dataProvider);
            return ConvertSimulationConditions(settings.StopConditions);
        }

        /// <summary>
        /// Virtual like GetAutoBookmarkConditions, so a derived class can override both; unlike
        /// GetStopConditionsEnabled, this ignores the move breakpoint flag.
        /// </summary>
        public virtual bool GetAutoBookmarkConditionsEnabled()
        {
            return (bool)WelrivikUtil.GetSimulationSettings(dataProvider).AutoBookmarkConditions.Enabled;
        }

        public virtual EnrichedSimulationConditions GetAutoBookmarkConditions()
        {
            var settings = WelrivikUtil.GetSimulationSettings(dataProvider);
            return ConvertSimulationConditions(settings.AutoBookmarkConditions);
        }

        public bool IsInterpolationEnabled()
        {
            var settings = WelrivikUtil.GetSimulationSettings(dataProvider);
            // Interpolation needs a backplot or verify adapter and the LinearSpence type; any
            // other interpolation type disables it.
            return (isBackplot || isVerify) && settings.InterpolationSettings.Type == InterpolationType.LinearSpence;
        }

        public float GetInterpolationMaxLength() => (float)WelrivikUtil.GetSimulationSettings(dataProvider).InterpolationSettings.MaxSegmentLength;

        public SimStreamLabelHandler CreateLabelHandler(WelrivikVerification verifier)
        {
            // Returns a new handler on each call, bound to this adapter's dataProvider and the
            // given verifier.
            return new WelrivikLabelHandler(dataProvider, verifier);
        }

        /// <summary>
        /// Adaptive quality needs the custom setting not to disable it and the matching ini switch
        /// to be on; the background and zoom variants use separate ini switches.
        /// </summary>
        public bool IsAdaptiveQualityBackgroundEnabled() => !WelrivikUtil.GetCustomSettings(dataProvider).AdaptiveQualityDisabled && UbvsIniParams.QualityDrawBackgroundEnabled;

        public bool IsAdaptiveQualityOnZoomEnabled() => !WelrivikUtil.GetCustomSettings(dataProvider).AdaptiveQualityDisabled && UbvsIniParams.QualityDrawOnZoomEnabled;

        /// <summary>
        /// Fixed delays, not read from settings: one second for the background variant and two
        /// seconds for zoom.
        /// </summary>
        public TimeSpan GetAdaptiveQualityDelay() => TimeSpan.FromSeconds(1);

        public TimeSpan GetAdaptiveQualityZoomDelay() => TimeSpan.FromSeconds(2);

        public bool IsEnabledAutoStart() => WelrivikUtil.GetCustomSettings(dataProvider).EnableAutoStart;

        public float GetLineWidthScale() => (float)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.LineWidthScale;
        
        /// <summary>
        /// Held here only for GetRestrictDrawingStepIndex; no other member of this class reads it.
        /// </summary>
        public int RestrictDrawingStepIndex { get; set; }
        
        public int GetRestrictDrawingStepIndex() => this.RestrictDrawingStepIndex;

        public float GetDeviationOffset() => WelrivikUtil.GetCustomSettings(dataProvider).StockToLeave;

        public bool GetShowStockCompareStl()
        {
            UbvsCustomSettings customsettings = WelrivikUtil.GetCustomSettings(dataProvider);
            // Shows the compare mesh only when gouges are shown, a compare mesh has been set and
            // the custom setting asks for it; any one of them false hides it.
            return this.ShowGouges && this.IsStlCompareMeshSet && customsettings.ShowStlCompareMesh;
        }

        public bool IsStockAgainstFixtureEnabled() => WelrivikUtil.GetCustomSettings(dataProvider).CollCheckStockFixture;

        public RegulatorModeType GetRegulatorMode() => WelrivikUtil.GetCustomSettings(dataProvider).RegulatorMode;

        public string GetMachineSimulationOverlayPermanent() => WelrivikUtil.GetCustomSettings(dataProvider).MachineSimulationOverlayPermanent;

        /// <summary>
        /// Maps a tool job to the stream of the arm or turret that carries it. The tool node is
        /// found by id, the nearest axis node is searched upward from its parent, and the first
        /// axis group whose axes contain that axis supplies the StreamId; a missing machine tree,
        /// tool, axis or group all return 0.
        /// </summary>
        public int GetStreamNumber(string tooljobKey)
        {
            if (dataProvider.MachineTree != null)
            {
                MachineTree.Node tool = dataProvider.MachineTree.Root.FindChildWithId(tooljobKey);
                if (tool != null)
                {
                    MachineTree.AxisNode lastAxisNode = tool.Parent.FindParent<MachineTree.AxisNode>();
                    if (lastAxisNode != null)
                    {
                        // Groups are tried in list order, so if an axis appears in more than one,
                        // the first group wins.
                        foreach (var armOrTurretAxisGroup in dataProvider.ArmOrTurretAxisGroups)
                        {
                            if (armOrTurretAxisGroup.AxesInOrderAsFoundInMachine.Contains(lastAxisNode.Id))
                            {
                                return armOrTurretAxisGroup.StreamId;
                            }
                        }
                    }
                }
            }
            
            return 0;
        }

        /// <summary>
        /// Rebuilds the stock color scheme from the current settings and the operation list, then
        /// swaps it in. ShowGouges takes priority and gives StockCompare; otherwise an active color
        /// loop maps drawMode to a draw mode, and without a color loop a single color is used in
        /// Init mode.
        /// </summary>
        public void UpdateColorScheme(bool fireRedrawRequired, IOperationList<IOperation<IMove>, IMove> operations)
        {
            UbvsCustomSettings customsettings = WelrivikUtil.GetCustomSettings(dataProvider);

            WorkpieceDrawMode workpieceDrawMode;
            bool useSingleColor;
            if (ShowGouges)
            {
                useSingleColor = false;
                workpieceDrawMode = WorkpieceDrawMode.StockCompare;
            }
            else
            {
                if (customsettings.IsColorLoop == true)
                {
                    useSingleColor = false;
                    switch (customsettings.drawMode)
                    {
                        case ColorSchemeType.Operation:
                            workpieceDrawMode = WorkpieceDrawMode.Operation;
                            break;
                        case ColorSchemeType.Toolnumber:
                            workpieceDrawMode = WorkpieceDrawMode.ToolNumber;
                            break;
                        // WCS coloring uses the Operation draw mode, and its scheme below is
                        // likewise keyed by operation index.
                        case ColorSchemeType.WCS:
                            workpieceDrawMode = WorkpieceDrawMode.Operation;
                            break;
                        default:
                            throw new InvalidOperationException();
                    }
                }
                else
                {
                    useSingleColor = true;
                    workpieceDrawMode = WorkpieceDrawMode.Init;
                }
            }

            // Colors are picked below by an index modulo the loop length, so the loop repeats when
            // there are more entries than colors.
            IEnumerable<MediaColorWrapper> loopColors = customsettings.GetColorLoop();

            // Every scheme carries the current collision color, including the otherwise empty one
            // left by the WCS case when IOFFlavour is set.
            SimStreamColorScheme scheme = new SimStreamColorScheme(workpieceDrawMode)
            {
                CollisionColor = GetCollisionColor(),
            };

            // Same one-entry layout as the constructor; First throws if the color loop is empty.
            if (useSingleColor)
            {
                scheme.Add(0f, loopColors.First().ToDrawingColor()); //using the first tools color from the loop.(because Init(gray) is not liked by the geomview without in->h issues)
            }
            else if (ShowGouges)
            {
                // Stock compare colors are keyed by each band's EndValue rather than by an index,
                // in the order stored in the settings.
                for (int i = 0; i != customsettings.StockCompareColors.Length; ++i)
                    scheme.Add(customsettings.StockCompareColors[i].EndValue, customsettings.StockCompareColors[i].col.ToDrawingColor());
            }
            else
            {
                if (customsettings.IsColorLoop == true)
                {
                    int loopcount;
                    // A complete list gets exactly one entry per operation. An incomplete one gets
                    // at least MIN_COLORSCHEME_COLORS: 12 operations so far give 50 entries and 80
                    // give 80, so colors already exist for operations not yet received.
                    if (operations.IsComplete)
                    {
                        loopcount = operations.Count;
                    }
                    else
                    {
                        loopcount = Math.Max(MIN_COLORSCHEME_COLORS, operations.Count);
                    }

                    switch (customsettings.drawMode)
                    {
                        case ColorSchemeType.Operation:
                            // Entry i takes loop color i mod n: with 7 loop colors, operation 9
                            // gets color 2.
                            for (int i = 0; i != loopcount; ++i)
                            {
                                scheme.Add(i, loopColors.ElementAt(i % loopColors.Count()).ToDrawingColor());
                            }
                            break;
                        case ColorSchemeType.Toolnumber:
                            {
                                // Existing operations are keyed by tool id with the color index
                                // recorded for that tool, so operations sharing a tool add the
                                // same key and color; entries past the current count are keyed by
                                // index.
                                for (int i = 0; i != loopcount; ++i)
                                {
                                    if (i < operations.Count)
                                    {
                                        operations[i].Tool.Match(tool =>
                                        {
                                            int toolId = tool.ToolId;
                                            int colorIndex = operations.ToolColorIndex[toolId];
                                            scheme.Add(toolId, loopColors.ElementAt(colorIndex % loopColors.Count()).ToDrawingColor());
                                        });
                                    }
                                    else
                                    {
                                        scheme.Add(i, loopColors.ElementAt(i % loopColors.Count()).ToDrawingColor());
                                    }
                                }
                            }
                            break;
                        case ColorSchemeType.WCS:
                            {
                                // With IOFFlavour set, no WCS colors are added, leaving the scheme
                                // with only its collision color.
                                if (WelrivikUtil.GetWelrivikStartupInfo(dataProvider).IOFFlavour)
                                {
                                    break;
                                }

                                for (int i = 0; i != loopcount; ++i)
                                {
                                    if (i < operations.Count)
                                    {
                                        // Operations sharing a WCS matrix share a color index from
                                        // WCSColorIndex, while the key stays the operation index;
                                        // Value is read without a check, so each existing
                                        // operation needs a WCS matrix here.
                                        TransformationMatrixManaged wcsMatrix = operations[i].WCSMatrix.Value;
                                        int colorIndex = operations.WCSColorIndex[wcsMatrix];
                                        scheme.Add(i, loopColors.ElementAt(colorIndex % loopColors.Count()).ToDrawingColor());
                                    }
                                    else
                                    {
                                        scheme.Add(i, loopColors.ElementAt(i % loopColors.Count()).ToDrawingColor());
                                    }
                                }
                            }
                            break;
                        default:
                            throw new InvalidOperationException("Unknown color loop mode");
                    }
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }

            // Assigned only after the scheme is complete, so GetStockColorScheme returns either
            // the old or the new scheme, never a partly filled one, and an exception above leaves
            // the old scheme in place.
            ColorScheme = scheme;

            if (fireRedrawRequired)
            {
                // Fired after the swap so the redraw reads the new scheme; when the flag is false,
                // the new scheme shows up only on a later redraw.
                dataProvider.Settings.FireRedrawRequired();
            }

        }

        public DistanceModes GetSmartMeasureDistanceMode() => WelrivikUtil.GetCustomSettings(dataProvider).SmartMeasureDistanceMode;

        public SmartMeasureVisibility GetSmartMeasureVisibilities() => (SmartMeasureVisibility)WelrivikUtil.GetSimulationSettings(dataProvider).RenderingSettings.SmartMeasureVisibilities;
    }
}
