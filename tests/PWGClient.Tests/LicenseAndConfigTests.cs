/*
 * Checks LocalAppConfig without the UI. Create makes the app's folder tree under XDG_DATA_HOME,
 * settings round-trip by name, errors reach the log file, and a data home that is a file yields
 * -101. WithLocalDataFolder swaps the environment variable for one test and restores the old value
 * even when the test throws.
 */
using Tabula;
using Xunit;

namespace PWGClient.Tests
{
    public class LicenseAndConfigTests
    {
        /// <summary>
        /// A settings type with one initialised field and one left at zero, used to see whether
        /// ReadSetting overwrites an object.
        /// </summary>
        class EditorConfig
        {
            public string ServerAddress = "127.0.0.1";
            public int Zoom;
        }

        // runs the test with the user's local data folder (XDG_DATA_HOME on Linux) pointing at data_home
        static void WithLocalDataFolder(string data_home, System.Action test)
        {
            var old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data_home);
            try { test(); }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", old); }
        }

        [Fact]
        public void CreateMakesTheAppFoldersAndASettingIsReadBack()
        {
            var data_home = Path.Combine(Path.GetTempPath(), "lac-" + Guid.NewGuid().ToString("N"));
            try
            {
                WithLocalDataFolder(data_home, () =>
                {
                    var local = new LocalAppConfig();
                    // 1 is the result when the folders are made. The root is then data
                    // home/sargame/Editor, and this object becomes the static Instance.
                    Assert.Equal(1, local.Create("sargame", "Editor"));
                    Assert.Equal(Path.Combine(data_home, "sargame", "Editor"), local.RootFolder);
                    Assert.True(Directory.Exists(local.SettingsFolder));
                    Assert.Same(local, LocalAppConfig.Instance);

                    var config = new EditorConfig();
                    Assert.False(local.ReadSetting("editor_config", ref config));   // never written: left as it is
                    Assert.Equal(0, config.Zoom);

                    // A written setting is read back by the same name into the existing object, so
                    // Zoom goes from 0 to 3.
                    Assert.True(local.WriteSetting("editor_config", new EditorConfig() { Zoom = 3 }));
                    Assert.True(local.ReadSetting("editor_config", ref config));
                    Assert.Equal(3, config.Zoom);

                    // logError writes to LogFile with an "[ERROR] " prefix before the text.
                    local.logError("disk full");
                    Assert.Contains("[ERROR] disk full", File.ReadAllText(local.LogFile));
                });
            }
            finally { Directory.Delete(data_home, true); }
        }

        [Fact]
        public void CreateReportsMinus101WhenTheFolderCannotBeMade()
        {
            // GetTempFileName creates an empty file. Using its path as the data home means no
            // folder can be made beneath it.
            var not_a_folder = Path.GetTempFileName();
            try
            {
                WithLocalDataFolder(not_a_folder, () => Assert.Equal(-101, new LocalAppConfig().Create("sargame", "Editor")));
            }
            finally { File.Delete(not_a_folder); }
        }
    }
}
