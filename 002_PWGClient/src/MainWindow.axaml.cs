/*
 * Main window shell. It stores itself in a static Instance, loads its XAML, and uses the
 * MainWindowUI singleton as its data context. It passes every client-size change to that singleton
 * and asks it to refit. When it closes, it also closes any open update window.
 */
using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;

using Avalonia;
using Avalonia.Threading;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Material.Icons;
using Material.Icons.Avalonia;
using Avalonia.Layout;

using DialogHostAvalonia;
using NetSparkleUpdater.UI.Avalonia;

using Newtonsoft.Json;

using SkiaSharp;

using Tabula.PMCore;
using Tabula.SharedObjectMap;
using Tabula.PWGClient;

namespace Tabula.PWGClient
{
    public partial class MainWindow : Window
    {
        public static MainWindow Instance;

        public MainWindow()
        {
            // Instance is assigned before the XAML loads, so it is already set during loading;
            // constructing another window replaces it.
            Instance = this;
            InitializeComponent(true, true);
            DataContext = MainWindowUI.Instance;

            // GetObservable sends the current value when subscribed, so OnWindowResized runs once
            // here as well as on each later resize.
            this.GetObservable(ClientSizeProperty).Subscribe(OnWindowResized);

            this.Closing += (object? s, WindowClosingEventArgs a) =>
            {
                if (UpdateAvailableWindow.Instance != null)
                {
                    UpdateAvailableWindow.Instance.Close();
                }
            };
        }

        public void OnWindowResized(Size size)
        {
            // The new size is stored before Fit runs.
            MainWindowUI.Instance.WindowSize = size;
            MainWindowUI.Instance.Fit();
        }

        /// <summary>
        /// The XAML loads only when loadXaml is true; attachDevTools is accepted but not used here.
        /// </summary>
        public void InitializeComponent(bool loadXaml = true, bool attachDevTools = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
