/*
 * Hosts the reader web app in a WinForms Chromium browser inside a WPF page and passes messages
 * both ways through a JS bridge. On load it subscribes to app-wide messenger events, unless a
 * reader preload is running. It creates the browser once, with its own cache folder and request
 * and menu handlers. On later loads it either refreshes the reader page already shown or loads the
 * latest URL in full. Native state changes are pushed to the page as bridge calls, and Base64 JSON
 * messages from the page are dispatched by their "type". Connection and proxy load errors retry
 * through a detected proxy, then the system proxy, then open a network dialog. A one-second timer
 * reports online/offline changes to the page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Views;
using DalreNor.CEFIntegration;
using CaldaDor;
using CefSharp;

namespace CaldaDor
{
    /// <summary>
    /// Interaction logic for WebReaderView.xaml
    /// </summary>
    public partial class WebReaderView : Page
    {
        /// <summary>
        /// Created on the first Page_Loaded and kept for the page's lifetime, so later loads reuse
        /// it.
        /// </summary>
        public CefSharp.WinForms.ChromiumWebBrowser browser;
        public Dictionary<string, object> bookParams;
		private JSInterface.Bridge jsBridge;
        /// <summary>
        /// Started after the first finished load and polls StateWatcher.isOnline once per second.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer dTimerOnlineStatus = new System.Windows.Threading.DispatcherTimer();
        /// <summary>
        /// null until a load has finished; after that, the online state last reported to the page.
        /// </summary>
        private bool? isOnline = null;
        /// <summary>
        /// Shared one-shot delay for clipboard reads requested by the page.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer fetchClipboardTimer = new System.Windows.Threading.DispatcherTimer();
        private System.Windows.Threading.DispatcherTimer browserFocusTimer = new System.Windows.Threading.DispatcherTimer();

        /// <summary>
        /// Counts network load errors in a row: 1 retries with a fixed proxy, 2 with the system
        /// proxy, 3 opens the network dialog and resets. It is also reset on Page_Loaded and on a
        /// finished load of an http(s) main-frame URL.
        /// </summary>
        private int browserLoadErrorCounter = 0;
        public WebReaderView(string wc_name = null)
        {
            InitializeComponent();
            // Subscribed once in the constructor, so it stays active across unload/reload, unlike
            // the messages in RegisterMessages.
            Messenger.SendNetworkChanged += new Messenger.VoidDelegate(OnNetworkStateChanged);
        }
        /// <summary>
        /// Skipped during preloading so the hidden preload instance does not react to app events.
        /// SendUpdateClouds and SendTokensUpdated both lead to OnUpdateClouds.
        /// </summary>
        private void RegisterMessages()
        {
            if (StateWatcher.isReaderPreloading)
                return;
            Messenger.SendAppClosing += new Messenger.VoidDelegate(OnClosingApp);
            CaldaDorMgr.SendCloseBrowser += new CaldaDorMgr.VoidDelegate(OnCloseBrowser);
            Messenger.SendUpdateAnnotations += new Messenger.VoidDelegate(OnUpdateAnnotations);
            CommentMgr.SendUpdateComments += new CommentMgr.VoidDelegate(OnUpdateComments);
            Messenger.SendUpdateClouds += new Messenger.VoidDelegate(OnUpdateClouds);
            Messenger.SendUpdateConfig += new Messenger.VoidDelegate(OnUpdateConfig);
            Messenger.SendTokensUpdated += new Messenger.VoidDelegate(OnUpdateClouds);
            Messenger.SendUpdateTags += new Messenger.VoidDelegate(OnUpdateTags);
            Messenger.SendUpdateBookmarks += new Messenger.VoidDelegate(OnUpdateBookmarks);
            Messenger.SendUpdateReaderState += new Messenger.VoidDelegate(OnUpdateReaderState);
            Messenger.SendOpenExternalUrl += new Messenger.StringDelegate(OnOpenExternalUrl);
        }
        /// <summary>
        /// Removing with new delegate instances works because delegates compare equal by target and
        /// method; the preload guard mirrors RegisterMessages.
        /// </summary>
        private void UnregisterMessages()
        {
            if (StateWatcher.isReaderPreloading)
                return;
            Messenger.SendAppClosing -= new Messenger.VoidDelegate(OnClosingApp);
            CaldaDorMgr.SendCloseBrowser -= new CaldaDorMgr.VoidDelegate(OnCloseBrowser);
            Messenger.SendUpdateAnnotations -= new Messenger.VoidDelegate(OnUpdateAnnotations);
            CommentMgr.SendUpdateComments -= new CommentMgr.VoidDelegate(OnUpdateComments);
            Messenger.SendUpdateClouds -= new Messenger.VoidDelegate(OnUpdateClouds);
            Messenger.SendUpdateConfig -= new Messenger.VoidDelegate(OnUpdateConfig);
            Messenger.SendTokensUpdated -= new Messenger.VoidDelegate(OnUpdateClouds);
            Messenger.SendUpdateTags -= new Messenger.VoidDelegate(OnUpdateTags);
            Messenger.SendUpdateBookmarks -= new Messenger.VoidDelegate(OnUpdateBookmarks);
            Messenger.SendUpdateReaderState -= new Messenger.VoidDelegate(OnUpdateReaderState);
            Messenger.SendOpenExternalUrl -= new Messenger.StringDelegate(OnOpenExternalUrl);
        }
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            RegisterMessages();
            browserGrid.Visibility = Visibility.Visible;
            browserLoadErrorCounter = 0;
            if (browser == null)
            {
                // Cache lives under the app data folder in "WebCacheRV"; a failed directory
                // creation is ignored and the path is still handed to CEF.
                String cachePath = Utility.GetAppDataDalreNorDir() + "\\" + "WebCacheRV";
                try
                {
                    if (!Directory.Exists(cachePath))
                        Directory.CreateDirectory(cachePath);
                }
                catch (Exception)
                { }

                var requestContextSettings = new CefSharp.RequestContextSettings
                {
                    CachePath = cachePath
                };

                // The browser gets its own request context with this cache path;
                // ReloadWithProxyMode later changes proxy preferences on this same context.
                var requestContext = new CefSharp.RequestContext(requestContextSettings);

                browser = new CefSharp.WinForms.ChromiumWebBrowser(CaldaDorMgr.Instance.GetLatestWCUrl(), requestContext);
                browser.Dock = System.Windows.Forms.DockStyle.Fill;
                browser.IsBrowserInitializedChanged += browser_IsBrowserInitializedChanged;
                browser.LoadingStateChanged += browser_LoadingStateChanged;
                browser.LoadError += browser_LoadError;
                browser.RequestHandler = new RequestHandler(ConfigMgr.Instance.getParam("userAgentWin") as string);
                browser.MenuHandler = new MenuHandler();
                BookViewCefDecorator.decorate(this);
                jsBridge = new JSInterface.Bridge(browser);
                jsBridge.MessageRecieved += Api_MessageReceived;
                // A WinForms control must sit in a WindowsFormsHost to be placed in the WPF grid.
                System.Windows.Forms.Integration.WindowsFormsHost browserHost = new System.Windows.Forms.Integration.WindowsFormsHost();
                browserHost.Child = browser;
                browserGrid.Children.Add(browserHost);
            }
            else
            {
                // DoClose stops the status timer and detaches its handler, so it is resumed here
                // only if a load had finished before and the timer is not running. The interval
                // set on first start is kept.
                if (isOnline != null && !dTimerOnlineStatus.IsEnabled)
                {
                    dTimerOnlineStatus.Tick += new EventHandler(dTimerOnlineStatus_Tick);
                    dTimerOnlineStatus.Start();
                }
                string loadUrl = CaldaDorMgr.Instance.GetLatestWCUrl();
                string loadFile = CaldaDorMgr.Instance.GetLatestWCFileName();
                
                // Example: the frame shows ".../rcreader/resources/reader_a/index.html", loadUrl
                // is also a reader_ resource, and loadFile "index.html" is in the frame URL, so
                // the page is only refreshed. A missing loadFile or a non-reader URL forces a full
                // load, as does a null frame URL.
                bool needFullLoad = true;
                if (browser.GetMainFrame().Url != null && loadUrl.Contains("/rcreader/resources/reader_") && browser.GetMainFrame().Url.Contains("/rcreader/resources/reader_"))
                    needFullLoad = false;
                if (browser.GetMainFrame().Url != null && !browser.GetMainFrame().Url.Contains(loadFile))
                    needFullLoad = true;
                
                if (!needFullLoad)
                {
                    UpdateReader();
                }
                else
                {
                    browser.Load(loadUrl);
                }
            }
        }
        void browser_IsBrowserInitializedChanged(object sender, EventArgs e)
        {
            CefSharp.WinForms.ChromiumWebBrowser ctrl = sender as CefSharp.WinForms.ChromiumWebBrowser;
            if (ctrl.IsBrowserInitialized)
            {
                // The URL is re-read from the manager when the browser finishes initializing.
                String url = CaldaDorMgr.Instance.GetLatestWCUrl();
                browser.Load(url);
            }
        }
        void browser_LoadingStateChanged(object sender, CefSharp.LoadingStateChangedEventArgs e)
        {
            if (!e.IsLoading)
            {
                var ctrl = sender as CefSharp.WinForms.ChromiumWebBrowser;
                // Only a finished http(s) main-frame URL counts as success and clears the error
                // streak.
                if (ctrl.GetMainFrame().Url != null && ctrl.GetMainFrame().Url.IndexOf("http") == 0)
                {
                    browserLoadErrorCounter = 0;
                }
                if (isOnline == null)
                {
                    // Set to false before the first tick so that, if StateWatcher reports online,
                    // SetNetworkStatus sees a change and tells the page.
                    isOnline = false;
                    dTimerOnlineStatus.Tick += new EventHandler(dTimerOnlineStatus_Tick);
                    dTimerOnlineStatus.Interval = new TimeSpan(0, 0, 1);
                    dTimerOnlineStatus.Start();
                }
            }
        }
        void browser_LoadError(object sender, CefSharp.LoadErrorEventArgs e)
        {
            LogWriter.Instance.WriteToLog("WebReaderView.browser_LoadError: " + e.ErrorCode.ToString() + "; " + e.ErrorText + "; " + e.FailedUrl);
            // Only connection, proxy and name-resolution errors take part in the retry chain;
            // other errors are just logged.
            if (e.ErrorCode == CefSharp.CefErrorCode.ConnectionTimedOut || e.ErrorCode == CefSharp.CefErrorCode.AccessDenied ||
                e.ErrorCode == CefSharp.CefErrorCode.ConnectionRefused ||
                e.ErrorCode == CefSharp.CefErrorCode.TunnelConnectionFailed || e.ErrorCode == CefSharp.CefErrorCode.ProxyAuthUnsupported ||
                e.ErrorCode == CefSharp.CefErrorCode.ProxyAuthRequested || e.ErrorCode == CefSharp.CefErrorCode.ProxyConnectionFailed ||
                e.ErrorCode == CefSharp.CefErrorCode.MandatoryProxyConfigurationFailed || e.ErrorCode == CefSharp.CefErrorCode.ProxyCertificateInvalid ||
                e.ErrorCode == CefSharp.CefErrorCode.HttpsProxyTunnelResponseRedirect || e.ErrorCode == CefSharp.CefErrorCode.UnexpectedProxyAuth ||
                e.ErrorCode == CefSharp.CefErrorCode.NoSupportedProxies || e.ErrorCode == CefSharp.CefErrorCode.ProxyAuthRequestedWithNoConnection ||
                e.ErrorCode == CefSharp.CefErrorCode.NameNotResolved
            )
            {
                browserLoadErrorCounter++;
                if (browserLoadErrorCounter == 1)
                {
                    String failedUrl = e.FailedUrl;
                    // Example: first timeout retries the same URL through a detected fixed proxy,
                    // a second through system settings, a third shows the dialog and sets the
                    // counter back to 0.
                    ReloadWithProxyMode(failedUrl, "fixed_servers");
                }
                else if (browserLoadErrorCounter == 2)
                {
                    ReloadWithProxyMode(e.FailedUrl, "system");
                }
                else
                {
                    browserLoadErrorCounter = 0;
                    if (Messenger.BringUpNetworkDialog != null)
                        Messenger.BringUpNetworkDialog();
                }
            }
        }
        private void ReloadWithProxyMode(string url, string proxyMode)
        {
            try
            {
                // The proxy preference is changed on CEF's UI thread. This catch only covers
                // scheduling the task, and exceptions inside the delegate stay in the task.
                CefSharp.Cef.UIThreadTaskFactory.StartNew(delegate
                {
                    var rc = browser.GetBrowser().GetHost().RequestContext;
                    var proxyDict = new Dictionary<string, object>();
                    if (proxyMode.Equals("fixed_servers"))
                    {
                        string proxy = Utility.GetProxy("auto", url);
                        // If no proxy is found, the dictionary stays empty and is still applied as
                        // the "proxy" preference.
                        if (!String.IsNullOrEmpty(proxy))
                        {
                            proxyDict["mode"] = "fixed_servers";
                            proxyDict["server"] = proxy;
                        }
                    }
                    else if (proxyMode.Equals("system"))
                    {
                        proxyDict["mode"] = "system";
                    }
                    string err;
                    bool success = rc.SetPreference("proxy", proxyDict, out err);
                    // The URL is reloaded whatever SetPreference reports.
                    browser.Load(url);
                });
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog("Exception in BrowserViewCef.ReloadWithProxyMode: " + e.Message);
                browserLoadErrorCounter = 0;
            }
        }
        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            DoClose();
        }
        private void OnNetworkStateChanged()
        {
            // A null isOnline (no finished load yet) is sent as offline.
            jsBridge.FromNative(CaldaDorMgr.Instance.GetNetworkStateUpdate(isOnline == true));
        }
        private void OnClosingApp()
        {
            AppStateMgr.Instance.SaveToCache();
            StatisticsMgr.Instance.Save(true);
        }
        private void OnCloseBrowser()
        {
            DoClose();
        }
        /// <summary>
        /// Detaching the tick handler keeps Page_Loaded from attaching it twice when it restarts
        /// the timer.
        /// </summary>
        private void DoClose()
        {
            dTimerOnlineStatus.Tick -= new EventHandler(dTimerOnlineStatus_Tick);
            dTimerOnlineStatus.Stop();
            CaldaDorMgr.Instance.GoToPrevPage();
        }
        public void HideBrowserGrid()
        {
            browserGrid.Visibility = Visibility.Hidden;
        }

        private void debugBtn_Click(object sender, RoutedEventArgs e)
        {
            browser.ShowDevTools();
        }
        private void reloadBtn_Click(object sender, RoutedEventArgs e)
        {
            browser.Reload();
        }
        private void OnOpenExternalUrl(String s)
        {
            DoClose();
            // The URL argument is not used here; the reader closes and preload listeners are
            // notified.
            if (Messenger.SendReaderPreloadChanged != null)
                Messenger.SendReaderPreloadChanged();
        }
        public void DoLogout()
        {
            // User state is sent before the logout call.
            jsBridge.FromNative(CaldaDorMgr.Instance.GetUserStateUpdate());
            jsBridge.FromNative(CaldaDorMgr.Instance.MakeLogoutJsCall());
        }
        private void Api_MessageReceived(object sender, JSInterface.MessageReceivedArgs e)
	    {
            // Page messages are Base64 of UTF-8 JSON; decoding runs before the try, so invalid
            // Base64 throws out of this handler.
            byte[] data = System.Convert.FromBase64String(e.Message);
            string message = System.Text.Encoding.UTF8.GetString(data);
            System.Console.WriteLine("GOT MESSAGE FROM WEB" + message);
            try
            {
                Dictionary<object, object> parsedData = (new ReqParser()).JsonStringToDictionary(message);
                string type = (string)Utility.GetValueDict(parsedData, "type");
                // Messages without a type are ignored, and parse or handler exceptions below are
                // swallowed.
                if (!string.IsNullOrEmpty(type)) 
                {
                    if (type.Equals("READY"))
                    {
                        // While preloading, READY only closes the preload window; no state is
                        // pushed to the page.
                        if (StateWatcher.isReaderPreloading)
                        {
                            if (Messenger.ClosePreloadReaderWnd != null)
                                Messenger.ClosePreloadReaderWnd();
                            return;
                        }
                        // A payload with component "CONTENT" updates content only. A non-empty
                        // payload with another component does nothing, and an empty or missing
                        // payload triggers a full UpdateReader.
                        Dictionary<string, object> p = (new ReqParser()).Rc2PayloadToDictionary(parsedData);
                        if (p != null && p.Count > 0)
                        {
                            string component = Utility.GetValueDictStr(p, "component") as string;
                            if (component != null)
                            {
                                if (component.Equals("CONTENT"))
                                {
                                    ControllerWc.UpdateContent(jsBridge, false);
                                }
                            }
                        }
                        else
                        {
                            UpdateReader();
                        }
                    }
                    else if (type.Equals("HOME"))
                    {
                        // Clears the last-book record, then raises SendCloseBrowser, which reaches
                        // OnCloseBrowser and DoClose while messages are registered.
                        CacheHolder.Instance.SetLastBookUrl("", "");
                        if (CaldaDorMgr.SendCloseBrowser != null)
                            CaldaDorMgr.SendCloseBrowser();
                    }
                    else if (type.Equals("RELOAD"))
                    {
                        browser.Reload();
                    }
                    else if (type.Equals("FETCH_CLIPBOARD"))
                    {
                        fetchClipboardTimer.Interval = TimeSpan.FromSeconds(0.5);
                        // onTick is declared first so the delegate can unsubscribe itself. Each
                        // tick handler fires once after 0.5 seconds, stops the timer and removes
                        // itself. Two quick requests both attach, and both reply on the same tick.
                        EventHandler onTick = null;
                        onTick = delegate (object s, EventArgs e2)
                        {
                            try
                            {
                                jsBridge.FromNative(CaldaDorMgr.Instance.GetClipboardText());
                            }
                            catch (Exception)
                            {
                            }
                            fetchClipboardTimer.Stop();
                            fetchClipboardTimer.Tick -= onTick;
                        };
                        fetchClipboardTimer.Tick += onTick;
                        fetchClipboardTimer.Start();
                    }
                    else
                        ControllerWc.OnBridgeMessage(type, parsedData);
                }
            }
            catch (Exception)
            {}
	    }
        private void dTimerOnlineStatus_Tick(object sender, EventArgs e)
        {
            SetNetworkStatus();
        }
        /// <summary>
        /// Only state changes are pushed: false with StateWatcher online becomes true and is sent,
        /// true with it offline becomes false. Equal states or a null isOnline send nothing.
        /// </summary>
        private void SetNetworkStatus()
        {
            if (isOnline == false && StateWatcher.isOnline)
            {
                isOnline = true;
                jsBridge.FromNative(CaldaDorMgr.Instance.GetNetworkStateUpdate(isOnline == true));
            }
            else if (isOnline == true && !StateWatcher.isOnline)
            {
                isOnline = false;
                jsBridge.FromNative(CaldaDorMgr.Instance.GetNetworkStateUpdate(isOnline == true));
            }
        }
        /// <summary>
        /// Each update handler swallows its exceptions, so a failed push does not break the
        /// messenger's dispatch.
        /// </summary>
        private void OnUpdateReaderState()
        {
            try
            {
                jsBridge.FromNative(CaldaDorMgr.Instance.GetUserPrefStateUpdate());
                jsBridge.FromNative(CaldaDorMgr.Instance.GetReaderStateUpdate());
            }
            catch (Exception)
            {
            }
        }
        private void OnUpdateAnnotations()
        {
            try
            {
                jsBridge.FromNative(CaldaDorMgr.Instance.GetBookAnnotationsStateUpdate());
            }
            catch (Exception)
            {
            }
        }
        private void OnUpdateComments()
        {
            try
            {
                jsBridge.FromNative(CaldaDorMgr.Instance.GetCommentsStateUpdate());
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Runs for both clouds and token updates and pushes user, known users, books and cloud
        /// state in that order.
        /// </summary>
        private void OnUpdateClouds()
        {
            try
            {
                jsBridge.FromNative(CaldaDorMgr.Instance.GetUserStateUpdate());
                jsBridge.FromNative(CaldaDorMgr.Instance.GetKnownUsersStateUpdate());
                jsBridge.FromNative(CaldaDorMgr.Instance.GetBooksStateUpdate());
                jsBridge.FromNative(CaldaDorMgr.Instance.GetCloudStateUpdate());
            }
            catch (Exception)
            {
            }
        }
        private void OnUpdateTags()
        {
            try
            {
                jsBridge.FromNative(CaldaDorMgr.Instance.GetTagStateUpdate());
            }
            catch (Exception)
            {
            }
        }
        private void OnUpdateBookmarks()
        {
            try
            {
                jsBridge.FromNative(CaldaDorMgr.Instance.GetBookmarksStateUpdate());
            }
            catch (Exception)
            {
            }
        }
        private void OnUpdateConfig()
        {
            try
            {
                jsBridge.FromNative(CaldaDorMgr.Instance.GetConfigStateUpdate());
            }
            catch (Exception)
            {
            }
        }
        private void UpdateReader()
        {
            // The network state is sent before the background update so the page has it first.
            SetNetworkStatus();
            ControllerWc.UpdateReaderInBackground(jsBridge);
        }

        /// <summary>
        /// Saves statistics and drops messenger subscriptions; the browser itself is kept for the
        /// next load.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            StatisticsMgr.Instance.Save(true);
            UnregisterMessages();
        }
        private void ChangeBrowserFocus(bool start)
        {
            // Start retries focusing the browser every 4 seconds until stopped, and does nothing
            // if the timer is already running. Focus is only attempted once the browser is
            // initialized, and errors are ignored.
            if (start)
            {
                if (browserFocusTimer.IsEnabled)
                    return;
                browserFocusTimer.Interval = TimeSpan.FromSeconds(4);
                browserFocusTimer.Tick += delegate (object s, EventArgs e2) {
                    try {
                        if (browser.IsBrowserInitialized)
                            CaldaDorMgr.Instance.BrowserSetFocus(browser);
                    }
                    catch (Exception) {
                    }
                };
                browserFocusTimer.Start();
            }
            else
            {
                browserFocusTimer.Stop();
            }
        }
    }
}
