/*
 * Backs the options dialog: each bindable property reads from or writes into the settings objects
 * held by the base class, raises its own change notification, and then asks settingsProvider to
 * redraw, refresh toolpaths, push machine colours, or reinstantiate or reset the simulation,
 * depending on what the value affects. Settings that change how a simulation is built first ask
 * MainViewModel which simulations would need a reset; when it reports some, the value is applied
 * only after the user confirms. Edits take effect as soon as they are set. OK runs the overridden
 * RequestClose, which offers to save changed defaults and commits versionizedSettings. Cancel
 * restores versionizedSettings and fires the change events again so listeners pick up the restored
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MeldeRix;
using UBVS;
using UBVS.Model;
using UBVS.WpfUtils;
using System.Collections;
using System.ComponentModel;
using MeldeRix.Util;
using System.Resources;
using UbvsResources;
using VELDEREL.Model;
using static UbvsResources.Dialogs;

namespace UBVS.ViewModels
{
    public class OptionsViewModel : SettingsViewModelBase
    {
        /// <summary>
        /// The gradient command accepts a UBVSColorGradientType parameter and routes it through the
        /// BackgroundGradient setter, so storing, notifying and redrawing happen in one place. Any
        /// other parameter type, including null, is ignored.
        /// </summary>
        public OptionsViewModel(IMainViewModel mainViewModel, DataProvider dataProvider) : base(mainViewModel, dataProvider)
        {
            BackgroundGradientCommand = new DelegateCommand(delegate (object o)
            {
                if (o is UBVSColorGradientType)
                {
                    UBVSColorGradientType gradientType = (UBVSColorGradientType)o;
                    BackgroundGradient = gradientType;
                }
            }
            );
        }

        #region OK
        /// <summary>
        /// Created on the first read of OkCommand and reused afterwards, so every binding gets the
        /// same command instance; the Cancel, engine and not-supported commands below are built the
        /// same way.
        /// </summary>
        DelegateCommand _OkCommand;
        public ICommand OkCommand
        {
            get
            {
                if (_OkCommand == null)
                {
                    _OkCommand = new DelegateCommand(ApplyOk);
                }
                return _OkCommand;
            }
        }

        /// <summary>
        /// OK does no work of its own: the overridden RequestClose below decides whether changed
        /// defaults are saved and committed, and whether the dialog actually closes.
        /// </summary>
        private void ApplyOk(object parameter)
        {
            RequestClose();
        }
        #endregion

        #region Cancel
        DelegateCommand _CancelCommand;
        public ICommand CancelCommand
        {
            get
            {
                if (_CancelCommand == null)
                {
                    _CancelCommand = new DelegateCommand(ApplyCancel);
                }
                return _CancelCommand;
            }
        }

        private void ApplyCancel(object parameter)
        {
            // The order matters. Values are restored first, then the colour scheme, toolpath and
            // redraw events fire so listeners read the restored values, and only then is
            // RequestClose called. That is the override below, so its change check runs against
            // the restored settings.
            ExecuteAction(delegate ()
            {
                // resets settings to the state right before the dialog was opened
                versionizedSettings.Restore();

                // apply color scheme
                settingsProvider.FireSimulationSettingsChanged(new UbvsSimulationSettingsChangedEventArgs() { ColorSchemeUpdateRequired = true });
                // apply toolpath settings
                settingsProvider.FireToolpathSettingsChanged();
                // redraw
                settingsProvider.FireRedrawRequired();


                RequestClose();
            });
        }

        #endregion Cancel

        #region BackPlotSettings
        /// <summary>
        /// The getter reads the stored count's int value for the binding. A redraw follows
        /// because the visible segment count changes.
        /// </summary>
        public int SegmentFollow
        {
            get { return settings.BackplotSettings.numFollow; }
            set
            {
                settings.BackplotSettings.numFollow = value;
                OnPropertyChanged("SegmentFollow");
                this.settingsProvider.FireRedrawRequired();
            }
        }

        /// <summary>
        /// Same pattern as SegmentFollow for the trace count: store into BackplotSettings, notify,
        /// then redraw.
        /// </summary>
        public int SegmentTrace
        {
            get { return settings.BackplotSettings.numTrace; }
            set
            {
                settings.BackplotSettings.numTrace = value;
                OnPropertyChanged("SegmentTrace");
                this.settingsProvider.FireRedrawRequired();
            }
        }
        #endregion


        #region Tolerance
        /// <summary>
        /// One value is written into three tolerances (collision, cutting and holder collision),
        /// but the getter reflects only CollisionTolerance. A cutting or holder tolerance set
        /// elsewhere is overwritten on the next set here.
        /// </summary>
        public float CollisionTolerance
        {
            get { return (float)settings.Tolerances.CollisionTolerance; }
            set
            {
                // Cutting is the category passed both to the reset query and to the
                // reinstantiation request, so the two calls describe the same change.
                var changeFlags = SettingsCategoryFlags.Cutting;

                // ValidateProperty checks the new value with ValidateCollisionTolerance. When it
                // returns false, nothing below runs and all three stored tolerances keep their old
                // values.
                if (ValidateProperty(WindowService, "CollisionTolerance", ValidateCollisionTolerance, value))
                {
                    // A result with no value means no simulation needs a reset, and the new value
                    // is applied without asking. Otherwise the count is formatted into the
                    // confirmation text and the user must choose OK.
                    var simulationsToReset = MainViewModel.GetSimulationsThatRequireReset(changeFlags);
                    if (!simulationsToReset.HasValue || WindowService.ShowConfirmation(String.Format(DialogSimulationReset_Message, simulationsToReset.Value), DialogSimulationResetCollisionToleranceChange_Title, MessageBoxButton.OKCancel) == true)
                    {
                        // Reached only when validation passed and the reset was accepted or not
                        // needed. If the user cancels the confirmation, the setter returns without
                        // storing anything or raising a notification.
                        settings.Tolerances.CollisionTolerance = value;
                        settings.Tolerances.CuttingTolerance = value;
                        settings.Tolerances.HolderCollisionTolerance = value;

                        // A tolerance change asks for the simulation to be reinstantiated, while
                        // the engine switch further down asks for a reset.
                        settingsProvider.FireSimulationReinstantiationRequired(changeFlags);
                        OnPropertyChanged("CollisionTolerance");
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the tolerance is acceptable. Otherwise it returns a message with the
        /// value and the operation number of the first operation whose tool fails
        /// ToolUtils.ValidateToolForCollisionChecker, tested against the current
        /// CollisionCheckerToolProfileTolerance. An empty operation list, or one where no operation
        /// has a tool, passes. The value arrives boxed and is cast to float for the check.
        /// </summary>
        string ValidateCollisionTolerance(object value)
        {

            // Operations come from VerifyOperations unless IOFFlavour is set; in that case
            // IOFData.Operations is scanned with the same test and the same message.
            if (!dataProvider.IOFFlavour)
            {
                for (int idxBatch = 0; idxBatch < dataProvider.VerifyOperations.Count; ++idxBatch)
                {
                    var verifyOp = dataProvider.VerifyOperations[idxBatch];
                    // Operations without a tool are skipped, and Tool.Value is read only after
                    // that null check.
                    if (verifyOp.Tool != null)
                    {
                        if (!ToolUtils.ValidateToolForCollisionChecker(verifyOp.Tool.Value, settings.Tolerances.CollisionCheckerToolProfileTolerance, (float)value))
                        {
                            return String.Format(ErrorCollisionToleranceGreaterThanToolRadius_Message, value,verifyOp.OperationInfo.OperationNo);
                        }
                    }
                }
            }
            else
            {
                var ops = dataProvider.IOFData.Operations;
                for (int idxBatch = 0; idxBatch < ops.Count; ++idxBatch)
                {
                    var machineOp = ops[idxBatch];
                    if (machineOp.Tool != null)
                    {
                        if (!ToolUtils.ValidateToolForCollisionChecker(machineOp.Tool.Value, settings.Tolerances.CollisionCheckerToolProfileTolerance, (float)value))
                        {
                            return String.Format(ErrorCollisionToleranceGreaterThanToolRadius_Message, value, machineOp.OperationInfo.OperationNo);
                        }
                    }
                }
            }

            // Reached only when no operation's tool failed, which ValidateProperty treats as a
            // valid value.
            return null;
        }



        /// <summary>
        /// Uses the same reset confirmation as CollisionTolerance, including its dialog title, but
        /// has no validation step. Only ProximityAlertTolerance is stored.
        /// </summary>
        public float ProximityAlertTolerance
        {
            get { return (float)settings.Tolerances.ProximityAlertTolerance; }
            set
            {
                var changeFlags = SettingsCategoryFlags.Cutting;

                var simulationsToReset = MainViewModel.GetSimulationsThatRequireReset(changeFlags);
                // If the user cancels, the old tolerance stays and no reinstantiation is
                // requested.
                if (!simulationsToReset.HasValue || WindowService.ShowConfirmation(String.Format(DialogSimulationReset_Message, simulationsToReset.Value), DialogSimulationResetCollisionToleranceChange_Title, MessageBoxButton.OKCancel) == true)
                {
                    settings.Tolerances.ProximityAlertTolerance = value;
                    settingsProvider.FireSimulationReinstantiationRequired(changeFlags);
                    OnPropertyChanged("ProximityAlertTolerance");
                }
            }
        }
        #endregion Tolerance


        #region UBVSSettings

        /// <summary>
        /// Interface settings like this one live in CustomSettings rather than in the simulation
        /// settings. They notify with empty event arguments, so no colour scheme update is
        /// requested.
        /// </summary>
        public float OverlayControlOpacity
        {
            get { return CustomSettings.OverlayControlOpactiy; }
            set
            {
                CustomSettings.OverlayControlOpactiy = value;
                OnPropertyChanged("OverlayControlOpacity");
                this.settingsProvider.FireSimulationSettingsChanged(UbvsSimulationSettingsChangedEventArgs.Empty);
            }
        }

        public bool IsShowWCSGnomonPerOperationEnabled
        {
            get { return CustomSettings.IsShowWCSGnomonPerOperationEnabled; }
            set
            {
                CustomSettings.IsShowWCSGnomonPerOperationEnabled = value;
                OnPropertyChanged("IsShowWCSGnomonPerOperationEnabled");
                this.settingsProvider.FireSimulationSettingsChanged(UbvsSimulationSettingsChangedEventArgs.Empty);
            }
        }

        /// <summary>
        /// Exposes the inverse of AdaptiveQualityDisabled. The restart warning is shown on every
        /// set, before the value is stored, even when the value does not change.
        /// </summary>
        public bool IsAdaptiveQualityEnabled
        {
            get { return !CustomSettings.AdaptiveQualityDisabled; }
            set
            {
                WindowService.ShowWarning(DialogRestartUBVS_Message, DialogRestartUBVS_Title);
                CustomSettings.AdaptiveQualityDisabled = !value;
                OnPropertyChanged("IsAdaptiveQualityEnabled");
                // The listener is signalled only when the feature is being turned off. For
                // example, setting false stores AdaptiveQualityDisabled = true and sends "Disable
                // Adaptive Quality = True".
                if (CustomSettings.AdaptiveQualityDisabled)
                    SignalEventToListener("Disable Adaptive Quality = " + CustomSettings.AdaptiveQualityDisabled);
                this.settingsProvider.FireSimulationSettingsChanged(UbvsSimulationSettingsChangedEventArgs.Empty);
            }
        }

        /// <summary>
        /// Only stored and notified; no provider event is fired for this setting.
        /// </summary>
        public bool IsAutoStartEnabled
        {
            get { return CustomSettings.EnableAutoStart; }
            set
            {
                CustomSettings.EnableAutoStart = value;
                OnPropertyChanged("IsAutoStartEnabled");
            }
        }

        /// <summary>
        /// Background is a nullable gradient read through Value, so the background properties
        /// expect it to hold a value. Each setter builds a new UBVSColorGradient from the stored
        /// type, start colour and end colour with one part replaced, then assigns the whole
        /// gradient back.
        /// </summary>
        public Color BackgroundStartColor
        {
            // The stored colour is cast to DrawingColorWrapper, ConvertColor turns it into a
            // MediaColorWrapper, and the final cast yields the WPF Color the view binds to.
            get { return (Color)ConvertColor((DrawingColorWrapper)settings.RenderingSettings.Background.Value.StartColor); }
            set
            {
                UBVSColorGradient updatedGradient = new UBVSColorGradient(settings.RenderingSettings.Background.Value.GradientType, ConvertColor(value), settings.RenderingSettings.Background.Value.EndColor);
                settings.RenderingSettings.Background = updatedGradient;
                OnPropertyChanged("BackgroundStartColor");
                this.settingsProvider.FireSimulationSettingsChanged(UbvsSimulationSettingsChangedEventArgs.Empty);
                this.settingsProvider.FireRedrawRequired();
            }
        }
        /// <summary>
        /// Lets the view pick the gradient type through a command parameter; the constructor routes
        /// it into BackgroundGradient.
        /// </summary>
        public DelegateCommand BackgroundGradientCommand { get; }
        public UBVSColorGradientType BackgroundGradient
        {
            get { return settings.RenderingSettings.Background.Value.GradientType; }
            set
            {
                // Keeps both stored colours and replaces only the gradient type; start or end
                // colour changes go through their own setters.
                UBVSColorGradient gradient = new UBVSColorGradient(value, settings.RenderingSettings.Background.Value.StartColor, settings.RenderingSettings.Background.Value.EndColor);
                settings.RenderingSettings.Background = gradient;
                OnPropertyChanged("BackgroundGradient");
                this.settingsProvider.FireSimulationSettingsChanged(UbvsSimulationSettingsChangedEventArgs.Empty);
                this.settingsProvider.FireRedrawRequired();
            }
        }

        public Color BackgroundEndColor
        {
            get { return (Color)ConvertColor((DrawingColorWrapper)settings.RenderingSettings.Background.Value.EndColor); }
            set
            {
                UBVSColorGradient gradient = new UBVSColorGradient(settings.RenderingSettings.Background.Value.GradientType, settings.RenderingSettings.Background.Value.StartColor, ConvertColor(value));
                settings.RenderingSettings.Background = gradient;
                OnPropertyChanged("BackgroundEndColor");
                this.settingsProvider.FireSimulationSettingsChanged(UbvsSimulationSettingsChangedEventArgs.Empty);
                this.settingsProvider.FireRedrawRequired();
            }
        }

        /// <summary>
        /// Tool, stock, workpiece and fixture colours and alphas all follow one pattern: store,
        /// notify, redraw, and send a machine-colour update only when UseDorririaColorsCheck is
        /// false.
        /// </summary>
        public Color HolderColor
        {
            get { return (Color)ConvertColor((DrawingColorWrapper)settings.RenderingSettings.MillingHolderColor); }
            set
            {
                settings.RenderingSettings.MillingHolderColor = ConvertColor(value);
                OnPropertyChanged("HolderColor");
                this.settingsProvider.FireRedrawRequired();
                // UseDorririaColorsCheck is read at each set, so its current value decides whether
                // this edit triggers a machine-colour update.
                if (!UseDorririaColorsCheck)
                {
                    settingsProvider.FireMachineColorsUpdateRequired();
                }
            }
        }

        /// <summary>
        /// Derived from UseDorririaColorsCheck, so that setter raises a change for this property as
        /// well.
        /// </summary>
        public bool UseDorririaColorsCheckAndOldOBVS
        {
            get { return settings.RenderingSettings.UseReceivedColors.Value && !dataProvider.IOFFlavour; }
        }

        /// <summary>
        /// Backed by UseReceivedColors. Unlike the single colour setters, it fires all four refresh
        /// events (simulation settings, machine colours, toolpath settings and redraw) whatever its
        /// new value is.
        /// </summary>
        public bool UseDorririaColorsCheck
        {
            get { return settings.RenderingSettings.UseReceivedColors.Value; }
            set
            {
                settings.RenderingSettings.UseReceivedColors = value;
                OnPropertyChanged("UseDorririaColorsCheck");
                OnPropertyChanged("UseDorririaColorsCheckAndOldOBVS");
                this.settingsProvider.FireSimulationSettingsChanged(UbvsSimulationSettingsChangedEventArgs.Empty);
                settingsProvider.FireMachineColorsUpdateRequired();
                this.settingsProvider.FireToolpathSettingsChanged();
                this.settingsProvider.FireRedrawRequired();
            }
        }

        /// <summary>
        /// Controls whether moves that are not collision-checked are drawn dashed. The setter fires
        /// simulation settings, toolpath settings and redraw, but no machine-colour update.
        /// </summary>
        public bool DisplayNotCollisionCheckedMoves
        {
            get { return settings.RenderingSettings.UseDashedLinesForNotCollisionCheckedMoves.Value; }
            set
            {
                settings.RenderingSettings.UseDashedLinesForNotCollisionCheckedMoves = value;
                OnPropertyChanged("DisplayNotCollisionCheckedMoves");
                this.settingsProvider.FireSimulationSettingsChanged(UbvsSimulationSettingsChangedEventArgs.Empty);
                this.settingsProvider.FireToolpathSettingsChanged();
                this.settingsProvider.FireRedrawRequired();
            }
        }

        /// <summary>
        /// Same store, redraw and conditional machine-colour pattern as HolderColor, applied to
        /// MillingArborColor.
        /// </summary>
        public Color ShankColor
        {
            get { return (Color)ConvertColor((DrawingColorWrapper)settings.RenderingSettings.MillingArborColor); }
            set
            {
                settings.RenderingSettings.MillingArborColor = ConvertColor(value);
                OnPropertyChanged("ShankColor");
                this.settingsProvider.FireRedrawRequired();
                if (!UseDorririaColorsCheck)
                {
                    settingsProvider.FireMachineColorsUpdateRequired();
                }
            }
        }


        public Color ShoulderColor
        {
            get { return (Color)ConvertColor((DrawingColorWrapper)settings.RenderingSettings.MillingShaftColor); }
            set
            {
                settings.RenderingSettings.MillingShaftColor = ConvertColor(value);
                OnPropertyChanged("ShoulderColor");
                this.settingsProvider.FireRedrawRequired();
                if (!UseDorririaColorsCheck)
                {
                    settingsProvider.FireMachineColorsUpdateRequired();
                }
            }
        }


        public Color CuttingColor
        {
            get { return (Color)ConvertColor((DrawingColorWrapper)settings.RenderingSettings.MillingFluteColor); }
            set
            {
                settings.RenderingSettings.MillingFluteColor = ConvertColor(value);
                OnPropertyChanged("CuttingColor");
                this.settingsProvider.FireRedrawRequired();
                if (!UseDorririaColorsCheck)
                {
                    settingsProvider.FireMachineColorsUpdateRequired();
                }
            }
        }




        /// <summary>
        /// The lathe holder and inserter colours use the same pattern as the milling tool colours
        /// above.
        /// </summary>
        public Color HolderTurningColor
        {
            get { return (Color)ConvertColor((DrawingColorWrapper)settings.RenderingSettings.LatheHolderColor); }
            set
            {
                settings.RenderingSettings.LatheHolderColor = ConvertColor(value);
                OnPropertyChanged("HolderTurningColor");
                this.settingsProvider.FireRedrawRequired();
                if (!UseDorririaColorsCheck)
                {
                    settingsProvider.FireMachineColorsUpdateRequired();
                }
            }
        }


        public Color InserterColor
        {
            get { return (Color)ConvertColor((DrawingColorWrapper)settings.RenderingSettings.LatheInserterColor); }
            set
            {
                settings.RenderingSettings.LatheInserterColor = ConvertColor(value);
                OnPropertyChanged("InserterColor");
                this.settingsProvider.FireRedrawRequired();
                if (!UseDorririaColorsCheck)
                {
                    settingsProvider.FireMachineColorsUpdateRequired();
                }
            }
        }


        /// <summary>
        /// Stock, initial stock, workpiece and fixture colours are passed to ConvertColor directly
        /// in the getter, without the DrawingColorWrapper cast used for the tool colours.
        /// </summary>
        public Color StockColor
        {
            get { return (Color)ConvertColor(settings.RenderingSettings.StockColor); }
            set
            {
                settings.RenderingSettings.StockColor = ConvertColor(value);
                OnPropertyChanged("StockColor");
                this.settingsProvider.FireRedrawRequired();
                if (!UseDorririaColorsCheck)
                {
                    settingsProvider.FireMachineColorsUpdateRequired();
                }
            }
        }


        public Color InitialStockColor
        {
            get { return (Color)ConvertColor(settings.RenderingSettings.InitialStockColor); }
            set
            {
                settings.RenderingSettings.InitialStockColor = ConvertColor(value);
                OnPropertyChanged("InitialStockColor");
                this.settingsProvider.FireRedrawRequired();
                if (!UseDorririaColorsCheck)
                {
                    settingsProvider.FireMachineColorsUpdateRequired();
                }
            }
        }


        public Color WorkpieceColor
        {
            get { return (Color)ConvertColor(settings.RenderingSettings.WorkpieceColor); }
            set
            {
                settings.RenderingSettings.WorkpieceColor = ConvertColor(value);
                OnPropertyChanged("WorkpieceColor");
                this.settingsProvider.FireRedrawRequired();
                if (!UseDorririaColorsCheck)
                {
                    settingsProvider.FireMachineColorsUpdateRequired();
                }
            }
        }


        public Color FixtureColor
        {
            get { return (Color)ConvertColor(settings.RenderingSettings.FixtureColor); }
            set
            {
                settings.RenderingSettings.FixtureColor = ConvertColor(value);
                OnPropertyChanged("FixtureColor");
                this.settingsProvider.FireRedrawRequired();
                if (!UseDorririaColorsCheck)
                {
                    settingsProvider.FireMachineColorsUpdateRequired();
                }
            }
        }
        /// <summary>
        /// Toolpath move colours fire only FireToolpathSettingsChanged, with no separate redraw
        /// request. The linear feed, TCP feed, arc and tool vector colours below do the same.
        /// </summary>
        public Color RapidColor
        {
            get { return (Color)ConvertColor(settings.RenderingSettings.RapidMoveColor); }
            set
            {
                settings.RenderingSettings.RapidMoveColor = ConvertColor(value);
                OnPropertyChanged("RapidColor");
                this.settingsProvider.FireToolpathSettingsChanged();
            }
        }

        public Color LineFeedColor
        {
            get { return (Color)ConvertColor(settings.RenderingSettings.LinearFeedMoveColor); }
            set
            {
                settings.RenderingSettings.LinearFeedMoveColor = ConvertColor(value);
                OnPropertyChanged("LineFeedColor");
                this.settingsProvider.FireToolpathSettingsChanged();
            }
        }

        public Color LineFeedColorTCP
        {
            get { return (Color)ConvertColor(settings.RenderingSettings.LinearFeedMoveColorTCP); }
            set
            {
                settings.RenderingSettings.LinearFeedMoveColorTCP = ConvertColor(value);
                OnPropertyChanged("LineFeedColorTCP");
                this.settingsProvider.FireToolpathSettingsChanged();
            }
        }

        public Color CWColor
        {
            get { return (Color)ConvertColor(settings.RenderingSettings.ClockwiseArcMoveColor); }
            set
            {
                settings.RenderingSettings.ClockwiseArcMoveColor = ConvertColor(value);
                OnPropertyChanged("CWColor");
                this.settingsProvider.FireToolpathSettingsChanged();
            }
        }

        public Color CCWColor
        {
            get { return (Color)ConvertColor(settings.RenderingSettings.CounterClockwiseArcMoveColor); }
            set
            {
                settings.RenderingSettings.CounterClockwiseArcMoveColor = ConvertColor(value);
                OnPropertyChanged("CCWColor");
                this.settingsProvider.FireToolpathSettingsChanged();
            }
        }

        public Color ToolVectorColor
        {
            get { return (Color)ConvertColor(settings.RenderingSettings.ToolVectorColor); }
            set
            {
                settings.RenderingSettings.ToolVectorColor = ConvertColor(value);
                OnPropertyChanged("ToolVectorColor");
                this.settingsProvider.FireToolpathSettingsChanged();
            }
        }

        /// <summary>
        /// A change in tool vector length only requests a redraw, while the tool vector colour goes
        /// through the toolpath event.
        /// </summary>
        public double ToolVectorLength
        {
            get { return settings.RenderingSettings.ToolVectorLength.Value; }
            set
            {
                settings.RenderingSettings.ToolVectorLength = value;
                OnPropertyChanged("ToolVectorLength");
                this.settingsProvider.FireRedrawRequired();
            }
        }

        /// <summary>
        /// Like the colours, tool alpha sends machine colours only when UseDorririaColorsCheck is
        /// false.
        /// </summary>
        public float MillingToolAlpha
        {
            get { return (float)settings.RenderingSettings.MillingToolAlpha; }
            set
            {
                settings.RenderingSettings.MillingToolAlpha = value;
                OnPropertyChanged("MillingToolAlpha");
                this.settingsProvider.FireRedrawRequired();
                if (!UseDorririaColorsCheck)
                {
                    settingsProvider.FireMachineColorsUpdateRequired();
                }
            }
        }

        /// <summary>
        /// Reflectivity pushes the machine colours regardless of UseDorririaColorsCheck, unlike the
        /// colour and alpha setters.
        /// </summary>
        public float MillingTextureReflectivity
        {
            get { return (float)settings.RenderingSettings.MillingTextureReflectivity; }
            set
            {
                settings.RenderingSettings.MillingTextureReflectivity = value;
                OnPropertyChanged("MillingTextureReflectivity");
                this.settingsProvider.FireRedrawRequired();
                settingsProvider.FireMachineColorsUpdateRequired();
            }
        }

        /// <summary>
        /// Also raises IsToolReflectivityEnabled, which is computed from this flag and has no
        /// setter of its own. Machine colours are sent whatever UseDorririaColorsCheck holds.
        /// </summary>
        public bool MillingTextureVisibility
        {
            get { return settings.RenderingSettings.MillingTextureVis; }
            set
            {
                settings.RenderingSettings.MillingTextureVis = value;
                OnPropertyChanged("MillingTextureVisibility");
                OnPropertyChanged("IsToolReflectivityEnabled");
                this.settingsProvider.FireRedrawRequired();
                settingsProvider.FireMachineColorsUpdateRequired();
            }
        }

        public float LatheToolAlpha
        {
            get { return (float)settings.RenderingSettings.LatheToolAlpha; }
            set
            {
                settings.RenderingSettings.LatheToolAlpha = value;
                OnPropertyChanged("LatheToolAlpha");
                this.settingsProvider.FireRedrawRequired();
                if (!UseDorririaColorsCheck)
                {
                    settingsProvider.FireMachineColorsUpdateRequired();
                }
            }
        }

        public float StockAlpha
        {
            get { return (float)settings.RenderingSettings.StockAlpha; }
            set
            {
                settings.RenderingSettings.StockAlpha = value;
                OnPropertyChanged("StockAlpha");
                this.settingsProvider.FireRedrawRequired();
                if (!UseDorririaColorsCheck)
                {
                    settingsProvider.FireMachineColorsUpdateRequired();
                }
            }
        }

        /// <summary>
        /// The texture availability flags are read-only here, and nothing in this class notifies
        /// when they change. The reflectivity-enabled properties are therefore refreshed only by
        /// the texture visibility setters.
        /// </summary>
        public bool IsWorkpieceTextureAvailable
        {
            get { return settings.RenderingSettings.IsWorkpieceTextureAvailable.Value; }
        }

        public bool IsStockTextureAvailable
        {
            get { return settings.RenderingSettings.IsStockTextureAvailable.Value; }
        }

        public bool IsToolTextureAvailable
        {
            get { return settings.RenderingSettings.IsToolTextureAvailable.Value; }
        }

        /// <summary>
        /// True only when a workpiece texture is available and also shown. For example, available
        /// but hidden gives false.
        /// </summary>
        public bool IsWorkpieceReflectivityEnabled
        {
            get { return (settings.RenderingSettings.IsWorkpieceTextureAvailable.Value && WorkpieceTextureVisibility); }
        }

        public bool IsStockReflectivityEnabled
        {
            get { return (settings.RenderingSettings.IsStockTextureAvailable.Value && StockTextureVisibility); }
        }

        public bool IsToolReflectivityEnabled
        {
            get { return (settings.RenderingSettings.IsToolTextureAvailable.Value && MillingTextureVisibility); }
        }

        /// <summary>
        /// Stock reflectivity, like the milling one, sends machine colours unconditionally.
        /// </summary>
        public float StockTextureReflectivity
        {
            get { return (float)settings.RenderingSettings.StockTextureReflectivity; }
            set
            {
                settings.RenderingSettings.StockTextureReflectivity = value;
                OnPropertyChanged("StockTextureReflectivity");
                this.settingsProvider.FireRedrawRequired();
                settingsProvider.FireMachineColorsUpdateRequired();
            }
        }

        /// <summary>
        /// Works like MillingTextureVisibility for the stock: the derived
        /// IsStockReflectivityEnabled is notified alongside it.
        /// </summary>
        public bool StockTextureVisibility
        {
            get { return settings.RenderingSettings.StockTextureVis; }
            set
            {
                settings.RenderingSettings.StockTextureVis = value;
                OnPropertyChanged("StockTextureVisibility");
                OnPropertyChanged("IsStockReflectivityEnabled");
                this.settingsProvider.FireRedrawRequired();
                settingsProvider.FireMachineColorsUpdateRequired();
            }
        }

        public float InitialStockAlpha
        {
            get { return (float)settings.RenderingSettings.InitialStockAlpha; }
            set
            {
                settings.RenderingSettings.InitialStockAlpha = value;
                OnPropertyChanged("InitialStockAlpha");
                this.settingsProvider.FireRedrawRequired();
                if (!UseDorririaColorsCheck)
                {
                    settingsProvider.FireMachineColorsUpdateRequired();
                }
            }
        }

        public float WorkpieceAlpha
        {
            get { return (float)settings.RenderingSettings.WorkpieceAlpha; }
            set
            {
                settings.RenderingSettings.WorkpieceAlpha = value;
                OnPropertyChanged("WorkpieceAlpha");
                this.settingsProvider.FireRedrawRequired();
                if (!UseDorririaColorsCheck)
                {
                    settingsProvider.FireMachineColorsUpdateRequired();
                }
            }
        }

        public float WorkpieceTextureReflectivity
        {
            get { return (float)settings.RenderingSettings.WorkpieceTextureReflectivity; }
            set
            {
                settings.RenderingSettings.WorkpieceTextureReflectivity = value;
                OnPropertyChanged("WorkpieceTextureReflectivity");
                this.settingsProvider.FireRedrawRequired();
                settingsProvider.FireMachineColorsUpdateRequired();
            }
        }

        /// <summary>
        /// The workpiece counterpart of the stock and milling visibility setters, also notifying
        /// its derived reflectivity-enabled property.
        /// </summary>
        public bool WorkpieceTextureVisibility
        {
            get { return settings.RenderingSettings.WorkpieceTextureVis; }
            set
            {
                settings.RenderingSettings.WorkpieceTextureVis = value;
                OnPropertyChanged("WorkpieceTextureVisibility");
                OnPropertyChanged("IsWorkpieceReflectivityEnabled");
                this.settingsProvider.FireRedrawRequired();
                settingsProvider.FireMachineColorsUpdateRequired();
            }
        }

        public float FixtureAlpha
        {
            get { return (float)settings.RenderingSettings.FixtureVisAlpha; }
            set
            {
                settings.RenderingSettings.FixtureVisAlpha = value;
                OnPropertyChanged("FixtureAlpha");
                this.settingsProvider.FireRedrawRequired();
                if (!UseDorririaColorsCheck)
                {
                    settingsProvider.FireMachineColorsUpdateRequired();
                }
            }
        }

        public float MachineAlpha
        {
            get { return (float)settings.RenderingSettings.MachineVisAlpha; }
            set
            {
                settings.RenderingSettings.MachineVisAlpha = value;
                OnPropertyChanged("MachineAlpha");
                this.settingsProvider.FireRedrawRequired();
                if (!UseDorririaColorsCheck)
                {
                    settingsProvider.FireMachineColorsUpdateRequired();
                }
            }
        }

        /// <summary>
        /// The view uses a zero-based index while the stored width starts at one: index 0 stores
        /// width 1, and a stored width of 3 reads back as index 2. In the getter the int cast
        /// applies before the subtraction.
        /// </summary>
        public int ToolpathLineWidthIndex
        {
            get { return (int)settings.RenderingSettings.backplotlineWidth - 1; }
            set
            {
                // convert the index to a line width
                settings.RenderingSettings.backplotlineWidth = value + 1;
                OnPropertyChanged("ToolpathLineWidthIndex");
                // signal the UI
                this.settingsProvider.FireToolpathSettingsChanged();
            }
        }

        /// <summary>
        /// Same index-to-width offset for the TCP toolpath line width.
        /// </summary>
        public int TCPLineWidthIndex
        {
            get { return (int)settings.RenderingSettings.backplotlineWidthTCP - 1; }
            set
            {
                // convert the index to a line width
                settings.RenderingSettings.backplotlineWidthTCP = value + 1;
                OnPropertyChanged("TCPLineWidthIndex");
                // signal the UI
                this.settingsProvider.FireToolpathSettingsChanged();
            }
        }

        /// <summary>
        /// Same offset as the toolpath widths, but a change here requests a redraw instead of a
        /// toolpath settings event.
        /// </summary>
        public int ToolVectorLineWidthIndex
        {
            get { return (int)settings.RenderingSettings.toolVectorLineWidth - 1; }
            set
            {
                // convert the index to a line width
                settings.RenderingSettings.toolVectorLineWidth = value + 1;
                OnPropertyChanged("ToolVectorLineWidthIndex");
                // signal the UI
                this.settingsProvider.FireRedrawRequired();
            }
        }

        /// <summary>
        /// Projects CustomSettings.GetColorLoop into ColorLoopEntry view models lazily. Each
        /// enumeration of the result builds new entries and attaches a new handler, so entries from
        /// different enumerations are different objects. Each entry keeps its position in the loop
        /// as Index, which is used to write an edited colour back.
        /// </summary>
        public IEnumerable<ColorLoopEntry> ColorLoop
        {
            get
            {
                return this.CustomSettings.GetColorLoop().Select((colorWrapper, idx) =>
                {
                    var entry = new ColorLoopEntry((Color)colorWrapper, idx);
                    // The handler is attached after construction, so the Color assignment in the
                    // constructor raises its change before any handler exists and nothing is
                    // written back into the settings.
                    entry.PropertyChanged += new PropertyChangedEventHandler(ColorLoopEntry_PropertyChanged);
                    return entry;
                });
            }
        }

        /// <summary>
        /// Writes an edited loop colour back into CustomSettings at the entry's index, then
        /// requests a colour scheme update and a redraw. Changes to any property other than Color
        /// are ignored.
        /// </summary>
        void ColorLoopEntry_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var entry = sender as ColorLoopEntry;
            if (e.PropertyName.Equals("Color"))
            {
                CustomSettings.SetColorLoopEntry(entry.Index, (Color)new MediaColorWrapper(entry.Color));
                settingsProvider.FireSimulationSettingsChanged(new UbvsSimulationSettingsChangedEventArgs() { ColorSchemeUpdateRequired = true });
                settingsProvider.FireRedrawRequired();
            }
        }

        /// <summary>
        /// Bindable holder for one loop colour. Index is fixed at creation, and Color raises
        /// PropertyChanged on every set, even when the value is equal.
        /// </summary>
        public class ColorLoopEntry : ViewModelBase
        {
            private Color color;

            public ColorLoopEntry(Color color, int index)
            {
                this.Color = color;
                this.Index = index;
            }

            public Color Color
            {
                get { return this.color; }
                set
                {
                    this.color = value;
                    OnPropertyChanged("Color");
                }
            }

            public int Index { get; private set; }
        }
        #endregion UBVSSettings

        #region Simulation Engines
        /// <summary>
        /// Both engine flags are derived from DataModel: Polyhedron reads as three-axis and Volume
        /// as five-axis, and any other value leaves both false. The engine command notifies them
        /// after a change.
        /// </summary>
        public bool IsThreeAxisChecked
        {
            get { return settings.VerifySettings.DataModel == WorkpieceRepresentation.Polyhedron; }
        }

        public bool IsFiveAxisChecked
        {
            get { return settings.VerifySettings.DataModel == WorkpieceRepresentation.Volume; }
        }

        /// <summary>
        /// Setting this, to true or false, stores the flag and requests the Volume engine. When
        /// DataModel is already Volume that request returns early; otherwise the usual reset
        /// confirmation applies, and if the user declines, the flag stays stored while the engine
        /// is unchanged.
        /// </summary>
        public bool IsForce5AxisEngineChecked
        {
            get { return settings.VerifySettings.Force5Axis; }
            set
            {
                settings.VerifySettings.Force5Axis = value;
                // The log text uses the stored bool's ToString, for example "Always use 5-axis
                // engine = True".
                SignalEventToListener("Always use 5-axis engine = " + settings.VerifySettings.Force5Axis.ToString());
                // The select command's CanExecute depends on this flag, so its enabled state is
                // refreshed here before the engine switch runs.
                OnPropertyChanged("IsForce5AxisEngineChecked");
                ((SelectSimulationEngineCommand as DelegateCommand)).RaiseCanExecuteChanged();
                // switch the simulation to the 5 axis engine
                ApplySelectSimulationEngineCommand(WorkpieceRepresentation.Volume);
            }
        }


        #region SelectSimulationEngineCommand
        /// <summary>
        /// Built with ApplyCanSelectSimulationEngine as its CanExecute, so engine selection is
        /// blocked while the five-axis engine is forced.
        /// </summary>
        DelegateCommand _SelectSimulationEngineCommand;
        public ICommand SelectSimulationEngineCommand
        {
            get
            {
                if (_SelectSimulationEngineCommand == null)
                {
                    _SelectSimulationEngineCommand = new DelegateCommand(ApplySelectSimulationEngineCommand, ApplyCanSelectSimulationEngine);
                }
                return _SelectSimulationEngineCommand;
            }
        }

        private bool ApplyCanSelectSimulationEngine(object parameter)
        {
            return !IsForce5AxisEngineChecked;
        }


        /// <summary>
        /// Expects the parameter to be a WorkpieceRepresentation value, which is unboxed inside the
        /// action. It runs inside ExecuteAction like Cancel.
        /// </summary>
        private void ApplySelectSimulationEngineCommand(object parameter)
        {
            ExecuteAction(delegate ()
            {
                var selectedEngine = (WorkpieceRepresentation)parameter;
                // skip if the engine has not been changed
                if (settings.VerifySettings.DataModel == selectedEngine)
                    return;

                // SimulationModel is the category for an engine change, passed both to the reset
                // query and to the reset request.
                var changeFlags = SettingsCategoryFlags.SimulationModel;

                var simulationsToReset = MainViewModel.GetSimulationsThatRequireReset(changeFlags);
                // Same confirmation flow as the tolerances, but with the engine-change title. A
                // result with no value skips the dialog.
                if (!simulationsToReset.HasValue || WindowService.ShowConfirmation(String.Format(DialogSimulationReset_Message, simulationsToReset.Value), DialogSimulationResetEngineChange_Title, MessageBoxButton.OKCancel) == true)
                {
                    // Both derived check properties are notified because a single DataModel change
                    // can flip each of them.
                    settings.VerifySettings.DataModel = selectedEngine;
                    OnPropertyChanged("IsThreeAxisChecked");
                    OnPropertyChanged("IsFiveAxisChecked");
                    // An engine change requests a simulation reset, whereas tolerance changes
                    // request reinstantiation.
                    settingsProvider.FireSimulationResetRequired(changeFlags);
                }
            });
        }
        #endregion SelectSimulationEngineCommand
        #endregion Simulation Engines

        #region InterpolationSettings
        /// <summary>
        /// Only stored and notified; no provider event is fired for the interpolation step length.
        /// </summary>
        public float InterpolationStepIncrement
        {
            get { return (float)settings.InterpolationSettings.MaxSegmentLength; }
            set { settings.InterpolationSettings.MaxSegmentLength = value; OnPropertyChanged("InterpolationStepIncrement"); }
        }
        #endregion InterpolationSettings

        #region VerificationSettings
        #region NotSupportedCommand
        /// <summary>
        /// A command that can never run: ApplyCanNotSupport always returns false, and
        /// ApplyNotSupport does nothing.
        /// </summary>
        DelegateCommand _NotSupportedCommand;
        public ICommand NotSupportedCommand
        {
            get
            {
                if (_NotSupportedCommand == null)
                {
                    _NotSupportedCommand = new DelegateCommand(ApplyNotSupport, ApplyCanNotSupport);
                }
                return _NotSupportedCommand;
            }
        }

        private bool ApplyCanNotSupport(object parameter)
        {
            return false;
        }

        private void ApplyNotSupport(object parameter)
        {
            return;
        }

        #endregion NotSupportedCommand
        #endregion VerificationSettings

        /// <summary>
        /// Override base request close to verify that we want to 
        /// apply the settings
        /// </summary>
        public override void RequestClose()
        {
            // closeConfirmed starts true, so the dialog closes when nothing has changed. Because
            // of the ||, once settingsTrackerError is true the ExecuteAction block is skipped on
            // later calls, and the dialog closes without asking or committing. A false return from
            // ExecuteAction also sets the flag.
            bool closeConfirmed = true;
            // Attempt to apply the settings
            settingsTrackerError = settingsTrackerError || !ExecuteAction(delegate ()
            {

                // Only changed settings lead to the save question; unchanged settings go straight
                // to the commit.
                if (versionizedSettings.HasChanged())
                {
                    bool? closeAndSaveSettings = WindowService.ShowConfirmation(DialogSimulationDefaultsChanged_Message,
                        DialogSimulationDefaultsChanged_Title, MessageBoxButton.YesNoCancel);
                    // A null answer keeps the dialog open and skips the commit. True saves the
                    // parameters first. False leaves closeConfirmed true, so the changes are
                    // committed and the dialog closes without saving.
                    if (!closeAndSaveSettings.HasValue)
                    {
                        closeConfirmed = false;
                    }
                    else if (closeAndSaveSettings.Value == true)
                    {
                        // The save result decides the close: when WriteSimulationParameters
                        // returns false, neither the commit nor the close happens, unless an error
                        // was recorded.
                        closeConfirmed = SimulationSettingsSaveInteraction.WriteSimulationParameters(dataProvider, MainViewModel.WindowService);
                    }
                }
                // Commit the changes
                if (closeConfirmed)
                {
                    // Skipped when the user cancels the close or the save fails, so the edits stay
                    // uncommitted while the dialog stays open.
                    versionizedSettings.Commit();
                }
            });

            // Close the dialog if an error occurred
            // *OR*
            // the close was confirmed
            if (settingsTrackerError || closeConfirmed)
            {
                // Calls the base implementation, because calling RequestClose here would re-enter
                // this override.
                base.RequestClose();
            }
        }


        /// <summary>
        /// The two overloads cross between the drawing and media wrappers through their conversion
        /// operators, so getters and setters can move between the stored colour type and the WPF
        /// Color in either direction.
        /// </summary>
        private Model.MediaColorWrapper ConvertColor(DrawingColorWrapper color)
        {
            return (Model.MediaColorWrapper)color; // uses implicit 
        }

        private DrawingColorWrapper ConvertColor(Model.MediaColorWrapper color)
        {
            return (DrawingColorWrapper)color; // uses implicit 
        }
    }
}
