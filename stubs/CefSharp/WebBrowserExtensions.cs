// Stand-in for CefSharp's WebBrowserExtensions and DevToolsExtensions (CefSharp.dll), which the package registry does not serve.
// Only the extension methods this program calls; each one forwards to the browser stand-in (ChromiumWebBrowser).
using System.Threading.Tasks;
using CefSharp.DevTools;

namespace CefSharp
{
    public static class WebBrowserExtensions
    {
        public static IFrame GetMainFrame(this IWebBrowser browser)
        {
            return browser.GetBrowser().MainFrame;
        }

        public static void LoadHtml(this IWebBrowser browser, string html, bool base64Encode = false)
        {
            string url = base64Encode
                ? "data:text/html;base64," + System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(html))
                : "data:text/html," + System.Uri.EscapeDataString(html);
            browser.Load(url);
        }

        public static void ExecuteScriptAsync(this IWebBrowser browser, string script)
        {
            browser.GetBrowser().MainFrame.ExecuteJavaScriptAsync(script);
        }

        public static void Reload(this IWebBrowser browser)
        {
            browser.GetBrowser().Reload();
        }

        public static void Back(this IWebBrowser browser)
        {
            browser.GetBrowser().GoBack();
        }

        public static void Forward(this IWebBrowser browser)
        {
            browser.GetBrowser().GoForward();
        }

        public static void Stop(this IWebBrowser browser)
        {
            browser.GetBrowser().StopLoad();
        }

        public static void Print(this IWebBrowser browser)
        {
            browser.GetBrowser().GetHost().Print();
        }

        public static void SetZoomLevel(this IWebBrowser browser, double zoomLevel)
        {
            browser.GetBrowser().GetHost().SetZoomLevel(zoomLevel);
        }

        public static Task<double> GetZoomLevelAsync(this IWebBrowser browser)
        {
            return browser.GetBrowser().GetHost().GetZoomLevelAsync();
        }

        public static void ShowDevTools(this IWebBrowser browser, IWindowInfo windowInfo = null, int inspectElementAtX = 0, int inspectElementAtY = 0)
        {
            browser.GetBrowser().GetHost().ShowDevTools(windowInfo, inspectElementAtX, inspectElementAtY);
        }
    }

    public static class DevToolsExtensions
    {
        public static DevToolsClient GetDevToolsClient(this IWebBrowser browser)
        {
            // Only the WinForms ChromiumWebBrowser gets a working client in this stub; any other
            // browser gives a client whose SetUserAgentOverrideAsync does nothing, whereas
            // CefSharp's DevTools client works for every IWebBrowser.
            return new DevToolsClient(browser as WinForms.ChromiumWebBrowser);
        }
    }
}
