/*
 * Binding converter that gives true for a non-empty string and false for null, an empty string or
 * any non-string value; converting back is not supported.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace Galtevik.ViewModel
{
    class NotEmptyStringToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string val = value as string;
            // Whitespace-only text counts as non-empty.
            return (!String.IsNullOrEmpty(val));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new InvalidCastException();
        }
    }
}
