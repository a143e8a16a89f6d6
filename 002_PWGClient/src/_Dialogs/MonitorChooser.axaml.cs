/*
 * Lets the user pick an output display and hands the choice back as a Unity.Display to whoever
 * awaits Show. On load it clears the custom-resolution flags and refreshes the display list by
 * running the Unity tool behind a progress dialog, then stores the result on MainWindowUI. Picking
 * a display, cancelling or starting a custom resolution closes the host named "dialog" with a
 * Display or null. Custom resolution opens only when the license has the "business" or "spout"
 * feature.
 */
using System;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

using Tabula;
using Tabula.Unity;
using Material.Icons;
using Material.Icons.Avalonia;
using DialogHostAvalonia;
using SukiUI;
using Newtonsoft.Json;
namespace Tabula.PWGClient
{
    public partial class MonitorChooser : UserControl
    {
        public string dialog_identifier = "monitorchooser_dialog";
        public MonitorChooser()
        {
            this.InitializeComponent();
        }
        static public async Task<Unity.Display> Show()
        {
            // The as cast yields null when the dialog closes with null or any non-Display value.
            return await DialogHost.Show(new MonitorChooser()) as Unity.Display;
        }
        protected override async void OnLoaded(RoutedEventArgs e)
        {
            MainWindowUI.Instance.CustomResolutionEnabled = false;
            MainWindowUI.Instance.CustomResolutionSpout = false;
            await Refresh();
            base.OnLoaded(e);
        }
        bool is_refresing = false;
        public async Task Refresh() {
            // Stops overlapping runs, e.g. a refresh click while the load-time refresh is still in
            // progress returns at once.
            if(is_refresing) return;
            is_refresing = true;
            try {
                UnityToolData unitytool_data = null;
                await ProgressDialog.ShowAsync(new ProgressDialogView() { Message = "Checking projector", IsProgressIndeterminate = true, Action = async (cts) => {
                    unitytool_data = await PWG.SARGAME.SARGAME.Instance.UnityTool(true, true);
                }, CloseOnTaskFinish = true}, dialog_identifier);
                MainWindowUI.Instance.UnityToolData = unitytool_data;
                // Notifies all bindings so the list shows the newly fetched tool data.
                MainWindowUI.Instance.RaiseAllPropertyChanged();
            }
            catch (System.Exception e)
            {
                App.Local.logException("MonitorChooser.Refresh()", e);
            }
            // Reached after the catch as well, so a failed refresh does not block later ones.
            is_refresing = false;
        }
        private async void bt_refresh_Click(object sender, RoutedEventArgs args)
        {
            await Refresh();
        }
        private void bt_choose_Click(object sender, RoutedEventArgs args)
        {
            MainWindowUI.Instance.CustomResolutionEnabled = false;
            // Each choose button's DataContext is the Display of its row.
            Unity.Display display = (sender as Control).DataContext as Unity.Display;
            DialogHost.Close("dialog", display);
        }
        private void bt_cancel_Click(object sender, RoutedEventArgs args)
        {
            DialogHost.Close("dialog", null);
        }

        private async void bt_custom_resolution_Click(object sender, RoutedEventArgs args)
        {
            // The message shows only when both features are missing; either one is enough.
            if (!LocalAppConfig.Instance.CheckLicenseFeature("business", false, false) && !LocalAppConfig.Instance.CheckLicenseFeature("spout", false, false))
            {
                await ProgressDialog.ShowMessageAsync("You need to upgrade to use this feature", "OK", false, dialog_identifier);
                return;
            }
            custom_resolution_popup.IsOpen = true;
        }

        private void bt_custom_resolution_cancel_Click(object sender, RoutedEventArgs args)
        {
            custom_resolution_popup.IsOpen = false;
        }

        private void bt_custom_resolution_start_Click(object sender, RoutedEventArgs args)
        {
            custom_resolution_popup.IsOpen = false;
            MainWindowUI.Instance.CustomResolutionEnabled = true;

            // The Display comes from the entered resolution rather than from the tool, and is
            // marked inactive.
            Unity.Display display = new Unity.Display() {
                system_width = MainWindowUI.Instance.CustomResolutionWidth,
                system_height = MainWindowUI.Instance.CustomResolutionHeight,
                active = false
            };
            DialogHost.Close("dialog", display);
        }
    }
}
