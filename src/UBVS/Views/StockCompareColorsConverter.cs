using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media;
using UBVS.ViewModels;
using UBVS.WpfUtils;
using UBVS.WpfUtils.Collections;

namespace UBVS.Views
{
    /// <summary>
    /// Shows the stock compare colour bands on a ColorIntervalBar as one equal cell each, in their
    /// order: the bands' colours as its Brushes, and the ticks 1 to count - 1 between the cells as
    /// its Ticks (its Maximum is the count).
    /// </summary>
    public class StockCompareColorsConverter : BaseConverter, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var bands = (IEnumerable<StockCompareGrid>)value;
            if (targetType == typeof(BrushCollection))
            {
                var brushes = new BrushCollection();
                foreach (var band in bands)
                    brushes.Add(new SolidColorBrush(band.Color));
                return brushes;
            }
            return new DoubleCollection(bands.Skip(1).Select((band, i) => (double)(i + 1)));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
