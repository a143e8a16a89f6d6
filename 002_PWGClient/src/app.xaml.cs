using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System.Runtime.InteropServices.JavaScript;

namespace Tabula.PWGClient;
public partial class App : Application
{
}
