using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Galtevik.ViewModel;
using tl.exported;

namespace Galtevik.Lib
{
	/// <summary>
	/// Strip assignment flags (GStrip.Assignment) to the visibility of a reference cell icon. The
	/// parameter names the icon, "ok" (the default) or "notOk"; "notOk" is shown when the reference
	/// line was not found. Neither is shown for a strip that was not detected.
	/// </summary>
	public class SIAssignmentToReferenceVisibilityConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			uint assignment = (uint)value;
			if ((assignment & strip_info.DETECTED) == 0) { return Visibility.Collapsed; }
			ReferenceCellIcon icon = parameter == null ? ReferenceCellIcon.ok : (ReferenceCellIcon)Enum.Parse(typeof(ReferenceCellIcon), parameter.ToString());
			bool notFound = (assignment & strip_info.REF_LINE_NOT_FOUND) != 0;
			return notFound == (icon == ReferenceCellIcon.notOk) ? Visibility.Visible : Visibility.Collapsed;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

	/// <summary>
	/// Strip assignment flags (GStrip.Assignment) to Visible when SIAssignmentInfoStringConverter
	/// gives a text.
	/// </summary>
	public class SIAssignmentInfoVisbilityConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return SIAssignmentInfoStringConverter.Info((uint)value).Length > 0 ? Visibility.Visible : Visibility.Collapsed;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

	/// <summary>
	/// Strip assignment flags (GStrip.Assignment) to the warnings of a detected strip, one a line:
	/// start line corrected or not set, and reference line not found, as in the report.
	/// </summary>
	public class SIAssignmentInfoStringConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return Info((uint)value);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}

		internal static string Info(uint assignment)
		{
			List<string> texts = new List<string>();
			if ((assignment & strip_info.DETECTED) != 0)
			{
				if ((assignment & strip_info.START_LINE_CORRECTED) != 0) { texts.Add(Galtevik.Resources.Resources.StripAssignmentStartLineCorrectedText); }
				else if ((assignment & strip_info.START_LINE_SET) == 0) { texts.Add(Galtevik.Resources.Resources.StripAssignmentStartLineNotSetText); }
				if ((assignment & strip_info.REF_LINE_NOT_FOUND) != 0) { texts.Add(Galtevik.Resources.Resources.StripAssignmentRefLineNotFoundText); }
			}
			return string.Join(Environment.NewLine, texts);
		}
	}

	/// <summary>
	/// Conjugate control result (GStrip.ConjugateControlResult) to Visible when there is one. With
	/// a parameter of "True" or "False", only that result is Visible.
	/// </summary>
	public class StripConjugateControlVisibilityConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			bool? result = value as bool?;
			if (!result.HasValue) { return Visibility.Collapsed; }
			return parameter == null || result.Value == bool.Parse(parameter.ToString()) ? Visibility.Visible : Visibility.Collapsed;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

	/// <summary>
	/// Strip assignment flags (GStrip.Assignment) to Visible when the strip raised the antigen
	/// warning (GStrip.AntigenWarningMessage holds its text).
	/// </summary>
	public class AntigenWarningVisibilityConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return ((uint)value & strip_info.ANTIGEN_WARNING) != 0 ? Visibility.Visible : Visibility.Collapsed;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
