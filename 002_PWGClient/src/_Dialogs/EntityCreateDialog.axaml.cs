/*
 * Shows a modal picker of entities to create inside a DialogHost and hands the chosen EntityCreate
 * back to whoever awaits Show. Show completes when a button handler calls DialogHost.Close on
 * "dialog": the choose button passes the clicked item, the close button passes null. On load, the
 * first tab with entries on MainWindowUI.Instance is preselected, recents first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.ReactiveUI;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using DialogHostAvalonia;
using System;
using Tabula;
using Tabula.PMCore;
using System.Threading.Tasks;
using Avalonia.Interactivity;
using Avalonia.Controls.Primitives;

namespace Tabula.PWGClient
{
    public partial class EntityCreateDialog : UserControl
    {
        public String dialog_identifier = "entitycreate_dialog";

        public EntityCreateDialog()
        {
            this.InitializeComponent();
        }

        protected override void OnLoaded(RoutedEventArgs e)
        {
            // Priority runs recents, objects, characters, effects, media, backgrounds; if every
            // list is empty, no tab is selected here.
            if (MainWindowUI.Instance.HasRecentObjects)
            {
                tab_objects_recents.IsSelected = true;
            }
            else if (MainWindowUI.Instance.EntitiesToCreate_Objects.Count > 0)
            {
                tab_objects.IsSelected = true;
            }
            else if (MainWindowUI.Instance.EntitiesToCreate_Characters.Count > 0)
            {
                tab_characters.IsSelected = true;
            }
            else if (MainWindowUI.Instance.EntitiesToCreate_Effects.Count > 0)
            {
                tab_effects.IsSelected = true;
            }
            else if (MainWindowUI.Instance.EntitiesToCreate_Media.Count > 0)
            {
                tab_media.IsSelected = true;
            }
            else if (MainWindowUI.Instance.EntitiesToCreate_Backgrounds.Count > 0)
            {
                tab_backgrounds.IsSelected = true;
            }

            base.OnLoaded(e);
        }


        public static async Task<EntityCreate?> Show()
        {
            // Yields null when the dialog closes without a choice or with a result that is not an
            // EntityCreate.
            return await DialogHost.Show(new EntityCreateDialog()) as EntityCreate;
        }

        async void bt_closedialog_click(object sender, RoutedEventArgs args)
        {
            DialogHost.Close("dialog", null);
        }


        async void bt_choose_Click(object sender, RoutedEventArgs args)
        {
            // Each choice button carries its item as DataContext; any other DataContext type
            // closes with null.
            var entity_create = (sender as Control).DataContext as EntityCreate;

            DialogHost.Close("dialog", entity_create);
        }

      
    }
}
