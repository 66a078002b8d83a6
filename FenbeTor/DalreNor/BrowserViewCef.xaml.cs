/*
 * Hosts a CefSharp WinForms ChromiumWebBrowser inside a WPF page through a WindowsFormsHost, in
 * one of two modes chosen by addMediaMode before the page loads. In add-media mode it shows a
 * single address bar that opens initialPage. In view mode it opens `word` either as one URL tab or
 * as a set of search tabs, and can load LTI launch HTML or inject a login script for the media
 * item. Page_Loaded builds a fresh browser with a per-user cache, and whichever of Page_Loaded or
 * browser_IsBrowserInitializedChanged sees the browser initialized performs the first load.
 * browser_LoadingStateChanged then updates the address box, history, tab URL, auto-login and zoom
 * after each finished load. Network-type load errors trigger proxy retries, and Page_Unloaded
 * saves statistics and kills CefSharp subprocesses that started after the page loaded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection.Emit;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Threading;

using System.Windows.Controls;

using CefSharp;
using CefSharp.DevTools.Emulation;
using CefSharp.WinForms;
using Microsoft.Win32;

using FenbeTor.Presentation;
using FenbeTor.Views;
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Logic;
using System.Drawing;
using FenbeTor.Views.Dialogs;
using CefSharp.DevTools;
using System.Linq;
using CaldaDor;

namespace DalreNor
{
    /// <summary>
    /// Interaction logic for BrowserViewCef.xaml
    /// </summary>
    public partial class BrowserViewCef : Page
    {
        /// <summary>
        /// URL opened in add-media mode; Page_Loaded copies it into UrlBox, and the browser loads
        /// UrlBox.Text once it is initialized.
        /// </summary>
        public string initialPage;
        /// <summary>
        /// Selects which grid is shown and which start-up path Page_Loaded takes, so it must be set
        /// before the page loads.
        /// </summary>
        public bool addMediaMode = true;
        /// <summary>
        /// Static and set in Page_Loaded to the inverse of addMediaMode, so the most recently
        /// loaded page decides its value.
        /// </summary>
        public static bool showMenuOpenNewTab = false;
        public string word;
        /// <summary>
        /// When set, drives statistics, the LTI and credential lookups, auto-login matching and the
        /// comments panel.
        /// </summary>
        public string mediaItemId;
        /// <summary>
        /// Only the "displayTitle" entry is read, and it becomes the title of a URL tab.
        /// </summary>
        public Dictionary<string, string> additionalParams;

        /// <summary>
        /// Points to the most recently constructed or loaded instance.
        /// </summary>
        public static BrowserViewCef _self;

        /// <summary>
        /// A new dialog is created on each history click.
        /// </summary>
        private BrowserHistory bh;
        /// <summary>
        /// URLs visited since the last Page_Loaded, which clears it. The history dialog receives
        /// this same list instance.
        /// </summary>
        private List<string> history = new List<string>();

        /// <summary>
        /// Guards the one-time LTI HTML load or login-script injection for each page load;
        /// Page_Loaded resets it to false.
        /// </summary>
        bool autoLoginDone = false;
        /// <summary>
        /// CEF zoom level, reapplied after every finished load. The minus button never takes it
        /// below 0.
        /// </summary>
        double zoom = 0;

        /// <summary>
        /// Counts consecutive network-type load errors: 1 retries with a fixed proxy, 2 with the
        /// system proxy, and 3 shows the network dialog and resets it. User navigations and any
        /// finished "http" load reset it to 0.
        /// </summary>
        int browserLoadErrorCounter = 0;

        /// <summary>
        /// Non-empty while a generated YouTube embed page is shown, so that browser_SizeChanged can
        /// regenerate it at the new size.
        /// </summary>
        string currentVideoUrl = "";

        /// <summary>
        /// Ratio of device-independent to physical primary-screen size. For example, 1920 px at
        /// 150% scaling gives 1280 / 1920 ≈ 0.667, which turns pixel sizes into embed sizes.
        /// </summary>
        double xcoef = 1.0;
        double ycoef = 1.0;

        /// <summary>
        /// HTML taken from the LTI launch data in Page_Loaded; the initialized handler loads it
        /// once in place of the word URL.
        /// </summary>
        string lti_html = null;

        /// <summary>
        /// IDs of CefSharp subprocesses that already existed when the page loaded; Page_Unloaded
        /// kills only processes that are not in this list.
        /// </summary>
        List<int> cefProc = new List<int>();

        /// <summary>
        /// Records this instance in _self; event wiring waits until Page_Loaded.
        /// </summary>
        public BrowserViewCef()
        {
            InitializeComponent();
            _self = this;
        }
        /// <summary>
        /// Replaced with a new instance on every Page_Loaded.
        /// </summary>
        private ChromiumWebBrowser browser;

        /// <summary>
        /// Subscribes to static application events; Page_Loaded calls this and Page_Unloaded calls
        /// UnregisterMessages. The mouse handlers re-show the WinForms cursor whenever the pointer
        /// enters or leaves the page.
        /// </summary>
        private void RegisterMessages()
        {
            Messenger.SendAppClosing += new Messenger.VoidDelegate(OnClosingApp);
            CommentsPanel.SendClosed += new CommentsPanel.VoidDelegate(CloseComments);
            BrowserTabsControl.SendNavigatedUrl += new BrowserTabsControl.StrDelegate(ShowInBrowser);
            MenuHandler.SendOpenInNewTab += new MenuHandler.StringDelegate(OnOpenInNewTab);
            this.MouseEnter += new MouseEventHandler((o, mE) => { System.Windows.Forms.Cursor.Show(); });
            this.MouseLeave += new MouseEventHandler((o, mE) => { System.Windows.Forms.Cursor.Show(); });
        }

        /// <summary>
        /// Detaches the app-closing, comments-closed, tab-navigation and open-in-new-tab handlers
        /// added by RegisterMessages when the page unloads.
        /// </summary>
        private void UnregisterMessages()
        {
            Messenger.SendAppClosing -= new Messenger.VoidDelegate(OnClosingApp);
            CommentsPanel.SendClosed -= new CommentsPanel.VoidDelegate(CloseComments);
            BrowserTabsControl.SendNavigatedUrl -= new BrowserTabsControl.StrDelegate(ShowInBrowser);
            MenuHandler.SendOpenInNewTab -= new MenuHandler.StringDelegate(OnOpenInNewTab);
            this.MouseEnter -= new MouseEventHandler((o, mE) => { System.Windows.Forms.Cursor.Show(); });
            this.MouseLeave -= new MouseEventHandler((o, mE) => { System.Windows.Forms.Cursor.Show(); });
        }

        /// <summary>
        /// Runs on every load of the page, so all per-session state is rebuilt here. Any exception
        /// is swallowed, which can leave the page partly set up.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                _self= this;
                RegisterMessages();

                browserGrid.Visibility = Visibility.Visible;

                // The subprocess snapshot is taken before the new browser starts, so processes
                // spawned by this browser are not in it and Page_Unloaded will kill them.
                cefProc = new List<int>();
                foreach (var p in Process.GetProcessesByName("CefSharp.BrowserSubprocess"))
                    cefProc.Add(p.Id);

                // The Screen bounds are in physical pixels and SystemParameters is in WPF units;
                // their ratio feeds the YouTube embed sizing.
                Rectangle bounds = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
                xcoef = System.Windows.SystemParameters.PrimaryScreenWidth / bounds.Width;
                ycoef = System.Windows.SystemParameters.PrimaryScreenHeight / bounds.Height;

                // The cache folder is keyed by user ID, so different logged-in users do not share
                // cache or cookies. If creating the folder fails, the error is ignored and the
                // path is still handed to CEF.
                string cache = Utility.GetAppDataDalreNorDir() + "\\WebCacheBVC\\" + URLRequest.loginResult.GetUserId() + "\\Cache";
                try
                {
                    if (!Directory.Exists(cache))
                        Directory.CreateDirectory(cache);
                }
                catch (Exception ex)
                {
                }
                // A dedicated RequestContext holds this cache path, and ReloadWithProxyMode later
                // changes its proxy preferences.
                RequestContext context = new RequestContext(new RequestContextSettings { CachePath = cache });

                browserGrid.Children.Clear();

                // The browser starts on an empty document. The real first URL loads below if the
                // browser is already initialized, otherwise in
                // browser_IsBrowserInitializedChanged.
                browser = new ChromiumWebBrowser("<html></html>", context);
                browser.Dock = System.Windows.Forms.DockStyle.Fill;

                // Exposes JsObject to page scripts under the name "INTLOGIN". The third argument
                // asks CefSharp for asynchronous binding, so script calls return promises.
                browser.JavascriptObjectRepository.Register("INTLOGIN", new JsObject(browser), true, BindingOptions.DefaultBinder);

                browser.Visible = true;
                // CefSharp raises these events off the WPF thread, which is why each handler
                // marshals UI work through the dispatcher.
                browser.IsBrowserInitializedChanged += browser_IsBrowserInitializedChanged;
                browser.LoadingStateChanged += browser_LoadingStateChanged;
                browser.LoadError += browser_LoadError;
                browser.TitleChanged += browser_TitleChanged;

                browser.BrowserSettings.WebGl = CefState.Enabled;

                LifeSpanHandler.Reset();
                browser.LifeSpanHandler = new LifeSpanHandler();
                browser.MenuHandler = new MenuHandler();
                // The configured Windows user agent goes to the request handler here and is also
                // applied through DevTools once the browser is initialized.
                browser.RequestHandler = new RequestHandler(ConfigMgr.Instance.getParam("userAgentWin") as string);
                browser.DownloadHandler = new DownloadHandler();

                // Add-media mode shows the add grid and hides the view grid; view mode does the
                // reverse.
                addMediaGrid.Visibility = addMediaMode ? Visibility.Visible : Visibility.Collapsed;
                viewMediaGrid.Visibility = addMediaMode ? Visibility.Collapsed : Visibility.Visible;
                showMenuOpenNewTab = !addMediaMode;

                WindowsFormsHost host = new WindowsFormsHost();
                host.Child = browser;
                browserGrid.Children.Add(host);

                // Per-load state is reset because the same page object can be loaded again after
                // being unloaded.
                autoLoginDone = false;
                zoom = 0;
                browserLoadErrorCounter = 0;

                history.Clear();

                // The initial page is added to history here, before any load finishes.
                if (addMediaMode)
                {
                    UrlBox.Text = initialPage;
                    if (browser.IsBrowserInitialized)
                    {
                        HideOrShowLoadingIndicator(true);
                        ShowInBrowser(UrlBox.Text);
                    }
                    history.Add(UrlBox.Text);
                }
                else
                {
                    // A missing search word or URL leaves view mode with an empty browser and no
                    // tabs.
                    if (word == null || word.Length == 0) return;

                    if (!string.IsNullOrEmpty(mediaItemId))
                    {
                        // Records a statistics entry for the opened item; it is saved on unload or
                        // when the application closes.
                        StatisticsMgr.Instance.Add(1, 1, mediaItemId);

                        bool readLtiData = false;
                        
                        RCBookResult rcbres = DataMgr.Instance.GetBookResult();
                        if (rcbres != null)
                        {
                            RCBook rcbook = rcbres.FindById(mediaItemId);
                            // LTI data is fetched only when the item exists, does not use
                            // interactive login credentials, and has login data flagged as LTI.
                            if (rcbook != null && (rcbook.UseIntLoginCredentials() == false) && (rcbook.intLoginData != null) && rcbook.intLoginData.lti)
                                readLtiData = true;
                            if (readLtiData)
                            {
                                try
                                {
                                    URLRequest request = new URLRequest();
                                    string ltiLaunchDataResponse = request.GetLtiLaunchData(rcbook.id);
                                    if (!string.IsNullOrEmpty(ltiLaunchDataResponse))
                                    {
                                        ReqParser reqp = new ReqParser();
                                        // The response is nested JSON: its "result" value is text
                                        // that is parsed again, and "html" is read from that inner
                                        // object. For example, {"result":"{\"html\":\"<form>…\"}"}
                                        // yields "<form>…".
                                        Dictionary<object, object> dict = reqp.JsonStringToDictionary(ltiLaunchDataResponse);
                                        if (dict != null)
                                        {
                                            object result = null;
                                            dict.TryGetValue("result", out result);
                                            if (result != null)
                                            {
                                                string strResult = result.ToString();
                                                object html = null;
                                                Dictionary<object, object> dict1 = reqp.JsonStringToDictionary(strResult);
                                                if (dict1 != null)
                                                {
                                                    dict1.TryGetValue("html", out html);
                                                    if (html != null && html is string)
                                                        lti_html = (string)html;
                                                }
                                            }
                                        }
                                    }   
                                }
                                catch (Exception ex)
                                {
                                    // A failed LTI fetch is logged, and readLtiData stays true, so
                                    // the browser is still hidden below.
                                    LogWriter.Instance.WriteToLog("Exception reading LTI data - "+ex.Message);
                                }
                            }
                        }
                        
                        string user;
                        string pwd;
                        // Stored interactive login user and password for the item; both must be
                        // non-empty to count as credentials here.
                        CloudsHolder.Instance.GetInteractiveLoginData(mediaItemId, out user, out pwd);
                        // With LTI data or stored credentials, the browser is hidden so the login
                        // step runs out of sight. A one-shot 4000 ms timer then shows it again on
                        // the dispatcher if the page is still visible.
                        if (readLtiData || (string.IsNullOrEmpty(user) == false && string.IsNullOrEmpty(pwd) == false))
                        {
                            browser.Visible = false;
                            System.Timers.Timer t = new System.Timers.Timer(4000);
                            t.Elapsed += delegate (object tsender, ElapsedEventArgs te)
                            {
                                var timer = tsender as System.Timers.Timer;
                                // Stopping the timer on its first Elapsed event makes it fire only
                                // once.
                                timer.Stop();

                                if (this.IsVisible)
                                {
                                    if (browser.Visible == false)
                                    {
                                        FenbeTorApplication.dispatcher.Invoke(new System.Action(() =>
                                        {
                                            browser.Visible = true;
                                        }));
                                    }
                                }
                            };
                            t.Start();
                        }
                    }

                    // When the browser is not yet initialized, browser_IsBrowserInitializedChanged
                    // builds these tabs instead.
                    if (browser.IsBrowserInitialized)
                    {
                        if (word.IndexOf("http") != 0 && word.IndexOf("file://")!=0)
                        {
                            tabsCtrl.AddTab(DataMgr.GetStringForConfigurableParam(ConfigurableParams.SEARCH_LINKS_GOOGLE, word), "", true);
                            tabsCtrl.AddTab(GetSearchProvider(word), "", true);
                            tabsCtrl.AddTab(DataMgr.GetStringForConfigurableParam(ConfigurableParams.SEARCH_LINKS_YOUTUBE, word), "", true);
                            tabsCtrl.AddTab(DataMgr.GetStringForConfigurableParam(ConfigurableParams.SEARCH_LINKS_AMADEUS, word), "", true);
                            tabsCtrl.SelectFirstTab();
                        }
                        else
                            tabsCtrl.AddTab(word, Utility.GetValueDictStrStr(additionalParams, "displayTitle"), true);
                    }
                    
                    browserGrid.Width = (int)this.ActualWidth;

                    if (!string.IsNullOrEmpty(mediaItemId))
                        commentsPanel.SetupWithMediaItem(mediaItemId);
                    // The comment button appears only for a media item whose book does not disable
                    // commenting.
                    CommentBtn.Visibility = string.IsNullOrEmpty(mediaItemId) ? Visibility.Collapsed : Visibility.Visible;
                    if (!string.IsNullOrEmpty(mediaItemId))
                    {
                        RCBookResult rcbres = DataMgr.Instance.GetBookResult();
                        if (rcbres != null)
                        {
                            RCBook rcbook = rcbres.FindById(mediaItemId);
                            if (rcbook!=null && rcbook.IsCommentingDisabled())
                                CommentBtn.Visibility = Visibility.Collapsed;
                        }
                    }
                    commentsPanel.Visibility = Visibility.Collapsed;

                    // Reapplies the browser width now that the comments panel is collapsed.
                    Page_SizeChanged(null, null);
                    zoom = 0;
                }
            }
            catch (Exception ex)
            {
                
            }
        }

        /// <summary>
        /// Runs in order: detach events, save statistics if an item was viewed, close CEF windows,
        /// then kill subprocesses started after Page_Loaded. Failures in the closing and killing
        /// steps are ignored.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            UnregisterMessages();
            if (!string.IsNullOrEmpty(mediaItemId))
                StatisticsMgr.Instance.Save(true);
            try
            {
                new ActionPerformer().CloseCefWindows();
            }
            catch (Exception ex)
            {
            }

            // If cefProc is null, every CefSharp subprocess is killed.
            foreach (var p in Process.GetProcessesByName("CefSharp.BrowserSubprocess"))
                if (cefProc == null || (cefProc.Contains(p.Id) == false))
                    try
                    {
                        p.Kill();
                    }
                    catch (Exception ex)
                    {
                    }
        }
        
        /// <summary>
        /// Every error is logged, but only connection, proxy, access and DNS errors escalate. The
        /// first such error reloads through a fixed proxy, a second reloads through the system
        /// proxy, and a third resets the counter and raises the network dialog if anything
        /// subscribes. Other errors leave the counter unchanged.
        /// </summary>
        private void browser_LoadError(object sender, LoadErrorEventArgs e)
        {
            LogWriter.Instance.WriteToLog("BrowserViewCef.browser_LoadError: " + e.ErrorCode.ToString() + "; " + e.ErrorText + "; " + e.FailedUrl);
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
                e.ErrorCode == CefErrorCode.NameNotResolved)
            {
                browserLoadErrorCounter++;
                if (browserLoadErrorCounter == 1)
                {
                    string url = e.FailedUrl;
                    ReloadWithProxyMode(url, "fixed_servers");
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

        /// <summary>
        /// IRequestContext.SetPreference must run on the CEF UI thread, so the work is posted there
        /// and the reload is sent back through the WPF dispatcher.
        /// </summary>
        private void ReloadWithProxyMode(string url, string proxyMode)
        {
            try
            {
                Cef.UIThreadTaskFactory.StartNew(delegate {
                IRequestContext context = browser.GetBrowser().GetHost().RequestContext;
                    Dictionary<string, object> preferences = new Dictionary<string, object>();
                    if (proxyMode.Equals("fixed_servers"))
                    {
                        // In fixed mode an empty proxy from Utility.GetProxy leaves the dictionary
                        // empty, and that empty dictionary is still passed as the "proxy"
                        // preference.
                        string proxy = Utility.GetProxy("auto", url);
                        if (!string.IsNullOrEmpty(proxy))
                        {
                            preferences["mode"] = "fixed_servers";
                            preferences["server"] = proxy;
                        }
                    }
                    else if (proxyMode.Equals("system"))
                    {
                        preferences["mode"] = "system";
                    }

                    string error;
                    // The error text returned by SetPreference is not examined; the URL is
                    // reloaded regardless.
                    context.SetPreference("proxy", preferences, out error);

                    FenbeTorApplication.dispatcher.Invoke(new System.Action(() => {
                        ShowInBrowser(url);
                    }));
                });
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog("Exception in BrowserViewCef.ReloadWithProxyMode: " + ex.Message);
                // Resetting the counter means a failed scheduling attempt starts the escalation
                // over on the next error.
                browserLoadErrorCounter = 0;
            }
        }
        /// <summary>
        /// Title changes are used to refresh the address box from the main frame URL. Internal
        /// placeholder URLs for rendered HTML or error pages are shown as the original word
        /// instead.
        /// </summary>
        private void browser_TitleChanged(object sender, TitleChangedEventArgs e)
        {
            try
            {
                ChromiumWebBrowser browser = sender as ChromiumWebBrowser;
                                
                if (browser.GetMainFrame().Url != null)
                {
                    FenbeTorApplication.dispatcher.Invoke(new System.Action(() =>
                    {
                        if (!this.IsVisible) return;
                        UrlBox.Text = browser.GetMainFrame().Url;
                        if(UrlBox.Text.Equals("http://rendering/") || UrlBox.Text.Equals("data:text/html,chromewebdata"))
                            UrlBox.Text = (word!=null ? word: "");
                    }));
                }
            }
            catch (Exception ex)
            {

            }
        }


        /// <summary>
        /// Marshalled to the dispatcher because it reads and changes WPF controls. Once
        /// initialized, it requests the user-agent override through DevTools, then performs the
        /// first load that Page_Loaded could not do before initialization.
        /// </summary>
        private void browser_IsBrowserInitializedChanged(object sender, EventArgs e)
        {
            FenbeTorApplication.dispatcher.Invoke(new System.Action(() =>
            {
                var b = sender as ChromiumWebBrowser;
                if (b.IsBrowserInitialized)
                {
                    string userAgent = ConfigMgr.Instance.getParam("userAgentWin") as string;
                    if (!string.IsNullOrEmpty(userAgent))
                    using (var devToolsClient = b.GetDevToolsClient())
                    {
                        devToolsClient.Emulation.SetUserAgentOverrideAsync(userAgent);
                    }
                    // Add-media mode loads whatever is in UrlBox, which Page_Loaded filled with
                    // initialPage.
                    if (addMediaMode)
                    {
                        HideOrShowLoadingIndicator(true);
                        b.Load(UrlBox.Text);
                    }
                    else if (!string.IsNullOrEmpty(word))
                    {
                        // Same search-or-URL split as in Page_Loaded: non-URL text opens the four
                        // search tabs with the first one selected.
                        if (word.IndexOf("http") != 0 && word.IndexOf("file://") != 0)
                        {
                            tabsCtrl.AddTab(DataMgr.GetStringForConfigurableParam(ConfigurableParams.SEARCH_LINKS_GOOGLE, word), "", true);
                            tabsCtrl.AddTab(GetSearchProvider(word), "", true);
                            tabsCtrl.AddTab(DataMgr.GetStringForConfigurableParam(ConfigurableParams.SEARCH_LINKS_YOUTUBE, word), "", true);
                            tabsCtrl.AddTab(DataMgr.GetStringForConfigurableParam(ConfigurableParams.SEARCH_LINKS_AMADEUS, word), "", true);
                            tabsCtrl.SelectFirstTab();
                        }
                        else
                        {
                            tabsCtrl.AddTab(word, Utility.GetValueDictStrStr(additionalParams, "displayTitle"), true);
                            
                            // LTI HTML replaces the page right after the URL tab is added. Setting
                            // autoLoginDone makes HandleAutoLogin skip script injection
                            // afterwards.
                            if (!string.IsNullOrEmpty(lti_html) && !autoLoginDone)
                            {
                                b.LoadHtml(lti_html);
                                autoLoginDone = true;
                            }
                        }
                    }
                }
            }));
        }
        
        /// <summary>
        /// Acts only when loading finishes. It hides the indicator, ignores empty and internal
        /// rendering URLs, and otherwise updates the address box, history and tab, tries auto-login
        /// and reapplies zoom on the UI thread.
        /// </summary>
        private void browser_LoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
            try
            {
                if (!e.IsLoading)
                {
                    FenbeTorApplication.dispatcher.Invoke(new System.Action(() =>
                    {
                        HideOrShowLoadingIndicator(false);
                    }));

                    var b = sender as ChromiumWebBrowser;
                    if (b.GetMainFrame().Url != null)
                    {
                        string mainFrameUrl = b.GetMainFrame().Url;

                        if (string.IsNullOrEmpty(mainFrameUrl) || mainFrameUrl.Equals("http://rendering/"))
                            return;

                        FenbeTorApplication.dispatcher.Invoke(new System.Action(() =>
                        {
                            // Focuses the browser stored in the field rather than the event
                            // sender.
                            browser.Focus();

                            // Any finished "http" or "https" load ends an error-escalation
                            // sequence.
                            if (mainFrameUrl.IndexOf("http") == 0)
                                browserLoadErrorCounter = 0;

                            // Once the page is hidden, the address box, history, tab and login
                            // steps are skipped.
                            if (!this.IsVisible) return;

                            UrlBox.Text = mainFrameUrl;
                            bool renderingUrl = UrlBox.Text.Equals("http://rendering/");
                            if (renderingUrl)
                                UrlBox.Text = (word != null ? word : "");

                            history.Add(mainFrameUrl);

                            // The selected tab's URL is updated only when no search word exists or
                            // the word is itself a URL, so search tabs keep their original URLs.
                            if (word == null || word.IndexOf("http") == 0)
                            {
                                tabsCtrl.SetUrlForSelectedTab(renderingUrl?UrlBox.Text:mainFrameUrl);
                            }
                            
                            HandleAutoLogin(mainFrameUrl);

                            // The zoom is set again after each load so the chosen level carries
                            // across navigations.
                            b.SetZoomLevel(zoom);
                        }));
                    }
                }
            }
            catch(Exception ex)
            {

            }
        }
        
        /// <summary>
        /// The browser takes the page width minus the comments panel when it is shown. For example,
        /// a 1200-wide page with a 300-wide panel gives a 900-wide browser.
        /// </summary>
        private void Page_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                double w = 0;
                if (commentsPanel.IsVisible)
                    w = commentsPanel.Width;
                browserGrid.Width = (int)(this.ActualWidth - w);
            }
            catch(Exception ex)
            {
            }
        }

        /// <summary>
        /// While a YouTube embed is shown, the embed HTML is regenerated at the new size with a
        /// 50-unit margin. For example, a 1920 px wide browser with xcoef 0.667 gives 1280 − 50 =
        /// 1230.
        /// </summary>
        private void browser_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                if(String.IsNullOrEmpty(currentVideoUrl)==false)
                {
                    UtilMedia um = new UtilMedia();
                    string html = um.FormYoutubeVideoHtml(browser.Width * xcoef - 50, currentVideoUrl, true, browser.Height * ycoef - 50);
                    browser.LoadHtml(html);

                }
            }
            catch(Exception ex)
            {
            }
        }

        private void UrlBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
                return;

            string url = UrlBox.Text;
            if (url.IndexOf("http") != 0 && url.IndexOf("chrome://") != 0)
                url = "http://" + url;
            try
            {
                browserLoadErrorCounter = 0;
                ShowInBrowser(url);
            }
            catch(Exception ex)
            {
            }
        }
                
        /// <summary>
        /// Opens a modal history list over the main window, offset 10 to the right and 80 down,
        /// sharing the live history list.
        /// </summary>
        private void historyBtn_Click(object sender, RoutedEventArgs e)
        {
            bh = new BrowserHistory();
            bh.urls = this.history;
            bh.Top = MainWindow._self.Top + 80;
            bh.Left = MainWindow._self.Left + 10;
            bh.ShowDialog();
        }

        private void backBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                browserLoadErrorCounter = 0;
                browser.Back();
            }
            catch(Exception ex)
            {
            }
        }

        private void forwardBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                browserLoadErrorCounter = 0;
                browser.Forward();
            }
            catch(Exception ex)
            {
            }
        }

        /// <summary>
        /// title, id and imageUrl are still empty at the check, so the page is always downloaded.
        /// WebClient fetches it outside the browser, without the browser's cache or cookies.
        /// </summary>
        private void cloudItBtn_Click(object sender, RoutedEventArgs e)
        {
            string title = "";
            string id = "";
            string imageUrl = "";

            if(string.IsNullOrEmpty(title) && string.IsNullOrEmpty(id) && string.IsNullOrEmpty(imageUrl))
            {
                WebClient webClient = null;
                string resultWebClient = null;
                try
                {
                    using (webClient = new WebClient())
                    {
                        resultWebClient = webClient.DownloadString(UrlBox.Text);
                        if (resultWebClient != null)
                        {
                            UtilMedia ume = new UtilMedia();
                            // Metadata extraction fills whatever it can; on failure the fields
                            // stay empty and the add-media dialog still opens with the current
                            // URL.
                            ume.GetWebsiteData(resultWebClient, UrlBox.Text, out title, out id, out imageUrl);
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            }
                        
            try
            {
                EditBookDlg ebDlg = new EditBookDlg(AddMediaType.webpage);
                ebDlg.SetupMediaInfo(title, id, UrlBox.Text, imageUrl);
                ebDlg.ShowDialog();
            }
            catch(Exception ex)
            {
            }
        }

        /// <summary>
        /// Clears the tabs, blanks the browser and hides it, then after 0.3 s asks the main window
        /// to go back. The timer stops itself inside Tick, so it fires only once.
        /// </summary>
        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            tabsCtrl.CloseAllTabs();
            browser.LoadHtml("<html></html>");
            browserGrid.Visibility = Visibility.Hidden;
            DispatcherTimer timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(0.3);
            timer.Tick += (object s, EventArgs e2) =>
            {
                try
                {
                    MainWindow._self.GoBack();
                }
                catch(Exception ex)
                {
                }
                timer.Stop();
            };
            timer.Start();
        }

        private void UrlBox_TouchUp(object sender, System.Windows.Input.TouchEventArgs e)
        {
            Utility.ShowTouchKeyboard();
        }

        /// <summary>
        /// Toggles the comments panel and resizes the browser to fill the remaining width.
        /// </summary>
        private void CommentBtn_Click(object sender, RoutedEventArgs e)
        {
            if (commentsPanel.IsVisible)
            {
                commentsPanel.Visibility = Visibility.Collapsed;
                browserGrid.Width = (int)this.ActualWidth;
            }
            else
            {
                commentsPanel.Visibility = Visibility.Visible;
                browserGrid.Width = (int)(this.ActualWidth- commentsPanel.Width);
            }
        }

        /// <summary>
        /// Each click raises the CEF zoom level by 1. Chromium scales pages by 1.2 to the power of
        /// the level, so level 1 is about 120%.
        /// </summary>
        private void zoomPlusBtn_Click(object sender, RoutedEventArgs e)
        {
            if (browser.IsBrowserInitialized)
            {
                zoom=zoom+1 ;
                browser.SetZoomLevel(zoom);
            }
        }

        /// <summary>
        /// Zoom only goes down while above 0: 2 → 1 → 0, after which further clicks are ignored.
        /// </summary>
        private void zoomMinusBtn_Click(object sender, RoutedEventArgs e)
        {
            if (zoom > 0 && browser.IsBrowserInitialized)
            {
                zoom = zoom-1;
                browser.SetZoomLevel(zoom);
            }
        }

        /// <summary>
        /// A manual refresh starts a fresh error-escalation sequence.
        /// </summary>
        private void refreshBtn_Click(object sender, RoutedEventArgs e)
        {
            if (browser.IsBrowserInitialized)
            {
                browserLoadErrorCounter = 0;
                browser.Reload();
            }
        }

        /// <summary>
        /// Public entry point that shows the URL in the address box, records it in history and
        /// loads it.
        /// </summary>
        public void NavigateToUrl(string url)
        {
            try
            {
                UrlBox.Text = url;
                history.Add(url);
                ShowInBrowser(url);
            }
            catch(Exception ex)
            {

            }
        }
        
        /// <summary>
        /// Also receives tab navigations through BrowserTabsControl.SendNavigatedUrl. YouTube URLs
        /// are wrapped in generated embed HTML sized to the browser and remembered for resizing;
        /// other URLs load normally with the loading indicator shown. Empty URLs are ignored.
        /// </summary>
        private void ShowInBrowser(string url)
        {
            try
            {
                if (string.IsNullOrEmpty(url)) return;
                                
                if (new ReqParser().IsYouTubeUrl(url))
                {
                    currentVideoUrl = url;
                    url = new UtilMedia().FormYoutubeVideoHtml(browser.Width * xcoef - 50, url, true, browser.Height * xcoef - 50);
                    browser.LoadHtml(url);
                }
                else
                {
                    HideOrShowLoadingIndicator(true);
                    currentVideoUrl = "";
                    browser.Load(url);
                }
            }
            catch(Exception ex)
            {
            }
        }

        /// <summary>
        /// Injects the item's login script once per page load, when the finished URL matches the
        /// item's download URI.
        /// </summary>
        private void HandleAutoLogin(string url)
        {
            try
            {
                if (autoLoginDone || string.IsNullOrEmpty(url))
                return;

            if (!string.IsNullOrEmpty(mediaItemId))
                {
                    RCBookResult rcbres = DataMgr.Instance.GetBookResult();
                    if (rcbres != null)
                    {
                        RCBook rcbook = rcbres.FindById(mediaItemId);

                        Uri bookUri = new Uri(rcbook.downloadURI);
                        Uri current = new Uri(url);

                        string hostBook = bookUri.Host;
                        string hostCurrent = current.Host;
                        if (hostBook.IndexOf("www.") == 0)
                            hostBook = hostBook.Substring(4);
                        if (hostCurrent.IndexOf("www.") == 0)
                            hostCurrent = hostCurrent.Substring(4);

                        string pathAndQueryBook = bookUri.PathAndQuery.Trim(new char[] { '/' });
                        string pathAndQueryCurrent = current.PathAndQuery.Trim(new char[] { '/' });

                        if (rcbook!=null && rcbook.intLoginData!=null && rcbook.intLoginData.injectableJS != null && autoLoginDone == false  &&
                            (Uri.Compare(new Uri(new Uri("http://" + hostBook), pathAndQueryBook), new Uri(new Uri("http://" + hostCurrent), pathAndQueryCurrent), UriComponents.Host | UriComponents.Path | UriComponents.Query, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0))
                        {
                            // The flag is set before any dialog opens, so the attempt happens once
                            // even if the user cancels.
                            autoLoginDone = true;

                            string user;
                            string pwd;
                            CloudsHolder.Instance.GetInteractiveLoginData(rcbook.id, out user, out pwd);
                            if(string.IsNullOrEmpty(user))
                            {
                                // Without a stored user, a credentials dialog asks for one, and
                                // the data is read again afterwards.
                                CredentialsWindow cWindow = new CredentialsWindow(rcbook.id, false);
                                cWindow.ShowDialog();
                            }
                            CloudsHolder.Instance.GetInteractiveLoginData(rcbook.id, out user, out pwd);
                            if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(pwd))
                            {
                                string js = rcbook.intLoginData.injectableJS;
                                // The "%U%" and "%P%" placeholders in the item's script are
                                // replaced with the stored user and password before running it in
                                // the page.
                                js = js.Replace("%U%", user).Replace("%P%", pwd);
                                browser.ExecuteScriptAsync(js);
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                LogWriter.Instance.WriteToLog("Exception in BrowserViewCef.HandleAutoLogin: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a "searchp:" tab URL. By default it uses the configured search-provider link.
        /// When the current user's Internet Explorer default search scope and its URL are both in
        /// the registry, it uses that URL with {searchTerms} replaced by the quoted word, so
        /// "…?q={searchTerms}" with cat gives "…?q=\"cat\"".
        /// </summary>
        private string GetSearchProvider(string word)
        {
            string str = "searchp:" + DataMgr.GetStringForConfigurableParam(ConfigurableParams.SEARCH_LINKS_SEARCH_PROVIDER, word);
            string val = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\SearchScopes", "DefaultScope", null);
            if(val==null)
                return str;
            
            val = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\SearchScopes\"+val, "URL", null);
            if(val==null)
                return str;
            
            val = "searchp:" + val.Replace("{searchTerms}", "\""+word+"\"");
            return val;
        }

        /// <summary>
        /// Handler for CommentsPanel.SendClosed; gives the browser the full page width back.
        /// </summary>
        public void CloseComments()
        {
            commentsPanel.Visibility = Visibility.Collapsed;
            browserGrid.Width = (int)this.ActualWidth;
        }

        public void AddTab(string url)
        {
            tabsCtrl.AddTab(url, "");
        }

        /// <summary>
        /// Raised through MenuHandler.SendOpenInNewTab, which may fire off the UI thread, so the
        /// tab is added on the dispatcher.
        /// </summary>
        private void OnOpenInNewTab(string s)
        {
            FenbeTorApplication.dispatcher.Invoke(new System.Action(() =>
            {
                AddTab(s);
            }));
        }

        private void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            if (browser.IsBrowserInitialized)
            {
                browser.Print();
            }
        }

        /// <summary>
        /// Both loading indicators always share the same visibility.
        /// </summary>
        private void HideOrShowLoadingIndicator(bool show)
        {
            var v = show ? Visibility.Visible : Visibility.Collapsed;
            loadingIndicator2.Visibility = loadingIndicator.Visibility = v;
        }

        /// <summary>
        /// Saves the collected statistics when the application reports it is closing.
        /// </summary>
        private void OnClosingApp()
        {
            StatisticsMgr.Instance.Save(true);
        }
    }
}
