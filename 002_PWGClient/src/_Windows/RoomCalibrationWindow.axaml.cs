/*
 * Copies the points picked in the calibration editor into the screen's image markers in one
 * commit, refreshes the level editor's calibration image, then closes.
 */
namespace Tabula.PWGClient;

using Avalonia.Controls;
using Avalonia.Input;
using SkiaSharp;
using Tabula.PMCore;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;
using System.Collections.Generic;

public partial class RoomCalibrationWindow : Window
{
		public RoomCalibrationWindow()
		{
				this.InitializeComponent();
		}

		private void InitializeComponent()
		{
		    AvaloniaXamlLoader.Load(this);
		}

		private async void bt_calibrate(object sender, RoutedEventArgs args)
		{
				List<SKPoint> pts = this.FindControl<ImageCalibrationEditor>("image_calibration").GetCalibrationPoints();
				if (pts.Count < 4) return;	// no calibration photo in this scenario

				App.Client.View.Screen.CommitBegin();
				// At most four points are copied, fewer if the screen has fewer markers, and any
				// extra points are ignored.
				for (int i = 0; i < 4 && i < App.Client.View.Screen.image_markers.Count; i++)
				{
						App.Client.View.Screen.image_markers[i].position.x = pts[i].X;
						App.Client.View.Screen.image_markers[i].position.y = pts[i].Y;
				}
				App.Client.View.Screen.CommitEnd();

				// Awaited, so the window closes only after the refresh.
				await LevelEditor.Instance.RefreshCalibrationImage();

				this.Close();
		}

}
