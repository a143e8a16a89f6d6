/*
 * Turns a bound value into a boolean that is true only for an IList with at least one element;
 * binding back is unsupported and returns UnsetValue.
 */
namespace Tabula.PWGClient
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Globalization;
	
	using Avalonia;
	using Avalonia.Media;
	using Avalonia.Controls;
	using Avalonia.Data.Converters;
	
	public class CollectionHasElementsConverter: IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
            // Null and values that are not IList give false instead of throwing.
            var list = value as IList;
			return list != null && list.Count > 0;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return AvaloniaProperty.UnsetValue;
		}
	}
}
