/*
 * Sets up a per-user folder under the local application data folder, holding settings and logs
 * folders, and serves logging, JSON settings and licence checks from it. Create must run first:
 * until it succeeds, LogFile and SettingsFolder are null and log writes are dropped. Settings are
 * one indented JSON file per name. Licence queries reload the licence through the licence library
 * on every call, and Create points that library's app folder at RootFolder.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Tabula.Licensing;
using Tabula.Licensing.LicenseActivator;

namespace Tabula
{
    // The per-user application folder (under the local data folder): log file, JSON settings,
    // and the licence queries, answered from the licence the licence library has loaded.
    public class LocalAppConfig
    {
        public static LocalAppConfig Instance { get; private set; }

        public string RootFolder { get; private set; }
        public string SettingsFolder { get; private set; }
        public string LogFile { get; private set; }

        public Action<string> OnLogError;
        public Action<string, Exception> OnLogException;

        private readonly object _log_lock = new object();

        public LocalAppConfig()
        {
            // The last instance constructed replaces Instance, which Logger uses to reach the log
            // file.
            Instance = this;
        }

        // 1: ok; -100: no local data folder; -101: the folders or the log file cannot be created
        public int Create(string company, string app)
        {
            // DoNotVerify returns the path even when the folder does not exist yet; an empty
            // result means the platform has no such folder.
            var local_data = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
            if (string.IsNullOrEmpty(local_data))
                return -100;

            try
            {
                // Folders nest as local data, then company, then app, with settings and logs
                // beneath; CreateDirectory also makes missing parents and leaves existing folders
                // alone.
                RootFolder = Path.Combine(local_data, company, app);
                SettingsFolder = Path.Combine(RootFolder, "settings");
                Directory.CreateDirectory(SettingsFolder);
                Directory.CreateDirectory(Path.Combine(RootFolder, "logs"));
                LogFile = Path.Combine(RootFolder, "logs", $"{app}.log");
                // Appending an empty string creates the log file if missing and checks that it is
                // writable, so a permission problem returns -101 here.
                File.AppendAllText(LogFile, "");
            }
            catch (Exception)
            {
                return -101;
            }

            // Runs only after the folders exist, so the licence library is pointed at a folder
            // that is already there.
            LicenseActivatorLib.AppFolder = RootFolder;
            return 1;
        }

        #region Log

        private void _write(string level, string message)
        {
            // Before Create succeeds there is no file, and the message is dropped.
            if (LogFile == null)
                return;
            // The lock serialises writes from different threads of this instance to the same file.
            lock (_log_lock)
                File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}\n");
        }

        public void log(string message)
        {
            _write("INFO", message);
        }

        public void logError(string message)
        {
            _write("ERROR", message);
            // Callbacks run after the line is written, on the caller's thread.
            OnLogError?.Invoke(message);
        }

        public void logException(string message, Exception ex)
        {
            _write("EXCEPTION", $"{message}\n{ex}");
            OnLogException?.Invoke(message, ex);
        }

        #endregion

        #region Settings

        private string _setting_path(string name) => Path.Combine(SettingsFolder, name + ".json");

        // false when the setting was never written or cannot be read; value is left as it is then
        public bool ReadSetting<T>(string name, ref T value)
        {
            var path = _setting_path(name);
            if (!File.Exists(path))
                return false;
            try
            {
                // value is assigned only when deserialising succeeds, so on failure the caller's
                // value is kept.
                value = JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
                return true;
            }
            catch (Exception ex)
            {
                // A corrupt file is logged and reported as false, the same as a missing one.
                logException($"ReadSetting({name})", ex);
                return false;
            }
        }

        public bool WriteSetting<T>(string name, T value)
        {
            try
            {
                File.WriteAllText(_setting_path(name), JsonConvert.SerializeObject(value, Formatting.Indented));
                return true;
            }
            catch (Exception ex)
            {
                logException($"WriteSetting({name})", ex);
                return false;
            }
        }

        #endregion

        #region License

        // > 0: licensed; -100: no licence; -3: issued for other hardware; -8: trial expired; -2: licence expired
        public int CheckLicense()
        {
            // The licence is loaded again on every check, and a result of zero or below counts as
            // no licence.
            if (LicenseActivatorLib.LoadLicense("") <= 0)
                return -100;
            var info = new ReactorLicenseInfo();
            if (!info.IsLicenseLoaded)
                return -100;
            // Compares the hardware id stored in the licence with the one computed for this
            // machine.
            if (info.DeviceData.LegacyHID != info.GetLegacyHID())
                return -3;
            // The order of checks decides the code: a licence failing several checks reports the
            // first, e.g. wrong hardware gives -3 even if it has also expired.
            if (info.IsTrialExpired())
                return -8;
            if (info.HasExpirationDateExpired())
                return -2;
            return 1;
        }

        public bool IsLicensed()
        {
            return CheckLicense() > 0;
        }

        // a feature is granted when the licence lists it, or lists its group with a wildcard ("starterpack/*");
        // asking for "group/*" is granted by any feature of the group
        public bool CheckLicenseFeature(string feature, bool showMessage = true, bool showToUserReasons = true)
        {
            var check = CheckLicense();
            if (check <= 0)
            {
                // showMessage only decides whether the refusal is logged.
                if (showMessage)
                    log($"License feature '{feature}' refused: license check={check}");
                return false;
            }

            var features = new ReactorLicenseInfo().LicenseConfiguration.features;
            bool granted = features.Any(f =>
                f == feature
                || (f.EndsWith("/*") && feature.StartsWith(f.Substring(0, f.Length - 1)))
                || (feature.EndsWith("/*") && f.StartsWith(feature.Substring(0, feature.Length - 1))));
            if (!granted && showMessage)
                log($"License feature '{feature}' is not in the license");
            return granted;
        }

        #endregion
    }
}
