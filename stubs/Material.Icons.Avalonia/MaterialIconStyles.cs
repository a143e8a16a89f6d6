// Stand-in for Material.Icons.Avalonia's MaterialIconStyles, which the App includes: the MaterialIcon here
// draws itself (no template), so these styles hold nothing and only give the App's include its type.
using System;
using Avalonia.Styling;

namespace Material.Icons.Avalonia
{
    public class MaterialIconStyles : Styles
    {
        public MaterialIconStyles(IServiceProvider serviceProvider = null)
        {
        }
    }
}
