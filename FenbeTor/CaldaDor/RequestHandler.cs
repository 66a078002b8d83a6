/*
 * Implements CefSharp's request handler for the reader browser. It answers proxy authentication
 * challenges with a username and password held in CacheHolder, and overwrites the User-Agent
 * header when one was configured. For each request it picks a resource handler, sending reader
 * URLs to ReaderResourceRequestHandler and all others to the default one. Most remaining callbacks
 * return fixed values so Chromium keeps its own handling. The two GetAuthCredentials overloads
 * share the same logic.
 */
using System;
using System.Collections.Specialized;
using System.Security.Cryptography.X509Certificates;
using CefSharp;
using CefSharp.Handler;

using FenbeTor.Logic.RCLibrary;
using DalreNor.CEFIntegration.Handlers;
namespace CaldaDor
{
    public class RequestHandler : IRequestHandler
    {
        /// <summary>
        /// Null or empty leaves every request's User-Agent header as Chromium set it.
        /// </summary>
        private string userAgent;
        public RequestHandler(string user_agent)
        {
            userAgent = user_agent;
        }
		/// <summary>
		/// Only proxy challenges are answered: returning true tells CEF the callback supplies
		/// credentials, while false for server challenges leaves them unanswered here.
		/// </summary>
		public bool GetAuthCredentials(CefSharp.IWebBrowser browserControl, CefSharp.IBrowser browser, CefSharp.IFrame frame, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback)
		{
            if (isProxy)
            {
                callback.Continue(CacheHolder.Instance.GetValue("ProxyUsername"), CacheHolder.Instance.GetValue("ProxyPassword"));
                return true;
            }
            return false;
		}
        /// <summary>
        /// Returning false lets every navigation proceed.
        /// </summary>
        public bool OnBeforeBrowse(CefSharp.IWebBrowser chromiumWebBrowser, CefSharp.IBrowser browser, CefSharp.IFrame frame, CefSharp.IRequest request, bool userGesture, bool isRedirect)
        {
            // don't handle
            return false;
        }

        public CefReturnValue OnBeforeResourceLoad(CefSharp.IWebBrowser browserControl, CefSharp.IBrowser browser, CefSharp.IFrame frame, CefSharp.IRequest request, IRequestCallback callback)
        {
            if (!String.IsNullOrEmpty(userAgent))
            {
                // The collection is read out, changed and assigned back; the reassignment is what
                // applies the header to the request.
                NameValueCollection headers = request.Headers;
                headers["User-Agent"] = userAgent;
                request.Headers = headers;
            }
            return CefReturnValue.Continue;
        }

        /// <summary>
        /// Returning false means certificate errors are not overridden, so CEF cancels such
        /// requests.
        /// </summary>
        public bool OnCertificateError(CefSharp.IWebBrowser browserControl, CefSharp.IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback)
        {
            return false;
        }

        public bool OnOpenUrlFromTab(CefSharp.IWebBrowser browserControl, CefSharp.IBrowser browser, CefSharp.IFrame frame, string targetUrl, CefSharp.WindowOpenDisposition targetDisposition, bool userGesture)
        {
            return false;
        }

        public void OnPluginCrashed(CefSharp.IWebBrowser browserControl, CefSharp.IBrowser browser, string pluginPath)
        {
        }

        /// <summary>
        /// Returning true lets the operating system try to launch its registered handler for
        /// unknown protocols.
        /// </summary>
        public bool OnProtocolExecution(CefSharp.IWebBrowser browserControl, CefSharp.IBrowser browser, string url)
        {
            return true;
        }

        public bool OnQuotaRequest(CefSharp.IWebBrowser browserControl, CefSharp.IBrowser browser, string originUrl, long newSize, IRequestCallback callback)
        {
            return true;
        }

        public void OnRenderProcessTerminated(CefSharp.IWebBrowser browserControl, CefSharp.IBrowser browser, CefTerminationStatus status)
        {
        }

        public void OnRenderViewReady(CefSharp.IWebBrowser browserControl, CefSharp.IBrowser browser)
        {
        }

        public void OnResourceLoadComplete(CefSharp.IWebBrowser browserControl, CefSharp.IBrowser browser, CefSharp.IFrame frame, CefSharp.IRequest request, CefSharp.IResponse response, UrlRequestStatus status, Int64 receivedContentLength)
        {
        }

        public void OnResourceRedirect(CefSharp.IWebBrowser browserControl, CefSharp.IBrowser browser, CefSharp.IFrame frame, CefSharp.IRequest request, CefSharp.IResponse response, ref string newUrl)
        {
        }

        public bool OnResourceResponse(CefSharp.IWebBrowser browserControl, CefSharp.IBrowser browser, CefSharp.IFrame frame, CefSharp.IRequest request, CefSharp.IResponse response)
        {
            return false;
        }

        /// <summary>
        /// Null means no response body is filtered.
        /// </summary>
        public IResponseFilter GetResourceResponseFilter(CefSharp.IWebBrowser browserControl, CefSharp.IBrowser browser, CefSharp.IFrame frame, CefSharp.IRequest request, CefSharp.IResponse response)
        {
            return null;
        }
        public bool OnSelectClientCertificate(IWebBrowser browserControl, IBrowser browser, bool isProxy, string host, int port, X509Certificate2Collection certificates, ISelectClientCertificateCallback callback)
        {
            return false;
        }

        /// <summary>
        /// Cookies are read and stored for every request, with no per-site filtering.
        /// </summary>
        public bool CanGetCookies(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request)
        {
            return true;
        }

        public bool CanSetCookie(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, Cookie cookie)
        {
            return true;
        }

        public IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            // The rewrite only changes a local copy used for the check; the request keeps its real
            // URL.
            string urlString;
            Uri uri;
            try
            {
                urlString = request.Url;
                urlString = urlString.Replace("https://" + StateWatcher.getApiHostName() + "/rcreader/", "https://rcreader/");
                uri = new Uri(urlString);
                if (uri.Authority == "rcreader")
                {
                    return new ReaderResourceRequestHandler();
                }
            }
            catch (Exception)
            { }
            return new ResourceRequestHandler();
        }

        /// <summary>
        /// Same behaviour as the frame-based overload: cached proxy credentials for proxy
        /// challenges, false otherwise.
        /// </summary>
        public bool GetAuthCredentials(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback)
        {
            if (isProxy)
            {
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
