/*
 * Value converters for bindings: numbers to and from invariant-culture text, booleans to brushes
 * and opacity, file paths to bitmaps, string tests and capitalization. None of the converters
 * holds state. The ones that parse text back return BindingOperations.DoNothing on bad input, so
 * the bound source keeps its value. Several give AvaloniaProperty.UnsetValue from ConvertBack, so
 * they only work one way.
 */
namespace Tabula.PWGClient
{
	using System;
	using System.Globalization;
	using System.IO;

	using Avalonia;
	using Avalonia.Data;
	using Avalonia.Media;
	using Avalonia.Media.Imaging;
	using Avalonia.Data.Converters;

	// The converters App.AddAppResources() registers and the views look up by key.

	public class DebugConverter : IValueConverter
	{
		/// <summary>
		/// Logs each value to the debug output and passes it through unchanged in both directions.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			System.Diagnostics.Debug.WriteLine($"DebugConverter: {value}");
			return value;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value;
	}

	public class IntConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Any numeric value or numeric string widens to long, so 42.0 and "42" both give "42";
			// fractions round to even, so 2.5 gives "2" and 3.5 gives "4".
			return value == null ? "" : System.Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Only an optional sign and digits parse, so "1,000", " 5" and values outside int
			// range are rejected and the source keeps its value.
			if (int.TryParse(value?.ToString(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var result))
				return result;
			return BindingOperations.DoNothing;
		}
	}

	public class FloatConverter2 : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Shown with two decimals, e.g. 3.14159 becomes "3.14".
			return value == null ? "" : System.Convert.ToSingle(value, CultureInfo.InvariantCulture).ToString("0.00", CultureInfo.InvariantCulture);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Accepts a sign and a decimal point but no exponent, thousands separator or
			// surrounding spaces: "1.5" parses, "1,5" does not.
			if (float.TryParse(value?.ToString(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var result))
				return result;
			return BindingOperations.DoNothing;
		}
	}

	public class DoubleConverter2 : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Same two-decimal display and parsing rules as FloatConverter2, in double precision.
			return value == null ? "" : System.Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("0.00", CultureInfo.InvariantCulture);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (double.TryParse(value?.ToString(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var result))
				return result;
			return BindingOperations.DoNothing;
		}
	}

	// true -> the brush (or colour) given as parameter, false -> white
	public class BoolToColorToggleConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// A parameter that is neither a Color nor an IBrush gives null, not white.
			if (value is true)
				return parameter is Color c ? new SolidColorBrush(c) : parameter as IBrush;
			return Brushes.White;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => AvaloniaProperty.UnsetValue;
	}

	// a file path -> the bitmap, when the file is there
	public class BitmapValueConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// A non-string value, a missing file or an image that fails to decode all give null;
			// each conversion creates a new Bitmap.
			if (value is string path && File.Exists(path))
			{
				try { return new Bitmap(path); }
				catch { }
			}
			return null;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => AvaloniaProperty.UnsetValue;
	}

	public class BoolToOpacityConverter : IValueConverter
	{
		/// <summary>
		/// Anything but boolean true, null included, is fully transparent; ConvertBack maps any
		/// positive opacity to true.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is true ? 1.0 : 0.0;

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value is double d && d > 0;
	}

	public class StringToBoolConverter : IValueConverter
	{
		/// <summary>
		/// Non-string values count as empty and give false.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !string.IsNullOrEmpty(value as string);

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => AvaloniaProperty.UnsetValue;
	}

	public class StringCapitalizeConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var s = value as string;
			// Only the first character is upper-cased, invariantly: "hello world" becomes "Hello
			// world"; null and empty strings come back as they are.
			return string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0], CultureInfo.InvariantCulture) + s.Substring(1);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => AvaloniaProperty.UnsetValue;
	}

	public partial class HexColorConverterHSV
	{
		/// <summary>
		/// Hue, saturation and value become an opaque RGB colour, since alpha is passed as 1.
		/// </summary>
		static Color HsvToColor(double h, double s, double v) => new HsvColor(1, h, s, v).ToRgb();
	}
}
