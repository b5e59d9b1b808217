/*
 * Builds default simulation settings for UBVS and converts length-valued settings between inches
 * and millimeters. CreateDefaults makes a fresh UbvsCustomSettings, whose initial values are in
 * inches, and applies the choices that depend on the flavour flag. It then calls UpdateUnits to
 * move every length value from the stored ToleranceUnit into the requested unit. UpdateUnits does
 * nothing when the units already match, so repeated calls with the same unit convert only once.
 */
using System;
using MeldeRix;
using MeldeRix.SimulationSettings;
using MeldeRix.Util;

namespace UBVS.Model
{
    public class UbvsSimulationSettingsProviderHelper : ISimulationSettingsProviderHelper
    {
        private readonly bool isIOFFlavour;

        /// <summary>
        /// The reciprocal of 25.4, the exact number of millimeters per inch.
        /// </summary>
        private const double MW_MM2INCH = 0.03937007874015748;
        private const double MW_INCH2MM = 25.4;

        public UbvsSimulationSettingsProviderHelper(bool iofFlavour)
        {
            isIOFFlavour = iofFlavour;
        }

        public SimulationSettings CreateDefaults(Unit unit)
        {
            var settings = new SimulationSettings(new UbvsCustomSettings());

            UbvsCustomSettings customSettings = (UbvsCustomSettings)settings.CustomSettings;

            customSettings.SyncViews = !isIOFFlavour;
            customSettings.CollCheckStockFixture = isIOFFlavour;
            customSettings.MwSimCollCheckAgainstFixture = isIOFFlavour;
            customSettings.MwSimCollCheckAgainstWorkpiece = false;
            customSettings.MwSimCollCheckAgainstStock = true;
            customSettings.RegulatorMode = isIOFFlavour ? RegulatorModeType.Hardware : RegulatorModeType.Monitoring;
            customSettings.MachineSimulationOverlayPermanent = null;
            customSettings.UseMasterModelMesh = true;
            customSettings.UseScreenModelMesh = true;

            if (isIOFFlavour)
            {
                settings.RenderingSettings.StockVis = ComponentVisibility.Shaded;
                settings.RenderingSettings.WorkpieceVis = ComponentVisibility.Hidden;
            }

            settings.VerifySettings.ShowEdges = isIOFFlavour;

            // Converts the inch-based initial values when millimeters are requested, e.g.
            // SaveStlTolerance 0.001 becomes 0.0254.
            UpdateUnits(settings, unit);

            return settings;
        }

        /// <summary>
        /// Rounds to four decimals, so a round trip may not restore the input: 0.3 mm becomes
        /// 0.0118 inch, which comes back as 0.2997 mm. Only the two directions between inches and
        /// millimeters are handled, and any other pair throws InvalidOperationException.
        /// UpdateUnits never passes equal units because its guard skips them.
        /// </summary>
        private static double UpdateValue(double value, Unit from, Unit to)
        {
            if (from == Unit.Inches && to == Unit.Millimeters)
            {
                value = Math.Round(MW_INCH2MM * value, 4);
            }
            else if (from == Unit.Millimeters && to == Unit.Inches)
            {
                value = Math.Round(MW_MM2INCH * value, 4);
            }
            else
            {
                throw new InvalidOperationException();
            }

            return value;
        }

        /// <summary>
        /// Goes through the double overload so that floats get the same factor and rounding.
        /// </summary>
        private static float UpdateValue(float value, Unit from, Unit to)
        {
            return (float) UpdateValue((double) value, from, to);
        }

        public void UpdateUnits(SimulationSettings settings, Unit unit)
        {
            UbvsCustomSettings customSettings = (UbvsCustomSettings)settings.CustomSettings;
            Unit previousUnit = customSettings.ToleranceUnit;
            if (previousUnit != unit)
            {
                settings.RenderingSettings.ToolVectorLength =
                    UpdateValue(settings.RenderingSettings.ToolVectorLength, previousUnit, unit);

                settings.Tolerances.CollisionTolerance = UpdateValue(settings.Tolerances.CollisionTolerance, previousUnit,
                    unit);
                settings.Tolerances.ProximityAlertTolerance = UpdateValue(
                    settings.Tolerances.ProximityAlertTolerance, previousUnit, unit);
                settings.Tolerances.CuttingTolerance = UpdateValue(settings.Tolerances.CuttingTolerance, previousUnit, unit);
                settings.Tolerances.HolderCollisionTolerance = UpdateValue(
                    settings.Tolerances.HolderCollisionTolerance, previousUnit, unit);
                customSettings.SaveStlTolerance = UpdateValue(customSettings.SaveStlTolerance, previousUnit, unit);
                settings.InterpolationSettings.MaxSegmentLength = UpdateValue(settings.InterpolationSettings.MaxSegmentLength,
                    previousUnit, unit);

                // Each band's end value is converted in place on the shared objects.
                foreach (StockCompareColor scc in customSettings.StockCompareColors)
                {
                    scc.EndValue = UpdateValue(scc.EndValue, previousUnit, unit);
                }

                customSettings.StockToLeave = UpdateValue(customSettings.StockToLeave, previousUnit, unit);

                // Stored last, after every value is converted, so the next call converts from the
                // new unit and a repeat call with the same unit is skipped by the guard.
                customSettings.ToleranceUnit = unit;
            }
        }
    }
}
