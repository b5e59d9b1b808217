using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using UBVS.WpfUtils;

namespace UBVS.Views
{
    /// <summary>
    /// Places a move on the timeline: from the move index, the slider's maximum and its width, the
    /// left margin that puts the move at its share of the width.
    /// </summary>
    public class TimelineOffsetConverter : BaseConverter, IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            return values[0] is int index && values[1] is double maximum && values[2] is double width && maximum > 0
                ? new Thickness(index / maximum * width, 0, 0, 0)
                : new Thickness();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
