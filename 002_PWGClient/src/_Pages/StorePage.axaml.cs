/*
 * Handles a store page's buttons for downloading, installing and removing store packages, and
 * refreshes the store listing after each change. The download button first asks for license
 * activation. It then takes the package from the clicked control's DataContext and passes it to
 * DownloadAndInstallPackage. That method is public and static, and its show_ui flag lets it run
 * with or without dialogs. It downloads through the shared SARGAME instance with a cancellable
 * token, stops early on some download results, installs the downloaded item, and returns Success
 * or Error from the installer's return code.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Tabula.PWG.SARGAME;
using SARGAME = Tabula.PWG.SARGAME;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Diagnostics;

namespace Tabula.PWGClient
{
    public partial class StorePage : UserControl
    {
        public StorePage()
        {
            InitializeComponent();
        }

        async void bt_download_Click(object sender, RoutedEventArgs args)
        {
            // If the user declines license activation or it fails, nothing is downloaded.
            bool has_license = await MainView.Instance.AskLicenseActivation(app_startup: false);
            if (!has_license)
                return;

            // The button's DataContext must be a StorePackage, usually set by a bound item
            // template; any other DataContext gives null, which is logged.
            StorePackage package = (sender as Control).DataContext as StorePackage;
            if (package == null)
            {
                SARGAME.SARGAME.App.logError("StorePage.bt_download_Click() package is null");
                return;
            }
            // Passing true shows progress and result dialogs; the returned result is not used
            // here.
            await DownloadAndInstallPackage(package, true);
        }

        async void bt_remove_Click(object sender, RoutedEventArgs args)
        {
            StorePackage package = (sender as Control).DataContext as StorePackage;
            try
            {
                if (!package.IsInstalled)
                    return;
                // Choice2 is "No", and closing the dialog without choosing gives None; both cancel
                // the removal.
                ProgressDialog.Choice c = await ProgressDialog.ShowChoicesAsync("Remove the Package?", new string[] { "Yes", "No" }, "dialog");
                if (c == ProgressDialog.Choice.Choice2 || c == ProgressDialog.Choice.None)
                    return;
                // On macOS the method returns after pointing the user to /Users/Shared, so
                // Uninstall is never called and the store is not refreshed.
                if (OperatingSystem.IsMacOS())
                {
                    // In mac the content download is moved to another location and requires read/write access anyway, so show the user where the content is located
                    Process.Start("open", @"""/Users/Shared""");
                    await ProgressDialog.ShowMessageAsync("Please delete the package manually from the /Users/Shared folder\nThe restart the Editor.");
                    return;
                }

                // A non-negative return code counts as success and a negative one as failure, the
                // same test the install step uses.
                int ret = await package.Uninstall();
                if (ret >= 0)
                    SARGAME.SARGAME.App.log($"Ununstalled package {package.id} ret={ret}");
                else
                    SARGAME.SARGAME.App.logError($"ERROR: Ununstalled package {package.id} ret={ret}");
                // On platforms other than Windows and macOS, only the log entry records the
                // result.
                if (OperatingSystem.IsWindows())
                    await ProgressDialog.ShowMessageAsync(ret >= 0 ? "Package uninstalled" : "Error uninstalling package");
                else if (OperatingSystem.IsMacOS())
                {
                    await ProgressDialog.ShowMessageAsync("Please restart the Editor");
                }
            }
            catch (Exception e)
            {
                // After an exception the method still falls through to the store refresh below.
                await ProgressDialog.ShowMessageAsync("Error uninstalling package");
            }

            await SARGAME.SARGAME.Instance.GetStore();
        }

        public static async Task<SARGAME.SARGAME.StoreOperationResult> DownloadAndInstallPackage(StorePackage store_package, bool show_ui)
        {
            // Returns before any dialog or download when the package is installed and up to date;
            // an installed package with an update available goes on as an update.
            if (store_package.IsInstalled && !store_package.IsUpdateAvailable)
                return SARGAME.SARGAME.StoreOperationResult.AlreadyInstalled;
            // The same token feeds the dialog's Cancel button and the download, so a Cancelled
            // result returns below without a message.
            CancellationTokenSource cts = new CancellationTokenSource();
            ProgressDialog pd = null;
            if (show_ui)
            {
                // pd is assigned only when show_ui is true, which is why later uses of pd check
                // show_ui.
                pd = ProgressDialog.ShowMessage("Downloading package...", "Cancel", cts.Token, (() => cts.Cancel()));
            }

            (SARGAME.SARGAME.StoreOperationResult, string) result;
            if (OperatingSystem.IsWindows())
            {
                // The tuple's string is the only argument later passed to InstallPackage.
                result = await SARGAME.SARGAME.Instance.DownloadPackageFromStore(store_package, App.Instance.GetVersion(), null, cts.Token);
            }
            else
                result = await SARGAME.SARGAME.Instance.DownloadPackageFromStore(store_package, App.Instance.GetVersion(), null, cts.Token);

            if (show_ui)
                pd.Close();

            // Only NoUpdatesAvailable, Error and Cancelled stop here; any other result, Success
            // included, goes on to install.
            switch (result.Item1)
            {
                case SARGAME.SARGAME.StoreOperationResult.NoUpdatesAvailable:
                    if (show_ui)
                        await ProgressDialog.ShowMessageAsync("No updates available");
                    return result.Item1;
                case SARGAME.SARGAME.StoreOperationResult.Error:
                    if (show_ui)
                        await ProgressDialog.ShowMessageAsync("Error in download");
                    return result.Item1;
                case SARGAME.SARGAME.StoreOperationResult.Cancelled:
                    return result.Item1;
            }

            // IsUpdateAvailable is read before installing and only picks the dialog wording; on
            // macOS no progress dialog opens here.
            if (store_package.IsUpdateAvailable)
            {
                if (show_ui && OperatingSystem.IsWindows())
                {
                    pd = ProgressDialog.ShowMessage($"Updating package...", "");
                }
            }
            else
            {
                if (show_ui && OperatingSystem.IsWindows())
                {
                    pd = ProgressDialog.ShowMessage($"Installing package...", "");
                }
            }

            // Starting at -1 means an exception in InstallPackage makes the method return Error.
            int ret = -1;
            try
            {
                ret = await SARGAME.SARGAME.Instance.InstallPackage(result.Item2);
                if (ret >= 0)
                    SARGAME.SARGAME.App.log($"Installed package {store_package.id} IsUpdate={store_package.IsUpdateAvailable} ret={ret}");
                else
                {
                    SARGAME.SARGAME.App.logError($"ERROR: Installed package {store_package.id}  IsUpdate={store_package.IsUpdateAvailable} ret={ret}");
                    if (show_ui)
                        await ProgressDialog.ShowMessageAsync("An error occurred installing the package", "Continue");
                }
            }
            catch (Exception e)
            {
                SARGAME.SARGAME.App.logException("bt_download_Click, InstallPackage()", e);
                if (show_ui)
                    await ProgressDialog.ShowMessageAsync("An error occurred installing the package", "Continue");
            }

            // On macOS the user is asked to finish the installation and press Continue before the
            // store refresh.
            if (OperatingSystem.IsMacOS())
            {
                pd = null;

                SARGAME.SARGAME.App.log($"download_1.1");
                if (show_ui)
                    await ProgressDialog.ShowMessageAsync("Please install the package, then continue", "Continue");
                SARGAME.SARGAME.App.log($"download_1.2");
            }

            SARGAME.SARGAME.App.log($"download_2");
            SARGAME.SARGAME.App.log($"download_3");
            // Closes the Installing or Updating dialog, which only Windows opens.
            if (show_ui)
                if (OperatingSystem.IsWindows())
                    pd?.Close();

            SARGAME.SARGAME.App.log($"download_4");
            // The refresh runs whether or not the install succeeded, so the listing matches the
            // state after the attempt.
            await SARGAME.SARGAME.Instance.GetStore();
            SARGAME.SARGAME.App.log($"download_5");
            if (show_ui && ret >= 0)
            {
                if (OperatingSystem.IsWindows())
                    await ProgressDialog.ShowMessageAsync("Package installed successfully!");
                else if (OperatingSystem.IsMacOS())
                {
                    await ProgressDialog.ShowMessageAsync("Please restart the Editor");
                }
            }
            SARGAME.SARGAME.App.log($"download_6");
            // For example, ret 0 gives Success, and ret -1 from a failure or exception gives
            // Error.
            return ret >= 0 ? SARGAME.SARGAME.StoreOperationResult.Success : SARGAME.SARGAME.StoreOperationResult.Error;
        }
    }
}
