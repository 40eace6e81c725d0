/*
 * Provides two WPF binding converters. One builds a rotation from an angle and a rectangle; the
 * other turns a rectangle's position into a margin.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Galtevik.View
{
    public class InnerAngleConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // Expects exactly an angle followed by a rectangle. Any other input, or an
                // exception, yields UnsetValue so the binding uses its fallback.
                if (values.Length == 2 && values[0] is double? && values[1] is System.Windows.Rect?)
                {
                    System.Windows.Rect r = (System.Windows.Rect)values[1];
                    // Pivots on the centre measured from the rectangle's own origin, not its
                    // absolute position as in MaskShape.GetRotation.
                    return new RotateTransform(((double?)values[0]).Value, r.Width / 2, r.Height / 2);
                }
            }
            catch (Exception) { }
            return DependencyProperty.UnsetValue;
        }
        public object[] ConvertBack(object values, Type[] targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class PositionConverter : IValueConverter
    {
        /// <summary>
        /// Rect(30,40,…) becomes Thickness(30,40,0,0); size is ignored. ConvertBack hands the value
        /// back unchanged.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            System.Windows.Rect r = (System.Windows.Rect)value;
            return new Thickness(r.Left, r.Top, 0, 0);
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }
    }
}
