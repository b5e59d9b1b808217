/*
 * Lets a WPF binding show a Unit value as display text through TypeToText.UnitsToText. It works
 * only one way: ConvertBack throws, and Convert casts the value directly to Unit.
 */
using MeldeRix;
using System;
using System.Globalization;
using UBVS.WpfUtils;
using System.Windows.Data;

namespace UBVS.ViewModels
{
    public class UnitStringConverter : BaseConverter, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return TypeToText.UnitsToText((Unit)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
