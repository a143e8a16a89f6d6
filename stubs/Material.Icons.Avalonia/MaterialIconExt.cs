// Stand-in for Material.Icons.Avalonia's MaterialIconExt: `{MaterialIconExt Kind=...}` gives a MaterialIcon of that kind.
using System;
using Avalonia.Markup.Xaml;

namespace Material.Icons.Avalonia
{
    public class MaterialIconExt : MarkupExtension
    {
        public MaterialIconKind Kind { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return new MaterialIcon { Kind = Kind };
        }
    }
}
