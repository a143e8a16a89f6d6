/*
 * Marker hierarchy item type adding nothing beyond its base class.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace Tabula.PWGClient;

public class OutputSurfaceGroup : HierarchyItem {
}
