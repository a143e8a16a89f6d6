/*
 * Integration tests for SARGAME: loading the stub sample package and its module, starting and
 * killing the module's process, and reporting a missing packages folder and an unreachable store.
 * Each test gets a new instance, which creates a LocalAppConfig under a unique company name and
 * points the static ProcessInfo.FilePath into that config's root folder. The instance also points
 * SARGAME at the stub packages folder, found by walking up from the test binaries to the folder
 * that holds Program.sln. Dispose deletes the test's folders recursively and resets the
 * process-wide log.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Tabula;
using Tabula.PWG.SARGAME;
using Tabula.Unity;
using Xunit;

// SARGAME, LocalAppConfig and the process-info file are process-wide: the tests must not run side by side
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PWGClient.Tests
{
    public class SargameTests : IDisposable
    {
        static readonly string Repo = FindRepo();
        static readonly string SamplePackages = Path.Combine(Repo, "stubs", "packages");
        static readonly Version Editor = new Version(1, 0);

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each test instance works in its
        /// own folder.
        /// </summary>
        readonly string company = "sargame-test-" + Guid.NewGuid().ToString("N");
        readonly LocalAppConfig app = new LocalAppConfig();
        readonly SARGAME sargame = new SARGAME();

        public SargameTests()
        {
            app.Create(company, "Editor");
            // ProcessInfo.FilePath is static, so it is reset for each test to keep a running
            // module's info inside this test's folder.
            ProcessInfo.FilePath = Path.Combine(app.RootFolder, "process_info.json");
            sargame.settings.packages_folder = SamplePackages;
        }

        public void Dispose()
        {
            // Deletes the parent of the app root folder, removing everything the test created.
            Directory.Delete(Path.GetDirectoryName(app.RootFolder), true);
            new LocalAppConfig();   // the process-wide log no longer points into the deleted folder (the editor tests log through it)
        }

        static string FindRepo()
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            // Climbs one parent directory per pass until it reaches the one holding Program.sln.
            while (!File.Exists(Path.Combine(d.FullName, "Program.sln")))
                d = d.Parent;
            return d.FullName;
        }

        [Fact]
        public void Load_finds_the_sample_package_and_its_module()
        {
            // Load returns 1 here. The third test shows it also returns 1 when the packages folder
            // is missing.
            Assert.Equal(1, sargame.Load());
            var module = sargame.GetModule("sample_game");
            Assert.NotNull(module);
            Assert.Equal("sample", module.Package.id);
            Assert.Equal(10, module.Package.protocol);
            Assert.True(module.IsInstalled);
            Assert.True(File.Exists(module.GuideHtmlPath));
            Assert.True(Tabula.PWG.SARGAME.Utils.VersionChecker.IsCompatibleVersion(Editor, module.Package.StorePackage.Version));
            Assert.Single(sargame.Packages, p => p.Package.id == "sample");
        }

        [Fact]
        public async Task Starting_the_module_runs_its_process_and_stopping_ends_it()
        {
            sargame.Load();
            sargame.CreateScenario("test");
            var module = sargame.GetModule("sample_game");
            module.SelectedScenario = sargame.Scenarios[0];

            // Taken before Start, so WaitProcessInfo is given a time from before the process could
            // have written its info.
            var since = DateTime.Now;
            int status = 0;
            // Start runs on the thread pool without being awaited. The callback stores its status,
            // which the loop below polls every 20 ms for up to 10 s until it is non-zero.
            _ = Task.Run(() => module.Start(true, new Display() { index = 0, system_width = 800, system_height = 600 }, false, false, s => status = s));
            var sw = Stopwatch.StartNew();
            while (status == 0 && sw.ElapsedMilliseconds < 10000)
                await Task.Delay(20);
            Assert.Equal(1, status);
            Assert.True(File.Exists(Path.Combine(sargame.Scenarios[0].Folder, "sample_game.json")));

            var pi = await module.WaitProcessInfo(since, 30000);
            Assert.NotNull(pi);
            var (ts, read) = sargame.ReadProcessInfo();
            Assert.Equal("sample_game", read.module_name);
            Assert.Same(module, sargame.GetRunningModule());

            var process = module.GetProcess();
            // After the kill, WaitForExit gives the process up to 10 s to end. The module should
            // then show as no longer running.
            process.Kill();
            Assert.True(process.WaitForExit(10000));
            Assert.False(read.IsProcessAlive());
            Assert.Null(sargame.GetRunningModule());
        }

        [Fact]
        public async Task A_missing_packages_folder_and_an_unreachable_store_are_reported()
        {
            sargame.settings.packages_folder = Path.Combine(app.RootFolder, "missing");
            Assert.Equal(1, sargame.Load());
            // Loading the installed packages fails with -1 on the missing folder and leaves
            // Modules empty.
            Assert.Equal(-1, sargame.LoadInstalledPackagesAndModules());
            Assert.Empty(sargame.Modules);

            // Port 0 makes the OS choose a free port. The listener is stopped at once, so the
            // store URL points at a port where nothing accepts connections.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            sargame.settings.store_url = $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}/";
            l.Stop();
            Assert.Equal(-1, await sargame.GetStore());
            Assert.Empty(sargame.CurrentStore.packages);
            // With the store unreachable, the update check returns no update package and reports
            // an Error result.
            var (update, result) = await new StorePackage() { id = "sample", Version = "1.0.0" }.CheckForStoreUpdatesUsingXML(Editor, true);
            Assert.Null(update);
            Assert.Equal(SARGAME.StoreOperationResult.Error, result);
        }
    }
}
