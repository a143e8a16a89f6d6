/*
 * Boots and runs the editor's client side: Initialize picks an update feed by operating system and
 * loads the XAML resources, then InitializeLocalAppAndLicense creates the local configuration,
 * checks the license and loads SARGAME, returning 1 or a negative code. License state is kept in
 * static properties that CheckLicense and ResetLicenseInfo write on the UI thread before raising
 * change notifications on MainWindowUI. To connect, ConnectToServer resolves an address through
 * P2P or the configuration and hands it to _connect_to_server, which blocks re-entry, checks the
 * protocol version, loads icons and receives the model. OnConnectionChanged clears the UI state on
 * disconnect, and CheckTask polls the running module process every 500 ms.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Tabula.SharedObjectMap;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Tabula;
using Tabula.Licensing;
using Tabula.Licensing.LicenseActivator;
using Tabula.PMCore;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NetSparkleUpdater;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.SignatureVerifiers;
using NetSparkleUpdater.UI.Avalonia;
using Avalonia.Media;
using Avalonia;
using Avalonia.Controls;
using SukiUI.Toasts;
using Material.Icons;
using Tabula.Unity;
using Tabula.PWG.SARGAME;
using NetSparkleUpdater.Events;
using Avalonia.Controls.Primitives;
using Dispatcher = Avalonia.Threading.Dispatcher;
using ReactiveUI;

namespace Tabula.PWGClient
{
    public partial class App : Application
    {
        /// <summary>
        /// Set by Initialize on Windows and macOS only; on any other platform it stays null and
        /// InitSparkleUpdater passes it on as it is.
        /// </summary>
        private string AppCastUrl;

        /// <summary>
        /// Created in InitializeLocalAppAndLicense; initialization reports success only when its
        /// Load returns 1.
        /// </summary>
        internal static PWG.SARGAME.SARGAME SARGAME { get; set; }

        /// <summary>
        /// Replaced by CheckLicense only after LoadLicense succeeds, so it is null until then; the
        /// UI refresh and GetUserEmail test it for null before reading it.
        /// </summary>
        internal static ReactorLicenseInfo LicenseInfo { get; private set; }

        /// <summary>
        /// True when the last CheckLicense result was positive.
        /// </summary>
        internal static bool IsLicensed { get; private set; } = false;

        /// <summary>
        /// Last result code from CheckLicense; -1000 is the value before any check and the value
        /// ResetLicenseInfo restores.
        /// </summary>
        internal static int LicenseCheck { get; private set; } = -1000;

        /// <summary>
        /// True for any license that carries an expiration date, trials included.
        /// </summary>
        internal static bool IsTimeLicense { get; private set; } = false;

        /// <summary>
        /// Set only for non-trial licenses whose expiration date has passed.
        /// </summary>
        internal static bool IsTimeLicenseExpired { get; private set; } = false;

        internal static bool IsTrial { get; private set; } = false;

        internal static bool IsTrialExpired { get; private set; } = false;

        /// <summary>
        /// Reads through to MainWindowUI, so it follows the flag that OnConnectionChanged sets.
        /// </summary>
        internal static bool IsConnected { get { return MainWindowUI.IsConnected; } }

        /// <summary>
        /// Connection to the shared model; Connect, ReceiveModel and Disconnect go through it, and
        /// its inner Client carries RPC calls such as GetProtocolVersion and GetIconList.
        /// </summary>
        public static SharedObjectMap_Client<PMCore.Model, PMCore.ModelView, PMCore.PMCore_Client> Client;

        /// <summary>
        /// Set only under the classic desktop lifetime; MessageBox uses it as the dialog owner.
        /// </summary>
        public static Window MainWindow;

        /// <summary>
        /// Set only under the single-view lifetime.
        /// </summary>
        public static MainView MainView;

        public static Config Config;

        public static LocalAppConfig Local;

        public static App Instance;

        /// <summary>
        /// Created by InitSparkleUpdater; CheckForUpdatesWhenSparkleHasStarted polls until it is
        /// non-null.
        /// </summary>
        private SparkleUpdater _sparkle;

        private CancellationTokenSource _check_task_cts;

        private bool _is_checking_store_updates;

        public override void Initialize()
        {
            if (OperatingSystem.IsWindows())
            {
                AppCastUrl = "https://updates.example/win_x64/editor/appcast.xml";
            }
            else if (OperatingSystem.IsMacOS())
            {
                AppCastUrl = "https://updates.example/macos_x64/editor/appcast.xml";
            }
            Instance = this;
            // Loading the App XAML comes first, so the resources and data templates added next are
            // registered on top of it.
            AvaloniaXamlLoader.Load(this);
            AddAppResources();
            RegisterDataTemplates();
        }
        /// <summary>
        /// Return codes: a Create result of -101 maps to -102, a Create result of -100 or an
        /// exception maps to -100, a SARGAME.Load result other than 1 maps to -101, and success is
        /// 1. A failed license check does not stop initialization; its result is only logged.
        /// </summary>
        internal int InitializeLocalAppAndLicense()
        {
            try
            {
                Local = new LocalAppConfig();
                var res = Local.Create("sargame", "Editor");
                if (res == -101)
                {
                    Sentry.SentrySdk.CaptureMessage($"LocalAppConfig() creation exception, ret={res}", Sentry.SentryLevel.Error);
                    return -102;
                }
                if (res == -100)
                {
                    Sentry.SentrySdk.CaptureMessage($"LocalAppConfig() creation exception, ret={res}", Sentry.SentryLevel.Error);
                    return -100;
                }
            }
            catch (Exception ex)
            {
                Sentry.SentrySdk.CaptureMessage("LocalAppConfig() creation exception", Sentry.SentryLevel.Error);
                Sentry.SentrySdk.CaptureException(ex);
                return -100;
            }
            // Error and exception logging from the local configuration goes to Sentry. The hooks
            // are attached only after Create succeeded.
            Local.OnLogError = (m) => { Sentry.SentrySdk.CaptureMessage(m, Sentry.SentryLevel.Error); };

            Local.OnLogException = (m, ex) => { Sentry.SentrySdk.CaptureException(ex); };

            #region License Check
            // The result is only logged here; the license state reaches the UI through the static
            // properties that CheckLicense sets.
            var license_check = CheckLicense(false);
            Local.log($"S-ARGAME Editor, version={GetVersionDescriptive()}, license_check={license_check}, root_folder={Local.RootFolder}");
            #endregion

            #region SARGAME
            SARGAME = new PWG.SARGAME.SARGAME();
            var val = SARGAME.Load();
            // Posted before the load result is checked, so bindings to SARGAME refresh even when
            // loading fails.
            Dispatcher.UIThread.Post(() => PWGClient.MainWindowUI.Instance.RaisePropertyChanged("SARGAME"));
            if (val != 1)
            {
                Sentry.SentrySdk.CaptureMessage($"SARGAME.Load() ret={val}", Sentry.SentryLevel.Error);
                return -101;
            }
            #endregion

            // Runs after SARGAME exists because validation awaits SARGAME.Instance for tool data.
            // The call returns at once and the work continues in the background.
            ValidateLicenseOnServer();

            // Null when LicenseInfo was never created or has no customer email; in that case no
            // Sentry user is attached.
            var email = GetUserEmail();
            if (email != null)
            {
                Sentry.SentrySdk.ConfigureScope(scope =>
                {
                    scope.User = new Sentry.SentryUser
                    {
                        Email = email,
                    };
                });
            }
            return 1;
        }

        /// <summary>
        /// Uses a blocking Invoke so the cleared values are in place before the caller continues.
        /// Only IsLicensed, IsTrial and IsTrialExpired raise change notifications.
        /// </summary>
        internal void ResetLicenseInfo()
        {
            Dispatcher.UIThread.Invoke(() =>
            {
                MainWindowUI.EditedLicenseSerial = "";
                IsLicensed = false;
                LicenseCheck = -1000;
                IsTrial = false;
                IsTrialExpired = false;
                IsTimeLicense = false;
                IsTimeLicenseExpired = false;
                PWGClient.MainWindowUI.Instance.RaisePropertyChanged("IsLicensed");
                PWGClient.MainWindowUI.Instance.RaisePropertyChanged("IsTrial");
                PWGClient.MainWindowUI.Instance.RaisePropertyChanged("IsTrialExpired");
            });
        }

        /// <summary>
        /// Returns -100 when no license loads, -101 when loading throws, -102 when
        /// Local.CheckLicense throws, and otherwise the Local.CheckLicense result, where a positive
        /// value means licensed. On every path the UI flags are recomputed before it returns.
        /// </summary>
        internal int CheckLicense(bool dump = false)
        {
            int license_check = -2000;
            // Derives every UI flag from LicenseInfo and the given code. For example, a code of 3
            // on a non-trial license gives IsLicensed true, shows the serial, and leaves the trial
            // flags false.
            void _refresh_license_ui(int license_check_ret)
            {
                Dispatcher.UIThread.Invoke(() =>
                {
                    // A trial license shows an empty serial, and so does a missing LicenseInfo.
                    // That empty serial is what makes ValidateLicenseOnServer skip its work.
                    MainWindowUI.EditedLicenseSerial = LicenseInfo != null ? LicenseInfo.IsTrial() ? "" : LicenseInfo.Serial : "";
                    IsLicensed = license_check_ret > 0;
                    LicenseCheck = license_check_ret;
                    IsTimeLicense = LicenseInfo != null ? LicenseInfo.HasExpirationDate() : false;
                    IsTimeLicenseExpired = LicenseInfo != null ? !LicenseInfo.IsTrial() && LicenseInfo.HasExpirationDateExpired() : false;
                    IsTrial = LicenseInfo != null ? LicenseInfo.IsTrial() : false;
                    IsTrialExpired = LicenseInfo != null ? LicenseInfo.IsTrialExpired() : false;
                    PWGClient.MainWindowUI.Instance.RaisePropertyChanged("IsLicensed");
                    PWGClient.MainWindowUI.Instance.RaisePropertyChanged("IsTrial");
                    PWGClient.MainWindowUI.Instance.RaisePropertyChanged("IsTrialExpired");
                });
            }
            try
            {
                // A result of zero or less means no license was loaded.
                var load_ret = LicenseActivatorLib.LoadLicense("");
                if (load_ret <= 0)
                {
                    ResetLicenseInfo();
                    _refresh_license_ui(-100);
                    return -100;
                }
            }
            catch (Exception ex)
            {
                Local.logException("App.CheckLicense() = -101", ex);
                ResetLicenseInfo();
                _refresh_license_ui(-101);
                return -101;
            }
            // Built only after a successful load, so it reads the license that was just loaded.
            LicenseInfo = new ReactorLicenseInfo();
            if (dump)
            {
                Local.log(LicenseActivatorLib.DumpLicenseInformation() ?? "");
            }
            try
            {
                license_check = Local.CheckLicense();
                Local.log($"Licensing: check={license_check}");
            }
            catch (Exception ex)
            {
                Local.logException($"App.CheckLicense() = -102", ex);
                // license_check still holds its initial -2000 here, so the UI shows LicenseCheck
                // -2000 and IsLicensed false while the caller receives -102.
                _refresh_license_ui(license_check);
                return -102;
            }
            _refresh_license_ui(license_check);
            if (license_check <= 0)
            {
                try
                {
                    // Diagnostic line for a failed check. Any exception thrown while building it
                    // is dropped, so logging cannot change the result.
                    Local.logError($"CheckLicense failed, serial={LicenseInfo.Serial} loaded={LicenseInfo.IsLicenseLoaded} machine.HID={LicenseInfo.GetLegacyHID()} license.HID={LicenseInfo.DeviceData.LegacyHID}");
                }
                catch { }
            }
            return license_check;
        }

        internal void ValidateLicenseOnServer()
        {
            // Nothing is sent when no serial is shown, which covers trials and unloaded licenses.
            if (string.IsNullOrEmpty(PWGClient.MainWindowUI.Instance.EditedLicenseSerial))
                return;

            // Runs on the thread pool because it awaits Unity tool data. Exceptions are logged and
            // never reach the caller.
            Task.Run(async () =>
            {
                try
                {
                    var utd = await PWG.SARGAME.SARGAME.Instance.GetLastUnityToolDataOrInvoke(true, true);

                    // The device identifier comes from the last Unity tool data and is null when
                    // that data or its systeminfo is missing.
                    var ret = LicenseActivatorLib.ValidateLicense(PWGClient.MainWindowUI.Instance.EditedLicenseSerial, utd?.systeminfo?.deviceUniqueIdentifier, true);
                    PWG.SARGAME.SARGAME.App.log($"ValidateLicenseOnServer: {ret}");
                    // Results below -2 lead to a CheckLicenseFeature call on "business"; results
                    // of -2 and above are only logged.
                    if (ret < -2)
                    {
                        Local.CheckLicenseFeature("business", false, false);
                    }
                }
                catch (Exception ex) { PWG.SARGAME.SARGAME.App.logException("ValidateLicenseOnServer", ex); }
            });
        }

        internal Version GetVersion()
        {
            // The version of the entry assembly, which is the launched executable.
            return System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
        }

        internal string GetVersionDescriptive()
        {
            string version = GetVersion().ToString();
            string platform = OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "Mac" : "<unknown>";
            string trialExpired = IsTrialExpired ? " - TRIAL EXPIRED" : IsTrial ? " - TRIAL" : IsTimeLicenseExpired ? " - LICENSE EXPIRED" : "";
            return version + " - " + platform + trialExpired;
        }

        /// <summary>
        /// Builds multi-line license text. Before Local exists it returns empty, and after a
        /// license change it returns only a restart prompt. Expired trial, trial and expired time
        /// license are each reported on one line; otherwise the full details follow.
        /// </summary>
        internal string GetLicenseDescription()
        {
            if (Local == null)
            {
                return string.Empty;
            }
            if (MainWindowUI.Instance.LicenseNeedRestart)
            {
                return "Please restart the Editor to refresh the license";
            }
            var description = new System.Text.StringBuilder();
            if (IsTrialExpired)
            {
                description.AppendLine("License: Trial Expired");
            }
            else if (IsTrial)
            {
                // Day 0 prints a plain "Trial". For any other day the text reads, for example,
                // "day 3 of 14".
                if (LicenseInfo.getTrialDay() == 0)
                    description.AppendLine("License: Trial");
                else
                    description.AppendLine($"License: Trial (day {LicenseInfo.getTrialDay()} of {LicenseInfo.getTrialDays()})");
            }
            else if (IsTimeLicenseExpired)
            {
                description.AppendLine($"License: Expired on {LicenseInfo.LicenseConfiguration.date_expire.ToShortDateString()}");
            }
            else
            {
                // The check runs again on every call, so the text follows the current license
                // state rather than the cached LicenseCheck.
                var ret = Local.CheckLicense();
                // The tier is the first of business, premium and home that is licensed, defaulting
                // to HOME when none is.
                var license = "HOME";
                if (Local.CheckLicenseFeature("business", false, false))
                    license = "BUSINESS";
                else if (Local.CheckLicenseFeature("premium", false, false))
                    license = "PREMIUM";
                else if (Local.CheckLicenseFeature("home", false, false))
                    license = "HOME";
                // Details are shown only when Local reports licensed and the fresh check is
                // positive.
                if (Local.IsLicensed() && ret > 0)
                {
                    description.AppendLine($"License: {license}\n");
                    if (LicenseInfo.IsTrial())
                    {
                        var unit = LicenseInfo.IsTrialMinutes() ? "minutes" : "days";
                        if (LicenseInfo.IsTrialExpired())
                            description.AppendLine("Type: Trial (expired)\n");
                        else
                            description.AppendLine($"Type: Trial ({LicenseInfo.getRemainingTrialDays()} {unit} remaining)\n");
                    }
                    else if (LicenseInfo.HasExpirationDate())
                    {
                        description.AppendLine($"Type: Date (expires on {LicenseInfo.LicenseConfiguration.date_expire.ToShortDateString()})\n");
                    }
                    description.AppendLine($"User: {LicenseInfo.CustomerDescription}");
                    description.AppendLine();

                    // a label is shown when any of its feature keys is licensed
                    var feature_labels = new (string[] keys, string label)[]
                    {
                        (new[] { "home" }, "HOME"),
                        (new[] { "premium" }, "PREMIUM"),
                        (new[] { "business" }, "BUSINESS"),
                        (new[] { "starterpack", "starterpack/*" }, "STARTERPACK"),
                        (new[] { "starterpack/walleroids" }, "Walleroids"),
                        (new[] { "starterpack/ponkanoid" }, "Ponkanoid"),
                        (new[] { "starterpack/neonraiders" }, "NeonRaiders"),
                        (new[] { "starterpack/tablerace" }, "TableRace"),
                        (new[] { "holidayxp/*" }, "HOLIDAY XP"),
                        (new[] { "holidayxp/snowballfrenzy" }, "SnowballFrenzy"),
                        (new[] { "holidayxp/holidayxp1" }, "HolidayXP1"),
                        (new[] { "80pack/*" }, "80s PACK"),
                        (new[] { "80pack/snakepit" }, "SnakePit"),
                        (new[] { "80pack/superpop" }, "SuperPop"),
                        (new[] { "80pack/bubblefi" }, "BubbleFi"),
                        (new[] { "80pack/bitbomber" }, "BitBomber"),
                        (new[] { "80pack/footwall" }, "FootWall"),
                        (new[] { "90pack/*" }, "90s PACK"),
                        (new[] { "interactivewall/*" }, "INTERACTIVE WALL"),
                        (new[] { "kinetikpack/*" }, "KINETIK PACK"),
                        (new[] { "kinetikpack/kinetikplayground" }, "KinetikPlayground"),
                        (new[] { "roadpack/*" }, "ROAD PACK"),
                        (new[] { "tabletopstrategypack/*" }, "TABLETOP PACK"),
                        (new[] { "halloweenxp/*" }, "HALLOWEEN XP"),
                        (new[] { "halloweenxp/pumpshoot" }, "PumpShoot"),
                        (new[] { "dancexp/*" }, "DANCE XP"),
                    };
                    var features = feature_labels
                        .Where(f => f.keys.Any(k => Local.CheckLicenseFeature(k, false, false)))
                        .Select(f => f.label)
                        .ToList();
                    description.AppendLine($"Features: {string.Join(", ", features)}");
                }
                else
                {
                    description.AppendLine("Unlicensed");
                }
            }
            return description.ToString();
        }

        internal string GetUserEmail()
        {
            if (LicenseInfo == null)
                return null;
            // An empty email is treated the same as a missing one and returns null.
            if (!string.IsNullOrEmpty(LicenseInfo.OrderData.customer_email))
                return LicenseInfo.OrderData.customer_email;
            return null;
        }

        #region Menu
        
        /// <summary>
        /// Event handler for the About menu item; the dialog includes the version string and the
        /// full license description.
        /// </summary>
        internal async void AboutMenuItem_OnClick(object sender, RoutedEventArgs args)
        {
            await ProgressDialog.ShowMessageAsync($"S-ARGAME Editor\n(c) 2023 Sample Vendor Ltd\n\nVersion {GetVersionDescriptive()}\nLicense {GetLicenseDescription()}",
                                                  "OK", false, "dialog");
        }

        #endregion

        public override void OnFrameworkInitializationCompleted()
        {
            // Only one of MainWindow and MainView is set, depending on which lifetime the platform
            // provides.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = new MainWindow();
                MainWindow = desktop.MainWindow;
            }
            else if (ApplicationLifetime is ISingleViewApplicationLifetime singleViewPlatform)
            {
                var v = new MainView();
                singleViewPlatform.MainView = v;
                MainView = v;
            }

            base.OnFrameworkInitializationCompleted();
        }

        protected void RaisePropertyChanged(System.ComponentModel.PropertyChangedEventArgs args) { ((ReactiveUI.IReactiveObject)this).RaisePropertyChanged(args); }

        protected void RaisePropertyChanged(string name) { ((ReactiveUI.IReactiveObject)this).RaisePropertyChanged(name); }

        /// <summary>
        /// Each argument after the program name is wrapped in double quotes, so the arguments a and
        /// b c become "a" "b c". Any update window and the main window are closed before the new
        /// process starts.
        /// </summary>
        public static async Task RestartAsync()
        {
            var exePath = Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(exePath))
            {
                throw new InvalidOperationException("Unable to determine the executable path.");
            }
            var arguments = string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(arg => $"\"{arg}\""));
            if (NetSparkleUpdater.UI.Avalonia.UpdateAvailableWindow.Instance != null)
            {
                NetSparkleUpdater.UI.Avalonia.UpdateAvailableWindow.Instance.Close();
            }
            Tabula.PWGClient.MainWindow.Instance.Close();

            Process.Start(new ProcessStartInfo { FileName = exePath, Arguments = arguments, UseShellExecute = false });
        }

        /// <summary>
        /// Creates the updater first, so the delayed check started next finds _sparkle set.
        /// </summary>
        public void CheckEditorUpdates()
        {
            InitSparkleUpdater();
            CheckForUpdatesWhenSparkleHasStarted();
        }

        /// <summary>
        /// Every pass reads the module process state and pushes it to MainWindowUI. Auth codes and
        /// player statistics refresh once at least 1000 ms have elapsed, which with the 500 ms
        /// delay is about every second pass.
        /// </summary>
        private async Task CheckTask(CancellationToken token)
        {
            var sw_one_sec = new Stopwatch();
            sw_one_sec.Restart();
            while (!token.IsCancellationRequested)
            {
                // Reset on every pass, so a process that has ended, or a read that throws, shows
                // as not running.
                bool proc_running = false;
                PackageModule running_module = null;
                try
                {
                    if (PWG.SARGAME.SARGAME.Instance != null)
                    {
                        var (ts, proc_info) = PWG.SARGAME.SARGAME.Instance.ReadProcessInfo();
                        if (proc_info != null)
                        {
                            proc_running = proc_info.IsProcessAlive();
                            if (proc_running)
                            {
                                // The module is looked up by name first; only a Unity process with
                                // no match falls back to GetUnityModule.
                                if (!string.IsNullOrEmpty(proc_info.module_name))
                                    running_module = PWG.SARGAME.SARGAME.Instance.GetModule(proc_info.module_name);
                                if (running_module == null && proc_info.process_name == "Unity")
                                    running_module = PWG.SARGAME.SARGAME.Instance.GetUnityModule(proc_info);
                            }
                        }
                    }
                }
                catch (Exception) { }
                if (sw_one_sec.ElapsedMilliseconds >= 1000)
                {
                    try
                    {
                        RefreshAuthcodes();
                        GetPlayerStatistics();
                    }
                    catch { }
                    sw_one_sec.Restart();
                }
                // Invoke blocks until the UI has applied the values. It also raises
                // LicenseDescription, so that text is refreshed on every pass.
                Dispatcher.UIThread.Invoke(() =>
                {
                    MainWindowUI.IsModuleProcessRunning = proc_running;
                    MainWindowUI.RunningModule = running_module;
                    MainWindowUI.RaisePropertyChanged("LicenseDescription");
                    MainWindowUI.RaisePropertyChanged("IsApplicationInFocus");
                });
                // The delay does not take the token, so a cancellation is seen at the next loop
                // check, up to 500 ms later.
                await Task.Delay(500);
            }
        }

        private void InitSparkleUpdater()
        {
            PWG.SARGAME.SARGAME.App.log("AppCastUrl = " + AppCastUrl);
            // Signatures are checked with Ed25519 in UseIfPossible mode, using the public key file
            // named here.
            _sparkle = new SparkleUpdater(AppCastUrl, new Ed25519Checker(SecurityMode.UseIfPossible, null, "NetSparkle_Ed25519.pub"))
                        {
                UIFactory = new UIFactory(null, "", "")
                {
                    UpdateWindowGridBackgroundBrush = Brushes.Black,
                    HideSkipButton = true,
                },
                ShowsUIOnMainThread = true,
                LogWriter = new NetSparkleSARGAMELogWriter(false),
                UseNotificationToast = false,
            };
            // The updater does not relaunch after an update; RestartAsync starts a new process on
            // its own.
            _sparkle.RelaunchAfterUpdate = false;
            _sparkle.UpdateCheckStarted += (object s) => { PWG.SARGAME.SARGAME.App?.log($"main: UpdateCheckStarted"); };
            _sparkle.UpdateDetected += (object s, UpdateDetectedEventArgs a) => { PWG.SARGAME.SARGAME.App?.log($"main: UpdateDetected, latest_version={a.LatestVersion.Version} link={a.LatestVersion.DownloadLink}"); };
            _sparkle.UpdateCheckFinished += (object s, UpdateStatus status) => { PWG.SARGAME.SARGAME.App?.log($"main: UpdateCheckFinished, status={status}"); };
            _sparkle.DownloadStarted += (item, path) => { PWG.SARGAME.SARGAME.App?.log($"main: DownloadStarted, item={item.Version} path={path}"); };
            _sparkle.DownloadHadError += (item, path, ex) => { PWG.SARGAME.SARGAME.App?.log($"main: DownloadHadError, item={item.Version} path={path} ex={ex}"); };
            _sparkle.DownloadedFileIsCorrupt += (item, path) => { PWG.SARGAME.SARGAME.App?.log($"main: DownloadedFileIsCorrupt, item={item.Version} path={path}"); };
            _sparkle.DownloadFinished += (item, path) => { PWG.SARGAME.SARGAME.App?.log($"main: DownloadFinished, item={item.Version} path={path}"); };
            _sparkle.DownloadCanceled += (item, path) => { PWG.SARGAME.SARGAME.App?.log($"main: DownloadCanceled, item={item.Version} path={path}"); };
            // Starts the updater's background check loop, passing true for its first argument.
            _sparkle?.StartLoop(true);
        }

        /// <summary>
        /// Waits 2 s, then polls every second until _sparkle exists, and posts the update check to
        /// the UI thread because the updater shows its UI on the main thread.
        /// </summary>
        private void CheckForUpdatesWhenSparkleHasStarted()
        {
            Task.Run(async () =>
            {
                await Task.Delay(2000);
                while (_sparkle == null)
                {
                    await Task.Delay(1000);
                }
                Dispatcher.UIThread.Post(async () => await _sparkle.CheckForUpdatesAtUserRequest(false));
            });
        }

        /// <summary>
        /// Sets the text on the UI thread, then starts the parameterless overload without awaiting
        /// it.
        /// </summary>
        public void ShowNotification(string message)
        {
            Dispatcher.UIThread.Invoke(() =>
            {
                PWGClient.MainWindowUI.Instance.NotificationText = message;
                _ = ShowNotification();
            });
        }

        /// <summary>
        /// The dialog is owned by MainWindow, which is set only under the desktop lifetime.
        /// </summary>
        public static async void MessageBox(string title, string message = "")
        {
            await new MessageBox() { Title = title, DataContext = message }.ShowDialog(MainWindow);
        }

#pragma warning disable CS1998
        /// <summary>
        /// Returns -1 when the P2P lookup does not end ATTACHED; otherwise it returns the
        /// _connect_to_server result, where a positive value means connected.
        /// </summary>
        public async Task<int> ConnectToServer(CancellationToken main_timeout_token = new CancellationToken(), int ms_internal_timeout = 2000)
        {
            // Records the UI dispatcher together with the calling thread's id for the shared
            // object map.
            SharedObjectMap.Dispatcher.Set(Avalonia.Threading.Dispatcher.UIThread, System.Threading.Thread.CurrentThread.ManagedThreadId);
            // Scene rendering is switched off and given 500 ms before the connection starts.
            MainView.Instance.ToggleSceneControlsRendering(false);
            await Task.Delay(500);
            var info = new global::Tabula.SharedObjectMap.ConnectionInfo();
            if (Config.UseP2P)
            {
                P2P.P2P.ClientData p2p_client_data = null;
                // The P2P client starts on the thread pool, and its callback stores the result.
                // The wait below polls every 10 ms until that callback has run.
                _ = Task.Run(() =>
                {
                    P2P.P2P.StartClient("SharedModelRPC_Server_Net", async (client_data) =>
                    {
                        p2p_client_data = client_data;
                    });
                });
                while (p2p_client_data == null)
                    await Task.Delay(10);
                // Only an ATTACHED status uses the discovered address and port.
                if (p2p_client_data.status == P2P.P2P.ClientData.State.ATTACHED)
                {
                    info.server_address = p2p_client_data.ip;
                    info.rpc_port = p2p_client_data.port;
                    return await _connect();
                }
                else
                {
                    return -1;
                }
            }
            info.server_address = string.IsNullOrEmpty(Config.ServerAddress) ? "127.0.0.1" : Config.ServerAddress;
            return await _connect();

            // Captures info, and each call creates a new timeout of ms_internal_timeout, 2000 ms
            // by default.
            async Task<int> _connect()
            {
                var res = await _connect_to_server(info, new CancellationTokenSource(ms_internal_timeout).Token);

                // A non-positive result clears LoadingScene.IsHardware.
                if (res <= 0)
                    LoadingScene.IsHardware = null;
                return res;
            }

        }
#pragma warning restore CS1998

        /// <summary>
        /// Returns -10 while another connect or disconnect is running, -30 when the protocol
        /// version is not 10, -11 on an exception, and otherwise the Client.Connect result.
        /// </summary>
        private async Task<int> _connect_to_server(ConnectionInfo info, CancellationToken token = new CancellationToken())
        {
            if (PWGClient.MainWindowUI.Instance.IsConnectingOrDisconnecting)
            {
                return -10;
            }

            // Set before the first await, so a second call made during the connection returns -10.
            PWGClient.MainWindowUI.Instance.IsConnectingOrDisconnecting = true;

            int connection_status = 0;
            try
            {
                connection_status = await Client.Connect(info, token);
                if (connection_status > 0)
                {
                    var remote_protocol_version = await Client.Client.GetProtocolVersion();
                    if (remote_protocol_version != 10)
                    {
                        return -30;
                    }
                    // When the running process is Unity, icons are fetched over RPC; otherwise
                    // they are read from the package folder.
                    var proc_info = PWG.SARGAME.SARGAME.Instance.ReadProcessInfo();
                    if (proc_info.Item2 != null && proc_info.Item2.process_name == "Unity")
                        await GetIcons();
                    else
                        GetIconsFromPackageFolder();
                    // Existing views are destroyed before the new model arrives, so views from an
                    // earlier model do not remain.
                    PMViewExt.DestroyAllPMViews();
                    // The callback stores the received model in SARGAME.Model. The view and
                    // hierarchy are set up only when Client.Model is non-null afterwards.
                    await Client.ReceiveModel(false, true, (model) => { PWG.SARGAME.SARGAME.Model = model; });
                    if (Client.Model != null)
                    {
                        PWG.SARGAME.SARGAME.View = Client.View;
                        AfterModelLoaded();
                        Tabula.PWGClient.MainWindowUI.Instance.RefreshHierarchy();
                    }
                    else
                    {
                        Local.logError($"App._connect_to_server: Error receiving model");
                    }
                    await Tabula.PWGClient.MainWindowUI.Instance.GetEntitiesToCreate();
                }
            }
            catch (Exception ex)
            {
                Local.logException("_connect_to_server", ex);
                PWGClient.MainWindowUI.Instance.IsConnectingOrDisconnecting = false;
                // The IsConnected notification is queued without waiting, so the method returns
                // before the UI has updated.
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    MainWindowUI.RaisePropertyChanged("IsConnected");
                });
                return -11;
            }
            PWGClient.MainWindowUI.Instance.IsConnectingOrDisconnecting = false;
            Dispatcher.UIThread.InvokeAsync(
                        () =>
                        {
                            MainWindowUI.RaisePropertyChanged("IsConnected");
                        });
            return connection_status;
        }

        public async Task DisconnectFromServer()
        {
            MainView.Instance.ToggleSceneControlsRendering(false);
            await Task.Delay(500);
            // Rendering is paused first, the same way as before connecting.
            await Client?.Disconnect();
        }

        public async Task DisconnectAndStopModule()
        {
            // On macOS the remote side is asked to quit with code 0. Elsewhere the client
            // disconnects only when connected, then stops the module, waiting up to 10 seconds.
            if (OperatingSystem.IsMacOS())
            {
                // non ho abbastanza controllo sui processi per lanciare script
                // di kill quando avviati come application bundle
                await Client.Client.Quit(0);
            }
            else
            {
                if (IsConnected)
                    await Instance.DisconnectFromServer();
                await Instance.StopModule(wait_seconds: 10);
            }
        }

        /// <summary>
        /// Connecting only sets the flags. Disconnecting clears the view, the auth codes, the
        /// recent objects and the inspector, selects the dashboard tab and raises every property.
        /// </summary>
        public void OnConnectionChanged(bool connected)
        {
            if (connected)
            {
                MainWindowUI.IsConnected = true;
                PWGClient.MainWindowUI.Instance.IsConnectingOrDisconnecting = false;
            }
            else
            {
                // One-shot handler: it raises IsConnected once the model has been cleared, then
                // removes itself.
                Client.OnModelCleared = () =>
                {
                    Dispatcher.UIThread.InvokeAsync(
                                () =>
                                {
                                    MainWindowUI.RaisePropertyChanged("IsConnected");
                                });
                    Client.OnModelCleared = null;
                };
                MainView.Instance.ToggleSceneControlsRendering(false);
                // Blocks the calling thread for 500 ms, the same pause used after switching
                // rendering off before a connect or disconnect.
                Task.Delay(500).Wait();
                PWG.SARGAME.SARGAME.View = null;
                MainWindowUI.IsConnected = false;
                PWGClient.MainWindowUI.Instance.IsConnectingOrDisconnecting = false;
                MainWindowUI.AuthCode = null;
                MainWindowUI.AdminAuthCode = null;
                MainView.Instance.tab_dashboard.IsSelected = true;
                PWGClient.MainWindowUI.Instance.IsInspectorVisible = false;
                PWGClient.MainWindowUI.Instance.ResetRecentObjects();
                PWGClient.MainWindowUI.Instance.RaiseAllPropertyChanged();
            }
        }

        /// <summary>
        /// Fetches the icon list, then each icon in turn. Icons that return null are skipped, and
        /// TryAdd keeps the first bytes stored under a repeated name.
        /// </summary>
        public async Task GetIcons()
        {
            var icons = await Client.Client.GetIconList();
            if (icons == null)
                return;

            byte[] bytes = null;
            int last_index = 0;
            try
            {
                foreach (var icon in icons)
                {
                    // Counted before each fetch, so last_index - 1 names the icon that failed. For
                    // example, a failure on the third icon gives last_index 3 and reports
                    // icons[2].
                    ++last_index;
                    bytes = await Client.Client.GetIcon(icon);
                    if (bytes != null)
                    {
                        Icons.TryAdd(icon, bytes);
                    }
                }
            }
            catch (Exception)
            {
                throw new Exception("Cannot GetIcon() name = " + icons[last_index - 1]);
            }
        }

        private static Action<object> _action;
    }
}
