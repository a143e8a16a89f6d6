/*
 * Converts a "#RRGGBBAA" string, with alpha last, into an HsvColor. It moves the alpha byte to the
 * front to get the "#AARRGGBB" form that Color.TryParse reads, and ConvertBack moves it back to
 * the end.
 */
namespace Tabula.PWGClient
{
	using System;
	using System.Globalization;
	
	using Avalonia;
	using Avalonia.Media;
	using Avalonia.Controls;
	using Avalonia.Data.Converters;
	
	public partial class HexColorConverterHSV : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is string tex)
			{
				// After the '#' is dropped, the last two characters move to the front: "#11223344"
				// becomes "44112233". Input shorter than six characters after the '#' makes
				// Substring throw.
				tex = tex.Substring(1);
				string tmp = tex.Substring(6);
				tmp += tex.Substring(0, 6);
				tex = tmp;
				if (Color.TryParse("#" + tex, out Color color)) 
				{
					return color.ToHsv(); // HSV
				}
			}
			return AvaloniaProperty.UnsetValue;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is HsvColor hsv) 
			{
				var color = HsvToColor(hsv.H, hsv.S, hsv.V);
				// If ToString gives "#AARRGGBB", dropping the '#' and moving the first two digits
				// to the end rebuilds "#RRGGBBAA", for example "#44112233" becomes "#11223344".
				var tmp = color.ToString().Substring(1);
				string test = tmp.Substring(2);
				test += tmp.Substring(0, 2);
				return "#" + test;
			}
			return AvaloniaProperty.UnsetValue;
		}
	}
}
