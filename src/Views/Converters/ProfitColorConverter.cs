/*
 * WPF one-way converter that picks a text brush from a profit value. A positive decimal gives
 * green, a negative one gives red, and zero, null or any non-decimal gives gray; ConvertBack
 * throws.
 */
using System;
using System.Windows.Data;

namespace PelneFen.Views.Converters
{
    public class ProfitColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only a boxed decimal matches, so an int or double profit falls through to gray.
            if (value is decimal profit)
            {
                if (profit > 0)
                {
                    return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 197, 94));
                }
                else if (profit < 0)
                {
                    return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
                }
            }
            return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 114, 128));
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
