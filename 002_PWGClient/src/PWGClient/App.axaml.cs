using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Xaml.Interactivity;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Tabula.PWGClient.Services;
using NetSparkleUpdater.SignatureVerifiers;
using NetSparkleUpdater;
using Avalonia.Threading;

namespace Tabula.PWGClient;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Service registration
        var strategy = new NoSelectionStrategy(true);
        var collection = new ServiceCollection();

        collection.AddSingleton<ILoggerService, LoggerService>();
        collection.AddSingleton(s => (LoggerService)s.GetRequiredService<ILoggerService>());

        collection.AddSingleton<ISignalRService, SignalRService>();
        collection.AddSingleton<IHardwareScannerService, HardwareScannerService>();

        collection.AddSingleton<ISerialPortScannerService>(new SerialPortScannerService(strategy));
        collection.AddSingleton(s => (SerialPortScannerService)s.GetRequiredService<ISerialPortScannerService>());
        collection.AddSingleton(strategy);

        var vidcollection = new List<string>() { "1A86", "0403", "1E03", "239A", "0CE9", "04B8" };
        collection.AddSingleton<IUsbScannerService>(new UsbScannerService(true, vidcollection));
        collection.AddSingleton(s => (UsbScannerService)s.GetRequiredService<IUsbScannerService>());

        collection.AddSingleton<INetworkScannerService, NetworkScannerService>();
        collection.AddSingleton<INetworkPrinterService, NetworkPrinterService>();
        collection.AddSingleton<ISettingsService, SettingsService>();
        collection.AddSingleton<ICashDrawerService, CashDrawerService>();
        collection.AddSingleton<ILicenseActivatorService, LicenseActivatorService>();
        collection.AddSingleton<IPrintingService, PrintingService>();
        collection.AddSingleton<ITemplateStorageService, TemplateStorageService>();
        collection.AddSingleton<IWindowService, WindowService>();

        Ioc.Default.ConfigureServices(collection.BuildServiceProvider());

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            IWindowService windowService = Ioc.Default.GetRequiredService<IWindowService>();

            _ = windowService.ShowAsync();
        }

        base.OnFrameworkInitializationCompleted();
    }

    private IValueConverter? FindConverter(string key)
    {
        return this.FindResource(key) as IValueConverter;
    }

    private Grid CreatePropertyGrid()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("70,*") };

        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(label);
        Grid.SetColumn(label, 0);
        label.Classes.Add("property");
        label.Bind(ToolTip.TipProperty, new Binding("tooltip"));
        label.Bind(TextBlock.TextProperty, new Binding("Label") { Converter = FindConverter("LabelConverter") });

        return grid;
    }

    private Control BuildTextPropertyTemplate(string converterKey)
    {
        var grid = CreatePropertyGrid();

        var textBox = new TextBox { VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(textBox);
        Grid.SetColumn(textBox, 1);
        textBox.Classes.Add("property");

        var behavior = new LostFocusUpdateBindingBehavior();
        behavior.Bind(LostFocusUpdateBindingBehavior.TextProperty, new Binding("value") { Converter = FindConverter(converterKey) });
        Interaction.GetBehaviors(textBox).Add(behavior);

        return grid;
    }

    private Control BuildIntegerPropertyTemplate()
    {
        return BuildTextPropertyTemplate("IntConverter");
    }

    private Control BuildFloatPropertyTemplate()
    {
        return BuildTextPropertyTemplate("FloatConverter2");
    }

    private Control BuildBooleanPropertyTemplate()
    {
        var grid = CreatePropertyGrid();

        var checkBox = new CheckBox
        {
            Margin = new Thickness(5),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        grid.Children.Add(checkBox);
        Grid.SetColumn(checkBox, 1);
        checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("value"));

        return grid;
    }
}
