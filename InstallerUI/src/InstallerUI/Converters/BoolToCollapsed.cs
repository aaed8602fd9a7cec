/*
 * Converts a bool into Visible when true and Collapsed when false, and back. The incoming value
 * must be a bool, since the direct cast throws on null or on any other type.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace InstallerUI.Converters
{
    class BoolToCollapsed : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var visible = (bool) value;
            if (visible)
            {
                return Visibility.Visible;
            }
            else
            {
                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Hidden and Collapsed both convert back to false; only Visible gives true.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var vis = (Visibility) value;
            if (vis == Visibility.Visible)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
