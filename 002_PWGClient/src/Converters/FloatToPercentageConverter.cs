/*
 * Shows a float fraction as a whole-number percentage string, and turns edited percentage text
 * back into a fraction.
 */
namespace Tabula.PWGClient
{
	using System;
	using System.Globalization;
	
	using Avalonia;
	using Avalonia.Media;
	using Avalonia.Controls;
	using Avalonia.Data.Converters;
	
	public class FloatToPercentageConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			float input = (float)value;
			float multiplier = 100.0f;
			// The int cast truncates toward zero, so 0.257 becomes "25 %" and -0.019 becomes "-1
			// %".
			return $"{(int)(input * multiplier)} %";
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Removing the percent sign and trimming lets both "25 %" and "25%" parse to 0.25;
			// text that fails to parse gives null.
			string input = value.ToString().Replace("%", "").Trim();
			if (float.TryParse(input, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var result))
			{
				return result / 100.0f;
			}
			return null;
		}
	}
}
