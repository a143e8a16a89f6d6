/*
 * Bold hierarchy header for structures whose right-click menu offers one action: clearing every
 * structure after the user confirms in a dialog. Each read of MenuItems builds fresh items with
 * the click handler attached, and the handler picks the action by the item's Tag string.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using DialogHostAvalonia;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Tabula.PMCore;

namespace Tabula.PWGClient;

public class StructureGroup : HierarchyItem {
	public override FontWeight FontWeight { get { return FontWeight.Bold; } }
	public override double FontSize { get { return 14; } }
	/// <summary>
	/// False when Items is null as well as when it is empty.
	/// </summary>
	public bool HasItems { get { return Items != null && Items.Count > 0; } }

	public Avalonia.Thickness Padding {
		get { return new Avalonia.Thickness(0, 5, 5, 5); }
	}

	//menu items for right-click
	public override ObservableCollection<MenuItem> MenuItems { get {
		List<MenuItem> row1 = new List<MenuItem>();

		row1.Add(new MenuItem() {
			Header="Remove All",
			Tag = "remove_all"
		});

		// Every built item shares this one handler, which tells them apart by Tag.
		foreach(var mi in row1) { mi.Click += menuitem_structuregroup; }

		return new ObservableCollection<MenuItem>(row1);
	} }

	private async void menuitem_structuregroup(object sender, RoutedEventArgs args) {
		MenuItem i = sender as MenuItem;
		string action = i.Tag as string; if(action == null) { return; }

		if(action == "remove_all") {
			var start = await ProgressDialog.ShowChoicesAsync("Clear all Structures", new string[] { "Yes", "No" });
			// Both No (Choice2) and the default choice value count as cancel, so nothing is
			// cleared.
			if(start == ProgressDialog.Choice.Choice2 || start == default) { return; }
			MainWindowUI.Instance.View.Structures_Clear();
		}
	}
}
