/*
 * Starts the editor: it initializes local app data and the license, sets JSON defaults, loads the
 * editor config, creates the shared-object client and wires its connection and object add/remove
 * callbacks. It then launches a background check loop and an update check, and finally asks for
 * license activation on the UI thread. Objects added to the shared map are routed by type to view
 * constructors that attach them to the screen or level editor scene. Value converters and an
 * entity-field button template are also registered as application resources.
 */
using System;
using System.Threading.Tasks;
using Material.Icons;
using Newtonsoft.Json;
using Sentry;
using Sentry.Protocol;
using Tabula;
using Tabula.Log;
using Tabula.PMCore;
using Tabula.PWG.SARGAME;
using Tabula.SharedObjectMap;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Dispatcher = Avalonia.Threading.Dispatcher;

namespace Tabula.PWGClient;

public partial class App : Application
{

    public async Task OnStartup()
    {
        Logger.DefaultLog.WriteLine("Editor Started");

        var ret = InitializeLocalAppAndLicense();
        // Any value other than 1 is treated as failure: the code is shown to the user and startup
        // returns before the client or handlers exist.
        if (ret != 1)
        {
            string error_message = $"A file-system permission problem is inhibiting the initialization.\n" + $"Please report the error to support@vendor.example\n\n" + $"Error: " + $"{ret}";

            // The dialog and window close run on the UI thread, and the window closes only after
            // the message is dismissed.
            Dispatcher.UIThread.Invoke(async () =>
            {
                await ProgressDialog.ShowMessageAsync(error_message, "OK");
                MainWindow.Close();
            });

            return;
        }

        // Set before the client is created, so later JsonConvert calls without explicit settings
        // use SARGAME.JsonSettings.
        JsonConvert.DefaultSettings = () => SARGAME.JsonSettings;

        // If the stored editor config can't be read, a default one is used.
        if (!SARGAME.App.ReadSetting("editor_config", ref App.Config))
            App.Config = new();

        App.Client = new SharedObjectMap_Client<Model, ModelView, PMCore_Client>();

        App.Client.OnConnectionChanged = (result) =>
        {
            OnConnectionChanged(result);
        };

        // These hooks are static, so every object added to or removed from any shared map goes
        // through these handlers.
        SharedObjectMap.SharedObjectMap.notifyObjectAdded = OnModelAdded;
        SharedObjectMap.SharedObjectMap.notifyObjectRemoved = OnModelRemoved;

        // Kept in a field so the token passed to CheckTask stays reachable after this method
        // returns.
        _check_task_cts = new();
        // Not awaited, so startup continues while CheckTask runs in the background.
        Task t = Task.Run(async () =>
        {
            await CheckTask(_check_task_cts.Token);
        });
        CheckEditorUpdates();

        // The activation prompt runs last, after the client and callbacks are in place.
        Dispatcher.UIThread.Invoke(async () =>
        {
            await MainView.Instance.AskLicenseActivation(true);
        });
    }

    /// <summary>
    /// Each case only constructs a view, passing the editor scene and a name; the view is not
    /// stored here, and the scene is null when that editor has no instance.
    /// </summary>
    void OnModelAdded(GuidObject o)
    {
        switch (o)
        {
            case Model _:
                var model_view = new PMModelView((Model)o);
                break;

            case ScreenMarker screenMarker:
                var screenMarkerView = new PMScreenMarkerView(ScreenEditor.Instance?.Scene, screenMarker, $"ScreenMarker_{o.__guid}");
                break;

            case ImageMarker imageMarker:
                var imageMarkerView = new PMImageMarkerView(ScreenEditor.Instance?.Scene, imageMarker, $"ImageMarker_{o.__guid}");
                break;

            case Cursor cursor:
                var cursorView = new PMCursorView(LevelEditor.Instance?.Scene, cursor, $"Cursor");
                break;

            case Polygon polygon:
                var polyView = new PMPolygonView(LevelEditor.Instance?.Scene, polygon, $"Polygon");
                break;

            case Structure structure:
                var structureView = new PMStructureView(LevelEditor.Instance?.Scene, structure, $"Structure_{o.__guid}");
                MainWindowUI.Instance?.RefreshHierarchy();
                break;

            case OutputSurface outputSurface:
                var outputSurfaceView = new PMOutputSurfaceView(ScreenEditor.Instance?.Scene, outputSurface, $"OutputSurface_{o.__guid}");
                // An output surface gets two views over the same object, one for the surface and
                // one for its region.
                var outputSurfaceRegionView = new PMOutputSurfaceRegionView(ScreenEditor.Instance?.Scene, outputSurface, $"OutputSurfaceRegion_{o.__guid}");
                break;

            // Structure effects get no view.
            case StructureEffect _:
                break;

            case Entity entity:
                // Only visualizable entities get a view, with type "polyline" choosing the
                // polyline view; the hierarchy is refreshed either way.
                if (entity.flags.HasFlag(Entity.Flags.Visualizable))
                {
                    if (entity.type == "polyline")
                        new PMPolyLineView((PMCore.Level)LevelEditor.Instance?.Scene, entity, $"PolyLine_{o.__guid}");
                    else
                    {
                        var ret = new PMEntityView((PMCore.Level)LevelEditor.Instance?.Scene, entity, $"Entity_{o.__guid}");
                    }
                    MainWindowUI.Instance?.RefreshHierarchy();
                }
                else
                    MainWindowUI.Instance?.RefreshHierarchy();
                break;
        }
    }

    void AddAppResources()
    {
        Resources["DebugConverter"] = new DebugConverter();
        Resources["IntConverter"] = new IntConverter();
        Resources["FloatConverter2"] = new FloatConverter2();
        Resources["FloatConverter4"] = new FloatConverter4();
        Resources["DoubleConverter2"] = new DoubleConverter2();
        Resources["HexColorConverterRGBA"] = new HexColorConverterRGBA();
        Resources["HexColorConverterHSV"] = new HexColorConverterHSV();
        Resources["BoolToColorToggleConverter"] = new BoolToColorToggleConverter();
        Resources["BitmapValueConverter"] = new BitmapValueConverter();
        Resources["BoolToOpacityConverter"] = new BoolToOpacityConverter();
        Resources["StringToBoolConverter"] = new StringToBoolConverter();
        Resources["StringCapitalizeConverter"] = new StringCapitalizeConverter();
        Resources["LabelConverter"] = new LabelConverter();
        Resources["FloatToPercentageConverter"] = new FloatToPercentageConverter();
        Resources["CollectionHasElementsConverter"] = new CollectionHasElementsConverter();
        // The template ignores its parameters; the button's bindings resolve against the data
        // context of the control it is placed in.
        Resources["EntityFieldButtonTemplate"] = new FuncDataTemplate<object>((_, _) => BuildEntityFieldButton());
    }

    Control BuildEntityFieldButton()
    {
        // The first column is a fixed 70 units wide and stays empty; the button sits in the star
        // column.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("70,*")
        };

        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Height = 45,
            Margin = new Thickness(10, 10, 10, 10)
        };
        Grid.SetColumn(button, 1);
        button.Classes.Add("Primary");
        // Property names are bound as written: "Label" for the content and lowercase "tooltip" for
        // the tip.
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        button.Bind(ToolTip.TipProperty, new Binding("tooltip"));
        button.Click += bt_entity_field_button;

        grid.Children.Add(button);

        return grid;
    }
}
