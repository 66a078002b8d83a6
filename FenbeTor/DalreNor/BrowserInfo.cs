using CefSharp.WinForms;

namespace DalreNor
{
    /// <summary>
    /// One tab of BrowserViewTabbed: its browser, its loading indicator and its auto-login state.
    /// </summary>
    public class BrowserInfo
    {
        public ChromiumWebBrowser browser;
        public System.Windows.Controls.Viewbox progress_vb;
        public string lti_html;
        /// <summary>
        /// These fields match the per-page fields of the same names in BrowserViewCef.
        /// </summary>
        public bool autoLoginDone = false;
        public int browserLoadErrorCounter = 0;
    }
}
