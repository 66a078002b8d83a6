// Stand-in for the typed DevTools client of CefSharp (CefSharp.DevTools, CefSharp.DevTools.Emulation), which the package registry
// does not serve. Only Emulation.SetUserAgentOverrideAsync is there: it sets the User-Agent the browser stand-in sends from then on.
using System;
using System.Threading.Tasks;

namespace CefSharp.DevTools
{
    public class DevToolsClient : IDisposable
    {
        public DevToolsClient(WinForms.ChromiumWebBrowser browser)
        {
            Emulation = new Emulation.EmulationClient(browser);
        }

        public Emulation.EmulationClient Emulation { get; private set; }

        public void Dispose()
        {
        }
    }
}

namespace CefSharp.DevTools.Emulation
{
    public class EmulationClient
    {
        private readonly WinForms.ChromiumWebBrowser browser;

        public EmulationClient(WinForms.ChromiumWebBrowser browser)
        {
            this.browser = browser;
        }

        public Task SetUserAgentOverrideAsync(string userAgent)
        {
            if (browser != null)
                browser.UserAgentOverride = userAgent;
            return Task.CompletedTask;
        }
    }
}
