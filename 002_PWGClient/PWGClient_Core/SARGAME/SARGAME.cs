/*
 * Keeps the local state of game packages and drives the external processes around them. Load reads
 * the settings first, because PackagesFolder depends on them, then the scenario list, then the
 * installed packages. LoadInstalledPackagesAndModules rebuilds Packages and Modules from the disk
 * and adds store packages that are not installed; GetStore and a successful InstallPackage call it
 * again. The running module is found through the process-info file, and scenario changes reach the
 * disk only through SaveScenariosIfNeeded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Tabula.Unity;

namespace Tabula.PWG.SARGAME
{
    // The local engine for game packages: installed packages and their modules, scenarios, the running module's
    // process, the display helper tool, the package store and the tutorials list.
    public partial class SARGAME : BasePropertyChanged
    {
        /// <summary>
        /// Returned by DownloadPackageFromStore; there NoUpdatesAvailable means the package failed
        /// the protocol or major-version check, not that the installed version was compared.
        /// </summary>
        public enum StoreOperationResult { Success, AlreadyInstalled, NoUpdatesAvailable, Error, Cancelled }

        public class Settings
        {
            public string packages_folder;                          // default: <sargame folder>/packages
            public string store_url = "http://127.0.0.1:8765/";     // the package store
        }

        /// <summary>
        /// Set by the constructor, so the last SARGAME created wins; ScenarioEntry.Folder reads it.
        /// </summary>
        public static SARGAME Instance { get; private set; }

        public static LocalAppConfig App => LocalAppConfig.Instance;

        // the editor's MainWindowUI: the libraries call back into it by name (GetIcon, OpenObjectMenu, ...)
        public static dynamic iMainWindowUI;

        /// <summary>
        /// Replace makes deserialization build new collections and objects instead of adding to the
        /// ones created by field initializers.
        /// </summary>
        public static JsonSerializerSettings JsonSettings = new JsonSerializerSettings()
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        /// <summary>
        /// One client shared by all store calls; its 30 s timeout applies on top of GetXml's own 10
        /// s limit.
        /// </summary>
        internal static readonly HttpClient Http = new HttpClient() { Timeout = TimeSpan.FromSeconds(30) };

        public Settings settings = new Settings();

        public ObservableCollection<PackageModule> Modules { get; } = new ObservableCollection<PackageModule>();
        public ObservableCollection<ScenarioEntry> Scenarios { get; } = new ObservableCollection<ScenarioEntry>();

        List<TutorialEntry> _tutorials = new List<TutorialEntry>();
        public List<TutorialEntry> Tutorials
        {
            get { return _tutorials; }
            // Only replacing the list notifies; adding to the current list raises nothing.
            set { _tutorials = value; RaisePropertyChanged("Tutorials"); }
        }

        Store _current_store = new Store();
        public Store CurrentStore
        {
            get { return _current_store; }
            set { _current_store = value; RaisePropertyChanged("CurrentStore"); }
        }

        /// <summary>
        /// A plain list with no change notification, rebuilt by LoadInstalledPackagesAndModules;
        /// callers get it only as a read-only sequence.
        /// </summary>
        List<PackageEntry> _packages = new List<PackageEntry>();
        public IEnumerable<PackageEntry> Packages => _packages;

        // set when the last started module quit because of its licence
        public bool IsLicenseError { get; internal set; }

        /// <summary>
        /// Cache of the display helper's last output, filled by UnityTool and
        /// GetLastUnityToolDataOrInvoke.
        /// </summary>
        UnityToolData _last_unitytool_data;

        public SARGAME()
        {
            Instance = this;
        }

        // the folder shared by the editor and the modules (the parent of the editor's own folder)
        public string SargameFolder => Path.GetDirectoryName(App.RootFolder);
        /// <summary>
        /// A non-empty packages_folder setting overrides the default under the sargame folder.
        /// </summary>
        public string PackagesFolder => string.IsNullOrEmpty(settings.packages_folder) ? Path.Combine(SargameFolder, "packages") : settings.packages_folder;
        public string ScenariosFolder => Path.Combine(SargameFolder, "scenarios");
        public string UnityToolDataPath => Path.Combine(App.RootFolder, "unitytool.json");

        // 1: ok
        public int Load()
        {
            // Every folder path derives from RootFolder, so nothing is loaded without it.
            if (App?.RootFolder == null)
                return -1;
            try
            {
                App.ReadSetting("sargame", ref settings);
                LoadScenarios();
                LoadInstalledPackagesAndModules();
                return 1;
            }
            catch (Exception e)
            {
                App.logException("SARGAME.Load()", e);
                // -2 marks a failure while loading, unlike -1 for a missing RootFolder.
                return -2;
            }
        }

        public void SaveEditorApplicationSettings()
        {
            App.WriteSetting("sargame", settings);
        }

        #region Packages and modules

        // every folder of the packages folder holding a package.json is an installed package;
        // the modules of store packages that are not installed are listed too (to be installed).
        // 1: ok, -1: the packages folder does not exist
        public int LoadInstalledPackagesAndModules()
        {
            // Both lists are emptied first, so when the packages folder is missing they end up
            // holding only the store's modules.
            _packages.Clear();
            Modules.Clear();

            int ret = 1;
            if (!Directory.Exists(PackagesFolder))
            {
                App.logError($"SARGAME: packages folder not found: {PackagesFolder}");
                ret = -1;
            }
            else
            {
                // Folders are visited sorted by path, which sets the order of Packages and
                // Modules.
                foreach (var folder in Directory.GetDirectories(PackagesFolder).OrderBy(f => f))
                {
                    var manifest = Path.Combine(folder, "package.json");
                    if (!File.Exists(manifest))
                        continue;
                    try
                    {
                        // A manifest that fails to read or parse is logged and skipped; the other
                        // packages still load.
                        var package = JsonConvert.DeserializeObject<Package>(File.ReadAllText(manifest));
                        package.Folder = folder;
                        // the installed version, as the store would name it (to check it for updates)
                        package.StorePackage = new StorePackage() { id = package.id, name = package.name, Version = package.version, protocol = package.protocol };
                        _packages.Add(new PackageEntry() { Package = package });
                        foreach (var m in package.modules)
                        {
                            // Each module gets a back-reference to its package and the package id.
                            m.Package = package;
                            m.package_id = package.id;
                            Modules.Add(m);
                        }
                    }
                    catch (Exception e)
                    {
                        App.logException($"SARGAME: cannot read {manifest}", e);
                    }
                }
            }

            // Store packages whose id matches no installed package; their Folder is where
            // InstallPackage would extract a package with that id.
            foreach (var sp in CurrentStore.packages.Where(sp => !_packages.Any(p => p.Package.id == sp.id)))
            {
                var package = new Package() { id = sp.id, name = sp.name, version = sp.Version, protocol = sp.protocol, Folder = Path.Combine(PackagesFolder, sp.id), StorePackage = sp };
                foreach (var m in sp.modules)
                    Modules.Add(new PackageModule() { id = m.id, name = m.name, package_id = sp.id, Package = package });
            }
            // Even with -1 the store modules were added above.
            return ret;
        }

        public PackageModule GetModule(string id)
        {
            return Modules.FirstOrDefault(m => m.IsInstalled && m.id == id);
        }

        // a module run from inside the Unity editor may report its name differently (case, product name)
        public PackageModule GetUnityModule(ProcessInfo pi)
        {
            if (string.IsNullOrEmpty(pi?.module_name))
                return null;
            // Matches either the id or the name, ignoring case, so "mymodule" finds a module whose
            // id is "MyModule".
            return Modules.FirstOrDefault(m => m.IsInstalled && (string.Equals(m.id, pi.module_name, StringComparison.OrdinalIgnoreCase) || string.Equals(m.name, pi.module_name, StringComparison.OrdinalIgnoreCase)));
        }

        public PackageModule GetRunningModule()
        {
            // The write time is not used here.
            var (ts, pi) = ReadProcessInfo();
            // A process-info file left behind by a process that has exited counts as no running
            // module.
            if (pi == null || !pi.IsProcessAlive())
                return null;
            var module = GetModule(pi.module_name);
            // The looser Unity lookup is tried only when the exact id lookup fails and the process
            // name is "Unity".
            if (module == null && pi.process_name == "Unity")
                module = GetUnityModule(pi);
            return module;
        }

        // the process-info file written by the running module: (time written, info), (MinValue, null) when none
        public (DateTime, ProcessInfo) ReadProcessInfo()
        {
            try
            {
                if (!File.Exists(ProcessInfo.FilePath))
                    return (DateTime.MinValue, null);
                var ts = File.GetLastWriteTime(ProcessInfo.FilePath);
                return (ts, JsonConvert.DeserializeObject<ProcessInfo>(File.ReadAllText(ProcessInfo.FilePath)));
            }
            catch (Exception)
            {
                // Any read or parse error, such as the module still writing the file, is reported
                // the same as no file.
                return (DateTime.MinValue, null);   // being written
            }
        }

        // 1: installed; -1: error
        public async Task<int> InstallPackage(string path)
        {
            try
            {
                // The zip work runs on a pool thread so the caller is not blocked during
                // extraction.
                await Task.Run(() =>
                {
                    using var zip = ZipFile.OpenRead(path);
                    Package package;
                    // package.json must sit at the zip's root; if it is missing, GetEntry gives
                    // null, the resulting exception is caught and the result is -1.
                    using (var reader = new StreamReader(zip.GetEntry("package.json").Open()))
                        package = JsonConvert.DeserializeObject<Package>(reader.ReadToEnd());
                    // The destination is named by the manifest's id, not by the zip's file name.
                    var folder = Path.Combine(PackagesFolder, package.id);
                    // The old folder is deleted so a reinstall replaces files; ExtractToDirectory
                    // without overwrite throws when a file already exists.
                    if (Directory.Exists(folder))
                        Directory.Delete(folder, true);
                    zip.ExtractToDirectory(folder);
                });
                App.log($"SARGAME: installed package {path}");
            }
            catch (Exception e)
            {
                App.logException($"SARGAME.InstallPackage({path})", e);
                return -1;
            }
            // The lists are reloaded only after a successful install.
            LoadInstalledPackagesAndModules();
            return 1;
        }

        #endregion

        #region Scenarios

        /// <summary>
        /// Set by create and delete, cleared by load and save, so SaveScenariosIfNeeded writes only
        /// after a change.
        /// </summary>
        bool _scenarios_dirty = false;

        public void LoadScenarios()
        {
            Scenarios.Clear();
            var path = Path.Combine(ScenariosFolder, "scenarios.json");
            // A missing scenarios.json leaves the list empty.
            if (File.Exists(path))
                foreach (var s in JsonConvert.DeserializeObject<List<ScenarioEntry>>(File.ReadAllText(path)))
                    Scenarios.Add(s);
            _scenarios_dirty = false;
        }

        public void SaveScenariosIfNeeded()
        {
            if (!_scenarios_dirty)
                return;
            Directory.CreateDirectory(ScenariosFolder);
            File.WriteAllText(Path.Combine(ScenariosFolder, "scenarios.json"), JsonConvert.SerializeObject(Scenarios.ToList(), Formatting.Indented));
            _scenarios_dirty = false;
        }

        public void CreateScenario(string name)
        {
            // The "N" format gives 32 hex digits without hyphens, which also names the scenario's
            // folder.
            var s = new ScenarioEntry() { id = Guid.NewGuid().ToString("N"), Name = name };
            Directory.CreateDirectory(s.Folder);
            Scenarios.Add(s);
            // The new scenario is only marked dirty; callers must call SaveScenariosIfNeeded to
            // persist it, unlike DeleteScenario, which saves at once.
            _scenarios_dirty = true;
        }

        internal void DeleteScenario(ScenarioEntry s)
        {
            // The folder is removed recursively, together with its calibration photo and module
            // projects.
            if (Directory.Exists(s.Folder))
                Directory.Delete(s.Folder, true);
            Scenarios.Remove(s);
            _scenarios_dirty = true;
            SaveScenariosIfNeeded();
        }

        public ScenarioEntry GetScenario(string id)
        {
            return Scenarios.FirstOrDefault(s => s.id == id);
        }

        #endregion

        #region Display helper tool

        // runs the display helper; load_data: read what it reported; open_selector: it shows a number on each display
        public async Task<UnityToolData> UnityTool(bool load_data, bool open_selector)
        {
            var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false };
            // The tool is started as "dotnet UnityTool.dll" from the application's base directory;
            // ArgumentList passes each path as one argument even when it contains spaces.
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "UnityTool.dll"));
            psi.ArgumentList.Add("--output");
            psi.ArgumentList.Add(UnityToolDataPath);
            if (open_selector)
                psi.ArgumentList.Add("--selector");

            // Waits at most 30 s; on timeout WaitForExitAsync throws OperationCanceledException,
            // which reaches the caller.
            using (var p = Process.Start(psi))
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                await p.WaitForExitAsync(cts.Token);

            // With load_data false the tool still runs, for example only to show the selector, and
            // the cache is not updated.
            if (!load_data)
                return null;
            _last_unitytool_data = JsonConvert.DeserializeObject<UnityToolData>(File.ReadAllText(UnityToolDataPath));
            return _last_unitytool_data;
        }

        public async Task<UnityToolData> GetLastUnityToolDataOrInvoke(bool load_data, bool open_selector)
        {
            // The cache is tried first, then a file left by an earlier run, and only then is the
            // tool run; when either exists, load_data and open_selector are ignored.
            if (_last_unitytool_data == null && File.Exists(UnityToolDataPath))
                _last_unitytool_data = JsonConvert.DeserializeObject<UnityToolData>(File.ReadAllText(UnityToolDataPath));
            return _last_unitytool_data ?? await UnityTool(load_data, open_selector);
        }

        #endregion

        #region Store

        internal Uri StoreUri(string relative) => new Uri(new Uri(settings.store_url), relative);

        internal static async Task<XDocument> GetXml(Uri uri, CancellationToken token = default)
        {
            // Cancels on the caller's token or after 10 s, whichever comes first.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            cts.CancelAfter(TimeSpan.FromSeconds(10));
            return XDocument.Parse(await Http.GetStringAsync(uri, cts.Token));
        }

        // 1: ok; -1: the store cannot be read (CurrentStore is left as it was)
        public async Task<int> GetStore()
        {
            try
            {
                var xml = await GetXml(StoreUri("store.xml"));
                // CurrentStore is replaced only after every package element has been converted, so
                // a parse failure leaves the old store in place.
                CurrentStore = new Store() { packages = xml.Root.Elements("package").Select(StorePackage.FromXml).ToList() };
            }
            catch (Exception e)
            {
                App.logException($"SARGAME.GetStore() {settings.store_url}", e);
                return -1;
            }
            // Reloading lets store-only modules follow the new store contents.
            LoadInstalledPackagesAndModules();
            return 1;
        }

        public async Task<(StoreOperationResult, string)> DownloadPackageFromStore(StorePackage package, Version editor_version, Action<float> on_progress, CancellationToken token)
        {
            // Checked before any request: for example, an editor at 2.x and a package at "3.0.1"
            // differ in major version, and a version string that does not parse counts as
            // incompatible.
            if (package.protocol > 10 || !Utils.VersionChecker.IsCompatibleVersion(editor_version, package.Version))
                return (StoreOperationResult.NoUpdatesAvailable, null);
            try
            {
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed to
                // the file below instead of being buffered in memory.
                using var response = await Http.GetAsync(StoreUri(package.file), HttpCompletionOption.ResponseHeadersRead, token);
                if (!response.IsSuccessStatusCode)
                {
                    // a package with a price the user has not paid is not served
                    App.logError($"SARGAME: store answered {(int)response.StatusCode} for {package.id} (price={package.price})");
                    return (StoreOperationResult.Error, null);
                }
                var folder = Path.Combine(App.RootFolder, "downloads");
                Directory.CreateDirectory(folder);
                // The file is named by the last segment of package.file under
                // <RootFolder>/downloads; File.Create overwrites an earlier download with the same
                // name.
                var path = Path.Combine(folder, Path.GetFileName(package.file));
                using (var fs = File.Create(path))
                    await response.Content.CopyToAsync(fs, token);
                // Progress is reported only once, as 1, after the copy ends.
                on_progress?.Invoke(1f);
                return (StoreOperationResult.Success, path);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return (StoreOperationResult.Cancelled, null);
            }
            catch (Exception e)
            {
                App.logException($"SARGAME.DownloadPackageFromStore({package.id})", e);
                return (StoreOperationResult.Error, null);
            }
        }

        #endregion
    }
}
