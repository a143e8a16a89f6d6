/*
 * Drives license activation, trial activation, license update and deactivation from the page's
 * button handlers through LicenseActivatorLib. Each handler sets MainWindowUI.Instance.IsBusy,
 * shows a progress dialog whose Cancel button cancels a token, and runs the library call on a
 * background task after fetching the device identifier from SARGAME's Unity tool data. It then
 * closes the dialog and either shows a message and restarts the app, or logs the return code and
 * shows an error. Activation and deactivation read the serial from EditedLicenseSerial, while
 * update uses the stored LicenseSerial.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Reactive.Linq;

using ReactiveUI;

using Material.Icons;
using SukiUI.Controls;
using DialogHostAvalonia;
using System.Threading.Tasks;
using Tabula.PWG.SARGAME;

namespace Tabula.PWGClient;

public partial class LicensePage : UserControl
{
    public LicensePage()
    {
        this.InitializeComponent();
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        // Re-runs the license check each time the page is shown, so the page reflects the current
        // license state before base loading completes.
        App.Instance.CheckLicense(false);
        base.OnLoaded(e);
    }

    async void bt_activate_Click(object sender, RoutedEventArgs args)
    {
        // Stops before any busy state or dialog is set up, so an empty serial leaves the UI
        // untouched apart from the message.
        if(string.IsNullOrEmpty(MainWindowUI.Instance.EditedLicenseSerial))
        {
            await ProgressDialog.ShowMessageAsync("Please enter a license code.", "OK", false, "dialog");
            return;
        }

        MainWindowUI.Instance.IsBusy = true;

        // The Cancel button on the progress dialog triggers this source, and its token is also
        // passed to Task.Run, so cancellation surfaces as OperationCanceledException in the catch
        // below.
        var cts = new System.Threading.CancellationTokenSource();
        ProgressDialog msgbox = ProgressDialog.ShowMessage("Activating license...", "Cancel",
            cts.Token, () => 
        {
            cts.Cancel();
        }, true, false, "dialog");

        // Both codes start at 0 so that, if an exception skips the library calls, the failure
        // branch below still runs and clears IsBusy.
        int activate_ret = 0;
        int validate_match = 0;
        try
        {
            await Task.Run(async () => 
            {
                // The device identifier comes from the last Unity tool data or from invoking the
                // tool; if that data or its systeminfo is null, a null identifier is passed on.
                var unityinfo = await SARGAME.Instance.GetLastUnityToolDataOrInvoke(load_data: true, open_selector: true);

                activate_ret = Tabula.Licensing.LicenseActivator.LicenseActivatorLib.ActivateLicense(
                    MainWindowUI.Instance.EditedLicenseSerial,
                    unityinfo?.systeminfo?.deviceUniqueIdentifier,
                    true,
                    OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : null);

                // Only a -2 activation result triggers ValidateLicense, which supplies a second
                // code used to pick a more specific error message; for every other failure
                // validate_match stays 0 and the default message is shown.
                if(activate_ret == -2)
                {
                    validate_match = Tabula.Licensing.LicenseActivator.LicenseActivatorLib.ValidateLicense(
                        MainWindowUI.Instance.EditedLicenseSerial,
                        unityinfo?.systeminfo?.deviceUniqueIdentifier,
                        true);
                }
                
            }, cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns early, so nothing is logged and no error message is shown.
            MainWindowUI.Instance.IsBusy = false;
            msgbox.Close(null);
            return;
        }
        catch(Exception e)
        {
            msgbox.Close(null);
            await ProgressDialog.ShowMessageAsync("Exception activating license", "OK", false, "dialog");
            SARGAME.App.logException("License activate", e);
        }
        msgbox.Close(null);

        // Only 1 counts as success; the app restarts so the new license is picked up.
        if(activate_ret == 1)
        {
            await ProgressDialog.ShowMessageAsync("License activated.\n\nEditor will now restart.", "OK", false, "dialog");
            await App.RestartAsync();
        }
        else
        {
            SARGAME.App.logError($"Error activating license, activate_ret={activate_ret}, validate_match={validate_match}");
            // Example: activation returns -2 and validation returns -4, so the user is told the
            // license is active on another machine with "Codes: -2 / -4"; validation -1 or 1 falls
            // into the generic message.
            switch(validate_match)
            {
                
                case -1:
                case 1:
                    await ProgressDialog.ShowMessageAsync($"Error activating license.\n\nCodes: {activate_ret} / {validate_match}", "OK", false, "dialog");
                break;
                case -2:
                case -3:
                    await ProgressDialog.ShowMessageAsync($"Some hardware components have changed and License is now invalid. Please contact support.\n\nCodes: {activate_ret} / {validate_match}", "OK", false, "dialog");
                break;
                case -4:
                    await ProgressDialog.ShowMessageAsync($"License is already activated on another machine.\n\nCodes: {activate_ret} / {validate_match}", "OK", false, "dialog");
                break;
                default:
                    await ProgressDialog.ShowMessageAsync($"Error activating license.\n\nCodes: {activate_ret} / {validate_match}", "OK", false, "dialog");
                break;
            }

            // IsBusy is cleared only on failure, because success ends in a restart.
            MainWindowUI.Instance.IsBusy = false;
        }
    }

    /// <summary>
    /// Follows the same busy, dialog, background call and restart sequence as activation, but needs
    /// no serial and has no validation step, so failures report just the single trial code.
    /// </summary>
    async void bt_activate_trial_Click(object sender, RoutedEventArgs args)
    {
        MainWindowUI.Instance.IsBusy = true;

        var cts = new System.Threading.CancellationTokenSource();
        ProgressDialog msgbox = ProgressDialog.ShowMessage("Activating Trial...", "Cancel",
            cts.Token, () => 
        {
            cts.Cancel();
        }, true, false, "dialog");

        int activate_ret = 0;
        try
        {
            await Task.Run(async () => 
            {
                var unityinfo = await SARGAME.Instance.GetLastUnityToolDataOrInvoke(load_data: true, open_selector: true);

                activate_ret = Tabula.Licensing.LicenseActivator.LicenseActivatorLib.ActivateTrial(
                    "",
                    unityinfo?.systeminfo?.deviceUniqueIdentifier,
                    true);
            }, cts.Token);
        }
        catch (OperationCanceledException)
        {
            MainWindowUI.Instance.IsBusy = false;
            msgbox.Close(null);
            return;
        }
        catch(Exception e)
        {
            msgbox.Close(null);
            await ProgressDialog.ShowMessageAsync("Exception activating trial license", "OK", false, "dialog");
            SARGAME.App.logException("Trial License activate", e);
        }
        msgbox.Close(null);

        if(activate_ret == 1)
        {
            await ProgressDialog.ShowMessageAsync("Trial License activated.\n\nEditor will now restart.", "OK", false, "dialog");
            await App.RestartAsync();
        }
        else
        {
            SARGAME.App.logError($"Error activating trial license, activate_ret={activate_ret}");
            await ProgressDialog.ShowMessageAsync($"Error activating trial license.\n\nCode: {activate_ret}", "OK", false, "dialog");
            MainWindowUI.Instance.IsBusy = false;
        }
    }

    /// <summary>
    /// Re-activates the serial already stored in LicenseSerial rather than the edited one, so the
    /// user does not need to retype it.
    /// </summary>
    async void bt_update_Click(object sender, RoutedEventArgs args)
    {
        if(string.IsNullOrEmpty(MainWindowUI.Instance.LicenseSerial))
        {
            await ProgressDialog.ShowMessageAsync("No license serial to update!", "OK", false, "dialog");
            return;
        }

        MainWindowUI.Instance.IsBusy = true;

        var cts = new System.Threading.CancellationTokenSource();
        ProgressDialog msgbox = ProgressDialog.ShowMessage("Updating license...", "Cancel",
            cts.Token, () => 
        {
            cts.Cancel();
        }, true, false, "dialog");

        int activate_ret = 0;
        try
        {
            await Task.Run(async () => 
            {
                var unityinfo = await SARGAME.Instance.GetLastUnityToolDataOrInvoke(load_data: true, open_selector: true);

                // Uses the same activation call as a new activation, with the same platform
                // string; a result of 1 means the update succeeded.
                activate_ret = Tabula.Licensing.LicenseActivator.LicenseActivatorLib.ActivateLicense(
                    MainWindowUI.Instance.LicenseSerial,
                    unityinfo?.systeminfo?.deviceUniqueIdentifier,
                    true,
                    OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : null);
            }, cts.Token);
        }
        catch (OperationCanceledException)
        {
            MainWindowUI.Instance.IsBusy = false;
            msgbox.Close(null);
            return;
        }
        catch(Exception e)
        {
            msgbox.Close(null);
            await ProgressDialog.ShowMessageAsync("Exception updating license", "OK", false, "dialog");
            SARGAME.App.logException("License update", e);
        }
        msgbox.Close(null);

        if(activate_ret == 1)
        {
            await ProgressDialog.ShowMessageAsync("License updated.\n\nEditor will now restart.", "OK", false, "dialog");
            await App.RestartAsync();
        }
        else
        {
            SARGAME.App.logError($"Error updating license, ret={activate_ret}");
            // Unlike activation, the user sees no return code here; the code is only written to
            // the log.
            await ProgressDialog.ShowMessageAsync($"Error updating license", "OK", false, "dialog");
            MainWindowUI.Instance.IsBusy = false;
        }
    }
    
    async void bt_deactivate_Click(object sender, RoutedEventArgs args)
    {
        if(string.IsNullOrEmpty(MainWindowUI.Instance.EditedLicenseSerial))
        {
            await ProgressDialog.ShowMessageAsync("Please enter a license code.", "OK", false, "dialog");
            return;
        }

        // Here the token source is created before IsBusy is set, which differs from the other
        // handlers, but the order has no effect on behaviour.
        var cts = new System.Threading.CancellationTokenSource();
        MainWindowUI.Instance.IsBusy = true;

        ProgressDialog msgbox = ProgressDialog.ShowMessage("Deactivating license...", "Cancel",
            cts.Token, () => 
        {
            cts.Cancel();
        }, true, false, "dialog");

        // Starts at 0, which is also the success value checked below, so an exception that skips
        // the library call leads to the success message and a restart.
        int deactivate_ret = 0;
        try
        {
            await Task.Run(async () => 
            {
                var unityinfo = await SARGAME.Instance.GetLastUnityToolDataOrInvoke(load_data: true, open_selector: true);

                deactivate_ret = Tabula.Licensing.LicenseActivator.LicenseActivatorLib.DeactivateLicense(
                    MainWindowUI.Instance.EditedLicenseSerial,
                    unityinfo?.systeminfo?.deviceUniqueIdentifier,
                    true);
            }, cts.Token);
        }
        catch (OperationCanceledException)
        {
            MainWindowUI.Instance.IsBusy = false;
            msgbox.Close(null);
            return;
        }
        catch(Exception e)
        {
            msgbox.Close(null);
            await ProgressDialog.ShowMessageAsync("Exception deactivating license", "OK", false, "dialog");
            SARGAME.App.logException("License deactivation", e);
        }
        msgbox.Close(null);

        // For deactivation, 0 means success, unlike the activation calls, where success is 1.
        if(deactivate_ret == 0)
        {
            await ProgressDialog.ShowMessageAsync("License deactivated.\n\nEditor will now restart.", "OK", false, "dialog");
            await App.RestartAsync();
        }
        else
        {
            SARGAME.App.logError($"Error deactivating license, ret={deactivate_ret}");

            // -5 and -2 are reported as server errors, -4 as an internal error, -6 and -3 as a
            // hardware mismatch, and any other non-zero code as a generic error.
            switch(deactivate_ret)
            {
                case -5:
                case -2:
                    await ProgressDialog.ShowMessageAsync($"Server error deactivating license.\n\nCode: {deactivate_ret}", "OK", false, "dialog");
                    break;
                case -4:
                    await ProgressDialog.ShowMessageAsync($"Internal licensing system errror.\nPlease contact support.\n\nCode: {deactivate_ret}", "OK", false, "dialog");
                    break;
                case -6:
                case -3:
                    await ProgressDialog.ShowMessageAsync($"Current license has too different hardware.\nPlease contact support to deactivate license.\n\nCode: {deactivate_ret}", "OK", false, "dialog");
                    break;
                default:
                    await ProgressDialog.ShowMessageAsync($"Generic error deactivating license.\n\nCode: {deactivate_ret}", "OK", false, "dialog");
                    break;
            }

            // After a failed deactivation the license state is checked again and
            // LicenseNeedRestart is set, since the license may have been partly changed even
            // though no restart happens here.
            App.Instance.CheckLicense(false);
            MainWindowUI.Instance.LicenseNeedRestart = true;
            MainWindowUI.Instance.IsBusy = false;
        }
    }
}
