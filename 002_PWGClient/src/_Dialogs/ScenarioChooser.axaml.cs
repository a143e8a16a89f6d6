/*
 * Lets the user pick, create or delete a scenario in a dialog and returns the picked one. Show
 * opens the control through DialogHost and awaits the result that Close passes back. Each load
 * reloads the scenarios from SARGAME.Instance, and deleting asks for confirmation and then reloads
 * them.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using DialogHostAvalonia;
using System;
using System.Threading.Tasks;
using Material.Icons.Avalonia;
using Material.Icons;
using Avalonia;
using Tabula.PWG.SARGAME;

namespace Tabula.PWGClient
{
    public partial class ScenarioChooser : UserControl
    {
        public string dialog_identifier = "scenariochooser_dialog";
        protected override void OnLoaded(RoutedEventArgs e)
        {
            SARGAME.Instance.LoadScenarios();
            base.OnLoaded(e);
        }
        public ScenarioChooser()
        {
            this.InitializeComponent();
        }

        public static async Task<ScenarioEntry> Show()
        {
            object r = await DialogHost.Show(new ScenarioChooser());
            // Any result that is not a ScenarioEntry, including the null from cancel, becomes
            // null.
            return r as ScenarioEntry;
        }
        private async void bt_choose_Click(object sender, RoutedEventArgs args)
        {
            // The button's DataContext is the row's ScenarioEntry, and the cast yields null if it
            // is not one.
            ScenarioEntry cx = (sender as Control).DataContext as ScenarioEntry;
            DialogHost.Close("dialog", cx);
            SARGAME.Instance.SaveScenariosIfNeeded();
        }

        private async void bt_create_new_Click(object sender, RoutedEventArgs args)
        {
            SARGAME.Instance.CreateScenario("<new>");
        }

        private async void bt_cancel_Click(object sender, RoutedEventArgs args)
        {
            DialogHost.Close("dialog", null);
        }

        private async void bt_delete_Click(object sender, RoutedEventArgs args)
        {
            ScenarioEntry s = (sender as Control).DataContext as ScenarioEntry;
            ProgressDialog.Choice c = await ProgressDialog.ShowChoicesAsync("Remove the Scenario?", new string[] { "Yes", "No" }, dialog_identifier);
            // Choice2 is "No", and None is treated the same, so only "Yes" goes on to delete.
            if ((c == ProgressDialog.Choice.Choice2)||(c==ProgressDialog.Choice.None)) return;
            try
            {
                s.Delete();
            } catch (Exception x)
            {
                await ProgressDialog.ShowMessageAsync("Error removing scenario", "OK", false, dialog_identifier);
            }
            // Runs even after a failed delete, so the list matches what remains.
            SARGAME.Instance.LoadScenarios();

        }

    }
}
