/*
 * Modal picker for an EntityCreate: Show opens it in a DialogHost and awaits the value passed when
 * the host closes. Choosing returns the button's data context, while closing returns nothing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Controls.Presenters;
using Avalonia.VisualTree;
using System;
using System.Threading.Tasks;
using Tabula.PMCore;


namespace Tabula.PWGClient;

public partial class StructureEffectAddDialog : UserControl
{
    public string dialog_identifier = "structure_effect_add_dialog";

    public StructureEffectAddDialog()
    {
        InitializeComponent();

    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
    }

    public static async Task<EntityCreate?> Show()
    {

        var dialog = new StructureEffectAddDialog();
        // The "as" cast makes a close without an EntityCreate result come back as null.
        return await DialogHostAvalonia.DialogHost.Show(dialog) as EntityCreate;
    }

    async void bt_closedialog_click(object sender, RoutedEventArgs args)
    {
        DialogHostAvalonia.DialogHost.Close("dialog");
    }

    async void bt_choose_Click(object sender, RoutedEventArgs args)
    {
        var control = sender as Control;
        // The chosen item is the sender's DataContext; a missing or other-typed context closes
        // with null.
        EntityCreate? entity = control?.DataContext as EntityCreate;
        DialogHostAvalonia.DialogHost.Close("dialog", entity);
    }
}
