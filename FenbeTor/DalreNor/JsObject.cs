using CefSharp.WinForms;
using FenbeTor.Logic.RCLibrary;

namespace DalreNor
{
    /// <summary>
    /// Bound as "INTLOGIN" in the pages of interactive-login books: the page script stores the credentials the user
    /// typed in for the book shown (the browser's Tag in tabs, else the media item of BrowserViewCef), so the next
    /// visit logs in by itself with injectableJS.
    /// </summary>
    public class JsObject
    {
        private ChromiumWebBrowser browser;

        public JsObject(ChromiumWebBrowser browser)
        {
            this.browser = browser;
        }

        public void SaveLoginData(string userName, string password)
        {
            // Tabbed browsers carry their book id in Tag. The single-view browser falls back to
            // the current media item of BrowserViewCef. With no id, nothing is saved.
            string bookId = browser.Tag as string;
            if (string.IsNullOrEmpty(bookId) && BrowserViewCef._self != null)
                bookId = BrowserViewCef._self.mediaItemId;
            if (!string.IsNullOrEmpty(bookId))
                CloudsHolder.Instance.SaveInteractiveLoginData(bookId, userName, password);
        }
    }
}
