/*
 * Converts between a "#RRGGBBAA" string with alpha last and an Avalonia Color by rotating the
 * alpha byte to the front for parsing and back to the end when writing.
 */
namespace Tabula.PWGClient
{
	using System;
	using System.Globalization;
	
	using Avalonia;
	using Avalonia.Media;
	using Avalonia.Controls;
	using Avalonia.Data.Converters;
	
	public class HexColorConverterRGBA : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is string tex)
			{
				tex = tex.Substring(1);
				string tmp = tex.Substring(6);
				tmp += tex.Substring(0, 6);
				tex = tmp;
				Color color;
				if (Color.TryParse("#" + tex, out color)) 
				{
					return color;
				}
			}
			return AvaloniaProperty.UnsetValue;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is Color color)
			{
				uint hex = color.ToUInt32();
				// X8 pads to eight uppercase digits, so 0x44112233 gives "44112233", which is
				// rotated to "#11223344".
				string tmp = $"{hex:X8}";
				string test = tmp.Substring(2);
				test += tmp.Substring(0, 2);
				return "#" + test;
			}
			return AvaloniaProperty.UnsetValue;
		}
	}
}
