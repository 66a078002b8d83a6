// Stand-in for CefSharp.WinForms.ChromiumWebBrowser (CefSharp.WinForms.dll), which the package registry does not serve.
// A plain WinForms Control that does not render and runs no page script. It does the browser's work around a page load:
// on its own thread (Cef.UIThreadTaskFactory) it asks the RequestHandler (OnBeforeBrowse, GetResourceRequestHandler,
// GetAuthCredentials for a proxy), takes the response from the program's resource handler or fetches it itself
// (http/https through System.Net with the context's "proxy" preference, file:, data:), hands downloads to the DownloadHandler,
// keeps the main-frame URL, history and zoom, and raises IsBrowserInitializedChanged, LoadingStateChanged, TitleChanged and LoadError.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        private static readonly RequestContext globalContext = new RequestContext();

        private readonly CefBrowser browser;
        private readonly JavascriptObjectRepository jsRepository = new JavascriptObjectRepository();
        private readonly BrowserSettings browserSettings = new BrowserSettings();
        private IRequestContext requestContext;
        private string address;
        private volatile bool isBrowserInitialized;
        private bool isCreated;
        private int loadGeneration;

        public ChromiumWebBrowser(string address, IRequestContext requestContext = null)
        {
            this.address = address;
            this.requestContext = requestContext;
            browser = new CefBrowser(this);
        }

        public event EventHandler IsBrowserInitializedChanged;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        public event EventHandler<LoadErrorEventArgs> LoadError;
        public event EventHandler<TitleChangedEventArgs> TitleChanged;

        public bool IsBrowserInitialized { get { return isBrowserInitialized; } }
        public IRequestContext RequestContext
        {
            get { return requestContext ?? globalContext; }
            set { requestContext = value; }
        }
        public IBrowserSettings BrowserSettings { get { return browserSettings; } }
        public IJavascriptObjectRepository JavascriptObjectRepository { get { return jsRepository; } }
        public IRequestHandler RequestHandler { get; set; }
        public IContextMenuHandler MenuHandler { get; set; }
        public ILifeSpanHandler LifeSpanHandler { get; set; }
        public IDownloadHandler DownloadHandler { get; set; }
        public IRenderProcessMessageHandler RenderProcessMessageHandler { get; set; }
        internal string UserAgentOverride { get; set; }

        public IBrowser GetBrowser()
        {
            return browser;
        }

        public void Load(string url)
        {
            address = url;
            if (!isCreated)
                return;         // loaded when the browser is created
            Navigate(url, true);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (isCreated)
                return;
            isCreated = true;
            Cef.UIThreadTaskFactory.StartNew(() =>
            {
                isBrowserInitialized = true;
                LifeSpanHandler?.OnAfterCreated(this, browser);
                RequestHandler?.OnRenderViewReady(this, browser);
                IsBrowserInitializedChanged?.Invoke(this, EventArgs.Empty);
            });
            Navigate(address, true);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && isBrowserInitialized)
            {
                isBrowserInitialized = false;
                Interlocked.Increment(ref loadGeneration);
                if (LifeSpanHandler == null || !LifeSpanHandler.DoClose(this, browser))
                    LifeSpanHandler?.OnBeforeClose(this, browser);
            }
            base.Dispose(disposing);
        }

        internal void Navigate(string url, bool newEntry)
        {
            int generation = Interlocked.Increment(ref loadGeneration);
            Cef.UIThreadTaskFactory.StartNew(() => DoLoad(url, newEntry, generation));
        }

        internal void StopLoad()
        {
            Interlocked.Increment(ref loadGeneration);
        }

        private void DoLoad(string url, bool newEntry, int generation)
        {
            if (string.IsNullOrEmpty(url) || generation != loadGeneration)
                return;
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(browser, browser.CanGoBack, browser.CanGoForward, true));

            CefRequest request = new CefRequest(url);
            if (!string.IsNullOrEmpty(UserAgentOverride))
                request.Headers["User-Agent"] = UserAgentOverride;

            Response response;
            // This stub always passes userGesture and isRedirect as false. HttpWebRequest follows
            // redirects on its own, so the handler is never asked about a redirect, whereas CEF
            // calls OnBeforeBrowse again with isRedirect true.
            if (RequestHandler != null && RequestHandler.OnBeforeBrowse(this, browser, browser.MainFrame, request, false, false))
                response = new Response { Error = CefErrorCode.Aborted, ErrorText = "ERR_ABORTED" };
            else
                response = Fetch(request);

            if (generation != loadGeneration)
                return;                 // stopped or replaced by a newer load

            // Without a DownloadHandler, a response marked as a download is committed here as the
            // page. In CEF a download never replaces the current page.
            if (response.Error == CefErrorCode.None && response.IsDownload && DownloadHandler != null)
            {
                Download(url, response);
            }
            else if (response.Error == CefErrorCode.None)
            {
                browser.Commit(url, newEntry);
                TitleChanged?.Invoke(this, new TitleChangedEventArgs());
                RenderProcessMessageHandler?.OnContextCreated(this, browser, browser.MainFrame);
                RequestHandler?.OnDocumentAvailableInMainFrame(this, browser);
            }
            else
            {
                browser.Commit("data:text/html,chromewebdata", false);
                LoadError?.Invoke(this, new LoadErrorEventArgs(browser, browser.MainFrame, response.Error, response.ErrorText, url));
            }
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(browser, browser.CanGoBack, browser.CanGoForward, false));
        }

        private Response Fetch(CefRequest request)
        {
            bool disableDefaultHandling = false;
            // This stub never reads disableDefaultHandling back after the call, so setting it
            // changes nothing. In CefSharp, setting it to true stops the default handling of the
            // request.
            IResourceRequestHandler resourceRequestHandler = RequestHandler?.GetResourceRequestHandler(this, browser, browser.MainFrame, request, true, false, null, ref disableDefaultHandling);
            IResourceHandler resourceHandler = resourceRequestHandler?.GetResourceHandler(this, browser, browser.MainFrame, request);
            resourceRequestHandler?.Dispose();
            if (resourceHandler != null)
            {
                using (resourceHandler)
                {
                    Response r = new Response { MimeType = resourceHandler.MimeType };
                    if (resourceHandler.Stream != null)
                        r.Body = ReadAll(resourceHandler.Stream);
                    return r;
                }
            }

            Uri uri;
            if (!Uri.TryCreate(request.Url, UriKind.Absolute, out uri))
                return new Response { Error = CefErrorCode.InvalidUrl, ErrorText = "ERR_INVALID_URL" };
            try
            {
                switch (uri.Scheme)
                {
                    case "about":
                        return new Response { Body = new byte[0], MimeType = "text/html" };
                    case "data":
                        return FromDataUrl(request.Url);
                    case "file":
                        if (!File.Exists(uri.LocalPath))
                            return new Response { Error = CefErrorCode.FileNotFound, ErrorText = "ERR_FILE_NOT_FOUND" };
                        return new Response { Body = File.ReadAllBytes(uri.LocalPath), MimeType = MimeFromExtension(uri.LocalPath) };
                    case "http":
                    case "https":
                        return FetchHttp(uri, request, null);
                    default:
                        return new Response { Error = CefErrorCode.UnknownUrlScheme, ErrorText = "ERR_UNKNOWN_URL_SCHEME" };
                }
            }
            catch (UnauthorizedAccessException)
            {
                return new Response { Error = CefErrorCode.AccessDenied, ErrorText = "ERR_ACCESS_DENIED" };
            }
            catch (Exception e)
            {
                return new Response { Error = CefErrorCode.Failed, ErrorText = "ERR_FAILED " + e.Message };
            }
        }

        private Response FetchHttp(Uri uri, CefRequest request, NetworkCredential proxyCredentials)
        {
            HttpWebRequest web = (HttpWebRequest)WebRequest.Create(uri);
            web.Method = request.Method;
            web.Timeout = 30000;
            if (request.Headers["User-Agent"] != null)
                web.UserAgent = request.Headers["User-Agent"];
            // A mode other than fixed_servers or system, such as direct, leaves HttpWebRequest's
            // default proxy in place here. Chrome's direct mode uses no proxy.
            Dictionary<string, object> proxy = RequestContext.GetPreference("proxy") as Dictionary<string, object>;
            object mode = null, server = null;
            if (proxy != null && proxy.TryGetValue("mode", out mode))
            {
                if ("fixed_servers".Equals(mode) && proxy.TryGetValue("server", out server))
                    web.Proxy = new WebProxy(server as string);
                else if ("system".Equals(mode))
                    web.Proxy = WebRequest.GetSystemWebProxy();
            }
            if (proxyCredentials != null && web.Proxy != null)
                web.Proxy.Credentials = proxyCredentials;
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)web.GetResponse())
                    return FromHttpResponse(resp);
            }
            catch (WebException e)
            {
                HttpWebResponse resp = e.Response as HttpWebResponse;
                if (resp != null && resp.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                {
                    Uri proxyUri = web.Proxy != null ? web.Proxy.GetProxy(uri) : uri;
                    AuthCallback callback = new AuthCallback();
                    // This stub always passes the realm as empty and the scheme as basic, and it
                    // asks only for a proxy 407: a server 401 is loaded as an ordinary response.
                    // CEF passes the challenge's own realm and scheme and also asks for server
                    // credentials with isProxy false.
                    if (proxyCredentials == null && RequestHandler != null &&
                        RequestHandler.GetAuthCredentials(this, browser, uri.ToString(), true, proxyUri.Host, proxyUri.Port, "", "basic", callback) &&
                        callback.Credentials != null)
                        return FetchHttp(uri, request, callback.Credentials);
                    return new Response { Error = CefErrorCode.ProxyAuthRequested, ErrorText = "ERR_PROXY_AUTH_REQUESTED" };
                }
                if (resp != null)
                    using (resp)
                        return FromHttpResponse(resp);
                switch (e.Status)
                {
                    case WebExceptionStatus.NameResolutionFailure:
                        return new Response { Error = CefErrorCode.NameNotResolved, ErrorText = "ERR_NAME_NOT_RESOLVED" };
                    case WebExceptionStatus.ProxyNameResolutionFailure:
                        return new Response { Error = CefErrorCode.ProxyConnectionFailed, ErrorText = "ERR_PROXY_CONNECTION_FAILED" };
                    case WebExceptionStatus.ConnectFailure:
                        return new Response { Error = web.Proxy != null && proxy != null ? CefErrorCode.ProxyConnectionFailed : CefErrorCode.ConnectionRefused, ErrorText = e.Message };
                    case WebExceptionStatus.Timeout:
                        return new Response { Error = CefErrorCode.ConnectionTimedOut, ErrorText = "ERR_CONNECTION_TIMED_OUT" };
                    default:
                        return new Response { Error = CefErrorCode.Failed, ErrorText = e.Message };
                }
            }
        }

        private static Response FromHttpResponse(HttpWebResponse resp)
        {
            Response r = new Response { MimeType = resp.ContentType };
            using (Stream s = resp.GetResponseStream())
                r.Body = ReadAll(s);
            string disposition = resp.Headers["Content-Disposition"];
            if (disposition != null && disposition.TrimStart().StartsWith("attachment", StringComparison.OrdinalIgnoreCase))
            {
                r.IsDownload = true;
                Match m = Regex.Match(disposition, "filename=\"?([^\";]+)\"?");
                if (m.Success)
                    r.FileName = m.Groups[1].Value;
            }
            else if (r.MimeType != null && (r.MimeType.StartsWith("application/octet-stream") || r.MimeType.StartsWith("application/zip") || r.MimeType.StartsWith("application/epub")))
                r.IsDownload = true;
            if (string.IsNullOrEmpty(r.FileName))
                r.FileName = Path.GetFileName(resp.ResponseUri.LocalPath);
            return r;
        }

        private static Response FromDataUrl(string url)
        {
            int comma = url.IndexOf(',');
            string meta = comma > 5 ? url.Substring(5, comma - 5) : "";
            string data = comma >= 0 ? url.Substring(comma + 1) : "";
            bool base64 = meta.EndsWith(";base64");
            Response r = new Response { MimeType = meta.Split(';')[0] };
            r.Body = base64 ? Convert.FromBase64String(data) : Encoding.UTF8.GetBytes(Uri.UnescapeDataString(data));
            return r;
        }

        private void Download(string url, Response response)
        {
            DownloadItem item = new DownloadItem { Url = url, SuggestedFileName = response.FileName };
            BeforeDownloadCallback before = new BeforeDownloadCallback();
            // showDialog is ignored. After the whole body is written, OnDownloadUpdated runs once,
            // unlike CEF, which reports progress through repeated updates.
            DownloadHandler.OnBeforeDownload(this, browser, item, before);
            if (string.IsNullOrEmpty(before.Path))
                return;         // not continued: the download is dropped
            DownloadItemCallback callback = new DownloadItemCallback();
            try
            {
                File.WriteAllBytes(before.Path, response.Body);
                item.FullPath = before.Path;
                item.IsComplete = true;
            }
            catch (Exception)
            {
                item.IsCancelled = true;
            }
            DownloadHandler.OnDownloadUpdated(this, browser, item, callback);
        }

        private static byte[] ReadAll(Stream s)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        private static string MimeFromExtension(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".htm":
                case ".html": return "text/html";
                case ".js": return "application/javascript";
                case ".css": return "text/css";
                case ".png": return "image/png";
                case ".jpg": return "image/jpeg";
                case ".pdf": return "application/pdf";
                case ".epub": return "application/epub+zip";
                default: return "application/octet-stream";
            }
        }

        private class Response
        {
            public CefErrorCode Error;
            public string ErrorText;
            public string MimeType;
            public byte[] Body = new byte[0];
            public bool IsDownload;
            public string FileName;
        }

        private class CefRequest : IRequest
        {
            public CefRequest(string url)
            {
                Url = url;
                Method = "GET";
                Headers = new NameValueCollection();
            }
            public string Url { get; set; }
            public string Method { get; set; }
            public NameValueCollection Headers { get; set; }
        }

        private class AuthCallback : IAuthCallback
        {
            public NetworkCredential Credentials;
            public void Continue(string username, string password) { Credentials = new NetworkCredential(username ?? "", password ?? ""); }
            public void Cancel() { Credentials = null; }
            public void Dispose() { }
        }

        private class BeforeDownloadCallback : IBeforeDownloadCallback
        {
            public string Path;
            public void Continue(string downloadPath, bool showDialog) { Path = downloadPath; }
            public void Dispose() { }
        }

        private class DownloadItemCallback : IDownloadItemCallback
        {
            public void Cancel() { }
            public void Dispose() { }
        }

        /// <summary>The browser, its host and its main frame: navigation history, the committed URL and the zoom level.</summary>
        private class CefBrowser : IBrowser, IBrowserHost, IFrame
        {
            private readonly ChromiumWebBrowser owner;
            private readonly List<string> history = new List<string>();
            private int index = -1;
            private string url;
            private double zoom;

            public CefBrowser(ChromiumWebBrowser owner) { this.owner = owner; }

            public IBrowserHost GetHost() { return this; }
            public IFrame MainFrame { get { return this; } }
            public bool CanGoBack { get { lock (history) return index > 0; } }
            public bool CanGoForward { get { lock (history) return index < history.Count - 1; } }

            public void Commit(string newUrl, bool newEntry)
            {
                lock (history)
                {
                    url = newUrl;
                    if (!newEntry)
                        return;
                    if (index >= 0 && history[index] == newUrl)
                        return;
                    history.RemoveRange(index + 1, history.Count - index - 1);
                    history.Add(newUrl);
                    index = history.Count - 1;
                }
            }

            public void GoBack() { Go(-1); }
            public void GoForward() { Go(1); }

            private void Go(int step)
            {
                string target;
                lock (history)
                {
                    if (index + step < 0 || index + step >= history.Count)
                        return;
                    index += step;
                    target = history[index];
                }
                owner.Navigate(target, false);
            }

            /// <summary>
            /// This stub ignores ignoreCache, because nothing is cached.
            /// </summary>
            public void Reload(bool ignoreCache = false)
            {
                string current;
                lock (history)
                    current = index >= 0 ? history[index] : owner.address;
                owner.Navigate(current, false);
            }

            public void StopLoad() { owner.StopLoad(); }

            public IRequestContext RequestContext { get { return owner.RequestContext; } }
            public void SetZoomLevel(double zoomLevel) { zoom = zoomLevel; }
            public Task<double> GetZoomLevelAsync() { return Task.FromResult(zoom); }
            public void Print() { }             // nothing is rendered, so there is nothing to print
            public void ShowDevTools(IWindowInfo windowInfo = null, int inspectElementAtX = 0, int inspectElementAtY = 0) { }   // no page inspector

            public string Url { get { return url; } }
            public bool IsMain { get { return true; } }
            public void LoadUrl(string newUrl) { owner.Load(newUrl); }
            public void ExecuteJavaScriptAsync(string code, string scriptUrl = "about:blank", int startLine = 1)
            {
                // no script engine: the script is accepted and not run
            }
        }
    }
}
