using CefSharp;

namespace DarkOrbitLauncher
{
    /// <summary>
    /// Handles file downloads triggered from the embedded browser.
    /// The user is asked where to save each file, starting from the suggested file name.
    /// </summary>
    public sealed class LauncherDownloadHandler : IDownloadHandler
    {
        public void OnBeforeDownload(IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback)
        {
            // A callback that is null or already disposed cannot accept a path, so the download is
            // left without a decision.
            if (callback == null || callback.IsDisposed) return;
            string filename = downloadItem?.SuggestedFileName ?? string.Empty;

            // With showDialog true the suggested name only pre-fills the save dialog; the user
            // picks the final path.
            callback.Continue(filename, showDialog: true);
        }

        public void OnDownloadUpdated(IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback)
        {
            // No progress UI – intentionally empty
        }
    }
}
