// Stand-in for NetSparkleUpdater.SparkleUpdater (not served here): reads the appcast at the given URL (only a file or
// 127.0.0.1 is read), compares its newest version with the running program's, raises the check events, shows the
// update window when there is a newer version and downloads it from there, raising the download events.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.UI.Avalonia;

namespace NetSparkleUpdater
{
    public class SparkleUpdater
    {
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        // how often StartLoop checks again
        static readonly TimeSpan check_interval = TimeSpan.FromDays(1);

        readonly string appcast_url;
        readonly ISignatureVerifier signature_verifier;

        public SparkleUpdater(string appcastUrl, ISignatureVerifier signatureVerifier)
        {
            appcast_url = appcastUrl;
            signature_verifier = signatureVerifier;
        }

        public UIFactory UIFactory { get; set; }

        // the update window is always made on the UI thread (Avalonia needs it)
        public bool ShowsUIOnMainThread { get; set; }

        public ILogger LogWriter { get; set; }

        // there is no notification toast here
        public bool UseNotificationToast { get; set; }

        // nothing is installed here, so nothing is relaunched
        public bool RelaunchAfterUpdate { get; set; }

        public event UpdateCheckStartedEvent UpdateCheckStarted;
        public event UpdateDetectedEvent UpdateDetected;
        public event UpdateCheckFinishedEvent UpdateCheckFinished;
        public event DownloadEvent DownloadStarted;
        public event DownloadErrorEvent DownloadHadError;
        public event DownloadEvent DownloadedFileIsCorrupt;
        public event DownloadEvent DownloadFinished;
        public event DownloadEvent DownloadCanceled;

        public static Version InstalledVersion => Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);

        public void StartLoop(bool doInitialCheck)
        {
            Task.Run(async () =>
            {
                if (!doInitialCheck)
                    await Task.Delay(check_interval);
                while (true)
                {
                    await CheckForUpdates();
                    await Task.Delay(check_interval);
                }
            });
        }

        /// <summary>
        /// This stub ignores ignoreSkippedVersions because it skips no versions, and it returns no
        /// result, while the real method gives back the UpdateInfo of the check.
        /// </summary>
        public async Task CheckForUpdatesAtUserRequest(bool ignoreSkippedVersions = false)
        {
            await CheckForUpdates();
        }

        async Task CheckForUpdates()
        {
            UpdateCheckStarted?.Invoke(this);
            AppCastItem latest = null;
            UpdateStatus status;
            try
            {
                // When a verifier has key information, every check here ends as CouldNotDetermine
                // without reading the appcast, whereas the real updater verifies the appcast's
                // signature and goes on.
                if (signature_verifier != null && signature_verifier.HasValidKeyInformation())
                    throw new NotSupportedException("this stand-in cannot check the appcast's Ed25519 signature");

                string xml;
                using (var reader = new StreamReader(await OpenRead(appcast_url, CancellationToken.None)))
                    xml = await reader.ReadToEndAsync();

                latest = AppCastItem.Parse(xml, new Uri(appcast_url))
                    .Where(i => Version.TryParse(i.Version, out var v) && v > InstalledVersion)
                    .OrderByDescending(i => Version.Parse(i.Version))
                    .FirstOrDefault();
                status = latest != null ? UpdateStatus.UpdateAvailable : UpdateStatus.UpdateNotAvailable;
            }
            catch (Exception ex)
            {
                LogWriter?.PrintMessage("appcast {0} could not be read: {1}", appcast_url, ex.Message);
                status = UpdateStatus.CouldNotDetermine;
            }

            if (latest != null)
            {
                UpdateDetected?.Invoke(this, new UpdateDetectedEventArgs(latest));
                if (UIFactory != null)
                    Dispatcher.UIThread.Post(() => UIFactory.ShowUpdateAvailable(this, latest));
            }
            UpdateCheckFinished?.Invoke(this, status);
        }

        static async Task<Stream> OpenRead(string url, CancellationToken token)
        {
            var uri = new Uri(url);
            if (uri.IsFile)
                return File.OpenRead(uri.LocalPath);
            if (!uri.IsLoopback)
                throw new InvalidOperationException("only files and 127.0.0.1 are read here");
            var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStreamAsync(token);
        }

        // downloads the update into the temp folder; the path, or null when it failed or was canceled
        internal async Task<string> DownloadUpdate(AppCastItem item, CancellationToken token)
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(item.DownloadLink).LocalPath));
            DownloadStarted?.Invoke(item, path);
            try
            {
                using (var source = await OpenRead(item.DownloadLink, token))
                using (var file = File.Create(path))
                    await source.CopyToAsync(file, token);
            }
            catch (OperationCanceledException)
            {
                DownloadCanceled?.Invoke(item, path);
                return null;
            }
            catch (Exception ex)
            {
                DownloadHadError?.Invoke(item, path, ex);
                return null;
            }

            // This stub only compares the size with the appcast's length, while the real updater
            // also checks the downloaded file's signature when its security mode asks for it.
            if (item.Length > 0 && new FileInfo(path).Length != item.Length)
            {
                DownloadedFileIsCorrupt?.Invoke(item, path);
                return null;
            }
            DownloadFinished?.Invoke(item, path);
            return path;
        }
    }
}
