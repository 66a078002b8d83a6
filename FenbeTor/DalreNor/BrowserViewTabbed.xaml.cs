/*
 * Hosts one Chromium browser per book, each in its own WPF tab, and keeps the tab, browser,
 * progress spinner and LTI launch HTML together in browsersInfo under the book id. The same book
 * id is also stored in the Tag of the tab, close button, spinner and browser, and the handlers use
 * it to find their entry. Page_Loaded restores the tab list saved for the user, then either opens
 * or selects the requested book or, for "interactiveTab", just records a read statistic. Load
 * errors move through a fixed-proxy retry, then a system-proxy retry, then the network dialog.
 * Finished page loads hide the spinner and may inject stored login credentials. Closing the last
 * tab saves statistics and the tab list, then navigates back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using CefSharp;
using CefSharp.WinForms;
using System.Threading;
using System.Timers;
using System.Windows.Threading;
using System.Windows.Forms.Integration;
using FenbeTor.Logic.RCLibrary;
using CaldaDor;

namespace DalreNor
{
    /// <summary>
    /// Browser view with tabs.
    /// </summary>
    public partial class BrowserViewTabbed : System.Windows.Controls.Page
    {
        #region fields
        /// <summary>
        /// Static handle to the most recently constructed page, set in the constructor.
        /// </summary>
        public static BrowserViewTabbed _self = null;

        /// <summary>
        /// Set through SetParams and read without a null check in Page_Loaded, so SetParams must
        /// run before the page loads. Page_Loaded looks for the key "interactiveTab", and otherwise
        /// requires "bookId".
        /// </summary>
        private Dictionary<string, string> param;
        /// <summary>
        /// One entry per open book, keyed by book id. OpenInNewTab adds the entry before it creates
        /// the browser. SaveOpenedTabs persists the key set. An empty dictionary makes Page_Loaded
        /// restore the saved tabs and makes btnCloseTab_Click close the page.
        /// </summary>
        private Dictionary<string, BrowserInfo> browsersInfo = new Dictionary<string, BrowserInfo>();

        #endregion

        #region constructors

        public BrowserViewTabbed()
        {
            InitializeComponent();
            _self = this;

            // Static messenger events. A proxy credential change reloads the selected tab, and
            // logout clears every tab and saves an empty tab list.
            FenbeTor.Logic.RCLibrary.Messenger.SendProxyCredentialsChanged += OnProxyCredentialsChanged;
            FenbeTor.Logic.RCLibrary.Messenger.DoLogout += OnLogout;
        }

        #endregion

        #region logic

        /// <summary>
        /// Sets the parameters.
        /// </summary>
        /// <param name="param">Parameters to be set.</param>
        public void SetParams(Dictionary<string, string> param)
        {
            // Keeps the caller's dictionary itself, which Page_Loaded reads later.
            this.param = param;            
        }

        /// <summary>
        /// Registers the messages.
        /// </summary>
        private void RegisterMessages()
        {
            // The page hosts Windows Forms browser controls, so the Windows Forms cursor is shown
            // again whenever the mouse enters or leaves the page.
            MouseEnter += (object o, MouseEventArgs mE) =>
            {
                System.Windows.Forms.Cursor.Show();
            };

            MouseLeave += (object o, MouseEventArgs mE) =>
            {
                System.Windows.Forms.Cursor.Show();
            };
        }

        /// <summary>
        /// Unregisters the messages.
        /// </summary>
        private void UnregisterMessages()
        {
            // Called from closeBtn_Click when the page is being left.
            MouseEnter -= (object o, MouseEventArgs mE) =>
            {
                System.Windows.Forms.Cursor.Show();
            };

            MouseLeave -= (object o, MouseEventArgs mE) =>
            {
                System.Windows.Forms.Cursor.Show();
            };
        }
        #endregion

        /// <summary>
        /// Order matters here: the tab control is shown, existing browser subprocess ids are
        /// recorded, saved tabs are restored only when none are open, and then the requested book
        /// is handled.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Show tabControl only page_load event is passed through
            tabControl.Visibility = System.Windows.Visibility.Visible;

            RegisterMessages();
            
            // Records every CefSharp subprocess already running, using its id string as the key,
            // in RenderProcessMessageHandler. This happens before any new tab starts more of them;
            // btnCloseTab_Click later looks processes up there by book id.
            foreach (var p in Process.GetProcessesByName("CefSharp.BrowserSubprocess"))
            {
                RenderProcessMessageHandler.AddRecord(p.Id.ToString(), p.Id);
            }

            // Restoring only into an empty dictionary keeps a reloaded page that still has tabs
            // from opening them a second time.
            if (browsersInfo.Count == 0)
            {
                OpenSavedTabs();
            }
            
            // With "interactiveTab" the existing tabs are simply shown again. Otherwise
            // param["bookId"] must be present, or indexing it throws KeyNotFoundException.
            if (param.ContainsKey("interactiveTab"))
            {                
                AddReadStatOfSelectedTab();
            }
            else
            {
                OpenInNewTab(param["bookId"]);
            }
        }

        /// <summary>
        /// True when the tab control holds at least one tab.
        /// </summary>
        public bool HasTabsOpened()
        {
            if (tabControl.Items.Count > 0)
                return true;
            return false;
        }

        /// <summary>
        /// A book that is already open is only selected and counted. For a new book, the method
        /// resolves the URL and title from the catalog, optionally fetches LTI launch HTML, builds
        /// the tab header and the browser, and attaches the browser to the tab after a delay.
        /// </summary>
        public void OpenInNewTab(string bookId)
        {
            // Duplicate guard: one tab per book id.
            if (browsersInfo.ContainsKey(bookId))
            {
                TabItem existing = null;
                foreach (TabItem tabItem in tabControl.Items)
                {
                    // Every tab created here has a string Tag, so the cast yields the book id.
                    if ((tabItem.Tag as string).Equals(bookId))
                    {
                        existing = tabItem;
                        break;
                    }
                }
                if (existing != null)
                {
                    tabControl.SelectedItem = existing;
                }
                AddReadStatOfSelectedTab();
                return;
            }
            
            // The url falls back to the book id itself, and the title stays empty, when the
            // catalog is missing, the book is not found, or it has no downloadURI.
            string url = bookId;            
            string bookTitle = "";
            string lti_html = null;
                        
            RCBookResult bookResult = DataMgr.Instance.GetBookResult();
            if (bookResult != null)
            {
                RCBook book = bookResult.FindById(bookId);
                if (book != null && book.downloadURI != null)
                {
                    url = book.downloadURI;
                    bookTitle = book.title;

                    // The LTI launch data is fetched only for interactive-login books marked lti
                    // that do not use their own login credentials.
                    if (book.intLoginData != null && !book.UseIntLoginCredentials() && book.intLoginData.lti)
                    {
                        try
                        {
                            // The response is parsed twice. The outer JSON's "result" value is
                            // turned into a string and parsed again for its "html" string. For
                            // example, {"result":{"html":"<form…>"}} yields the form markup. Any
                            // missing level leaves lti_html null.
                            string result = (new FenbeTor.Logic.RCLibrary.URLRequest()).GetLtiLaunchData(book.id);
                            if (!string.IsNullOrEmpty(result))
                            {
                                var jsonDictionary = (new FenbeTor.Logic.RCLibrary.ReqParser()).JsonStringToDictionary(result);
                                if (jsonDictionary != null)
                                {
                                    object resultObj = null;
                                    jsonDictionary.TryGetValue("result", out resultObj);

                                    if (resultObj != null)
                                    {
                                        string strObjRes = resultObj.ToString();
                                        object htmlObj = null;
                                        var resultDictionary = (new FenbeTor.Logic.RCLibrary.ReqParser()).JsonStringToDictionary(strObjRes);
                                        if (resultDictionary != null)
                                        {
                                            resultDictionary.TryGetValue("html", out htmlObj);
                                            if (htmlObj != null && htmlObj is string)
                                            {
                                                lti_html = htmlObj as string;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch(Exception ex)
                        {
                            // A failure is only logged, and the tab then opens at downloadURI with
                            // no LTI HTML.
                            LogWriter.Instance.WriteToLog("Exception reading LTI data - " + ex.Message);
                        }
                    }
                }
            }

            // The header holds the title, a progress spinner and a close button, in that order.
            // The close button's Tag carries the book id for btnCloseTab_Click.
            TabItem tab = new TabItem();
            StackPanel headerStack = new StackPanel();
            headerStack.Orientation = Orientation.Horizontal;
            TextBlock label = new TextBlock();
            label.Text = bookTitle;
            label.FontSize = 16;

            Button closeButton = new Button();
            closeButton.Tag = bookId;
            closeButton.Width = 20;
            closeButton.Height = 20;
            closeButton.Margin = new Thickness(5, 0, 0, 0);
            closeButton.Style = Application.Current.Resources["Button_CloseEmpty"] as Style;
            closeButton.Click += btnCloseTab_Click;

            // The spinner stays visible until browser_LoadingStateChanged collapses it through
            // browsersInfo after the first finished load of a real page.
            RCCircularProgressBar progress_bar = new RCCircularProgressBar();
            Viewbox progress_vb = new Viewbox();
            progress_vb.Tag = bookId;
            progress_vb.Width = 20;
            progress_vb.Height = 20;
            progress_vb.Margin = new Thickness(5, 0, 0, 0);
            progress_vb.Child = progress_bar;

            headerStack.Children.Add(label);
            headerStack.Children.Add(progress_vb);
            headerStack.Children.Add(closeButton);

            tab.Header = headerStack;
            tab.Tag = bookId;
            
            // Browser
            String cachepath = Utility.GetAppDataDalreNorDir() + "\\WebCache\\" + URLRequest.loginResult.GetUserId() + "\\Cache";
            // Cache and cookie folders live per user under the app data WebCache folder. Failures
            // to create them are ignored, and the browser is still built.
            try
            {
                if (!Directory.Exists(cachepath))
                {
                    Directory.CreateDirectory(cachepath);
                }
            }
            catch (Exception ex) { }

            String cookies = Utility.GetAppDataDalreNorDir() + "\\WebCache\\" + URLRequest.loginResult.GetUserId() + "\\Cookies";
            try
            {
                if (!Directory.Exists(cookies))
                {
                    Directory.CreateDirectory(cookies);
                }
            }
            catch (Exception ex) { }

            // Each browser gets its own RequestContext with the per-user cache path and persisted
            // cookies and preferences. The proxy preference that ReloadWithProxyMode sets
            // therefore applies to this tab's context.
            var requestContextSettings = new RequestContextSettings
            {
                CachePath = cachepath,
                PersistSessionCookies = true,
                PersistUserPreferences = true
            };

            // The entry is created before the event handlers that index browsersInfo by book id
            // are attached.
            browsersInfo[bookId] = new BrowserInfo();
            ChromiumWebBrowser browser = new ChromiumWebBrowser(url)
            {
                RequestContext = new RequestContext(requestContextSettings),                
            };
            browser.Dock = System.Windows.Forms.DockStyle.Fill;
            // Exposes a JsObject wrapping this browser to page scripts under the name "INTLOGIN".
            browser.JavascriptObjectRepository.Register("INTLOGIN", new JsObject(browser), false, CefSharp.BindingOptions.DefaultBinder);
            browser.IsBrowserInitializedChanged += browser_IsBrowserInitializedChanged;
            browser.LoadingStateChanged += browser_LoadingStateChanged;            
            browser.LoadError += browser_LoadError;
            browser.TitleChanged += browser_TitleChanged;                        
            browser.MenuHandler = new MenuHandler();            
            // The request handler receives the configured "userAgentWin" string;
            // browser_IsBrowserInitializedChanged also applies the same value through DevTools.
            browser.RequestHandler = new RequestHandler(ConfigMgr.Instance.getParam("userAgentWin") as string);
            browser.RenderProcessMessageHandler = new RenderProcessMessageHandler();
            browser.DownloadHandler = new DownloadHandler();
            // Every browser event handler reads this Tag to find its browsersInfo entry.
            browser.Tag = bookId;

            browsersInfo[bookId].browser = browser;
            browsersInfo[bookId].progress_vb = progress_vb;
            browsersInfo[bookId].lti_html = lti_html;

            // The Windows Forms browser is wrapped for WPF but not yet placed in the tab.
            // Selecting the new last tab fires tabControl_SelectionChanged.
            WindowsFormsHost host = new WindowsFormsHost();
            host.Child = browser;
            tabControl.Items.Add(tab);            
            tabControl.SelectedIndex = tabControl.Items.Count - 1;
            
            // load asynchronously so switch between tabs wouldn't freeze
            System.Timers.Timer t = new System.Timers.Timer(4000);
            // System.Timers.Timer fires on a thread-pool thread after 4000 ms. The handler stops
            // the timer so it runs once, then marshals to the application dispatcher to set the
            // tab content and record a read statistic. Until then the tab shows no content.
            t.Elapsed += (tsender, te) =>
            {
                (tsender as System.Timers.Timer).Stop();                
                FenbeTor.Presentation.FenbeTorApplication.dispatcher.Invoke(() =>
                {    
                    tab.Content = host;
                    AddReadStatOfSelectedTab();
                });
            };

            t.Start();
        }

        /// <summary>
        /// Closing removes the dictionary entry, then the tab, then kills the book's render
        /// subprocess, and closes the whole page once no books remain.
        /// </summary>
        private void btnCloseTab_Click(object sender, RoutedEventArgs e)
        {
            string bookId = (sender as System.Windows.Controls.Button).Tag as string;

            browsersInfo.Remove(bookId);

            TabItem existing = null;
            foreach (TabItem tabItem in tabControl.Items)
            {
                if ((tabItem.Tag as string).Equals(bookId))
                {
                    existing = tabItem;
                    break;
                }
            }
            if (existing != null)
            {
                tabControl.Items.Remove(existing);
            }

            // A pid of 0 means no subprocess was recorded for this book. If Kill throws, the
            // exception is swallowed and the record is left in place.
            var pid = RenderProcessMessageHandler.GetPidByBookId(bookId);
            if (pid != 0)
            { 
                foreach (var p in Process.GetProcessesByName("CefSharp.BrowserSubprocess"))
                {
                    if (p.Id == pid)
                    {
                        try
                        {
                            p.Kill();
                            RenderProcessMessageHandler.RemoveRecord(bookId);
                        }
                        catch (Exception ex) { }
                        break;
                    }
                }
            }

            // close page after closing last tab
            if (browsersInfo.Count == 0)
            {
                // Passed with a null sender; closeBtn_Click does not read it.
                closeBtn_Click(null, e);
            }
        }

        /// <summary>
        /// Saves statistics and the current tab list, which may be empty, then hides the tab
        /// control. After 0.3 s on a UI-thread DispatcherTimer it calls MainWindow GoBack, so the
        /// Windows Forms host has cleared its drawing before navigation. The timer stops after its
        /// first tick.
        /// </summary>
        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            UnregisterMessages();
            // save statistics
            StatisticsMgr.Instance.Save(true);
            SaveOpenedTabs();

            // Hide all the views
            tabControl.Visibility = System.Windows.Visibility.Hidden;
            // Force WindowsForms.Host to clear graphics buffer before navigation
            DispatcherTimer timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(0.3);
            timer.Tick += (s, e2) =>
            {
                try
                {
                    FenbeTor.Views.MainWindow._self.GoBack();
                }
                catch (Exception ex) { }
                
                timer.Stop();
            };
            timer.Start();
        }

        /// <summary>
        /// Logs every load error, but only the listed network and proxy codes trigger retries.
        /// </summary>
        private void browser_LoadError(object sender, LoadErrorEventArgs e)
        {
            LogWriter.Instance.WriteToLog("BrowserViewTabbed.browser_LoadError: " + e.ErrorCode.ToString() + "; " + e.ErrorText + "; " + e.FailedUrl);

            // ERR_CONNECTION_TIMED_OUT, ERR_ACCESS_DENIED, ERR_CONNECTION_REFUSED, ERR_TUNNEL_CONNECTION_FAILED, ERR_PROXY_AUTH_UNSUPPORTED, ERR_PROXY_AUTH_REQUESTED, ERR_PROXY_CONNECTION_FAILED,
            // ERR_MANDATORY_PROXY_CONFIGURATION_FAILED, ERR_PROXY_CERTIFICATE_INVALID, ERR_HTTPS_PROXY_TUNNEL_RESPONSE_REDIRECT, ERR_UNEXPECTED_PROXY_AUTH, ERR_NO_SUPPORTED_PROXIES, ERR_PROXY_AUTH_REQUESTED_WITH_NO_CONNECTION, ERR_NAME_NOT_RESOLVED
            if( e.ErrorCode == CefErrorCode.ConnectionTimedOut || e.ErrorCode == CefErrorCode.AccessDenied || e.ErrorCode == CefErrorCode.ConnectionRefused || 
                e.ErrorCode == CefErrorCode.TunnelConnectionFailed || e.ErrorCode == CefErrorCode.ProxyAuthUnsupported || e.ErrorCode == CefErrorCode.ProxyAuthRequested ||
                e.ErrorCode == CefErrorCode.ProxyConnectionFailed || e.ErrorCode == CefErrorCode.MandatoryProxyConfigurationFailed || e.ErrorCode == CefErrorCode.ProxyCertificateInvalid ||
                e.ErrorCode == CefErrorCode.HttpsProxyTunnelResponseRedirect || e.ErrorCode == CefErrorCode.UnexpectedProxyAuth ||
                e.ErrorCode == CefErrorCode.NoSupportedProxies || e.ErrorCode == CefErrorCode.ProxyAuthRequestedWithNoConnection || e.ErrorCode == CefErrorCode.NameNotResolved)
            {
                try
                {
                    ChromiumWebBrowser browser = sender as ChromiumWebBrowser;
                    // If the tab was already closed, the indexing below throws and the empty catch
                    // ends the handler.
                    string bookId = browser.Tag as string;
                    // The count is kept per book. The 1st error retries with a fixed proxy, the
                    // 2nd with the system proxy, and the 3rd resets the count to 0 and raises the
                    // network dialog, so a 4th error starts the cycle again at the fixed proxy.
                    browsersInfo[bookId].browserLoadErrorCounter++;

                    if (browsersInfo[bookId].browserLoadErrorCounter == 1)
                    {
                        // Reload using proxy for first time on load error
                        string url = e.FailedUrl;
                        ReloadWithProxyMode(browser, url, "fixed_servers");                        
                    }
                    else if (browsersInfo[bookId].browserLoadErrorCounter == 2)
                    {
                        // Reload using proxy for second time using system network configuration on load error
                        ReloadWithProxyMode(browser, e.FailedUrl, "system");
                    }
                    else
                    {   
                        // Reset error counter
                        browsersInfo[bookId].browserLoadErrorCounter = 0;                        

                        // Show network config dialog after two consecutive load errors
                        if (FenbeTor.Logic.RCLibrary.Messenger.BringUpNetworkDialog != null)
                        {
                            // The dialog is requested only when something has subscribed to
                            // BringUpNetworkDialog.
                            FenbeTor.Logic.RCLibrary.Messenger.BringUpNetworkDialog.Invoke();
                        }
                    }                    
                }
                catch (Exception ex) { }
            }
        }


        /// <summary>
        /// Builds a "proxy" preference dictionary and sets it on the browser's RequestContext
        /// inside a task on CEF's UI thread. It then loads the URL again through the WPF
        /// dispatcher.
        /// </summary>
        private void ReloadWithProxyMode(ChromiumWebBrowser browser, string url, string proxyMode)
        {
            try
            {
                Cef.UIThreadTaskFactory.StartNew(delegate {

                    var rc = browser.GetBrowser().GetHost().RequestContext;
                    var preferences = new Dictionary<string, object>();

                    // For "fixed_servers", if Utility.GetProxy returns nothing the dictionary
                    // stays empty and is still applied.
                    if (proxyMode.Equals("fixed_servers"))
                    {
                        // Reload using proxy for first time on load error
                        string proxyServer = Utility.GetProxy("auto", url);
                        if (!string.IsNullOrEmpty(proxyServer))
                        {
                            preferences["mode"] = "fixed_servers";
                            preferences["server"] = proxyServer;
                        }
                    }

                    else if (proxyMode.Equals("system"))
                    {
                        preferences["mode"] = "system";
                    }                    

                    string error;
                    // The error text from SetPreference is not checked, and the reload runs either
                    // way.
                    rc.SetPreference("proxy", preferences, out error);

                    FenbeTor.Presentation.FenbeTorApplication.dispatcher.Invoke(new Action(() =>
                    {
                        browser.Load(url);
                    }));
                });
            }
            catch (Exception ex)
            {
                // The catch covers only exceptions raised while scheduling the task. It resets the
                // book's counter so the next load error starts again at the fixed-proxy step.
                LogWriter.Instance.WriteToLog("Exception in BrowserViewTabbed.ReloadWithProxyMode: " + ex.Message);
                string bookId = browser.Tag as string;
                if (browsersInfo.ContainsKey(bookId))
                {
                    // Reset error counter
                    browsersInfo[bookId].browserLoadErrorCounter = 0;
                }
            }
        }

        private void browser_TitleChanged(object sender, TitleChangedEventArgs e)
        {                      
        }

        /// <summary>
        /// Runs each time the initialized state changes, and does work only once the browser is
        /// initialized. It applies the configured user agent and, for books with LTI HTML,
        /// schedules a single load of that HTML.
        /// </summary>
        private void browser_IsBrowserInitializedChanged(object sender, EventArgs e)
        {
            var browser = sender as ChromiumWebBrowser;
            if (browser.IsBrowserInitialized)
            {                
                String userAgent = ConfigMgr.Instance.getParam("userAgentWin") as string;
                if (!String.IsNullOrEmpty(userAgent))
                {
                    using (var devToolsClient = browser.GetDevToolsClient())
                    {
                        // The user-agent override goes through DevTools emulation, and only when
                        // "userAgentWin" is set.
                        devToolsClient.Emulation.SetUserAgentOverrideAsync(userAgent);
                    }
                }
                try
                {
                    // handle autologin for lti
                    string bookId = browser.Tag as string;
                    if (browsersInfo.ContainsKey(bookId) && !String.IsNullOrEmpty(browsersInfo[bookId].lti_html) && !browsersInfo[bookId].autoLoginDone)
                    {
                        // The flag is set before the timer starts so later calls cannot schedule
                        // the HTML again. It also makes HandleAutoLogin return early for this
                        // book, so an LTI book never gets script credentials.
                        browsersInfo[bookId].autoLoginDone = true;

                        // After 1 second the stored LTI HTML replaces the current page through
                        // LoadHtml. The timer stops after its first tick, and errors from LoadHtml
                        // are swallowed.
                        System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();
                        timer.Interval = TimeSpan.FromSeconds(1);
                        timer.Tick += (s, e2) =>
                        {
                            FenbeTor.Presentation.FenbeTorApplication.dispatcher.Invoke(new Action(() =>
                            {
                                try
                                {
                                    browser.LoadHtml(browsersInfo[bookId].lti_html, false);
                                }
                                catch (Exception ex) { }
                            }));

                            timer.Stop();
                        };
                        timer.Start();
                    }                    
                }
                catch(Exception ex) {}
            }
        }

        private void browser_LoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
            try
            {
                // load only actual pages (not about:blank)
                if (!e.IsLoading)
                {
                    ChromiumWebBrowser b = (sender as ChromiumWebBrowser);
                    if (b.GetMainFrame().Url != null)
                    {
                        string mainFrameUrl = b.GetMainFrame().Url;
                        if (string.IsNullOrEmpty(mainFrameUrl) || mainFrameUrl.Equals("http://rendering/"))
                            return;

                        FenbeTor.Presentation.FenbeTorApplication.dispatcher.Invoke(new Action(() =>
                        {
                            b.Focus();
                            string bookId = b.Tag as string;
                            if (browsersInfo.ContainsKey(bookId))
                            {
                                browsersInfo[bookId].progress_vb.Visibility = Visibility.Collapsed;
                            }
                            // handle autologin if needed
                            HandleAutoLogin(mainFrameUrl, b);
                        }));
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
                
        /// <summary>
        /// Injects the book's login script once per tab, and only on pages whose host matches the
        /// book's downloadURI host. Stored credentials are used, and the user is prompted when none
        /// are stored.
        /// </summary>
        private void HandleAutoLogin(string url, ChromiumWebBrowser browser)
        {
            try
            {
                string bookId = (browser).Tag as string;
                // A closed tab has no entry, so this indexing throws and the catch logs it.
                if (browsersInfo[bookId].autoLoginDone || string.IsNullOrEmpty(url))
                    return;

                if (!string.IsNullOrEmpty(bookId))
                {
                    RCBookResult bookResult = DataMgr.Instance.GetBookResult();

                    if (bookResult != null)
                    {
                        RCBook selectedBook = bookResult.FindById(bookId);

                        // A book missing from the catalog, or a downloadURI or url that is not an
                        // absolute URI, throws here and ends in the logged catch.
                        Uri selectedBookUri = new Uri(selectedBook.downloadURI);
                        Uri urlUri = new Uri(url);
                        string domainSelectedBook = selectedBookUri.Host;
                        string domainUrlLoaded = urlUri.Host;
                        if (domainSelectedBook.IndexOf("www.") == 0)
                            domainSelectedBook = domainSelectedBook.Substring(4);
                        if (domainUrlLoaded.IndexOf("www.") == 0)
                            domainUrlLoaded = domainUrlLoaded.Substring(4);
                        string pathAndQuerySelectedBook = selectedBookUri.PathAndQuery.Trim(new char[] { '/' });
                        string pathAndQueryUrlLoaded = urlUri.PathAndQuery.Trim(new char[] { '/' });

                        // JS autolog injection only on pages of the book's own host
                        if (!string.Equals(domainSelectedBook, domainUrlLoaded, StringComparison.OrdinalIgnoreCase))
                            return;

                        if (selectedBook != null && selectedBook.intLoginData != null && selectedBook.intLoginData.injectableJS != null && !browsersInfo[bookId].autoLoginDone)
                        {
                            // The flag is set before the prompt, so a cancelled dialog or later
                            // page loads cannot cause a second prompt or injection.
                            browsersInfo[bookId].autoLoginDone = true;
                            string myUsername, myPassword;
                            CloudsHolder.Instance.GetInteractiveLoginData(selectedBook.id, out myUsername, out myPassword);

                            if (String.IsNullOrEmpty(myUsername))
                            {
                                // Ask the user for the username and password
                                CredentialsWindow credWin = new CredentialsWindow(selectedBook.id, false);
                                // The modal dialog blocks this dispatcher callback until the user
                                // closes it; the credentials are then read again below.
                                credWin.ShowDialog();
                            }

                            // Use stored username and password for this interactive cloud.
                            CloudsHolder.Instance.GetInteractiveLoginData(selectedBook.id, out myUsername, out myPassword);

                            // The script runs only when both a username and a password are
                            // available.
                            if (!String.IsNullOrEmpty(myUsername) && !String.IsNullOrEmpty(myPassword))
                            {
                                String js = selectedBook.intLoginData.injectableJS;
                                // The %U% and %P% placeholders get values escaped for a
                                // double-quoted JavaScript string literal, so quotes or
                                // backslashes in a password cannot end the literal.
                                js = js.Replace("%U%", EscapeForScriptString(myUsername)).Replace("%P%", EscapeForScriptString(myPassword));
                                browser.ExecuteScriptAsync(js);
                            }
                        }                        
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog("Exception in BrowserViewTabbed.HandleAutoLogin: " + ex.Message);
            }
        }

        private static string EscapeForScriptString(string value)
        {
            string quoted = Newtonsoft.Json.JsonConvert.ToString(value, '"', Newtonsoft.Json.StringEscapeHandling.EscapeHtml);
            return quoted.Substring(1, quoted.Length - 2);
        }

        private void OnProxyCredentialsChanged()
        {            
            // The messenger event may arrive off the UI thread, so the work is marshalled to the
            // dispatcher. Only the selected tab's browser is reloaded, and only once it is
            // initialized.
            FenbeTor.Presentation.FenbeTorApplication.dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    TabItem selectedItem = tabControl.SelectedItem as TabItem;
                    if (selectedItem != null)
                    {
                        string bookId = (selectedItem).Tag as string;
                        ChromiumWebBrowser b = browsersInfo[bookId].browser;
                        if (b.IsBrowserInitialized)
                        {
                            b.Reload();                        
                        }                    
                    }
                }
                catch (Exception ex) { }
            }));
        }

        /// <summary>
        /// Like the other toolbar handlers, this finds the browser through the selected tab's Tag.
        /// With no selection or no entry the lookup throws and the exception is swallowed.
        /// </summary>
        private void backBtn2_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TabItem selectedItem = tabControl.SelectedItem as TabItem;
                string bookId = (selectedItem).Tag as string;
                ChromiumWebBrowser b = browsersInfo[bookId].browser;
                if (b.IsBrowserInitialized)
                {
                    b.Back();
                }
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// The tabs and the dictionary are cleared before SaveOpenedTabs runs, so the user's saved
        /// tab file ends up as an empty JSON array.
        /// </summary>
        private void OnLogout()
        {
            try
            {
                FenbeTor.Presentation.FenbeTorApplication.dispatcher.Invoke(new Action(() =>
                {
                    // save statistics
                    StatisticsMgr.Instance.Save(true);
                    tabControl.Items.Clear();
                    browsersInfo.Clear();
                    SaveOpenedTabs();
                }));
            }
            catch (Exception ex) {}
        }

        /// <summary>
        /// Reads the current zoom level asynchronously and sets it one step higher in a
        /// continuation that runs on the completing thread. For example, 0 becomes 1. There is no
        /// upper bound here.
        /// </summary>
        private void zoomPlusBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TabItem selectedItem = tabControl.SelectedItem as TabItem;
                string bookId = (selectedItem).Tag as string;
                ChromiumWebBrowser browser = browsersInfo[bookId].browser;
                if (browser.IsBrowserInitialized)
                {
                    browser.GetZoomLevelAsync()
                    .ContinueWith(previous =>
                    {
                        if (previous.IsCompleted)
                        {
                            double currentLevel = previous.Result;
                            browser.SetZoomLevel(currentLevel + 1);
                        }
                    }, TaskContinuationOptions.ExecuteSynchronously);
                }
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Steps down only while the level is above 0, so 1 becomes 0 and further clicks do
        /// nothing.
        /// </summary>
        private void zoomMinusBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TabItem selectedItem = tabControl.SelectedItem as TabItem;
                string bookId = (selectedItem).Tag as string;
                ChromiumWebBrowser browser = browsersInfo[bookId].browser;
                if (browser.IsBrowserInitialized)
                {
                    browser.GetZoomLevelAsync()
                    .ContinueWith(previous =>
                    {
                        if (previous.IsCompleted)
                        {
                            double currentLevel = previous.Result;
                            if (currentLevel > 0)
                                browser.SetZoomLevel(currentLevel - 1);
                        }
                    }, TaskContinuationOptions.ExecuteSynchronously);
                }
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Moves the selected tab's browser forward in its history when it is initialized.
        /// </summary>
        private void forwardBtn2_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TabItem selectedItem = tabControl.SelectedItem as TabItem;
                string bookId = (selectedItem).Tag as string;
                ChromiumWebBrowser b = browsersInfo[bookId].browser;
                if (b.IsBrowserInitialized)
                {
                    b.Forward();
                }
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Reloads the selected tab's browser when it is initialized.
        /// </summary>
        private void refreshBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TabItem selectedItem = tabControl.SelectedItem as TabItem;
                string bookId = (selectedItem).Tag as string;
                ChromiumWebBrowser b = browsersInfo[bookId].browser;
                if (b.IsBrowserInitialized)
                {
                    b.Reload();
                }
            }
            catch (Exception ex) { }
        }

        #region tabControlScroll
        /// <summary>
        /// Scrolls the tab strip's first descendant ScrollViewer 200 px left at 500 px/s; both
        /// values are negative to move left.
        /// </summary>
        private void btnScrollLeft_Click(object sender, RoutedEventArgs e)
        {
            ScrollViewer tabScrollViewer = Utility.GetDescendantByType(tabControl, typeof(ScrollViewer)) as ScrollViewer;
            if(tabScrollViewer != null)
            {
                ShiftScrollViewer(tabScrollViewer, -500, -200);
            }
        }
        /// <summary>
        /// Scrolls the tab strip 200 px right at 500 px/s.
        /// </summary>
        private void btnScrollRight_Click(object sender, RoutedEventArgs e)
        {         
            ScrollViewer tabScrollViewer = Utility.GetDescendantByType(tabControl, typeof(ScrollViewer)) as ScrollViewer;
            if(tabScrollViewer != null)
            {
                ShiftScrollViewer(tabScrollViewer, 500, 200);
            }
        }

        /// <summary>
        /// Animates the horizontal offset by distance at speed px/s, clamping the target to
        /// 0..ScrollableWidth and shortening distance to match. For example, from offset 300 with
        /// distance −200 and speed −500 the scroll takes 0.4 s, is at 200 after 0.2 s, and then
        /// snaps to 100. From 900 with width 1000, +200 is clamped to 1000 and the scroll takes 0.2
        /// s.
        /// </summary>
        private void ShiftScrollViewer(ScrollViewer target, double speed = 11, double distance = 20)
        {
            double startOffset = target.HorizontalOffset;
            double destinationOffset = target.HorizontalOffset + distance;
            if(destinationOffset < 0)
            {
                destinationOffset = 0;
                distance = target.HorizontalOffset;
            }
            if(destinationOffset > target.ScrollableWidth)
            {
                destinationOffset = target.ScrollableWidth;
                distance = target.ScrollableWidth - target.HorizontalOffset;
            }
            double animationTime = distance / speed;
            DateTime startTime = DateTime.Now;
            EventHandler renderHandler = null;
            renderHandler = (object sender, EventArgs args) =>
            {
                double t = (DateTime.Now - startTime).TotalSeconds;
                if (t >= animationTime)
                {
                    target.ScrollToHorizontalOffset(destinationOffset);
                    System.Windows.Media.CompositionTarget.Rendering -= renderHandler;
                }
                else
                {
                    target.ScrollToHorizontalOffset(startOffset + t * speed);
                }
            };
            // CompositionTarget.Rendering fires once per frame on the UI thread. The handler
            // detaches itself after the final snap.
            System.Windows.Media.CompositionTarget.Rendering += renderHandler;
        }

        /// <summary>
        /// Enables the left button only when the strip is scrolled away from 0, and the right
        /// button only when it is short of ScrollableWidth. Both buttons are found by Tag inside
        /// the tab control.
        /// </summary>
        private void tabScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ScrollViewer sv = sender as ScrollViewer;
            Button btnScrollLeft = Utility.GetDescendantByTag(tabControl, "btnScrollLeft") as Button;
            Button btnScrollRight = Utility.GetDescendantByTag(tabControl, "btnScrollRight") as Button;           

            if (btnScrollLeft != null)
            { 
                btnScrollLeft.IsEnabled = sv.HorizontalOffset > 0;
            }
            if (btnScrollRight != null)
            {
                btnScrollRight.IsEnabled = sv.HorizontalOffset < sv.ScrollableWidth; ;
            }
        }
        #endregion

        /// <summary>
        /// Overwrites interactive.dat in the user settings folder with the book ids as a JSON
        /// array, such as ["12","34"], in the dictionary's key order. Failures are only logged.
        /// </summary>
        private void SaveOpenedTabs()
        {
            try
            {
                FileStream fs = new FileStream(URLRequest.loginResult.GetUserSettingsDir() + "\\interactive.dat", FileMode.Create, FileAccess.Write, FileShare.ReadWrite);           
                StreamWriter writer = new StreamWriter(fs);
                writer.Write(Newtonsoft.Json.JsonConvert.SerializeObject(browsersInfo.Keys.ToList<string>()));
                writer.Flush();
                fs.Close();
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog("Exception while saving bookmarks to cache: " + ex.Message);
            }
        }

        /// <summary>
        /// First moves an older per-user file from the app data folder to the settings folder; a
        /// failed move, such as when the target already exists, is ignored. It then reads the JSON
        /// list and opens each id. A missing or unreadable file leaves res null, and nothing is
        /// opened.
        /// </summary>
        private void OpenSavedTabs()
        {
            string oldPath = Path.Combine(Utility.GetAppDataDalreNorDir(), "interactive." + URLRequest.loginResult.GetUserId());
            string fileName = URLRequest.loginResult.GetUserSettingsDir() + "\\interactive.dat";

            if (File.Exists(oldPath))
            {
                try
                {
                    // interactive.* exists in appdata... move it to the new location
                    File.Move(oldPath, fileName);
                }
                catch (Exception ex) {} 
            }

            List<string> res = null;
            try
            {
                FileStream bmFile = new FileStream(fileName,
                  FileMode.Open, FileAccess.Read, FileShare.Read);
                StreamReader reader = new StreamReader(bmFile);
                res = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(reader.ReadToEnd());                
                bmFile.Close();
            }
            catch (Exception ex) { }

            if (res != null)
            {
                foreach (string bookId in res)
                {
                    // Each saved id takes the normal OpenInNewTab path, so it gets its own delayed
                    // host attachment, and a repeated id only selects the existing tab.
                    OpenInNewTab(bookId);
                }
            }
        }

        /// <summary>
        /// Removes a book's entry and its tab. Unlike the close button, it does not kill the render
        /// subprocess, save the tab list, or close the page when the last tab goes.
        /// </summary>
        public void RemoveTabForBook(string bookId)
        {
                        
            browsersInfo.Remove(bookId);

            TabItem existing = null;
            foreach (TabItem tabItem in tabControl.Items)
            {
                if ((tabItem.Tag as string).Equals(bookId))
                {
                    existing = tabItem;
                    break;
                }
            }
            if (existing != null)
            {
                tabControl.Items.Remove(existing);
            }            
        }

        /// <summary>
        /// Saves statistics and asks ActionPerformer to close the CEF windows. Any exception is
        /// swallowed.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // savestatistics if they were updated after last automatic save
                StatisticsMgr.Instance.Save(true);

                var ap = new ActionPerformer();
                ap.CloseCefWindows();
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// SelectionChanged bubbles up from nested selectors inside tab content, so only changes
        /// raised by the TabControl itself record a statistic.
        /// </summary>
        private void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.Source is TabControl)
            {
                AddReadStatOfSelectedTab();                
           }
        }

        /// <summary>
        /// Calls StatisticsMgr.Add with fixed arguments 1 and 1 for the selected tab's book id; a
        /// TabControl has at most one selected tab.
        /// </summary>
        private void AddReadStatOfSelectedTab()
        {
            foreach (TabItem tabItem in tabControl.Items)
            {
                if (tabItem.IsSelected)
                {
                    string bookId = tabItem.Tag as string;
                    StatisticsMgr.Instance.Add(1, 1, bookId);
                }
            }
        }

        /// <summary>
        /// Prints the selected tab's page when its browser is initialized.
        /// </summary>
        private void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TabItem selectedItem = tabControl.SelectedItem as TabItem;
                string bookId = (selectedItem).Tag as string;
                ChromiumWebBrowser b = browsersInfo[bookId].browser;
                if (b.IsBrowserInitialized)
                {
                    b.Print();
                }
            }
            catch (Exception ex) { }
        }

    }
}
