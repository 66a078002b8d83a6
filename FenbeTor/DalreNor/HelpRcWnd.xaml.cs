/*
 * Shows a help page from a local folder in an embedded Chromium browser and passes app and login
 * state to it as URL query parameters. Window_Loaded copies the help folder, builds the address
 * with GetUrl, and hosts the WinForms browser inside the WPF grid. It then tests the proxy on a
 * thread-pool thread; if that test fails while the app is online, it clears isOnline and reloads
 * with online=false. GetUrl combines the constructor's fields with static state from StateWatcher,
 * CacheHolder and URLRequest, and calls hasSSO to add provider flags. RequestHandlerHelp opens
 * https navigations outside the browser and answers proxy login prompts with the cached proxy
 * credentials.
 */
using System;
using System.Windows;
using CefSharp;
using CefSharp.Handler;
using CefSharp.WinForms;
using FenbeTor.Logic.RCLibrary;
using System.Collections.Generic;
using FenbeTor.Views;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using System.Windows.Forms.Integration;

namespace DalreNor
{
    /// <summary>
    /// Interaction logic for HelpRcWnd.xaml
    /// </summary>
    public partial class HelpRcWnd : Window
    {
        /// <summary>
        /// Created in Window_Loaded and reloaded from the proxy-test worker thread, so it is null
        /// until the window has loaded.
        /// </summary>
        ChromiumWebBrowser browser;
        /// <summary>
        /// Copied from StateWatcher when the window loads and cleared if the proxy test fails;
        /// GetUrl turns it into the online query value.
        /// </summary>
        bool isOnline = false;
        string email;
        string page;
        /// <summary>
        /// Both SSO flags start from the constructor; GetUrl can set them to true but never back to
        /// false.
        /// </summary>
        bool ssoGoogle = false;
        bool ssoO365 = false;

        /// <summary>
        /// Stores the arguments for GetUrl and makes the main window this window's owner.
        /// </summary>
        public HelpRcWnd(string email, bool ssoGoogle, bool ssoO365, string page)
        {
            this.InitializeComponent();
            this.Owner = MainWindow._self;
            this.email = email;
            this.ssoGoogle = ssoGoogle;
            this.ssoO365 = ssoO365;
            this.page = page;
        }

        private string GetUrl()
        {
            string url = "file:///" + Utility.GetHelpDir().Replace("\\", "/") + "/" + Utility.GetLatestWCFileName("help")
                + "?online=" + (isOnline ? "true" : "false")
                                + "&brand=" + StateWatcher.GetBrandData("helprc")
                                + "&page=" + page
                                + "&platform=Windows"
                                + "&platform_version=" + Utility.GetOSFriendlyName().Replace(" ", "%20")
                                + "&app_version=" + Assembly.GetEntryAssembly().GetName().Version.ToString().Replace(".0.0", "")
                                + "&apiUrl=" + CacheHolder.Instance.GetValue("ServerUrl");

            // The email parameter is left out completely when the email is null or empty.
            if (!string.IsNullOrEmpty(email))
            {
                url += "&email=" + Uri.EscapeDataString(email);
            }

            url += "&lang=" + Utility.GetLanguageCode();

            // Only a flag goes into the URL, and only when both proxy username and password are
            // cached; the credentials themselves are never added.
            if (!string.IsNullOrEmpty(CacheHolder.Instance.GetValue("ProxyUsername")) && !string.IsNullOrEmpty(CacheHolder.Instance.GetValue("ProxyPassword")))
            {
                url += "&proxyConfigured=true";
            }
            // page must not be null here. On the signin page, only the constructor's SSO flags are
            // used; on other pages, the validation result can add Google or Azure flags as well.
            if (!page.Equals("signin") && URLRequest.validationResult != null)
            {
                if (hasSSO("google"))
                {
                    ssoGoogle = true;
                }
                if (hasSSO("azure"))
                {
                    ssoO365 = true;
                }
            }
            if (ssoGoogle)
            {
                url += "&ssoGoogle=true";
            }
            if (ssoO365)
            {
                url += "&sso365=true";
            }
            // The appModules, role and institution parameters are added only after a login result
            // with a login object exists.
            if (URLRequest.loginResult.login != null)
            {
                string appModules = new ReqParser().ArrayToJsonString(URLRequest.loginResult.login.availableAppModules);
                if (!string.IsNullOrEmpty(appModules))
                {
                    // Brackets and quotes are removed from the JSON array, so a result like
                    // ["a","b"] is sent as a,b.
                    url += "&appModules=" + appModules.Replace("[", "").Replace("]", "").Replace("\"", "");
                }

                if (!string.IsNullOrEmpty(URLRequest.loginResult.login.role))
                {
                    url += "&role=" + Uri.EscapeDataString(URLRequest.loginResult.login.role);
                }

                if (!string.IsNullOrEmpty(URLRequest.loginResult.login.institution))
                {
                    url += "&institution=" + Uri.EscapeDataString(URLRequest.loginResult.login.institution);
                }

            }
            return url;
        }

        // ---------------------------------------------------------------------
        // Window_Loaded
        // ---------------------------------------------------------------------
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Removes any earlier content so the grid holds only the host added below.
            browserGrid.Children.Clear();
            // Gives this browser a RequestContext of its own instead of the shared global one.
            RequestContext ctx = new RequestContext();

            // Runs before the browser is created, so the copy finishes before the file URL is
            // loaded.
            Utility.CopyHelpDir();

            // Take the online state now, before GetUrl reads it for the first load.
            isOnline = StateWatcher.isOnline;
            browser = new ChromiumWebBrowser(GetUrl(), ctx);
            // Sends https links outside the browser and supplies proxy credentials; see
            // RequestHandlerHelp.
            browser.RequestHandler = new RequestHandlerHelp();
            browser.Dock = System.Windows.Forms.DockStyle.Fill;
            browser.Visible = true;

            // The browser is a WinForms control, so it needs a WindowsFormsHost to sit in the WPF
            // grid.
            WindowsFormsHost host = new WindowsFormsHost();
            host.Child = browser;

            browserGrid.Children.Add(host);
            // Need to check the proxy if the user supplied one so that we get the right
            // content in the browser
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    if (!new URLRequest().TestProxyByResponse("https://dalrenor.com", "",
                            CacheHolder.Instance.GetValue("ProxyUsername"),
                            CacheHolder.Instance.GetValue("ProxyPassword")))
                    {
                        // Reloads only on a change from online to offline; if the app was already
                        // offline, the page already says online=false.
                        if (isOnline)
                        {
                            isOnline = false;
                            browser.Load(GetUrl());
                        }
                    }
                }
                catch (Exception) { }
            });

        }

        /// <summary>
        /// Returns true when any SSO provider id contains code as a case-sensitive substring, e.g.
        /// an id that includes "azure" matches "azure". Returns false if the validation result, its
        /// ssoParams or the "providers" entry is missing.
        /// </summary>
        private bool hasSSO(string code)
        {
            if (null != URLRequest.validationResult && null != URLRequest.validationResult.ssoParams)
            {
                List<SSOProvider> ssoProvidersList;
                URLRequest.validationResult.ssoParams.TryGetValue("providers", out ssoProvidersList);

                if (null != ssoProvidersList)
                {
                    foreach (SSOProvider p in ssoProvidersList)
                    {
                        if (p.id.IndexOf(code) > -1) return true;
                    }
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Request handler for the help browser. Most members return the CefSharp default of continuing
    /// or not handling the request.
    /// </summary>
    public class RequestHandlerHelp : IRequestHandler
    {
        public bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
            IRequest request, bool userGesture, bool isRedirect)
        {
            if (request.Url.IndexOf("https://") == 0) {
                Process.Start(request.Url);
                return true;
            }
            return false;
        }
        public CefReturnValue OnBeforeResourceLoad(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
        {
            return CefReturnValue.Continue;
        }
        public bool OnCertificateError(IWebBrowser browserControl, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback)
        {
            return false;
        }

        public bool OnOpenUrlFromTab(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture)
        {
            return false;
        }

        public void OnPluginCrashed(IWebBrowser browserControl, IBrowser browser, string pluginPath)
        {
        }

        public bool OnProtocolExecution(IWebBrowser browserControl, IBrowser browser, string url)
        {
            return true;
        }

        public bool OnQuotaRequest(IWebBrowser browserControl, IBrowser browser, string originUrl, long newSize, IRequestCallback callback)
        {
            return true;
        }

        public void OnRenderProcessTerminated(IWebBrowser browserControl, IBrowser browser, CefTerminationStatus status)
        {
        }

        public void OnRenderViewReady(IWebBrowser browserControl, IBrowser browser)
        {
        }

        public void OnResourceLoadComplete(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, UrlRequestStatus status, long receivedContentLength)
        {
        }

        public void OnResourceRedirect(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, ref string newUrl)
        {
        }

        public bool OnResourceResponse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response)
        {
            return false;
        }

        public IResponseFilter GetResourceResponseFilter(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response)
        {
            return null;
        }

        public bool OnSelectClientCertificate(IWebBrowser browserControl, IBrowser browser, bool isProxy, string host, int port, System.Security.Cryptography.X509Certificates.X509Certificate2Collection certificates, ISelectClientCertificateCallback callback)
        {
            return false;
        }

        public bool CanGetCookies(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request)
        {
            return true;
        }

        public bool CanSetCookie(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, Cookie cookie)
        {
            return true;
        }

        /// <summary>
        /// A new default CefSharp.Handler ResourceRequestHandler is returned for each request.
        /// </summary>
        public IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser,
                                                               IFrame frame, IRequest request, bool isNavigation,
                                                               bool isDownload, string requestInitiator,
                                                               ref bool disableDefaultHandling)
        {
            return new ResourceRequestHandler();
        }

        /// <summary>
        /// Proxy login prompts are answered from the cached ProxyUsername and ProxyPassword. Server
        /// logins return false, so they are not answered.
        /// </summary>
        public bool GetAuthCredentials(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, bool isProxy,
                                          string host, int port, string realm, string scheme, IAuthCallback callback)
        {
            if (isProxy) {
                callback.Continue(CacheHolder.Instance.GetValue("ProxyUsername"), CacheHolder.Instance.GetValue("ProxyPassword"));
                return true;
            }

            return false;
        }

        public void OnDocumentAvailableInMainFrame(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
        }
    }
}
