/*
 * Avalonia user control whose two button handlers each pass a fixed store-page address to
 * App.OpenURL, one for the Apple store and one for Google Play.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Runtime.CompilerServices;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace Tabula.PWGClient;

public partial class ToolsPage : UserControl
{
    public ToolsPage()
    {
        // Loads the paired AXAML layout; named controls and wired click handlers exist only after
        // this runs.
        InitializeComponent();
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
    }
    /// <summary>
    /// Bound to a button from the AXAML by method name, so renaming it must be matched there.
    /// </summary>
    private async void bt_store_apple(object sender,RoutedEventArgs args)
    {
        App.OpenURL("https://apps.apple.com/it/app/s-argame-controller/id6450183642");
    }
    private async void bt_store_google(object sender, RoutedEventArgs args)
    {
        App.OpenURL("https://play.google.com/store/apps/details?id=eu.dradazo.sargamecontroller");
    }
}
