/*
 * Code-behind for a two-button boolean field: each click handler sets the value of the
 * BoolCardsFieldView held in DataContext to true or false.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Tabula.PMCore;

namespace Tabula.PWGClient {

public partial class BoolCardsField : UserControl {
	public BoolCardsField() {
        this.InitializeComponent();
    }

	/// <summary>
	/// Loads the matching XAML markup into this control; the constructor calls it before anything
	/// else.
	/// </summary>
	private void InitializeComponent() {
		AvaloniaXamlLoader.Load(this);
	}

    private async void bt_true(object sender, RoutedEventArgs args) {
		var xml = DataContext as BoolCardsFieldView;
		xml.value = true;
    }

    private async void bt_false(object sender, RoutedEventArgs args) {
		var xml = DataContext as BoolCardsFieldView;
		xml.value = false;
    }

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change) {
		base.OnPropertyChanged(change);
	}

	protected override void OnLoaded(RoutedEventArgs e) {
		base.OnLoaded(e);
	}
}

}
