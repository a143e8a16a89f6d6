/*
 * Avalonia page that sends a support request using the email, message, license serial and version
 * held on MainWindowUI.Instance. The send handler checks the email and message, then shows a
 * cancellable progress dialog. It runs the blocking SupportRequest call on a worker thread and
 * reports cancellation, exception, failure or success through ProgressDialog messages.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.Primitives;
using Tabula.PWG.SARGAME;
using Tabula.Licensing.LicenseActivator;

namespace Tabula.PWGClient
{
    public partial class SupportPage : UserControl
    {
        
        public SupportPage()
        {
            this.InitializeComponent();
        }


        protected override void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);
        }


        private async void bt_send_request(object sender, RoutedEventArgs args)
        {
            // A null email becomes an empty string, which fails the pattern. The match is
            // case-insensitive and anchored at both ends, so the whole string must be one address.
            if (!System.Text.RegularExpressions.Regex.IsMatch(MainWindowUI.Instance.SupportRequestEmail ?? "", @"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                await ProgressDialog.ShowMessageAsync("Please enter a valid email", "OK", false, "dialog");
                return;
            }


            // Null and empty messages are rejected, but a whitespace-only message passes.
            if (MainWindowUI.Instance.SupportRequestMessage == null || MainWindowUI.Instance.SupportRequestMessage.Length == 0)
            {
                await ProgressDialog.ShowMessageAsync("Please enter a message", "OK", false, "dialog");
                return;
            }

            var cts = new CancellationTokenSource();
            // The Cancel button cancels cts, which makes WaitAsync throw
            // OperationCanceledException. SupportRequest takes no token, so an already started
            // call keeps running and its result is ignored.
            ProgressDialog msgbox = ProgressDialog.ShowMessage("Sending request...", "Cancel", cts.Token, () =>
            {
                cts.Cancel();
            }, true, false, "dialog");
            // The worker sets this, and it is read only after the await finishes normally.
            bool request_ret = false;
            try
            {
                await Task.Run(async () =>
                {
                    request_ret = LicenseActivatorLib.SupportRequest(MainWindowUI.Instance.LicenseSerial,
                                                              MainWindowUI.Instance.SupportRequestEmail,
                                                              MainWindowUI.Instance.SupportRequestMessage,
                                                              MainWindowUI.Instance.Version);
                }, cts.Token).WaitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                MainWindowUI.Instance.IsBusy = false;
                msgbox.Close(null);
                return;
            }
            catch (Exception e)
            {
                // Any other exception from the worker reaches this handler through the awaited
                // task. It is shown as a generic message and logged.
                msgbox.Close(null);
                await ProgressDialog.ShowMessageAsync("Exception sending request", "OK", false, "dialog");
                SARGAME.App.logException("Support Request", e);
                return;
            }
            msgbox.Close(null);

            if (!request_ret)
            {
                await ProgressDialog.ShowMessageAsync("Error sending request", "OK", false, "dialog");
                return;
            }

            await ProgressDialog.ShowMessageAsync("Your request has been sent!", "OK", false, "dialog");

            // Settings are saved and the message cleared only on success, so a failed or cancelled
            // request keeps the typed text for a retry.
            SARGAME.Instance.SaveEditorApplicationSettings();
            MainWindowUI.Instance.SupportRequestMessage = "";
        }

    }
}
