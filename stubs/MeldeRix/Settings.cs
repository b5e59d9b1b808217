// Stand-in for the vendor kernel's (MeldeRix, MeldeRix.SimulationSettings, MeldeRix.Util) settings: simulation settings and provider with XML (de)serialization, ini parameters, startup/progress info, settings enums and the change tracker; plain data with real behaviour.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using MeldeRix.Streaming.Model;
using MeldeRix.Util;

namespace MeldeRix.SimulationSettings
{
    /// <summary>
    /// The simulation settings in groups, plus the host's own CustomSettings object, which is
    /// (de)serialized by its runtime type and so must be listed in the extra types.
    /// </summary>
    [Serializable]
    [XmlRoot("SimulationSettings")]
    public class SimulationSettings
    {
        private static readonly Dictionary<string, XmlSerializer> serializers = new Dictionary<string, XmlSerializer>();

        public SimulationSettings()
        {
        }

        public SimulationSettings(object customSettings)
        {
            CustomSettings = customSettings;
        }

        public RenderingSettings RenderingSettings { get; set; } = new RenderingSettings();
        public BackplotSettings BackplotSettings { get; set; } = new BackplotSettings();
        public VerifySettings VerifySettings { get; set; } = new VerifySettings();
        public Tolerances Tolerances { get; set; } = new Tolerances();
        public InterpolationSettings InterpolationSettings { get; set; } = new InterpolationSettings();
        public SimulationConditionsType StopConditions { get; set; } = new SimulationConditionsType();
        public SimulationConditionsType AutoBookmarkConditions { get; set; } = new SimulationConditionsType();
        public object CustomSettings { get; set; }

        /// <summary>Writes the settings as XML; the type of CustomSettings is added to the extra types.</summary>
        public void Serialize(TextWriter writer, IEnumerable<Type> extraTypes = null)
        {
            var types = (extraTypes ?? Enumerable.Empty<Type>()).ToList();
            if (CustomSettings != null && !types.Contains(CustomSettings.GetType()))
                types.Add(CustomSettings.GetType());
            GetSerializer(types).Serialize(writer, this);
        }

        public static SimulationSettings Deserialize(TextReader reader, IEnumerable<Type> extraTypes = null)
        {
            return (SimulationSettings)GetSerializer(extraTypes ?? Enumerable.Empty<Type>()).Deserialize(reader);
        }

        /// <summary>One serializer per set of extra types, since XmlSerializer does not cache these itself.</summary>
        private static XmlSerializer GetSerializer(IEnumerable<Type> extraTypes)
        {
            var types = extraTypes.Distinct().ToArray();
            string key = string.Join("|", types.Select(t => t.AssemblyQualifiedName));
            lock (serializers)
            {
                if (!serializers.TryGetValue(key, out var serializer))
                    serializers[key] = serializer = new XmlSerializer(typeof(SimulationSettings), types);
                return serializer;
            }
        }
    }

    /// <summary>How the scene is drawn: visibilities, colours, alphas, line widths.</summary>
    [Serializable]
    public class RenderingSettings
    {
        public ImplicitNullable<UBVSColorGradient> Background { get; set; } = new UBVSColorGradient(UBVSColorGradientType.LeftRightFanInverted, Color.FromArgb(215, 215, 215), Color.White);
        public ImplicitNullable<bool> UseReceivedColors { get; set; } = true;
        public ImplicitNullable<bool> UseDashedLinesForNotCollisionCheckedMoves { get; set; } = false;
        public ImplicitNullable<bool> ShowGnomon { get; set; } = true;
        public ImplicitNullable<bool> ShowCoordinateSystem { get; set; } = true;
        public ImplicitNullable<bool> ShowWireframeGeometries { get; set; } = true;
        public ImplicitNullable<ComponentFocus> autoFocus { get; set; } = ComponentFocus.None;
        public ImplicitNullable<double> LineWidthScale { get; set; } = 1.0;

        public ImplicitNullable<ComponentVisibility> Tool { get; set; } = ComponentVisibility.Shaded;
        public ImplicitNullable<bool> HolderVis { get; set; } = true;
        public ImplicitNullable<bool> ArborVis { get; set; } = true;
        public ImplicitNullable<bool> ShaftVis { get; set; } = true;
        public ImplicitNullable<bool> FluteVis { get; set; } = true;
        public ImplicitNullable<bool> HolderTurningVis { get; set; } = true;
        public ImplicitNullable<bool> InserterVis { get; set; } = true;
        public ImplicitNullable<DrawingColorWrapper> MillingHolderColor { get; set; } = (DrawingColorWrapper)Color.DimGray;
        public ImplicitNullable<DrawingColorWrapper> MillingArborColor { get; set; } = (DrawingColorWrapper)Color.Gray;
        public ImplicitNullable<DrawingColorWrapper> MillingShaftColor { get; set; } = (DrawingColorWrapper)Color.Silver;
        public ImplicitNullable<DrawingColorWrapper> MillingFluteColor { get; set; } = (DrawingColorWrapper)Color.Gold;
        public ImplicitNullable<DrawingColorWrapper> LatheHolderColor { get; set; } = (DrawingColorWrapper)Color.DimGray;
        public ImplicitNullable<DrawingColorWrapper> LatheInserterColor { get; set; } = (DrawingColorWrapper)Color.Gold;
        public ImplicitNullable<double> MillingToolAlpha { get; set; } = 1.0;
        public ImplicitNullable<double> LatheToolAlpha { get; set; } = 1.0;
        public ImplicitNullable<double> MillingTextureReflectivity { get; set; } = 0.5;
        public ImplicitNullable<bool> MillingTextureVis { get; set; } = false;
        public ImplicitNullable<bool> IsToolTextureAvailable { get; set; } = false;

        public ImplicitNullable<ComponentVisibility> ToolvectorVis { get; set; } = ComponentVisibility.Hidden;
        public ImplicitNullable<DrawingColorWrapper> ToolVectorColor { get; set; } = (DrawingColorWrapper)Color.Yellow;
        public ImplicitNullable<double> ToolVectorLength { get; set; } = 1.0;
        public ImplicitNullable<double> toolVectorLineWidth { get; set; } = 1.0;

        public ImplicitNullable<ComponentVisibility> ToolpathVis { get; set; } = ComponentVisibility.Shaded;
        public ImplicitNullable<ComponentVisibility> ToolContactPointVis { get; set; } = ComponentVisibility.Hidden;
        public ImplicitNullable<double> backplotlineWidth { get; set; } = 1.0;
        public ImplicitNullable<double> backplotlineWidthTCP { get; set; } = 1.0;
        public ImplicitNullable<DrawingColorWrapper> RapidMoveColor { get; set; } = (DrawingColorWrapper)Color.Yellow;
        public ImplicitNullable<DrawingColorWrapper> LinearFeedMoveColor { get; set; } = (DrawingColorWrapper)Color.Blue;
        public ImplicitNullable<DrawingColorWrapper> LinearFeedMoveColorTCP { get; set; } = (DrawingColorWrapper)Color.Cyan;
        public ImplicitNullable<DrawingColorWrapper> ClockwiseArcMoveColor { get; set; } = (DrawingColorWrapper)Color.Red;
        public ImplicitNullable<DrawingColorWrapper> CounterClockwiseArcMoveColor { get; set; } = (DrawingColorWrapper)Color.Green;

        public ImplicitNullable<ComponentVisibility> StockVis { get; set; } = ComponentVisibility.Shaded;
        public ImplicitNullable<DrawingColorWrapper> StockColor { get; set; } = (DrawingColorWrapper)Color.LightGray;
        public ImplicitNullable<double> StockAlpha { get; set; } = 1.0;
        public ImplicitNullable<double> StockTextureReflectivity { get; set; } = 0.5;
        public ImplicitNullable<bool> StockTextureVis { get; set; } = false;
        public ImplicitNullable<bool> IsStockTextureAvailable { get; set; } = false;
        public ImplicitNullable<ComponentVisibility> InitialStockVis { get; set; } = ComponentVisibility.Hidden;
        public ImplicitNullable<DrawingColorWrapper> InitialStockColor { get; set; } = (DrawingColorWrapper)Color.LightSteelBlue;
        public ImplicitNullable<double> InitialStockAlpha { get; set; } = 0.3;
        public ImplicitNullable<ComponentVisibility> WorkpieceVis { get; set; } = ComponentVisibility.TRANSPARENT;
        public ImplicitNullable<DrawingColorWrapper> WorkpieceColor { get; set; } = (DrawingColorWrapper)Color.LightGreen;
        public ImplicitNullable<double> WorkpieceAlpha { get; set; } = 0.5;
        public ImplicitNullable<double> WorkpieceTextureReflectivity { get; set; } = 0.5;
        public ImplicitNullable<bool> WorkpieceTextureVis { get; set; } = false;
        public ImplicitNullable<bool> IsWorkpieceTextureAvailable { get; set; } = false;
        public ImplicitNullable<ComponentVisibility> FixtureVis { get; set; } = ComponentVisibility.Shaded;
        public ImplicitNullable<DrawingColorWrapper> FixtureColor { get; set; } = (DrawingColorWrapper)Color.SteelBlue;
        public ImplicitNullable<double> FixtureVisAlpha { get; set; } = 1.0;
        public ImplicitNullable<ComponentVisibility> MachineVis { get; set; } = ComponentVisibility.Shaded;
        public ImplicitNullable<ComponentVisibility> MachineHousingVis { get; set; } = ComponentVisibility.Shaded;
        public ImplicitNullable<double> MachineVisAlpha { get; set; } = 1.0;

        /// <summary>Null until the host defines the display colours.</summary>
        [XmlIgnore]
        public DrawingColorWrapper? SectionPlaneColor { get; set; }
        [XmlIgnore]
        public DrawingColorWrapper? CollisionColor { get; set; }

        /// <summary>XML form of SectionPlaneColor (XmlSerializer support for nullable structs varies).</summary>
        [XmlElement("SectionPlaneColor")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public ImplicitNullable<DrawingColorWrapper> SectionPlaneColorXml
        {
            get { return ImplicitNullable<DrawingColorWrapper>.FromNullable(SectionPlaneColor); }
            set { SectionPlaneColor = value.ToNullable(); }
        }

        [XmlElement("CollisionColor")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public ImplicitNullable<DrawingColorWrapper> CollisionColorXml
        {
            get { return ImplicitNullable<DrawingColorWrapper>.FromNullable(CollisionColor); }
            set { CollisionColor = value.ToNullable(); }
        }

        public ImplicitNullable<StringSettingsWrapper> SmartMeasureFont { get; set; } = new StringSettingsWrapper("Arial");
        public ImplicitNullable<double> SmartMeasureFontSize { get; set; } = 12.0;
        public ImplicitNullable<SmartMeasureVisibility> SmartMeasureVisibilities { get; set; } = SmartMeasureVisibility.None;
    }

    [Serializable]
    public class BackplotSettings
    {
        public ImplicitNullable<bool> advancedToolpathDisplay { get; set; } = false;
        public ImplicitNullable<double> PointThinkness { get; set; } = 3.0;
        public ImplicitNullable<OperationShowMode> showOperation { get; set; } = OperationShowMode.All;
        public ImplicitNullable<ToolpathSegmentSelection> showToolpathSegment { get; set; } = ToolpathSegmentSelection.All;
        public ImplicitNullable<bool> showToolVectors { get; set; } = false;
        public ImplicitNullable<bool> showPoints { get; set; } = false;
        public ImplicitNullable<bool> showRapidMoves { get; set; } = true;
        public ImplicitNullable<bool> showQuickVerify { get; set; } = false;
        public ImplicitNullable<int> numTrace { get; set; } = 0;
        public ImplicitNullable<int> numFollow { get; set; } = 0;
    }

    [Serializable]
    public class VerifySettings
    {
        public WorkpieceRepresentation DataModel { get; set; } = WorkpieceRepresentation.Polycut;
        public ImplicitNullable<int> PrecisionIndex { get; set; } = 2;
        public ImplicitNullable<float> PrecisionFactor { get; set; } = 1f;
        public ImplicitNullable<bool> AllowAutoAdjustPrecision { get; set; } = false;
        public ImplicitNullable<bool> Force5Axis { get; set; } = false;
        public ImplicitNullable<bool> ShowEdges { get; set; } = false;
        public ImplicitNullable<bool> TrueThreadCutting { get; set; } = false;
        public ImplicitNullable<bool> LatheFluteCut { get; set; } = true;
        public ImplicitNullable<bool> LatheFluteCollCheck { get; set; } = false;
        public ImplicitNullable<bool> LatheHolderCut { get; set; } = false;
        public ImplicitNullable<bool> LatheHolderCollCheck { get; set; } = true;
        public ImplicitNullable<bool> TurningFluteCut { get; set; } = true;
        public ImplicitNullable<bool> TurningFluteCollCheck { get; set; } = false;
        public ImplicitNullable<bool> TurningShaftCut { get; set; } = false;
        public ImplicitNullable<bool> TurningShaftCollCheck { get; set; } = true;
        public ImplicitNullable<bool> TurningArborCut { get; set; } = false;
        public ImplicitNullable<bool> TurningArborCollCheck { get; set; } = true;
        public ImplicitNullable<bool> TurningHolderCut { get; set; } = false;
        public ImplicitNullable<bool> TurningHolderCollCheck { get; set; } = true;
    }

    /// <summary>Lengths in the unit of the settings (inches for a new instance).</summary>
    [Serializable]
    public class Tolerances
    {
        public ImplicitNullable<double> CollisionTolerance { get; set; } = 0.001;
        public ImplicitNullable<double> ProximityAlertTolerance { get; set; } = 0.01;
        public ImplicitNullable<double> CuttingTolerance { get; set; } = 0.001;
        public ImplicitNullable<double> HolderCollisionTolerance { get; set; } = 0.001;
        public ImplicitNullable<float> CollisionCheckerToolProfileTolerance { get; set; } = 0.001f;
        public ImplicitNullable<float> CollisionCheckerHolderToolProfileTolerance { get; set; } = 0.001f;
        public ImplicitNullable<float> ToolMeshProfileTolerance { get; set; } = 0.001f;
        public ImplicitNullable<float> ArcInterpolationTolerance { get; set; } = 0.001f;
        public ImplicitNullable<float> InitialStockToleranceReadOnly { get; set; } = 0.001f;
        public ImplicitNullable<float> LatheCutOffTolerance { get; set; } = 0.001f;
    }

    [Serializable]
    public class InterpolationSettings
    {
        public ImplicitNullable<InterpolationType> Type { get; set; } = InterpolationType.None;
        public ImplicitNullable<double> MaxSegmentLength { get; set; } = 0.1;
    }

    /// <summary>Which events stop the simulation (or set a bookmark), with their values.</summary>
    [Serializable]
    public class SimulationConditionsType
    {
        public ImplicitNullable<bool> Enabled { get; set; } = false;
        public ImplicitNullable<bool> OperationChange { get; set; } = false;
        public ImplicitNullable<bool> ToolChange { get; set; } = false;
        public ImplicitNullable<bool> ToolInspection { get; set; } = false;
        public ImplicitNullable<bool> PartHandling { get; set; } = false;
        public ImplicitNullable<bool> Collision { get; set; } = false;
        public ImplicitNullable<bool> ProximityAlert { get; set; } = false;
        public ImplicitNullable<bool> AxisOverrun { get; set; } = false;
        public ImplicitNullable<bool> ToolOrientation { get; set; } = false;
        public ImplicitNullable<bool> MoveBreakpoint { get; set; } = false;
        public ImplicitNullable<bool> CheckChangeXDelta { get; set; } = false;
        public ImplicitNullable<bool> CheckChangeYDelta { get; set; } = false;
        public ImplicitNullable<bool> CheckChangeZDelta { get; set; } = false;
        public ImplicitNullable<bool> CheckChangeXValue { get; set; } = false;
        public ImplicitNullable<bool> CheckChangeYValue { get; set; } = false;
        public ImplicitNullable<bool> CheckChangeZValue { get; set; } = false;
        public ImplicitNullable<bool> XValueExactMatchOnly { get; set; } = true;
        public ImplicitNullable<bool> YValueExactMatchOnly { get; set; } = true;
        public ImplicitNullable<bool> ZValueExactMatchOnly { get; set; } = true;
        public ImplicitNullable<double> ChangeXValue { get; set; } = 0.0;
        public ImplicitNullable<double> ChangeYValue { get; set; } = 0.0;
        public ImplicitNullable<double> ChangeZValue { get; set; } = 0.0;
        public ImplicitNullable<bool> CheckOpNoValue { get; set; } = false;
        public string OpNoValue { get; set; } = string.Empty;
        public ImplicitNullable<bool> CheckToolNoValue { get; set; } = false;
        public ImplicitNullable<int> ToolNoValue { get; set; } = 0;
        public ImplicitNullable<bool> ChangeStep { get; set; } = false;
        public ImplicitNullable<int> ChangeStepOneBasedValue { get; set; } = 1;
    }

    /// <summary>Builds default settings for a unit and converts the unit-dependent values.</summary>
    public interface ISimulationSettingsProviderHelper
    {
        SimulationSettings CreateDefaults(Unit unit);
        void UpdateUnits(SimulationSettings settings, Unit unit);
    }

    /// <summary>
    /// Holds the current settings and tells listeners about changes. Serialize and Deserialize use
    /// XML and know the types listed in ExtraTypes (for CustomSettings).
    /// </summary>
    public class SimulationSettingsProvider
    {
        public SimulationSettingsProvider(Unit units)
        {
            Units = units;
        }

        public Unit Units { get; }
        public SimulationSettings Instance { get; set; }
        public ISimulationSettingsProviderHelper Helper { get; set; }
        public List<Type> ExtraTypes { get; } = new List<Type>();

        public event EventHandler SimulationSettingsChanged;
        public event EventHandler RedrawRequired;
        public event EventHandler MachineColorsUpdateRequired;
        public event EventHandler ToolpathSettingsChanged;
        public event EventHandler<SettingsCategoryEventArgs> SimulationResetRequired;
        public event EventHandler<SettingsCategoryEventArgs> SimulationReinstantiationRequired;

        public void FireSimulationSettingsChanged(EventArgs args) => SimulationSettingsChanged?.Invoke(this, args ?? EventArgs.Empty);
        public void FireRedrawRequired() => RedrawRequired?.Invoke(this, EventArgs.Empty);
        public void FireMachineColorsUpdateRequired() => MachineColorsUpdateRequired?.Invoke(this, EventArgs.Empty);
        public void FireToolpathSettingsChanged() => ToolpathSettingsChanged?.Invoke(this, EventArgs.Empty);
        public void FireSimulationResetRequired(SettingsCategoryFlags categories) => SimulationResetRequired?.Invoke(this, new SettingsCategoryEventArgs(categories));
        public void FireSimulationReinstantiationRequired(SettingsCategoryFlags categories) => SimulationReinstantiationRequired?.Invoke(this, new SettingsCategoryEventArgs(categories));

        public void Serialize(TextWriter writer) => Serialize(writer, Instance);

        public void Serialize(TextWriter writer, SimulationSettings settings) => settings.Serialize(writer, ExtraTypes);

        /// <summary>
        /// Replaces Instance with the settings read from the reader, converted to Units. Custom
        /// settings missing from the XML come from the helper's defaults.
        /// </summary>
        public void Deserialize(TextReader reader)
        {
            var settings = SimulationSettings.Deserialize(reader, ExtraTypes);
            if (Helper != null)
            {
                if (settings.CustomSettings == null)
                    settings.CustomSettings = Helper.CreateDefaults(Units).CustomSettings;
                Helper.UpdateUnits(settings, Units);
            }
            Instance = settings;
        }

        /// <summary>Resets the settings to the defaults, keeping the Instance object itself.</summary>
        public void ToDefaults()
        {
            var defaults = Helper != null ? Helper.CreateDefaults(Units) : new SimulationSettings(Instance?.CustomSettings);
            if (Instance == null)
            {
                Instance = defaults;
            }
            else
            {
                Instance.RenderingSettings = defaults.RenderingSettings;
                Instance.BackplotSettings = defaults.BackplotSettings;
                Instance.VerifySettings = defaults.VerifySettings;
                Instance.Tolerances = defaults.Tolerances;
                Instance.InterpolationSettings = defaults.InterpolationSettings;
                Instance.StopConditions = defaults.StopConditions;
                Instance.AutoBookmarkConditions = defaults.AutoBookmarkConditions;
                Instance.CustomSettings = defaults.CustomSettings;
            }
            FireSimulationSettingsChanged(EventArgs.Empty);
        }
    }
}

namespace MeldeRix
{
    /// <summary>Categories of settings, telling which simulations must be reset or rebuilt.</summary>
    [Flags]
    public enum SettingsCategoryFlags
    {
        None = 0,
        BACKPLOT = 1 << 0,
        VERIFICATION = 1 << 1,
        MANUAL = 1 << 2,
        Settings = 1 << 3,
        Tolerances = 1 << 4,
        Cutting = 1 << 5,
        SimulationModel = 1 << 6,
    }

    public class SettingsCategoryEventArgs : EventArgs
    {
        public SettingsCategoryEventArgs(SettingsCategoryFlags categories)
        {
            Categories = categories;
        }

        public SettingsCategoryFlags Categories { get; }
    }

    /// <summary>Settings the host passes with the stream.</summary>
    [Serializable]
    public class ExternalSettings
    {
        public bool TrueThreadMode { get; set; }
        public bool AdvancedToolPathDisplay { get; set; }
    }

    /// <summary>Colours the host defines for the section plane and collisions.</summary>
    [Serializable]
    public class DisplayColors
    {
        public Color sectionPlaneColor;
        public Color collisionColor;
    }

    public enum ColorGradientType
    {
        Solid,
        TopBottom,
        LeftRight,
        LeftRightFan,
        LeftRightFanInverted,
    }

    /// <summary>A background colour gradient as the host sends it.</summary>
    [Serializable]
    public class ColorGradient
    {
        public ColorGradient()
        {
        }

        public ColorGradient(ColorGradientType gradientType, Color startColor, Color endColor)
        {
            GradientType = gradientType;
            StartColor = startColor;
            EndColor = endColor;
        }

        public ColorGradientType GradientType { get; set; }
        public Color StartColor { get; set; }
        public Color EndColor { get; set; }
    }

    /// <summary>Visibility of a scene component; the upper-case names are the same values.</summary>
    public enum ComponentVisibility
    {
        Hidden = 0,
        HIDDEN = Hidden,
        TRANSPARENT = 1,
        ShownNoMesh = TRANSPARENT,
        Shaded = 2,
        COLORED = Shaded,
        ShownWithMesh = Shaded,
    }

    /// <summary>
    /// What the view follows: nothing, the tool (leader) or the stock (follower).
    /// </summary>
    public enum ComponentFocus
    {
        None,
        Tool,
        Stock,
    }

    public enum OperationShowMode
    {
        All,
    }

    public enum ToolpathSegmentSelection
    {
        All,
    }

    [Flags]
    public enum SmartMeasureVisibility
    {
        None = 0,
    }

    [Flags]
    public enum WorkpieceMeshType
    {
        CompareMesh = 1 << 0,
        MasterModel = 1 << 1,
        ScreenModel = 1 << 2,
    }

    public enum WorkpieceRepresentation
    {
        Polycut,
        Dexel,
        Dexelblock,
        Polyhedron,
        Volume,
        HFIELD,
    }

    public enum RegulatorModeType
    {
        Monitoring,
        Machine,
        Hardware,
    }

    public enum InterpolationType
    {
        None,
        LinearSpence,
    }

    public enum WorkpieceDrawMode
    {
        Init,
        Operation,
        ToolNumber,
        StockCompare,
    }

    public enum VerifierSelectionMode
    {
        None,
        Pick,
    }

    /// <summary>The kind of simulation; Machine and MachineSimulation are the same value.</summary>
    public enum SimulationType
    {
        None,
        Backplot,
        Verify,
        MachineSimulation,
        Machine = MachineSimulation,
        JogMachine,
        Solid,
        MaterialRemoval,
        Collision,
        MachineAxisSimulation,
        MachineDynamicSimulation,
    }

    /// <summary>The simulation tabs the host allows.</summary>
    [Flags]
    public enum SimulationTypes
    {
        None = 0,
        Backplot = 1 << 0,
        Mcsim = 1 << 1,
        Excplsim = 1 << 2,
    }

    /// <summary>Stock colours by key (operation, tool number or deviation), in the order added.</summary>
    [Serializable]
    public class SimStreamColorScheme
    {
        public SimStreamColorScheme(WorkpieceDrawMode drawMode)
        {
            DrawMode = drawMode;
        }

        public WorkpieceDrawMode DrawMode { get; }
        public List<Tuple<float, Color>> Colors { get; } = new List<Tuple<float, Color>>();
        public Color CollisionColor { get; set; }

        public void Add(float key, Color color) => Colors.Add(Tuple.Create(key, color));
    }

    /// <summary>How one element of a tool (flute, shaft, arbor, holder) acts in verification.</summary>
    [Serializable]
    public struct VerifierToolElementBehavior
    {
        public VerifierToolElementBehavior(bool removesMaterial, bool checksCollision, bool contactIsCutting, bool simulateHoles = false, bool isHolder = false, bool checksProximity = false)
            : this()
        {
            RemovesMaterial = removesMaterial;
            ChecksCollision = checksCollision;
            ContactIsCutting = contactIsCutting;
            SimulateHoles = simulateHoles;
            IsHolder = isHolder;
            ChecksProximity = checksProximity;
            AddMaterial = false;
        }

        public bool RemovesMaterial { get; set; }
        public bool ChecksCollision { get; set; }
        public bool ContactIsCutting { get; set; }
        public bool SimulateHoles { get; set; }
        public bool IsHolder { get; set; }
        public bool ChecksProximity { get; set; }
        public bool AddMaterial { get; set; }
    }

    [Serializable]
    public struct VerifierToolBehavior
    {
        public VerifierToolElementBehavior Flute { get; set; }
        public VerifierToolElementBehavior Shaft { get; set; }
        public VerifierToolElementBehavior Arbor { get; set; }
        public VerifierToolElementBehavior Holder { get; set; }
    }

    /// <summary>Stop or bookmark conditions as the engine checks them: a mask plus the values.</summary>
    [Serializable]
    public class EnrichedSimulationConditions
    {
        public SimulationConditions Conditions { get; set; }
        public List<Range<int>> OperationNumbers { get; set; }
        public int ToolNumber { get; set; }
        public int StepNumber { get; set; }
        public double XValue { get; set; }
        public double YValue { get; set; }
        public double ZValue { get; set; }

        /// <summary>
        /// The conditions asked for here that the step met (none without a position): the step's
        /// warnings and the values, with the bits WelrivikSimStreamParameterAdapter gives them.
        /// Entering an operation: its number in OperationNumbers (0x1000), or its tool ToolNumber
        /// after another tool (0x2000). A done move: the one-based step StepNumber (0x800), and a
        /// move that ends on X/Y/ZValue (0x100 << axis) or reaches or crosses it (0x8000 << axis).
        /// </summary>
        public SimulationConditions CheckStep(SimulationPosition position, Simulations.SimulationStepResult stepResult)
        {
            if (position == null || stepResult == null)
                return SimulationConditions.None;
            var met = stepResult.Conditions | (stepResult.IsInCollision ? SimulationConditions.WarnCollision : SimulationConditions.None);
            var operations = position.Operations;
            var previous = stepResult.PreviousPosition;
            if (previous == null || previous.OperationIndex != position.OperationIndex)
            {
                var operation = operations[position.OperationIndex];
                var number = operation.OperationInfo.OperationNo;
                if (OperationNumbers != null && OperationNumbers.Any(x => x.Minimum <= number && number <= x.Maximum))
                    met |= (SimulationConditions)0x1000;
                var tool = Simulations.Simulation.ToolNumber(operation);
                if (tool == ToolNumber && (previous == null || Simulations.Simulation.ToolNumber(operations[previous.OperationIndex]) != tool))
                    met |= (SimulationConditions)0x2000;
            }
            if (position.InterpolationFactor == 1)
            {
                if (position.Index + 1 == StepNumber)
                    met |= (SimulationConditions)0x800;
                float?[] from = EndPoint(operations, position.Index - 1), to = EndPoint(operations, position.Index);
                var values = new[] { (float)XValue, (float)YValue, (float)ZValue };
                for (int axis = 0; axis < 3; ++axis)
                {
                    if (to[axis] == null || from[axis] == values[axis])
                        continue;
                    if (to[axis] == values[axis])
                        met |= (SimulationConditions)((0x100L | 0x8000L) << axis);
                    else if ((from[axis] - values[axis]) * (to[axis] - values[axis]) < 0)
                        met |= (SimulationConditions)(0x8000L << axis);
                }
            }
            return met & Conditions;
        }

        /// <summary>
        /// X, Y and Z where the move at index ends: a verify move's tool position, a machine move's
        /// last X, Y and Z axis values.
        /// </summary>
        private static float?[] EndPoint(IOperationList<IOperation<IMove>, IMove> operations, int index)
        {
            var (operation, move) = index < 0 ? (-1, -1) : operations.GetOperationAndMoveIndex(index);
            switch (operation < 0 ? null : operations[operation][move])
            {
                case VerifyMove verify when verify.MoveData.HasValue && verify.MoveData.Value.CNCData != null:
                    var position = verify.MoveData.Value.CNCData.Position;
                    return new float?[] { position.X, position.Y, position.Z };
                case MachineMove machine when machine.Segments.Count > 0:
                    return new[] { "X", "Y", "Z" }.Select(axis => machine.Segments.Last().AxisValues.FirstOrDefault(x => x.Name == axis)?.Value).ToArray();
                default:
                    return new float?[3];
            }
        }
    }

    /// <summary>A measured point label.</summary>
    [Serializable]
    public class MeasurementPoint
    {
        public Vectorf Vert { get; set; }
        public int ToolID { get; set; } = -1;
        public float MoveID { get; set; }
        public bool Colliding { get; set; }
        public bool DeviationValid { get; set; }
        public float Devi { get; set; }
    }

    /// <summary>A measured distance label between two points.</summary>
    [Serializable]
    public class MeasurementDistance
    {
        public Vectorf PointA { get; set; }
        public Vectorf PointB { get; set; }
    }

    /// <summary>Startup data the host sends with StartSession; hosts derive their own info from it.</summary>
    [Serializable]
    public class UbvsStartupInfo
    {
        public bool IOFFlavour;
        public bool clearCachedOperations;
    }

    /// <summary>
    /// Switches read from UBVS.ini in the current folder (key=value lines; blank lines, lines
    /// starting with ';' or '#' and [section] lines are skipped). Keys not in the file keep their
    /// defaults.
    /// </summary>
    public static class UbvsIniParams
    {
        public const string FileName = "UBVS.ini";

        static UbvsIniParams()
        {
            Reload();
        }

        public static bool AllowProcessing { get; set; }
        public static bool DisableToolpathCache { get; set; }
        public static bool DisableCNCSim { get; set; }
        public static int ForceDataModel { get; set; }
        public static float StockPrecisionFactor { get; set; }
        public static int MSimBetweenMovesChecking { get; set; }
        public static bool SimulateHolesInTool { get; set; }
        public static bool StockSpindleModeAutoSelect { get; set; }
        public static bool QualityDrawBackgroundEnabled { get; set; }
        public static bool QualityDrawOnZoomEnabled { get; set; }
        public static bool ShowCollTolWarning { get; set; }
        public static bool MoveCommandsContainer { get; set; }
        public static bool RealArcCutting_Enabled { get; set; }
        public static bool GpuOnly { get; set; }
        public static int AutoFlushPercent { get; set; }
        public static double TimeBasedFPS { get; set; }
        public static double MinSpeedMovesPerSecond { get; set; }
        public static double MaxSpeedMovesPerSecond { get; set; }
        public static double MinSpeedTriangulationRate { get; set; }
        public static double MaxSpeedTriangulationRate { get; set; }
        public static bool EnableSyncViewFromWelrivik { get; set; }
        public static bool EnableSyncViewToWelrivik { get; set; }
        public static bool JobSetupEnabled { get; set; }
        public static bool BuildDebugPresentations { get; set; }
        public static bool ATFLogEnabled { get; set; }
        public static bool RunFFinATF { get; set; }
        public static bool ShowDebugUi { get; set; }
        public static bool LogDebugWin { get; set; }
        public static string OpenGlVersion { get; set; }
        public static bool DrawInPickingMode { get; set; }
        public static bool HideWinFormsHost { get; set; }
        public static bool OglAutoInvalidate { get; set; }
        public static bool OglShowFPS { get; set; }
        public static bool OglDisableAntiAliasing { get; set; }
        public static bool DumpPickingImages { get; set; }

        public static void ToDefault()
        {
            AllowProcessing = true;
            DisableToolpathCache = false;
            DisableCNCSim = false;
            ForceDataModel = 0;
            StockPrecisionFactor = 1f;
            MSimBetweenMovesChecking = -1;
            SimulateHolesInTool = false;
            StockSpindleModeAutoSelect = false;
            QualityDrawBackgroundEnabled = true;
            QualityDrawOnZoomEnabled = true;
            ShowCollTolWarning = true;
            MoveCommandsContainer = true;
            RealArcCutting_Enabled = true;
            GpuOnly = false;
            AutoFlushPercent = 10;
            TimeBasedFPS = 30;
            MinSpeedMovesPerSecond = 1;
            MaxSpeedMovesPerSecond = 2000;
            MinSpeedTriangulationRate = 5;
            MaxSpeedTriangulationRate = 30;
            EnableSyncViewFromWelrivik = true;
            EnableSyncViewToWelrivik = true;
            JobSetupEnabled = false;
            BuildDebugPresentations = false;
            ATFLogEnabled = true;
            RunFFinATF = false;
            ShowDebugUi = false;
            LogDebugWin = false;
            OpenGlVersion = string.Empty;
            DrawInPickingMode = false;
            HideWinFormsHost = false;
            OglAutoInvalidate = false;
            OglShowFPS = false;
            OglDisableAntiAliasing = false;
            DumpPickingImages = false;
        }

        /// <summary>Back to the defaults, then the values from UBVS.ini in the current folder.</summary>
        public static void Reload()
        {
            ToDefault();
            IniText.Apply(typeof(UbvsIniParams), Path.Combine(Environment.CurrentDirectory, FileName));
        }

        /// <summary>The parameters as ini text, one key=value line each.</summary>
        public static new string ToString() => IniText.Format(typeof(UbvsIniParams));
    }

    /// <summary>Reads and writes the public static properties of a class as key=value lines.</summary>
    internal static class IniText
    {
        private static IEnumerable<PropertyInfo> Parameters(Type type) =>
            type.GetProperties(BindingFlags.Public | BindingFlags.Static).Where(p => p.CanRead && p.CanWrite);

        public static void Apply(Type type, string path)
        {
            if (!File.Exists(path))
                return;
            var parameters = Parameters(type).ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
            foreach (var rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                int eq = line.IndexOf('=');
                if (line.Length == 0 || line[0] == ';' || line[0] == '#' || line[0] == '[' || eq <= 0)
                    continue;
                if (!parameters.TryGetValue(line.Substring(0, eq).Trim(), out var parameter))
                    continue;
                string text = line.Substring(eq + 1).Trim();
                try
                {
                    parameter.SetValue(null, Parse(text, parameter.PropertyType));
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is ArgumentException)
                {
                    DebugWin.WriteLine(string.Format("{0}: bad value '{1}' for {2}", path, text, parameter.Name));
                }
            }
        }

        public static string Format(Type type)
        {
            var lines = Parameters(type).Select(p => p.Name + "=" + Convert.ToString(p.GetValue(null), CultureInfo.InvariantCulture));
            return string.Join(Environment.NewLine, lines);
        }

        private static object Parse(string text, Type type)
        {
            if (type == typeof(string))
                return text;
            if (type == typeof(bool))
                return text == "1" || (text != "0" && bool.Parse(text));
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}

namespace MeldeRix.Measure.Tool
{
    public enum DistanceModes
    {
        None,
    }
}

namespace MeldeRix.Util
{
    public enum UBVSColorGradientType
    {
        Solid,
        TopBottom,
        LeftRight,
        LeftRightFan,
        LeftRightFanInverted,
    }

    /// <summary>The viewer's background gradient.</summary>
    [Serializable]
    public struct UBVSColorGradient : IEquatable<UBVSColorGradient>
    {
        public UBVSColorGradient(UBVSColorGradientType type, DrawingColorWrapper start, DrawingColorWrapper end)
        {
            GradientType = type;
            StartColor = start;
            EndColor = end;
        }

        public UBVSColorGradientType GradientType { get; set; }
        public DrawingColorWrapper StartColor { get; set; }
        public DrawingColorWrapper EndColor { get; set; }

        /// <summary>The gradient type of the same name.</summary>
        public static UBVSColorGradientType CastColorGradientToUBVS(ColorGradientType type) => (UBVSColorGradientType)Enum.Parse(typeof(UBVSColorGradientType), type.ToString());

        public bool Equals(UBVSColorGradient other) => GradientType == other.GradientType && StartColor.Equals(other.StartColor) && EndColor.Equals(other.EndColor);
        public override bool Equals(object obj) => obj is UBVSColorGradient other && Equals(other);
        public override int GetHashCode() => (int)GradientType ^ StartColor.GetHashCode() ^ (EndColor.GetHashCode() * 397);
    }

    /// <summary>A string as a value type, so it can be an ImplicitNullable setting; XML is the text.</summary>
    [Serializable]
    public struct StringSettingsWrapper : IXmlSerializable, IEquatable<StringSettingsWrapper>
    {
        private string value;

        public StringSettingsWrapper(string value)
        {
            this.value = value;
        }

        public string Value => value ?? string.Empty;

        public static implicit operator string(StringSettingsWrapper wrapper) => wrapper.Value;
        public static implicit operator StringSettingsWrapper(string value) => new StringSettingsWrapper(value);

        public XmlSchema GetSchema() => null;
        public void ReadXml(XmlReader reader) => value = reader.ReadElementContentAsString();
        public void WriteXml(XmlWriter writer) => writer.WriteString(Value);

        public bool Equals(StringSettingsWrapper other) => Value == other.Value;
        public override bool Equals(object obj) => obj is StringSettingsWrapper other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value;
    }

    /// <summary>Fields and properties with this attribute are left out by the ObjectChangeTracker.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ObjectChangeTrackerIgnoreAttribute : Attribute
    {
    }

    /// <summary>
    /// Tracks changes of an object graph (all fields, deeply, except those marked
    /// ObjectChangeTrackerIgnore) against a baseline taken at construction or Commit. Restore puts
    /// the baseline back into the same objects. Changes made by others while tracking is stopped
    /// are taken into the baseline when tracking starts again, so they are not seen as changes.
    /// </summary>
    public class ObjectChangeTracker
    {
        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        private readonly object target;
        private object baseline;
        private object stoppedState;

        public ObjectChangeTracker(object target)
        {
            this.target = target ?? throw new ArgumentNullException(nameof(target));
            baseline = Clone(target);
        }

        public bool IsTracking => stoppedState == null;

        public void StopTracking()
        {
            if (stoppedState == null)
                stoppedState = Clone(target);
        }

        public void StartTracking()
        {
            TakeOverForeignChanges();
            stoppedState = null;
        }

        public bool HasChanged() => !DeepEquals(baseline, stoppedState ?? target, new HashSet<Tuple<object, object>>(PairComparer.Instance));

        public void Restore()
        {
            TakeOverForeignChanges();
            CopyInto(target, Clone(baseline));
            if (stoppedState != null)
                stoppedState = Clone(target);
        }

        public void Commit()
        {
            TakeOverForeignChanges();
            baseline = Clone(target);
            if (stoppedState != null)
                stoppedState = Clone(target);
        }

        private void TakeOverForeignChanges()
        {
            if (stoppedState == null)
                return;
            Merge(baseline, stoppedState, target);
            stoppedState = Clone(target);
        }

        private static bool IsValue(Type type) => type.IsValueType || type == typeof(string) || typeof(Delegate).IsAssignableFrom(type) || typeof(Type).IsAssignableFrom(type);

        private static FieldInfo[] TrackedFields(Type type)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(type, out var cached))
                    return cached;
                var fields = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.IsDefined(typeof(ObjectChangeTrackerIgnoreAttribute), true) || typeof(Delegate).IsAssignableFrom(field.FieldType))
                            continue;
                        // Auto-properties carry the attribute on the property, not on the backing field.
                        if (field.Name.StartsWith("<") && field.Name.Contains(">k__BackingField"))
                        {
                            var property = t.GetProperty(field.Name.Substring(1, field.Name.IndexOf('>') - 1), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                            if (property != null && property.IsDefined(typeof(ObjectChangeTrackerIgnoreAttribute), true))
                                continue;
                        }
                        fields.Add(field);
                    }
                }
                return fieldCache[type] = fields.ToArray();
            }
        }

        private static object Clone(object source) => Clone(source, new Dictionary<object, object>(ReferenceComparer.Instance));

        private static object Clone(object source, Dictionary<object, object> clones)
        {
            if (source == null || IsValue(source.GetType()))
                return source;
            if (clones.TryGetValue(source, out var existing))
                return existing;
            if (source is Array array)
            {
                var copy = (Array)array.Clone();
                clones[source] = copy;
                if (array.Rank == 1 && !IsValue(array.GetType().GetElementType()))
                {
                    for (int i = 0; i < array.Length; ++i)
                        copy.SetValue(Clone(array.GetValue(i), clones), i);
                }
                return copy;
            }
            var clone = FormatterServices.GetUninitializedObject(source.GetType());
            clones[source] = clone;
            for (var t = source.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    field.SetValue(clone, Clone(field.GetValue(source), clones));
            }
            return clone;
        }

        private static bool DeepEquals(object a, object b, HashSet<Tuple<object, object>> visited)
        {
            if (ReferenceEquals(a, b))
                return true;
            if (a == null || b == null || a.GetType() != b.GetType())
                return false;
            if (IsValue(a.GetType()))
                return a.Equals(b);
            if (!visited.Add(Tuple.Create(a, b)))
                return true;
            if (a is Array arrayA)
            {
                var arrayB = (Array)b;
                if (arrayA.Length != arrayB.Length)
                    return false;
                var itemsA = arrayA.Cast<object>().ToArray();
                var itemsB = arrayB.Cast<object>().ToArray();
                for (int i = 0; i < itemsA.Length; ++i)
                {
                    if (!DeepEquals(itemsA[i], itemsB[i], visited))
                        return false;
                }
                return true;
            }
            return TrackedFields(a.GetType()).All(f => DeepEquals(f.GetValue(a), f.GetValue(b), visited));
        }

        private static bool IsNested(object a, object b) => a != null && b != null && a.GetType() == b.GetType() && !IsValue(a.GetType()) && !(a is Array);

        /// <summary>Copies the tracked fields of source into target, descending into nested objects in place.</summary>
        private static void CopyInto(object target, object source)
        {
            foreach (var field in TrackedFields(target.GetType()))
            {
                object sourceValue = field.GetValue(source);
                object targetValue = field.GetValue(target);
                if (IsNested(targetValue, sourceValue))
                    CopyInto(targetValue, sourceValue);
                else
                    field.SetValue(target, sourceValue);
            }
        }

        /// <summary>Puts into baseline every tracked value that differs between before and after.</summary>
        private static void Merge(object baseline, object before, object after)
        {
            foreach (var field in TrackedFields(after.GetType()))
            {
                object beforeValue = field.GetValue(before);
                object afterValue = field.GetValue(after);
                if (DeepEquals(beforeValue, afterValue, new HashSet<Tuple<object, object>>(PairComparer.Instance)))
                    continue;
                object baselineValue = field.GetValue(baseline);
                if (IsNested(baselineValue, beforeValue) && IsNested(beforeValue, afterValue))
                    Merge(baselineValue, beforeValue, afterValue);
                else
                    field.SetValue(baseline, Clone(afterValue));
            }
        }

        private class PairComparer : IEqualityComparer<Tuple<object, object>>
        {
            public static readonly PairComparer Instance = new PairComparer();

            public bool Equals(Tuple<object, object> x, Tuple<object, object> y) => ReferenceEquals(x.Item1, y.Item1) && ReferenceEquals(x.Item2, y.Item2);
            public int GetHashCode(Tuple<object, object> pair) => ReferenceComparer.Instance.GetHashCode(pair.Item1) ^ (ReferenceComparer.Instance.GetHashCode(pair.Item2) * 397);
        }

        private class ReferenceComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();

            public new bool Equals(object x, object y) => ReferenceEquals(x, y);
            public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }
}
