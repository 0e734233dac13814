/*
 * Formats an integer attribute position in thousandths as integer part, dot, remainder: 2500
 * becomes "2.500".
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace LE2.View.Fixtures
{
    [ValueConversion(typeof(int), typeof(string))]
    public class AttributePositionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int position = (int)value;
            int integer = position / 1000;
            int decimals = position % 1000;
            return string.Format("{0}.{1}", integer, decimals);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
