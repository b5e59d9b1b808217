/*
 * Turns report item groups into CSV text. Each item becomes one line that starts with its group's
 * from and to range, followed by columns that depend on the item type. The header names seven
 * columns. Machine part and limit type names come from resource strings, with an empty string for
 * unlisted values.
 */
using MeldeRix;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UBVS.ViewModels;
using UbvsResources;

namespace UBVS.Model
{
    public static class ReportItemCSVFormatter
    {
        /// <summary>
        /// Lines are produced lazily, so an unsupported item type throws NotSupportedException only
        /// when enumeration reaches it.
        /// </summary>
        public static IEnumerable<string> GetCSVLine(ReportItemGroup group)
        {
            foreach (var reportItem in group.Items)
            {
                switch (reportItem)
                {
                    case CollisionReportItem collisionItem:
                        yield return group.RangeFrom.ToString() + "," + group.RangeTo.ToString() + "," + GetCSVLine(collisionItem);
                        break;
                    case ProximityAlertReportItem proximityAlertItem:
                        yield return group.RangeFrom.ToString() + "," + group.RangeTo.ToString() + "," + GetCSVLine(proximityAlertItem);
                        break;
                    case ToolOrientationReportItem toolOrientationItem:
                        yield return group.RangeFrom.ToString() + "," + group.RangeTo.ToString() + "," + GetCSVLine(toolOrientationItem);
                        break;
                    case AxisOverrunReportItem axisOverrunItem:
                        yield return group.RangeFrom.ToString() + "," + group.RangeTo.ToString() + "," + GetCSVLine(axisOverrunItem);
                        break;
                    default:
                        throw new NotSupportedException();
                }
            }
        }

        public static string GetCSVHeader()
        {
            // Seven columns: from, to, event, two component columns, limit type and range; the
            // component name is used twice.
            return
                MainWindowXaml.CollisionReportCSVFormatterHeaderFromMove_Name + "," +
				MainWindowXaml.CollisionReportCSVFormatterHeaderToMove_Name + "," +
				MainWindowXaml.CollisionReportCSVFormatterHeaderEvent_Name + "," +
				MainWindowXaml.CollisionReportCSVFormatterHeaderComponent_Name + "," +
				MainWindowXaml.CollisionReportCSVFormatterHeaderComponent_Name + "," +
				MainWindowXaml.CollisionReportCSVFormatterHeaderLimitType_Name + "," +
				MainWindowXaml.CollisionReportCSVFormatterHeaderRange_Name + "\n";
        }

        public static IEnumerable<string> GetCSVLines(IEnumerable<ReportItemGroup> groups)
        {
            // Flattens in group order, and each group contributes one line per item.
            return groups.SelectMany(group => GetCSVLine(group));
        }

        private static string GetCSVLine(CollisionReportItem collisionItem)
        {
            // Five columns in all: the range, the event name and the two colliding parts; the
            // limit type and range columns are left off.
            return
                MainWindowXaml.CollisionReportCSVFormatterCollision_Name + "," +
                MachinePartToCSVFormat(collisionItem.CollisionPair.Item1) + "," +
                MachinePartToCSVFormat(collisionItem.CollisionPair.Item2);
        }

        private static string GetCSVLine(ProximityAlertReportItem proximityAlertItem)
        {
            // Fills all seven columns. The doubled comma leaves the limit type empty, and the
            // safety distance uses the invariant culture, so it has a decimal point in every
            // culture.
            return
                MainWindowXaml.CollisionReportCSVFormatterProximityAlert_Name + "," +
                MachinePartToCSVFormat(proximityAlertItem.CollisionPair.Item1) + "," +
                MachinePartToCSVFormat(proximityAlertItem.CollisionPair.Item2) + "," +
                "," + String.Format(CultureInfo.InvariantCulture, "{0}", proximityAlertItem.SafetyDistance);
        }

        private static string GetCSVLine(ToolOrientationReportItem toolOrientationItem)
        {
            // The template receives the tool name and an empty second argument; the spindle name
            // fills the second component column.
            return
			    MainWindowXaml.CollisionReportCSVFormatterToolOrientation_Name + "," + 
                String.Format( MainWindowXaml.ToolWindowReportFilterToolOrientation_Template, toolOrientationItem.ToolName, "")
                + "," + toolOrientationItem.SpindleName;
        }

        private static string GetCSVLine(AxisOverrunReportItem axisOverrunItem)
        {
            // The axis name fills the first component column, the doubled comma leaves the second
            // one empty, and the limit type lands in its own column.
            return
			    MainWindowXaml.CollisionReportCSVFormatterAxisOverrun_Name + "," +
                axisOverrunItem.AxisName + "," +
                "," + AxisLimitTypeToCSVFormat(axisOverrunItem.AxisLimitType);
        }

        private static string MachinePartToCSVFormat(MachinePart machinePart)
        {
            switch (machinePart)
            {
                case MachinePart.Cutter:
                    // Cutter is written with the flute name.
                    return MainWindowXaml.MachinePartToCSVFormatFlute_Name;
                case MachinePart.Holder:
                    return MainWindowXaml.MachinePartToCSVFormatHolder_Name;
                case MachinePart.Arbor:
                    return MainWindowXaml.MachinePartToCSVFormatArbor_Name;
                case MachinePart.Shaft:
                    return MainWindowXaml.MachinePartToCSVFormatShaft_Name;
                case MachinePart.Tool:
                    return MainWindowXaml.MachinePartToCSVFormatTool_Name;
                case MachinePart.Stock:
                    return MainWindowXaml.MachinePartToCSVFormatStock_Name;
                case MachinePart.Fixture:
                    return MainWindowXaml.MachinePartToCSVFormatFixture_Name;
                case MachinePart.Machine:
                    return MainWindowXaml.MachinePartToCSVFormatMachine_Name;
                // Unlisted parts give an empty cell rather than an error.
                default: return "";
            }
        }

        private static string AxisLimitTypeToCSVFormat(AxisLimitType axisLimitType)
        {
            switch (axisLimitType)
            {
                case AxisLimitType.Lower: return MainWindowXaml.AxisLimitTypeToCSVFormatLowerLimit_Name;
                case AxisLimitType.Upper: return MainWindowXaml.AxisLimitTypeToCSVFormatUpperLimit_Name;
            }
            // Limit types other than lower and upper give an empty cell.
            return "";
        }
    }
}
