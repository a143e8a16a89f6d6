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
using System.IO;
using System.Linq;
using Tabula;
using System.Runtime.InteropServices.JavaScript;
using HomographySharp;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using SukiUI;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using ImTools;

namespace Tabula.PWGClient
{
    class UserSettings
    {
        public bool UseSystemTheme { get; set; }
        public int Theme { get; set; } 

        public string? ColorTheme { get; set; } = "Purple"; 

        public int LastSelectedDevice { get; set; } 

        public double LastWindowWidth { get; set; } 

        public double LastWindowHeight { get; set; }
    }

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

            bool isPortableData = false;

            try
            {
                string iniPath = Path.Combine(AppContext.BaseDirectory, "PWGClient_Neo.ini");
                string appData = null;

                if (File.Exists(iniPath))
                {
                    var lines = File.ReadAllLines(iniPath);
                    var data = lines.FirstOrDefault(l => l.StartsWith("DATA="));
                    if (data != null)
                    {
                        appData = data.Substring("DATA=".Length).Trim();
                    }
                }

                if (appData != null)
                {
                    if (appData =="all_users")
                    {
                        isPortableData = false;
                    }
                    else
                    {
                        isPortableData = true;
                    }
                }
            }

            catch
            {
                isPortableData = false;
            }



            if (isPortableData)
            {
                this.AppModel.Single.IsPortable = true;
            }
            else
            {
                this.AppModel.Single.IsPortable = false;
            }

            this.RequestedThemeVariant = this.AppModel.Single.ThemeVariant;

            bool isLicensed = this.AppModel.Single.Machine.IsLicensed;
            string displayName = this.AppModel.Single.Machine.Client.DisplayName;

            this.SetupLicenseActivation(isLicensed, displayName);

            if (this.ApplicationLifetime == null)
            {
                this.SetupPatternWorks(null);    
            }
            /*
            Setup custom data validation to avoid dupes with Avalonia and Toolkit
            https://docs.avaloniaui.net/docs/guides/development-guides/data-validation#manage-validationplugins
            */

            switch (this.ApplicationLifetime) 
            {
                case IClassicDesktopStyleApplicationLifetime desktop:
                    BindingPlugins.DataValidators.RemoveAt(0);
                    this.CoreWindow = new MainWindow();
                    this.CoreWindow.Closing += this.OnMainWindowClosing;
                    break;
                case ISingleViewApplicationLifetime singleViewPlatform:
                    singleViewPlatform.MainView = new MainView(); 
                    break;
            }
        }

        static AppModel GetMockAppModel ()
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
