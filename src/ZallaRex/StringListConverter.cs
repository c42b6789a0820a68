using System;
using System.Globalization;
using System.Windows.Data;

namespace ZallaRex
{
    /// <summary>
    /// Picks line N (ConverterParameter N) of a multi-line string, e.g. the name or the unit of a
    /// SeriesName set to "name\nunit". A line that does not exist gives an empty string.
    /// </summary>
    public class StringListConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var lines = (value as string ?? "").Split('\n');
            var index = System.Convert.ToInt32(parameter, CultureInfo.InvariantCulture);
            return index >= 0 && index < lines.Length ? lines[index] : "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
