using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using Galtevik.Model;

namespace Galtevik.Lib
{
	/// <summary>
	/// GStrip.Lines to the line whose name is the parameter, or null when the strip has none.
	/// </summary>
	public class LinesIndexConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return ((IEnumerable<Line>)value).FirstOrDefault(l => l.Name == (string)parameter);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

	/// <summary>
	/// GStrip.Tests to the test at the column index given as the parameter (an int), or null when
	/// the strip has fewer tests.
	/// </summary>
	public class TestsIndexConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			IList<Test> tests = (IList<Test>)value;
			int index = (int)parameter;
			return index < tests.Count ? tests[index] : null;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
