/*
 * Maps a date to a group label for the flights list: Today, Yesterday, This week, or the month and
 * year.
 */
namespace SimFlightPath.View
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    public class DateGroupConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a DateTime; anything else throws on the unboxing cast.
            var modifiedDate = (DateTime) value;
            if (modifiedDate.Date == DateTime.Now.Date)
            {
                return "Today";
            }
            else if (modifiedDate.Date == DateTime.Now.AddDays(-1).Date)
            {
                return "Yesterday";
            }
            else if (modifiedDate.Date > DateTime.Now.AddDays(-7).Date)
            {
                return "This week";
            }
            else
            {
                // en-US keeps the label as the full English month name followed by the four-digit
                // year, whatever the UI culture.
                return modifiedDate.ToString("MMMM yyyy", Globals.USCulture);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only.
            throw new NotSupportedException();
        }
    }
}
