/*
 * Turns a bound ListBox into a visibility that shows an element only when exactly one item is
 * selected.
 */
namespace SimFlightPath.View
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;

    public class SingleItemSelectedVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is ListBox listBox)
            {
                return listBox.SelectedItems.Count == 1 ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                // Any value that is not a ListBox, including null, leaves the element visible.
                return Visibility.Visible;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // UnsetValue means no value is written back to the source.
            return DependencyProperty.UnsetValue;
        }
    }
}
