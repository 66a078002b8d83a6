using System.Collections.Generic;
using CefSharp;
using FenbeTor.Logic.RCLibrary;

namespace DalreNor
{
    /// <summary>
    /// Popups of a browser page: with tabs shown (BrowserViewCef.showMenuOpenNewTab) the link opens as a new tab,
    /// otherwise as a popup window (closed by ActionPerformer.CloseCefWindows), once per URL while its popup is open (or until Reset).
    /// </summary>
    public class LifeSpanHandler : ILifeSpanHandler
    {
        /// <summary>
        /// Static, so the once-per-URL rule covers every handler instance; hence the lock around
        /// each use.
        /// </summary>
        private static List<string> openedPopups = new List<string>();
        private string newPopupUrl;
        private Dictionary<IBrowser, string> popupUrls = new Dictionary<IBrowser, string>();

        public static void Reset()
        {
            lock (openedPopups)
                openedPopups.Clear();
        }

        public bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture,
            IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser)
        {
            newBrowser = null;
            if (BrowserViewCef.showMenuOpenNewTab && MenuHandler.SendOpenInNewTab != null)
            {
                MenuHandler.SendOpenInNewTab(targetUrl);
                // True cancels the popup CEF would create. The link opens as a tab instead and is
                // not tracked.
                return true;
            }
            lock (openedPopups)
            {
                // A second request for a URL whose popup is still open is dropped.
                if (openedPopups.Contains(targetUrl))
                    return true;
                openedPopups.Add(targetUrl);
            }
            // OnAfterCreated hands this URL to the next browser created, which is taken to be this
            // popup.
            newPopupUrl = targetUrl;
            return false;
        }

        public void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
            // A browser created with no pending popup URL is not tracked.
            if (newPopupUrl != null)
                popupUrls[browser] = newPopupUrl;
            newPopupUrl = null;
        }

        public bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
            return false;
        }

        public void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
            string url;
            // Only tracked popups free their URL, so the same link can open again once its popup
            // is closed.
            if (!popupUrls.TryGetValue(browser, out url))
                return;
            popupUrls.Remove(browser);
            lock (openedPopups)
                openedPopups.Remove(url);
        }
    }
}
