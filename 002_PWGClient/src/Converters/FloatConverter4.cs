/*
 * Shows a float as a four-decimal invariant-culture string, and parses edited text back into a
 * float.
 */
namespace Tabula.PWGClient
{
	using System;
	using System.Globalization;
	
	using Avalonia;
	using Avalonia.Media;
	using Avalonia.Controls;
	using Avalonia.Data.Converters;
	
	public class FloatConverter4 : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// The value must be a boxed float; any other type makes this cast throw.
			float val = (float)value;
			if (val != 0)
			{
				return val.ToString("0.0000", CultureInfo.InvariantCulture);
			}
			return "0.0000";
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Only a leading sign and a decimal point are allowed, so "1,5", "1e3" or " 1" fail
			// and null is returned.
			if (float.TryParse(value.ToString(), System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var result))
			{
				return result;
			}
			return null;
		}
	}
}
