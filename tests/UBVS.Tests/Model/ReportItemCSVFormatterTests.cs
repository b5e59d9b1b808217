/*
 * Checks the CSV text built for report items and operation info. Each item line starts with the
 * group's range, then the item kind and its own columns. Times are rounded before being split into
 * hours, minutes and seconds, and only the units needed are shown. Item distances and operation
 * numbers keep a decimal point even under a culture that writes a decimal comma.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using MeldeRix;
using UBVS.Model;
using UBVS.ViewModels;
using UbvsResources;
using Xunit;

namespace UBVS.Tests.Model
{
    public class ReportItemCSVFormatterTests
    {
        [Fact]
        public void ExportWritesHeaderAndOneLinePerItemOfEachKind()
        {
            var groups = new[]
            {
                new ReportItemGroup
                {
                    RangeFrom = 3, RangeTo = 5,
                    Items = new List<ReportItem>
                    {
                        new CollisionReportItem(MachinePart.Holder, MachinePart.Stock),
                        new ProximityAlertReportItem(MachinePart.Cutter, MachinePart.Fixture, 2.5),
                    }
                },
                new ReportItemGroup
                {
                    RangeFrom = 7, RangeTo = 7,
                    Items = new List<ReportItem>
                    {
                        new ToolOrientationReportItem("T1", "Spindle A"),
                        new AxisOverrunReportItem("X", AxisLimitType.Upper),
                    }
                },
            };

            var header = ReportItemCSVFormatter.GetCSVHeader();
            var lines = ReportItemCSVFormatter.GetCSVLines(groups).ToList();

            // The header has seven columns. Lines may leave trailing columns out.
            Assert.Equal(7, header.TrimEnd('\n').Split(',').Length);
            // The cutter is written with the flute name, and the proximity distance goes to the
            // seventh column after an empty sixth. An axis overrun writes the axis, an empty
            // column, then the limit type.
            Assert.Equal(new[]
            {
                "3,5," + MainWindowXaml.CollisionReportCSVFormatterCollision_Name + "," + MainWindowXaml.MachinePartToCSVFormatHolder_Name + "," + MainWindowXaml.MachinePartToCSVFormatStock_Name,
                "3,5," + MainWindowXaml.CollisionReportCSVFormatterProximityAlert_Name + "," + MainWindowXaml.MachinePartToCSVFormatFlute_Name + "," + MainWindowXaml.MachinePartToCSVFormatFixture_Name + ",," + 2.5,
                "7,7," + MainWindowXaml.CollisionReportCSVFormatterToolOrientation_Name + "," + string.Format(MainWindowXaml.ToolWindowReportFilterToolOrientation_Template, "T1", "") + ",Spindle A",
                "7,7," + MainWindowXaml.CollisionReportCSVFormatterAxisOverrun_Name + ",X,," + MainWindowXaml.AxisLimitTypeToCSVFormatUpperLimit_Name,
            }, lines);
        }

        [Fact]
        public void OperationLinesRoundTimesBeforeSplittingThemAndShowOnlyTheUnitsNeeded()
        {
            // 59.996 seconds rounds to 60 first, so the result is 1 minute 0 seconds, not 59
            // seconds plus a fraction.
            Assert.Equal(string.Format(TypeFormat.TimeSpanFormatSecondsMinutes, 0.0, 1L), TypeToText.TimeToText(TimeSpan.FromSeconds(59.996)));
            // 3725.456 seconds rounds to 3725.46, which splits into 1 hour, 2 minutes and 5.46
            // seconds.
            Assert.Equal(string.Format(TypeFormat.TimeSpanFormatSecondsMinutesHours, 5.46, 2L, 1L), TypeToText.TimeToText(TimeSpan.FromSeconds(3725.456)));
            // An operation line is the index, a number to three decimals, a quoted time, another
            // three-decimal number and a quoted time, ending in "\n".
            Assert.Equal(string.Format("2,{0:F3},\"{1}\",{2:F3},\"{3}\"\n", 1.5, string.Format(TypeFormat.TimeSpanFormatSeconds, 3.0), 0.25, string.Format(TypeFormat.TimeSpanFormatSeconds, 0.0)),
                OperationInfoCSVFormatter.GetOperationInfoCSVLine(2, 1.5, TimeSpan.FromSeconds(3), 0.25, TimeSpan.Zero));
        }

        [Fact]
        public void LinesKeepTheirColumnsWhereTheCultureWritesADecimalComma()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes 2.5 as "2,5", which would add an extra column to a line. The culture is
            // restored in finally so other tests are not affected.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var group = new ReportItemGroup { RangeFrom = 1, RangeTo = 2, Items = new List<ReportItem> { new ProximityAlertReportItem(MachinePart.Cutter, MachinePart.Fixture, 2.5) } };
                Assert.EndsWith(",2.5", ReportItemCSVFormatter.GetCSVLines(new[] { group }).Single());
                // The times, which the culture writes, are quoted.
                Assert.Equal(string.Format("2,1.500,\"{0}\",0.250,\"{1}\"\n", TypeToText.TimeToText(TimeSpan.FromSeconds(3)), TypeToText.TimeToText(TimeSpan.Zero)),
                    OperationInfoCSVFormatter.GetOperationInfoCSVLine(2, 1.5, TimeSpan.FromSeconds(3), 0.25, TimeSpan.Zero));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
