using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using DialogHostAvalonia;
using Newtonsoft.Json;
using PWGClient.ViewModels;
using PWGClient.Models;
using System;
using Tabula;
using Tabula.PWGClient;
using System.Runtime.InteropServices.JavaScript;
using HomographySharp;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Material.Icons.Avalonia;
using SukiUI;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using PWGClient.Views;
using PWGClient.ViewModels;
using Avalonia.HtmlRenderer;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using Avalonia.Media.Fonts;
using Sentry;
using System.Security.Cryptography;
using ImTools;
using System.Diagnostics;

namespace Tabula.PWGClient
{
    public partial class App : Application
    {
        public Window? CoreWindow
        { get; set; }

        public ClientProfileViewModel ClientProfileVM { get; set; }

        public AppModel AppModel { get; set; }

        public AppViewModel AppVM { get; set; }

        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
            this.AppModel = new AppModel();
            this.AppVM = new AppViewModel();

            if (!Stopwatch.IsHighResolution)
            {
                Console.WriteLine("Operations timed using this stopwatch are not precise.");
            }
            else
            {
                Console.WriteLine("Operations timed using this stopwatch are precise.");
            }
        }

        private static bool IsDebug = false;


        public void SetupLicenseActivation(bool isLicensed, string displayName)
        {
            DesktopGui.TrialLicense trialLicense;
            DesktopGui.ActivatedLicense activatedLicense;

            if (isLicensed)
            {
                trialLicense = null;
                activatedLicense = new DesktopGui.ActivatedLicense(displayName, DesktopGui.DesktopProductInformation.GetCurrentDesktopProductInformation(true));
            }
            else
            {
                activatedLicense = null;
                trialLicense = new DesktopGui.TrialLicense("Trial", DesktopGui.DesktopProductInformation.GetCurrentDesktopProductInformation(false));
            }

            var patRdr = this.AppModel.Single.PatternReader;
            patRdr.ActivatedLicense = activatedLicense;
            patRdr.TrialLicense = trialLicense;
        }

        public override void OnFrameworkInitializationCompleted()
        {

            if (this.AppModel.IsSetup)
            {
                this.AppModel.Single.Release();
            }

            this.AppModel.Single.Prepare();

            this.AppModel.Single.IsPortable = true;

            this.RequestedThemeVariant = this.AppModel.Single.ThemeVariant;
            bool isLicensed = this.AppModel.Single.Machine.IsLicensed;
            string displayName = this.AppModel.Single.Machine.Client.DisplayName;

            this.SetupLicenseActivation(isLicensed, displayName);

            try
            {
                if (this.ApplicationLifetime == null)
                {
                    this.SetupPatternWorks(null);
                }


                switch (this.ApplicationLifetime)
                {
                    case IClassicDesktopStyleApplicationLifetime desktop:
#if (IS_MAC_CATALYST)
                        if (this.AppModel.Single.IsCommandLineArgs == false)
                        {
                            MainWindow? mainWindow = new MainWindow();
                            IssueReporterWindow? iw = new IssueReporterWindow();
                            iw.MainWindow = mainWindow;
                            mainWindow.IssueReporter = iw;
                            this.CoreWindow = mainWindow;
                        }
                        else
                        {
                            MainWindow? mainWindow = new MainWindow();

                            ImportFromWPDWindow? importWin = new ImportFromWPDWindow();
                            importWin.MainWindow = mainWindow;
                            importWin.DataContext = new ImportFromWPDViewModel();

                            NewProfileView? newProfile = new NewProfileView();
                            newProfile.MainWindow = mainWindow;

                            importWin.TextBoxImportPath.Text = $"{Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)}/Pattern_Work_Group/Tablet-data";
                            newProfile.TextBoxImportPath.Text = $"{Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)}/Pattern_Work_Group/Tablet-data";

                            mainWindow.WindowState = WindowState.Minimized;
                            mainWindow.ShowInTaskbar = false;

                            importWin.WindowState = WindowState.Minimized;
                            importWin.ShowInTaskbar = false;

                            newProfile.WindowState = WindowState.Minimized;
                            newProfile.ShowInTaskbar = false;

                            this.CoreWindow = mainWindow;
                        }
#else
                        if (this.AppModel.Single.IsCommandLineArgs == false)
                        {
                            this.CoreWindow = new MainWindow();
                        }
                        else
                        {
                            this.CoreWindow = new MainWindow()
                            {
                                Opacity = 0
                            };
                            this.CoreWindow.Show();
                        }
#endif

                        try
                        {
                            this.CoreWindow.Closing -= this.OnMainWindowClosing;
                        }
                        catch { }

                        this.CoreWindow.Closing += this.OnMainWindowClosing;
                        this.CoreWindow.ShowInTaskbar = true;

                        break;
                    case ISingleViewApplicationLifetime singleViewPlatform:
                        if (this.AppModel.Single.IsCommandLineArgs == false)
                        {
                            singleViewPlatform.MainView = new MainView();
                        }
                        else
                        {
                            singleViewPlatform.MainView = new MainView()
                            {
                                Opacity = 0
                            };
                        }
                        break;
                }
            }
            catch (Exception err)
            {
                Console.WriteLine("Error in Pattern Works start up: SUI");
                throw;
            }

            base.OnFrameworkInitializationCompleted();
        }

        static AppModel GetMockAppModel()
        {
            AppModel app = new AppModel();
            app.Init();

            Tablet tablet = new Tablet();
            tablet.ColorBackground = ColorBackground.Transparent;
            ConsoleDimensions consoleDimensions = new ConsoleDimensions();
            tablet.Dimensions = consoleDimensions;
            consoleDimensions.DisplayWidth = 1975;
            consoleDimensions.DisplayHeight = 1245;
            app.Single.ReferenceDimensions = consoleDimensions;
            app.Single.CurrentCaptureImage.Image = null;
            app.Single.CurrentCaptureImage.ColorSpace = "";
            app.Single.CurrentCaptureImage.NativeHeight = 1245;
            app.Single.CurrentCaptureImage.NativeWidth = 1975;

            return app;

        }
    }
}
