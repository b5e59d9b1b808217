using System;
using System.Globalization;
using System.Linq;
using UBVS.ViewModels;
using UbvsResources;

namespace UBVS.Model
{
    public static class OperationInfoCSVFormatter
    {
        public static string GetOperationInfoCSVHeader()
        {
            return String.Concat(
                 MainWindowXaml.OperationInfoCSVFormatterOperationNumber_Name,",",
                 MainWindowXaml.OperationInfoCSVFormatterOperationFeedLength_Name,",",
                 MainWindowXaml.OperationInfoCSVFormatterOperationFeedTime_Name,",",
                 MainWindowXaml.OperationInfoCSVFormatterOperationRapidLength_Name,",",
                 MainWindowXaml.OperationInfoCSVFormatterOperationRapidTime_Name,"\n");

        }

        /// <summary>
        /// Lengths use three decimals with a decimal point in every culture. The times are written
        /// in the culture's format, which may hold a comma, so they are quoted.
        /// </summary>
        public static string GetOperationInfoCSVLine(int operationIndex,
            double FeedLength, TimeSpan FeedTime,
            double RapidLength, TimeSpan RapidTime)
        {
            return String.Concat(
                operationIndex.ToString(), ",", String.Format(CultureInfo.InvariantCulture, "{0:F3}",FeedLength),",\"",TypeToText.TimeToText(FeedTime),"\",",String.Format(CultureInfo.InvariantCulture, "{0:F3}",RapidLength),",\"",TypeToText.TimeToText(RapidTime), "\"\n");
        }
    }
}
