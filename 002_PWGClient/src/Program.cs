using System;
using Avalonia;
using Avalonia.ReactiveUI;

// PropertyChanged.Fody weaves only the view model asking for it (Avalonia's controls raise their own changes)
[assembly: PropertyChanged.FilterType("Tabula.PWGClient.ProgressDialogView")]

namespace Tabula.PWGClient
{
    internal static class Program
    {
        [STAThread]
        public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

        public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace().UseReactiveUI();
    }
}
