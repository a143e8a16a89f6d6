using System.Linq;
using Avalonia;
using Avalonia.LogicalTree;

namespace Tabula.AvaloniaUtils
{
    public static class AvaloniaUtils
    {
        // the nearest logical ancestor of type T (a tab's content finds its TabItem this way), or null
        public static T FindAncestor<T>(this Visual visual) where T : class
        {
            return visual.GetLogicalAncestors().OfType<T>().FirstOrDefault();
        }
    }
}
