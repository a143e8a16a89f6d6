/*
 * Flips the bound view model's AreFieldsExpanded flag on each pointer press, so repeated presses
 * alternate between expanded and collapsed.
 */
using System.Reactive;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.ReactiveUI;
using PWGClient.ViewModels;
using ReactiveUI;
using Tabula;

namespace Tabula.PWGClient.Views;

public partial class EntityFieldGroupView : UserControl
{
    private void bt_entity_fieldgroup_header_pressed(object sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Presses do nothing when DataContext is null or of another type.
        if (DataContext is EntityFieldGroupViewModel vm)
        {
            vm.AreFieldsExpanded = !vm.AreFieldsExpanded;
        }
    }
}
