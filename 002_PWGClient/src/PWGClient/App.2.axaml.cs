using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Avalonia.Styling;

namespace Tabula.PWGClient;

public partial class App : Application
{
}
