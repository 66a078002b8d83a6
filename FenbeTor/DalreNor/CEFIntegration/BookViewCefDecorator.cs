using CefSharp.WinForms;

namespace DalreNor.CEFIntegration
{
    /// <summary>
    /// Browser setup shared by the reader views, on top of the request and menu handlers they set themselves.
    /// </summary>
    public static class BookViewCefDecorator
    {
        public static void decorate(CaldaDor.WebReaderView view)
        {
            Decorate(view.browser);
        }

        public static void decorateCloudsBrowser(CaldaDor.CloudsBrowser page)
        {
            Decorate(page.browser);
        }

        /// <summary>
        /// Sets only the life-span and download handlers, leaving each view's own request and menu
        /// handlers alone; calling again replaces both with new instances.
        /// </summary>
        private static void Decorate(ChromiumWebBrowser browser)
        {
            // links that open a window (e.g. a web link in a book) open as popup windows; files the web component offers are saved as downloads
            browser.LifeSpanHandler = new LifeSpanHandler();
            browser.DownloadHandler = new DownloadHandler();
        }
    }
}
