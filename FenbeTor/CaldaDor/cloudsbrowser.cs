/*
 * Hosts a CefSharp Chromium browser inside a WPF page, points it at the generic content URL from
 * CloudsBrowserController, and relays messages from the page's JavaScript bridge to that
 * controller. The browser, its cache-backed request context and its bridge are built on the first
 * Page_Loaded. Later loads reuse them and only load the URL again. Connection, proxy and DNS load
 * errors raise a counter: the first retries with a looked-up fixed proxy server, the second with
 * the system proxy, and the third resets the counter and raises the network dialog. A finished
 * load whose main frame URL starts with "http" resets the counter, so the sequence starts over
 * after a good page.
 */
using CefSharp;
using CefSharp.WinForms;
using FenbeTor.Logic.RCLibrary;
using DalreNor.CEFIntegration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;

namespace CaldaDor
{
    /// <summary>
    /// Interaction logic for CloudsBrowser.xaml
    /// </summary>
    public partial class CloudsBrowser : Page
    {
        /// <summary>
        /// Created lazily in Page_Loaded and kept for the page's lifetime; it is null until the
        /// first load.
        /// </summary>
        public ChromiumWebBrowser browser;
        JSInterface.Bridge jsBridge;
        /// <summary>
        /// Counts network-class load errors in a row: 1 and 2 pick the proxy retry mode, and a
        /// third error sets it back to 0.
        /// </summary>
        int browserLoadErrorCounter = 0;

        public CloudsBrowser()
        {
            InitializeComponent();
            // This subscription lasts for the page's whole lifetime, and the handler uses
            // jsBridge, which stays null until the first Page_Loaded builds the browser.
            Messenger.SendUpdateClouds += OnUpdateClouds;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            browserGrid.Visibility = Visibility.Visible;
            // Each time the page is shown, the proxy retry sequence starts over.
            browserLoadErrorCounter = 0;

            if (browser == null)
            {
                string cachePath = Utility.GetAppDataDalreNorDir() + Path.DirectorySeparatorChar + "WebCacheRV";
                try
                {
                    // A failure to create the folder is swallowed, and the browser is still
                    // created with the same cache path.
                    if (!Directory.Exists(cachePath)) Directory.CreateDirectory(cachePath);
                }
                catch (Exception ex)
                {
                }

                // A dedicated request context gives this browser its own cache folder and its own
                // preferences, which ReloadWithProxyMode later changes.
                RequestContextSettings settings = new RequestContextSettings() { CachePath = cachePath };
                RequestContext requestContext = new RequestContext(settings);

                browser = new ChromiumWebBrowser(CloudsBrowserController.GetGenericContentUrl(), requestContext)
                {
                    Dock = System.Windows.Forms.DockStyle.Fill
                };
                browser.IsBrowserInitializedChanged += browser_IsBrowserInitializedChanged;
                browser.LoadingStateChanged += browser_LoadingStateChanged;
                browser.LoadError += browser_LoadError;
                browser.RequestHandler = new RequestHandler(ConfigMgr.Instance.getParam("userAgentWin") as string);
                browser.MenuHandler = new MenuHandler();

                BookViewCefDecorator.decorateCloudsBrowser(this);

                jsBridge = new JSInterface.Bridge(browser);
                jsBridge.MessageRecieved += Api_MessageReceived;

                // The WinForms browser control has to sit in a WindowsFormsHost before it can be
                // placed in the WPF grid.
                var host = new WindowsFormsHost();
                host.Child = browser;
                browserGrid.Children.Add(host);
            }
            else
            {
                // On later loads the existing browser and bridge are reused, and only the URL is
                // loaded again.
                string url = CloudsBrowserController.GetGenericContentUrl();
                browser.Load(url);
            }
        }

        private void browser_IsBrowserInitializedChanged(object sender, EventArgs e)
        {
            var b = sender as ChromiumWebBrowser;
            // The event reports changes of the initialized state, so the URL is loaded only once
            // the flag is true.
            if (b.IsBrowserInitialized)
            {
                String url = CloudsBrowserController.GetGenericContentUrl();
                browser.Load(url);
            }
        }

        private void browser_LoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
            if (!e.IsLoading)
            {
                ChromiumWebBrowser chromiumWebBrowser = sender as ChromiumWebBrowser;

                // Only a finished load whose main frame URL begins with "http" clears the counter,
                // and that test matches https too. A page such as about:blank leaves the counter
                // as it is.
                if (chromiumWebBrowser.GetMainFrame().Url != null && chromiumWebBrowser.GetMainFrame().Url.IndexOf("http") == 0)
                {
                    browserLoadErrorCounter = 0;
                }
            }
        }

        void browser_LoadError(object sender, LoadErrorEventArgs e)
        {
            LogWriter.Instance.WriteToLog("CloudsBrowser.browser_LoadError: " + e.ErrorCode + "; " + e.ErrorText + "; " + e.FailedUrl);

            // Only these connection, proxy and name-resolution errors drive the retry sequence;
            // any other error code is just logged.
            if (e.ErrorCode == CefErrorCode.ConnectionTimedOut ||
                e.ErrorCode == CefErrorCode.AccessDenied ||
                e.ErrorCode == CefErrorCode.ConnectionRefused ||
                e.ErrorCode == CefErrorCode.TunnelConnectionFailed ||
                e.ErrorCode == CefErrorCode.ProxyAuthUnsupported ||
                e.ErrorCode == CefErrorCode.ProxyAuthRequested ||
                e.ErrorCode == CefErrorCode.ProxyConnectionFailed ||
                e.ErrorCode == CefErrorCode.MandatoryProxyConfigurationFailed ||
                e.ErrorCode == CefErrorCode.ProxyCertificateInvalid ||
                e.ErrorCode == CefErrorCode.HttpsProxyTunnelResponseRedirect ||
                e.ErrorCode == CefErrorCode.UnexpectedProxyAuth ||
                e.ErrorCode == CefErrorCode.NoSupportedProxies ||
                e.ErrorCode == CefErrorCode.ProxyAuthRequestedWithNoConnection ||
                e.ErrorCode == CefErrorCode.NameNotResolved
                )
            {
                browserLoadErrorCounter++;

                // Example: the first error retries through the proxy from Utility.GetProxy, the
                // second retries with the system proxy, and the third resets the counter to 0 and
                // raises the network dialog if it has a subscriber.
                if (browserLoadErrorCounter == 1)
                {
                    String url = e.FailedUrl;
                    ReloadWithProxyMode(url, "fixed_servers");
                }
                else if (browserLoadErrorCounter == 2)
                {
                    ReloadWithProxyMode(e.FailedUrl, "system");
                }
                else
                {
                    browserLoadErrorCounter = 0;
                    if (Messenger.BringUpNetworkDialog != null) Messenger.BringUpNetworkDialog();
                }
            }
        }

        private void ReloadWithProxyMode(String url, string proxyMode)
        {
            try
            {
                // The proxy preference is changed on the CEF UI thread, so the change and the
                // reload are queued there. This try catches only failures to queue the task, not
                // exceptions thrown inside it.
                Cef.UIThreadTaskFactory.StartNew(delegate
                {
                    IRequestContext requestContext = browser.GetBrowser().GetHost().RequestContext;
                    Dictionary<string, object> val = new Dictionary<string, object>();
                    // If no proxy string is found for the URL, val stays empty and an empty
                    // dictionary is passed as the proxy preference.
                    if (proxyMode.Equals("fixed_servers"))
                    {
                        string ps = Utility.GetProxy("auto", url);
                        if (!string.IsNullOrEmpty(ps))
                        {
                            val["mode"] = "fixed_servers";
                            val["server"] = ps;
                        }
                    }
                    else if (proxyMode.Equals("system"))
                    {
                        val["mode"] = "system";
                    }
                    string err;
                    // The URL is loaded again whether or not the preference was accepted.
                    bool ok = requestContext.SetPreference("proxy", val, out err);
                    
                    browser.Load(url);
                });
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog("Exception in BrowserViewCef.ReloadWithProxyMode: " + e.Message);
                // Resetting the counter lets the next error start from the first retry mode.
                browserLoadErrorCounter = 0;
            }
        }

        void Api_MessageReceived(object sender, JSInterface.MessageReceivedArgs e)
        {
            // Bridge messages arrive Base64-encoded and are decoded to UTF-8 text. Input that is
            // not valid Base64 throws here, before anything reaches the controller. The bridge is
            // passed along so that the controller can reply through it.
            byte[] data = Convert.FromBase64String(e.Message);
            var decodedMsg = System.Text.Encoding.UTF8.GetString(data);
            Console.WriteLine("GOT MESSAGE FROM CONTENT" + decodedMsg);
            CloudsBrowserController.Instance.HandleMessageFromContent(decodedMsg, jsBridge);
        }

        public void HideBrowserGrid()
        {
            browserGrid.Visibility = Visibility.Hidden;
        }

        void OnUpdateClouds()
        {
            ControllerWc.UpdateContent(jsBridge, true);
        }

        private void bLogout_Click(object sender, RoutedEventArgs e)
        {
            CloudsBrowserController.Instance.HandleTestMsg("logout");
        }

        private void bReadBoook_Click(object sender, RoutedEventArgs e)
        {
            CloudsBrowserController.Instance.HandleTestMsg("readBook");
        }

        private void bReloadBrowser_Click(object sender, RoutedEventArgs e)
        {
            // Reloads the current page directly, without touching the proxy settings or the error
            // counter.
            browser.Reload();
        }
    }
}
