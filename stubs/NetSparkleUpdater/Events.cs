// Stand-in for NetSparkleUpdater.Events (not served here): the events' delegates and arguments the editor handles.
using System;
using NetSparkleUpdater.Enums;

namespace NetSparkleUpdater.Events
{
    public delegate void UpdateCheckStartedEvent(object sender);

    public delegate void UpdateDetectedEvent(object sender, UpdateDetectedEventArgs e);

    public delegate void UpdateCheckFinishedEvent(object sender, UpdateStatus status);

    public delegate void DownloadEvent(AppCastItem item, string path);

    public delegate void DownloadErrorEvent(AppCastItem item, string path, Exception exception);

    /// <summary>
    /// Only LatestVersion here; NetSparkleUpdater's also carries the next action and appcast items.
    /// </summary>
    public class UpdateDetectedEventArgs : EventArgs
    {
        public UpdateDetectedEventArgs(AppCastItem latestVersion)
        {
            LatestVersion = latestVersion;
        }

        public AppCastItem LatestVersion { get; }
    }
}
