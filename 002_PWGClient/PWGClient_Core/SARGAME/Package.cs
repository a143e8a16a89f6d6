/*
 * Describes installed packages and their modules as read from package.json, and launches a module
 * as a separate process. Start makes sure the selected scenario holds the module's project file,
 * copying it from the package template the first time. It then builds the command line and
 * environment and runs the executable directly, or through dotnet for a .dll. It reports progress
 * through on_status, then waits for the process to exit and flags a licence error from the exit
 * code. GetProcess and WaitProcessInfo both read the shared process-info file through
 * SARGAME.Instance and match it against this module's id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Tabula.Unity;

namespace Tabula.PWG.SARGAME
{
    // An installed package: <packages folder>/<id>/package.json, icons/*.png, <module id>/thumbnail.png, <module id>/guide/index.html
    public class Package
    {
        /// <summary>
        /// Public fields are filled from package.json; members marked JsonIgnore are not serialized
        /// and must be assigned separately.
        /// </summary>
        public string id;
        public string name;
        public string version;
        public int protocol;
        public List<PackageModule> modules = new List<PackageModule>();

        /// <summary>
        /// IconsFolder and every module path property build on this folder, so it must be set
        /// before any of them is read.
        /// </summary>
        [JsonIgnore] public string Folder;
        [JsonIgnore] public StorePackage StorePackage;

        [JsonIgnore] public string IconsFolder => Path.Combine(Folder, "icons");
    }

    public class PackageEntry
    {
        public Package Package;
    }

    public class PackageModule
    {
        // exit code of a module that refused to run for its licence
        public const int LicenseErrorExitCode = 3;

        /// <summary>
        /// The id is used as the module's subfolder name, as the project file name inside a
        /// scenario (id + ".json") and as the name matched against the process info.
        /// </summary>
        public string id;
        public string name { get; set; }
        public string executable;           // relative to the package folder; a .dll is run by dotnet
        public string project_template;     // relative to the package folder: copied as the module's project in each scenario

        /// <summary>
        /// Combined with id into the licence feature key, for example "pkg/mod" for package_id
        /// "pkg" and id "mod".
        /// </summary>
        [JsonIgnore] public string package_id;
        [JsonIgnore] public Package Package;
        /// <summary>
        /// Start reads Folder and id from this without a null check, so it must be set before
        /// launching.
        /// </summary>
        [JsonIgnore] public ScenarioEntry SelectedScenario;

        [JsonIgnore] public string ModuleFolder => Path.Combine(Package.Folder, id);
        [JsonIgnore] public string ThumbnailPath => Path.Combine(ModuleFolder, "thumbnail.png");
        [JsonIgnore] public string GuideFolderPath => Path.Combine(ModuleFolder, "guide");
        [JsonIgnore] public string GuideHtmlPath => Path.Combine(GuideFolderPath, "index.html");
        [JsonIgnore] public bool HasGuide => File.Exists(GuideHtmlPath);
        [JsonIgnore] public bool IsInstalled => File.Exists(Path.Combine(Package.Folder, "package.json"));
        /// <summary>
        /// Uses the creation time of the package folder, so all modules of one package agree; a
        /// folder created 3 days ago gives 3 &lt; 7, which is true.
        /// </summary>
        [JsonIgnore] public bool IsNew => IsInstalled && (DateTime.Now - Directory.GetCreationTime(Package.Folder)).TotalDays < 7;
        /// <summary>
        /// False when SARGAME.App is null, so a missing app reads as unlicensed.
        /// </summary>
        [JsonIgnore] public bool IsLicensed => SARGAME.App?.CheckLicenseFeature($"{package_id}/{id}", false, false) ?? false;

        // the module's process, when it is the one running
        public Process GetProcess()
        {
            // The timestamp is not needed here; only the module name decides whether the running
            // process belongs to this module.
            var (ts, pi) = SARGAME.Instance.ReadProcessInfo();
            return (pi != null && pi.module_name == id) ? pi.GetProcess() : null;
        }

        // on_status: >0 started; -10 the project could not be copied from the template; -11 no project file; -20 exception
        public async Task Start(bool windowed, Display monitor, bool use_desktop, bool capture, Action<int> on_status)
        {
            try
            {
                // Cleared before every launch so a flag from an earlier run does not linger; it is
                // set again only when this run exits with LicenseErrorExitCode.
                SARGAME.Instance.IsLicenseError = false;

                var project = Path.Combine(SelectedScenario.Folder, id + ".json");
                if (!File.Exists(project))
                {
                    try
                    {
                        // The copy happens only when the project is missing, so existing scenario
                        // edits are never replaced by the template.
                        File.Copy(Path.Combine(Package.Folder, project_template), project);
                    }
                    catch (Exception e)
                    {
                        SARGAME.App.logException($"Start({id}): copying the template project", e);
                        on_status(-10);
                        return;
                    }
                }
                // Checked again because the copy can succeed without producing the expected file
                // name only if the template path is odd; any path that still lacks the project
                // reports -11.
                if (!File.Exists(project))
                {
                    on_status(-11);
                    return;
                }

                var exe = Path.GetFullPath(Path.Combine(Package.Folder, executable));
                // For a .dll, dotnet is the program and the dll path becomes its first argument,
                // ahead of the module arguments. UseShellExecute must stay false for ArgumentList
                // and the Environment entry to reach the child.
                var psi = new ProcessStartInfo(exe.EndsWith(".dll") ? "dotnet" : exe) { UseShellExecute = false, WorkingDirectory = Package.Folder };
                if (exe.EndsWith(".dll"))
                    psi.ArgumentList.Add(exe);
                // The fullscreen flag is the inverse of windowed, and the monitor index is passed
                // one-based, so index 0 becomes "-monitor 1".
                foreach (var a in new[] {
                    "--module-name", id, "--model", project, "--scenario", SelectedScenario.id,
                    "-screen-fullscreen", windowed ? "0" : "1",
                    "-monitor", (monitor.index + 1).ToString(),
                    "-screen-width", monitor.system_width.ToString(), "-screen-height", monitor.system_height.ToString() })
                    psi.ArgumentList.Add(a);
                if (use_desktop)
                    psi.ArgumentList.Add("-use-desktop");
                if (capture)
                    psi.ArgumentList.Add("-capture");
                // the module writes its process-info file where this editor reads it
                psi.Environment[ProcessInfo.EnvironmentVariable] = ProcessInfo.FilePath;

                // Process.Start can return null, which is why p is tested before use.
                var p = Process.Start(psi);
                SARGAME.App.log($"Start({id}): {psi.FileName} {string.Join(" ", psi.ArgumentList)} pid={p?.Id}");
                // Reports 1 once the process exists, or 0 when Start returned null. This happens
                // before waiting, so callers learn of the launch without waiting for the module to
                // end.
                on_status(p != null ? 1 : 0);
                if (p != null)
                {
                    // The task returned by Start completes only when the module process exits.
                    await p.WaitForExitAsync();
                    if (p.ExitCode == LicenseErrorExitCode)
                        SARGAME.Instance.IsLicenseError = true;
                    SARGAME.App.log($"Module {id} exited, code={p.ExitCode}");
                }
            }
            catch (Exception e)
            {
                // Any other failure, such as a null monitor or scenario, ends here with -20.
                SARGAME.App.logException($"Start({id})", e);
                on_status(-20);
            }
        }

        // the process info this module writes once it is ready, written after 'since'; null on timeout
        public async Task<ProcessInfo> WaitProcessInfo(DateTime since, int timeout_ms)
        {
            // Polls every 200 ms, so a 1000 ms timeout gives about five reads. The ts >= since
            // test rejects a file left by an earlier run, and IsProcessAlive rejects one whose
            // process has already died.
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeout_ms)
            {
                var (ts, pi) = SARGAME.Instance.ReadProcessInfo();
                if (pi != null && ts >= since && pi.module_name == id && pi.IsProcessAlive())
                    return pi;
                await Task.Delay(200);
            }
            return null;
        }
    }
}
