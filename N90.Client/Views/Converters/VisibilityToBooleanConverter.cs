/*
 * Converts a Visibility to a bool and back for data binding, treating only Visible as true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace N90.Client.Views.Converters
{
    /// <summary>
    /// Visibility到布尔值的转换器
    /// </summary>
    public class VisibilityToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Visibility visibility)
            {
                // Hidden and Collapsed both give false, and so does any input that is not a
                // Visibility.
                return visibility == Visibility.Visible;
            }
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool boolValue)
            {
                // This yields only Visible or Collapsed, never Hidden, so a Hidden value does not
                // survive a round trip.
                return boolValue ? Visibility.Visible : Visibility.Collapsed;
            }
            return Visibility.Collapsed;
        }
    }
}
