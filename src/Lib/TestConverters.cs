using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using Galtevik.ViewModel;
using tl.exported;

namespace Galtevik.Lib
{
	/// <summary>
	/// Test result flags (Test.Value) to the brush of the result: positive red, negative green,
	/// borderline orange, a test switched off gray, anything else black.
	/// </summary>
	public class TestToColorConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			uint result = (uint)value;
			if ((result & strip_info.POSITIVE) != 0) { return Brushes.Red; }
			if ((result & strip_info.NEGATIVE) != 0) { return Brushes.Green; }
			if ((result & strip_info.BORDERLINE) != 0) { return Brushes.Orange; }
			if ((result & ResultsVM.TEST_DISABLED) != 0) { return Brushes.Gray; }
			return Brushes.Black;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

	/// <summary>
	/// Test result flags (Test.Value) to the result text, in the same order as the report.
	/// </summary>
	public class TestToStringConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			uint result = (uint)value;
			if ((result & strip_info.POSITIVE) != 0) { return Galtevik.Resources.Resources.AsignmentTextPositive; }
			if ((result & strip_info.NEGATIVE) != 0) { return Galtevik.Resources.Resources.AsignmentTextNegative; }
			if ((result & strip_info.BORDERLINE) != 0) { return Galtevik.Resources.Resources.AsignmentTextBorderline; }
			if ((result & ResultsVM.TEST_DISABLED) != 0) { return Galtevik.Resources.Resources.AsignmentTextTestDisabled; }
			return Galtevik.Resources.Resources.AsignmentTextUnassignable;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
