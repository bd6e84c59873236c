/*
 * WPF binding converter that shows an element when the bound bool is false and collapses it when
 * true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WpfLockscreen.Converters
{
    /// <summary>
    /// Converter that shows content when boolean is false, hides when true
    /// </summary>
    public class InverseBooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool boolValue)
            {
                // Collapsed rather than Hidden, so the element also gives up its layout space.
                return boolValue ? Visibility.Collapsed : Visibility.Visible;
            }
            
            // Default fallback: collapsed (hide) if we can't determine
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Visibility visibility)
            {
                // Anything other than Visible, including Hidden, converts back to true; a value
                // that is not a Visibility gives false.
                return visibility != Visibility.Visible;
            }
            
            return false;
        }
    }
}
