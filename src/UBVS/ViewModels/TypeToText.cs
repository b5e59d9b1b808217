/*
 * Turns simulator values into localized display text from the TypeFormat and Dialogs resources:
 * on/off flags, collision machine parts, axis limit sides, durations, move kinds, length units and
 * stop condition sets. Each method is a standalone static lookup or formatter with no shared
 * state. The enum mappers throw NotImplementedException for any value they do not list, so a new
 * enum member needs a matching case here before it can be shown.
 */
using System;
using System.Text;
using MeldeRix;
using UbvsResources;

namespace UBVS.ViewModels
{
    internal static class TypeToText
    {
        public static string BoolToOnOff(bool value)
        {
            return value ? TypeFormat.BooleanOn : TypeFormat.BooleanOff;
        }
        public static string MachinePartToText(MachinePart machinePart)
        {
            switch (machinePart)
            {
                case MachinePart.Tool:
                    return TypeFormat.CollisionMachinePartTool;
                case MachinePart.Holder:
                    return TypeFormat.CollisionMachinePartHolder;
                case MachinePart.Arbor:
                    return TypeFormat.CollisionMachinePartArbor;
                case MachinePart.Shaft:
                    return TypeFormat.CollisionMachinePartShaft;
                case MachinePart.Flute:
                    return TypeFormat.CollisionMachinePartFlute;
                case MachinePart.Stock:
                    return TypeFormat.CollisionMachinePartStock;
                case MachinePart.Fixture:
                    return TypeFormat.CollisionMachinePartFixture;
                case MachinePart.TailStock:
                    return TypeFormat.CollisionMachinePartTailStock;
                case MachinePart.Machine:
                    return TypeFormat.CollisionMachinePartMachine;
                case MachinePart.Workpiece:
                    return TypeFormat.CollisionMachinePartWorkpiece;
                default:
                    throw new NotImplementedException();
            }
        }
        public static string AxisLimitTypeToText(AxisLimitType axisLimitType)
        {
            switch (axisLimitType)
            {
                case AxisLimitType.Lower:
                    return TypeFormat.UnderLowerLimit;
                case AxisLimitType.Upper:
                    return TypeFormat.OverUpperLimit;
                default:
                    throw new NotImplementedException();
            }
        }
        /// <summary>
        /// Rounds the duration to hundredths of a second, splits it into whole hours, whole minutes
        /// and fractional seconds, then picks the shortest format that fits. Format arguments are
        /// always passed seconds first, then minutes, then hours, so the resource strings must
        /// place them by index.
        /// </summary>
        public static string TimeToText(TimeSpan time)
        {
            const int precision = 100;
            long hours = 0;
            long minutes = 0;
            // Example: 3725.456 s becomes 372546 hundredths. 372546 % 6000 = 546 gives seconds =
            // 5.46, and 372546 / 6000 = 62 whole minutes, which splits into minutes = 2 and hours
            // = 1.
            long ticksHundreds = (long)System.Math.Round(time.TotalSeconds * precision);
            double seconds = (ticksHundreds % (60 * precision)) / (double)precision;
            // From here on the variable holds whole minutes, not hundredths.
            ticksHundreds = ticksHundreds / (60 * precision);
            if (ticksHundreds > 0)
            {
                minutes = ticksHundreds % 60;
                ticksHundreds = ticksHundreds / 60;
                if (ticksHundreds > 0)
                    hours = ticksHundreds;
            }
            string timeDisplay;
            // Rounding happens before the split, so 59.996 s rounds to 6000 hundredths and is
            // shown as 1 minute and 0 seconds rather than 60 seconds.
            if (hours == 0 && minutes == 0)
                timeDisplay = string.Format(TypeFormat.TimeSpanFormatSeconds, seconds);
            else if (hours == 0)
                timeDisplay = string.Format(TypeFormat.TimeSpanFormatSecondsMinutes, seconds, minutes);
            else
                timeDisplay = string.Format(TypeFormat.TimeSpanFormatSecondsMinutesHours, seconds, minutes, hours);
            return timeDisplay;
        }
        /// <summary>
        /// A non-empty label takes precedence over the flags. Otherwise rapid selects the rapid or
        /// the feed family, and within each family arc is tested before thread, so a move flagged
        /// as both arc and thread is shown as an arc.
        /// </summary>
        public static string MoveTypeToText(bool rapid, bool arc, bool thread, string moveLabel)
        {
            if (moveLabel.Length > 0)
                return moveLabel;
            if (rapid)
            {
                if (arc)
                    return TypeFormat.MoveTypeRapidArc;
                if (thread)
                    return TypeFormat.MoveTypeRapidThread;
                return TypeFormat.MoveTypeRapidLinear;
            }
            else
            {
                if (arc)
                    return TypeFormat.MoveTypeFeedArc;
                if (thread)
                    return TypeFormat.MoveTypeFeedThread;
                return TypeFormat.MoveTypeFeedLinear;
            }
        }
        internal static string UnitsToText(Unit unit)
        {
            switch (unit)
            {
                case Unit.Millimeter:
                    return TypeFormat.LengthUnitMillimeter;
                case Unit.Inch:
                    return TypeFormat.LengthUnitInchLongLowercase;
                default:
                    throw new NotImplementedException("Unknown unit.");
            }
        }
        /// <summary>
        /// Builds one localized line for each matched condition, in the fixed order of the checks
        /// below, and separates the lines with newline characters. An input with none of these
        /// flags yields an empty string. Each test requires every bit of its flag to be set.
        /// </summary>
        internal static string StopConditionToText(SimulationConditions stopCondition)
        {
            var sb = new StringBuilder();
            // Adds the separator only before the second and later entries, so the result has no
            // leading or trailing newline.
            Action<string> addString = x =>
            {
                if (sb.Length == 0)
                    sb.Append(x);
                else
                    sb.Append("\n" + x);
            };
            if ((stopCondition & SimulationConditions.WarnOperationChange) == SimulationConditions.WarnOperationChange)
                addString(UbvsResources.Dialogs.ViewerOverlayStopConditionOperationChange);
            if ((stopCondition & SimulationConditions.WarnToolChange) == SimulationConditions.WarnToolChange)
                addString(UbvsResources.Dialogs.ViewerOverlayStopConditionToolChange);
            if ((stopCondition & SimulationConditions.WarnCollision) == SimulationConditions.WarnCollision)
                addString(UbvsResources.Dialogs.ViewerOverlayStopConditionCollision);
            if ((stopCondition & SimulationConditions.WarnProximity) == SimulationConditions.WarnProximity)
                addString(UbvsResources.Dialogs.ViewerOverlayStopConditionProximityAlert);
            if ((stopCondition & SimulationConditions.WarnAxisOverrun) == SimulationConditions.WarnAxisOverrun)
                addString(UbvsResources.Dialogs.ViewerOverlayStopConditionAxisOverrun);
            if ((stopCondition & SimulationConditions.WarnToolAxisOrientationChange) == SimulationConditions.WarnToolAxisOrientationChange)
                addString(UbvsResources.Dialogs.ViewerOverlayStopConditionToolOrientation);
            if ((stopCondition & SimulationConditions.WarnToolInspection) == SimulationConditions.WarnToolInspection)
                addString(UbvsResources.Dialogs.ViewerOverlayStopConditionToolInspection);
            // Any of the three axis change flags produces one shared line, and that line appears
            // once even when several of the flags are set.
            if ((stopCondition & SimulationConditions.WarnXChange) == SimulationConditions.WarnXChange ||
                (stopCondition & SimulationConditions.WarnYChange) == SimulationConditions.WarnYChange ||
                (stopCondition & SimulationConditions.WarnZChange) == SimulationConditions.WarnZChange)
                addString(UbvsResources.Dialogs.ViewerOverlayStopConditionXYZChange);
            // The six X and Y match flags, including the upper and lower variants, likewise
            // collapse into a single "value matched" line.
            if ((stopCondition & SimulationConditions.WarnXEquals) == SimulationConditions.WarnXEquals ||
                (stopCondition & SimulationConditions.WarnXEqualsUpper) == SimulationConditions.WarnXEqualsUpper ||
                (stopCondition & SimulationConditions.WarnXEqualsLower) == SimulationConditions.WarnXEqualsLower ||
                (stopCondition & SimulationConditions.WarnYEquals) == SimulationConditions.WarnYEquals ||
                (stopCondition & SimulationConditions.WarnYEqualsUpper) == SimulationConditions.WarnYEqualsUpper ||
                (stopCondition & SimulationConditions.WarnYEqualsLower) == SimulationConditions.WarnYEqualsLower)
                addString(UbvsResources.Dialogs.ViewerOverlayStopConditionAnyValueMatched);
            // Any X, Y or Z exceed flag adds one shared "value exceeded" line.
            if ((stopCondition & SimulationConditions.WarnXExceed) == SimulationConditions.WarnXExceed ||
                (stopCondition & SimulationConditions.WarnYExceed) == SimulationConditions.WarnYExceed ||
                (stopCondition & SimulationConditions.WarnZExceed) == SimulationConditions.WarnZExceed)
                addString(UbvsResources.Dialogs.ViewerOverlayStopConditionXYZValueExceeded);
            if ((stopCondition & SimulationConditions.WarnMoveBreakpoint) == SimulationConditions.WarnMoveBreakpoint)
                addString(UbvsResources.Dialogs.ViewerOverlayStopConditionMoveBreakpoint);
            return sb.ToString();
        }
    }
}
