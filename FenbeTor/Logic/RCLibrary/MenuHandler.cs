using CefSharp;

namespace FenbeTor.Logic.RCLibrary
{
    /// <summary>
    /// Context menu of the browsers: the reader and the browser views have their own controls, so the default menu is
    /// cleared; over a link in the browser view with tabs (BrowserViewCef.showMenuOpenNewTab) it offers "Open in new tab".
    /// </summary>
    public class MenuHandler : IContextMenuHandler
    {
        public delegate void StringDelegate(string s);
        public static StringDelegate SendOpenInNewTab;

        /// <summary>
        /// UserFirst is the first command id CEF leaves for application items.
        /// </summary>
        private const CefMenuCommand OpenInNewTab = CefMenuCommand.UserFirst;

        public void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
            // The default menu is always cleared. The single item appears only over a link, with
            // the flag set and a subscriber present.
            model.Clear();
            if (DalreNor.BrowserViewCef.showMenuOpenNewTab && SendOpenInNewTab != null && !string.IsNullOrEmpty(parameters.LinkUrl))
                model.AddItem(OpenInNewTab, "Open in new tab");
        }

        public bool OnContextMenuCommand(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
        {
            if (commandId == OpenInNewTab)
            {
                if (SendOpenInNewTab != null)
                    SendOpenInNewTab(parameters.LinkUrl);
                // The command counts as handled even when no subscriber is left.
                return true;
            }
            return false;
        }

        public void OnContextMenuDismissed(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame)
        {
        }

        public bool RunContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
        {
            return false;
        }
    }
}
