// Stand-in for the maker's licence library (LicenseActivatorLib) and the licence/calibration/support server behind it.
// It makes no key and accepts none: no licence is ever loaded, and every activation, trial, validation,
// update, auth-code and calibration request is refused. A support request is recorded in a file under the app's folder.
using System;
using System.IO;
using System.Threading.Tasks;
using Tabula.WebServices.Arguments;

namespace Tabula.Licensing.LicenseActivator
{
    public class CalibrationResponse
    {
        public int result;
        public ImageData image_data;
    }

    public static class LicenseActivatorLib
    {
        // the app's own folder (set by LocalAppConfig.Create), where support requests are recorded
        public static string AppFolder;

        // returns > 0 when a licence was loaded; there is never one to load
        public static int LoadLicense(string path)
        {
            return 0;
        }

        public static string DumpLicenseInformation()
        {
            return "No license loaded";
        }

        // -1: refused by the server
        public static int ValidateLicense(string serial, string device_id, bool online)
        {
            return -1;
        }

        // 1 would be activated; -1: refused
        public static int ActivateLicense(string serial, string device_id, bool online, string os)
        {
            return -1;
        }

        public static int ActivateTrial(string serial, string device_id, bool online)
        {
            return -1;
        }

        // 0 would be deactivated; -2: server error
        public static int DeactivateLicense(string serial, string device_id, bool online)
        {
            return -2;
        }

        // null: no auth code given
        public static string GetAuthCode(string serial, bool a, bool b, bool c)
        {
            return null;
        }

        // result -1: request refused
        public static CalibrationResponse Calibration(string authcode, int step, ImageData image_data, int ttl_s)
        {
            return new CalibrationResponse() { result = -1 };
        }

        public static void CalibrationImageUpload(string authcode, string path)
        {
        }

        // null: no image to download
        public static Task<string> CalibrationImageDownload(string authcode, int ttl_s)
        {
            return Task.FromResult<string>(null);
        }

        public static void CalibrationArchive(string authcode)
        {
        }

        public static bool SupportRequest(string serial, string email, string message, string version)
        {
            var folder = AppFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "support_requests.txt"),
                $"--- {DateTime.Now:yyyy-MM-dd HH:mm:ss} version={version} serial={serial} email={email}\n{message}\n");
            return true;
        }
    }
}
