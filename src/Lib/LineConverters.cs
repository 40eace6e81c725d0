using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using tl.exported;

namespace Galtevik.Lib
{
	/// <summary>
	/// Line assignment flags (Line.Assignment) to the mark shown beside or instead of the value,
	/// as in the report: "[-]" for an overturned line, "[∅]" for a line outside every assignment,
	/// "!" for an unclear or broken line, otherwise "".
	/// </summary>
	public class LineAssignmentSpecialMarkSymbolConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return Mark((uint)value);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}

		internal static string Mark(uint assignment)
		{
			if ((assignment & line.OVERTURNED) != 0) { return "[-]"; }
			if ((assignment & (line.POSITIVE | line.NEGATIVE | line.BORDERLINE)) == 0) { return "[∅]"; }
			if ((assignment & (line.UNCLEAR | line.BROKEN)) != 0) { return "!"; }
			return "";
		}
	}

	/// <summary>
	/// Line assignment flags (Line.Assignment) to the text that explains the mark, or "" when
	/// there is none.
	/// </summary>
	public class LineAssignmentSpecialMarkStringConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			uint assignment = (uint)value;
			if ((assignment & line.OVERTURNED) != 0) { return Galtevik.Resources.Resources.LineAssignmentOverturnText; }
			if ((assignment & (line.POSITIVE | line.NEGATIVE | line.BORDERLINE)) == 0) { return Galtevik.Resources.Resources.LineAssignmentOutsideText; }
			if ((assignment & line.BROKEN) != 0) { return Galtevik.Resources.Resources.LineAssignmentBrokenText; }
			if ((assignment & line.UNCLEAR) != 0) { return Galtevik.Resources.Resources.LineAssignmentUnclearText; }
			return "";
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

	/// <summary>
	/// Line assignment flags (Line.Assignment) to Visible when the line has a mark.
	/// </summary>
	public class LineAssignmentSpecialMarkVisibilityConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return LineAssignmentSpecialMarkSymbolConverter.Mark((uint)value).Length > 0 ? Visibility.Visible : Visibility.Collapsed;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

	/// <summary>
	/// Line assignment flags (Line.Assignment) to Visible when the line value is shown: the line
	/// is positive, negative or borderline and not overturned.
	/// </summary>
	public class LineValueVisibilityConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			uint assignment = (uint)value;
			return (assignment & line.OVERTURNED) == 0 && (assignment & (line.POSITIVE | line.NEGATIVE | line.BORDERLINE)) != 0 ? Visibility.Visible : Visibility.Collapsed;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

	/// <summary>
	/// Line assignment flags (Line.Assignment) to the brush of the line: overturned gray, positive
	/// red, borderline orange, negative green, outside black.
	/// </summary>
	public class LineAssignmentBrushConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			uint assignment = (uint)value;
			if ((assignment & line.OVERTURNED) != 0) { return Brushes.Gray; }
			if ((assignment & line.POSITIVE) != 0) { return Brushes.Red; }
			if ((assignment & line.BORDERLINE) != 0) { return Brushes.Orange; }
			if ((assignment & line.NEGATIVE) != 0) { return Brushes.Green; }
			return Brushes.Black;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
