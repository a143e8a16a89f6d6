/*
 * Builds display labels for bindings. For a sync view whose model is a Field, it uses name_desc
 * or, when that is empty, a cleaned-up name. A plain string value is cleaned up directly. A
 * missing model and a model that is not a Field give fixed placeholder strings.
 */
namespace Tabula.PWGClient
{
	using System;
	using System.Globalization;

	using Avalonia;
	using Avalonia.Media;
	using Avalonia.Controls;
	using Avalonia.Data.Converters;

	using Tabula.PMCore;
	using Tabula.SharedObjectMap;

	public class LabelConverter: IValueConverter
	{
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
            if (value is IGuidObjectSyncView)
			{
				GuidObject? item = ((IGuidObjectSyncView)value).GetModel();
				if (item == null)
				{
					return "<label_converter_error>";
				}

				if (item is Field)
				{
					Field field = item as Field;
					if (string.IsNullOrEmpty(field.name_desc))
					{
						return up(field.name);
					}
					return field.name_desc;
				}
				return "<label_converter_unknown>";
			}
			// Values that are neither sync views nor strings make this cast throw; null passes the
			// cast, and up turns it into "".
			return up((string)value);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value;
		}
		
		internal static string up(string v)
		{
			if (string.IsNullOrEmpty(v))
			{
				return "";
			}
			// Only the first character is uppercased, in the current culture, and underscores
			// become spaces: "max_speed" gives "Max speed".
			return v.Substring(0, 1).ToUpper() + v.Substring(1).Replace("_", " ");
		}
	}
}
