using System;
using System.IO;
using CefSharp;
using FenbeTor.Logic.RCLibrary;

namespace DalreNor
{
    /// <summary>
    /// Files that a web page offers for download: saved in the user's Downloads folder (the browser asks where, with that as default).
    /// </summary>
    public class DownloadHandler : IDownloadHandler
    {
        public void OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            using (callback)
            {
                // Passing true shows the save dialog with this path as the default. The callback
                // is disposed once the choice is handed back.
                callback.Continue(Path.Combine(dir, downloadItem.SuggestedFileName), true);
            }
        }

        public void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback)
        {
            // Called repeatedly while a download runs. Only the final complete or cancelled state
            // is logged.
            if (downloadItem.IsComplete)
                LogWriter.Instance.WriteToLog("Download complete: " + downloadItem.Url + " -> " + downloadItem.FullPath);
            else if (downloadItem.IsCancelled)
                LogWriter.Instance.WriteToLog("Download cancelled: " + downloadItem.Url);
        }
    }
}
