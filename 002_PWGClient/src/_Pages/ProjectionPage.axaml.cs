/*
 * Drives the projection setup tab. The warp, region and calibrate buttons forward to the screen
 * editor panel. The reset button asks for confirmation, then resets either the warp or the
 * offset/tiling of the first output surface, depending on the current setup mode. Right-button
 * drags show a hand cursor on the main window. Selecting the tab runs the warp command and fits
 * the view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Material.Icons;
using System;

namespace Tabula.PWGClient
{
    public partial class ProjectionPage : UserControl, ITabbedPage
    {
        #region LifeCycle

        public ProjectionPage()
        {
            InitializeComponent();

            // Only a press that involves the right button switches to the hand cursor. Left or
            // middle presses leave the cursor unchanged.
            PointerPressed += (object s, PointerPressedEventArgs args) =>
            {
                if (args.GetCurrentPoint(null).Properties.IsRightButtonPressed)
                {
                    MainWindowUI.Instance.SetCursorHand();
                }
            };
            PointerReleased += (object s, PointerReleasedEventArgs args) =>
            {
                // The default cursor is restored only once the right button is no longer held
                // after the release.
                if (!args.GetCurrentPoint(null).Properties.IsRightButtonPressed)
                {
                    MainWindowUI.Instance.SetCursorDefault();
                }
            };
        }

        void bt_warp_click(object sender, Avalonia.Interactivity.RoutedEventArgs args)
        {
            screen_editor_panel.Warp();
        }

        void bt_region_click(object sender, Avalonia.Interactivity.RoutedEventArgs args)
        {
            screen_editor_panel.Region();
        }

        async void bt_calibrate_click(object sender, Avalonia.Interactivity.RoutedEventArgs args)
        {
            await screen_editor_panel.Calibrate();
        }

        async void bt_reset_click(object sender, Avalonia.Interactivity.RoutedEventArgs args)
        {
            try
            {
                // Only the Warp and Region modes act here. Any other setup mode makes the button
                // do nothing.
                switch (MainWindowUI.Instance.ProjectionSetupMode)
                {
                    case MainWindowUI.ProjectionSetupModes.Warp:
                        {
                            ProgressDialog.Choice choice = await ProgressDialog.ShowChoicesAsync("Reset Warp ?", new string[] { "Yes", "No" }, "dialog");
                            // Choice2 is "No", and None means the dialog closed without a pick. So
                            // only "Yes" reaches the reset.
                            if (choice == ProgressDialog.Choice.Choice2 || choice == ProgressDialog.Choice.None)
                                return;

                            // Only surface index 0 is reset, even if there are more output
                            // surfaces.
                            MainWindowUI.Instance.View.OutputSurfaces[0].ResetSurfaceWarp();
                        }
                        break;

                    case MainWindowUI.ProjectionSetupModes.Region:
                        {
                            ProgressDialog.Choice choice = await ProgressDialog.ShowChoicesAsync("Reset Region ?", new string[] { "Yes", "No" }, "dialog");
                            if (choice == ProgressDialog.Choice.Choice2 || choice == ProgressDialog.Choice.None)
                                return;

                            MainWindowUI.Instance.View.OutputSurfaces[0].ResetOffsetTiling();
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                // Any exception from a reset is shown to the user instead of escaping, for example
                // when no output surface exists.
                await ProgressDialog.ShowMessageAsync("Cannot reset.\n" + e.Message, "OK");
            }
        }
#endregion

#region ITabbedPage

        public void OnTabSelected()
        {
            // Passing null is harmless here, because the handler ignores both its arguments.
            bt_warp_click(null, null);
            MainWindowUI.Instance.Fit();
        }
 
        public void OnTabUnselected()
        {
            InfoBox.StopCheckAction();
        }

        #endregion
    }
}
