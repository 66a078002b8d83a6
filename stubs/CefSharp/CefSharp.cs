// Stand-in for the CefSharp core types (CefSharp.dll / CefSharp.Core.dll), which the package registry does not serve.
// It declares only the enums, event args, interfaces and classes that this program's code uses or implements; the browser
// itself is the plain stand-in in WinForms/ChromiumWebBrowser.cs (it hands requests to the program's handlers and does not render).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CefSharp
{
    /// <summary>
    /// Only part of CEF's error list is declared here, while the real CefSharp enum names every
    /// Chromium network error code.
    /// </summary>
    public enum CefErrorCode
    {
        None = 0,
        Failed = -2,
        Aborted = -3,
        FileNotFound = -6,
        AccessDenied = -10,
        ConnectionRefused = -102,
        NameNotResolved = -105,
        TunnelConnectionFailed = -111,
        ProxyAuthUnsupported = -115,
        ConnectionTimedOut = -118,
        ProxyAuthRequested = -127,
        ProxyConnectionFailed = -130,
        MandatoryProxyConfigurationFailed = -131,
        ProxyCertificateInvalid = -136,
        HttpsProxyTunnelResponseRedirect = -140,
        InvalidUrl = -300,
        UnknownUrlScheme = -302,
        UnexpectedProxyAuth = -323,
        NoSupportedProxies = -336,
        ProxyAuthRequestedWithNoConnection = -364
    }

    public enum CefReturnValue { Cancel = 0, Continue = 1, ContinueAsync = 2 }
    public enum CefState { Default = 0, Enabled = 1, Disabled = 2 }
    public enum CefTerminationStatus { AbnormalTermination = 0, ProcessWasKilled = 1, ProcessCrashed = 2, OutOfMemory = 3 }
    public enum UrlRequestStatus { Unknown = 0, Success = 1, IoPending = 2, Canceled = 3, Failed = 4 }
    public enum WindowOpenDisposition { Unknown = 0, CurrentTab = 1, NewForegroundTab = 3, NewBackgroundTab = 4, NewPopup = 5, NewWindow = 6 }
    /// <summary>
    /// Copy and Paste are 111 and 112 in this stub. In CEF those two numbers are Redo and Cut, and
    /// Copy and Paste are 113 and 114.
    /// </summary>
    public enum CefMenuCommand { NotFound = -1, Back = 100, Forward = 101, Reload = 102, Copy = 111, Paste = 112, UserFirst = 26500 }
    [Flags]
    public enum CefEventFlags { None = 0, ShiftDown = 2, ControlDown = 4, LeftMouseButton = 16, RightMouseButton = 64 }

    public class LoadErrorEventArgs : EventArgs
    {
        public LoadErrorEventArgs(IBrowser browser, IFrame frame, CefErrorCode errorCode, string errorText, string failedUrl)
        {
            Browser = browser; Frame = frame; ErrorCode = errorCode; ErrorText = errorText; FailedUrl = failedUrl;
        }
        public IBrowser Browser { get; private set; }
        public IFrame Frame { get; private set; }
        public CefErrorCode ErrorCode { get; private set; }
        public string ErrorText { get; private set; }
        public string FailedUrl { get; private set; }
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public LoadingStateChangedEventArgs(IBrowser browser, bool canGoBack, bool canGoForward, bool isLoading)
        {
            Browser = browser; CanGoBack = canGoBack; CanGoForward = canGoForward; IsLoading = isLoading;
        }
        public IBrowser Browser { get; private set; }
        public bool CanGoBack { get; private set; }
        public bool CanGoForward { get; private set; }
        public bool IsLoading { get; private set; }
    }

    /// <summary>
    /// This stub carries no Title. The CefSharp event args hold the new page title.
    /// </summary>
    public class TitleChangedEventArgs : EventArgs { }

    public interface IWebBrowser : IDisposable
    {
        IRequestHandler RequestHandler { get; set; }
        IJavascriptObjectRepository JavascriptObjectRepository { get; }
        bool IsBrowserInitialized { get; }
        void Load(string url);
        IBrowser GetBrowser();
    }

    public interface IBrowser
    {
        IBrowserHost GetHost();
        IFrame MainFrame { get; }
        bool CanGoBack { get; }
        bool CanGoForward { get; }
        void GoBack();
        void GoForward();
        void Reload(bool ignoreCache = false);
        void StopLoad();
    }

    public interface IBrowserHost
    {
        IRequestContext RequestContext { get; }
        void SetZoomLevel(double zoomLevel);
        Task<double> GetZoomLevelAsync();
        void Print();
        void ShowDevTools(IWindowInfo windowInfo = null, int inspectElementAtX = 0, int inspectElementAtY = 0);
    }

    public interface IFrame
    {
        string Url { get; }
        bool IsMain { get; }
        void LoadUrl(string url);
        void ExecuteJavaScriptAsync(string code, string scriptUrl = "about:blank", int startLine = 1);
    }

    public interface IRequest
    {
        string Url { get; set; }
        string Method { get; set; }
        NameValueCollection Headers { get; set; }
    }

    public interface IRequestContext
    {
        bool SetPreference(string name, object value, out string error);
        object GetPreference(string name);
    }

    public interface IAuthCallback : IDisposable
    {
        void Continue(string username, string password);
        void Cancel();
    }

    public interface IRequestCallback : IDisposable
    {
        void Continue(bool allow);
        void Cancel();
    }

    public interface ISslInfo { }
    public interface ISelectClientCertificateCallback { }
    public interface IResponse { }
    public interface IResponseFilter { }
    public interface IDomNode { }
    public interface IWindowInfo { }
    public interface IPopupFeatures { }
    public interface IRunContextMenuCallback { }

    public sealed class Cookie
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class JavascriptException
    {
        public string Message { get; set; }
    }

    public interface IContextMenuParams
    {
        string LinkUrl { get; }
    }

    public interface IMenuModel
    {
        bool Clear();
        bool AddItem(CefMenuCommand commandId, string label);
    }

    public interface IRequestHandler
    {
        bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect);
        void OnDocumentAvailableInMainFrame(IWebBrowser chromiumWebBrowser, IBrowser browser);
        bool OnOpenUrlFromTab(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture);
        IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling);
        bool GetAuthCredentials(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback);
        bool OnQuotaRequest(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, long newSize, IRequestCallback callback);
        bool OnCertificateError(IWebBrowser chromiumWebBrowser, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback);
        bool OnSelectClientCertificate(IWebBrowser chromiumWebBrowser, IBrowser browser, bool isProxy, string host, int port, X509Certificate2Collection certificates, ISelectClientCertificateCallback callback);
        void OnPluginCrashed(IWebBrowser chromiumWebBrowser, IBrowser browser, string pluginPath);
        void OnRenderViewReady(IWebBrowser chromiumWebBrowser, IBrowser browser);
        void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser, IBrowser browser, CefTerminationStatus status);
    }

    public interface IResourceRequestHandler : IDisposable
    {
        IResourceHandler GetResourceHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request);
    }

    public interface IResourceHandler : IDisposable
    {
        Stream Stream { get; }
        string MimeType { get; }
        int StatusCode { get; }
    }

    public interface IRenderProcessMessageHandler
    {
        void OnContextCreated(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame);
        void OnContextReleased(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame);
        void OnFocusedNodeChanged(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IDomNode node);
        void OnUncaughtException(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, JavascriptException exception);
    }

    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);
        bool OnContextMenuCommand(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags);
        void OnContextMenuDismissed(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame);
        bool RunContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback);
    }

    public interface ILifeSpanHandler
    {
        bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture,
            IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser);
        void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser);
        bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser);
        void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser);
    }

    public class DownloadItem
    {
        public string Url { get; set; }
        public string SuggestedFileName { get; set; }
        public string FullPath { get; set; }
        public bool IsComplete { get; set; }
        public bool IsCancelled { get; set; }
    }

    public interface IBeforeDownloadCallback : IDisposable
    {
        void Continue(string downloadPath, bool showDialog);
    }

    public interface IDownloadItemCallback : IDisposable
    {
        void Cancel();
    }

    public interface IDownloadHandler
    {
        void OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback);
        void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback);
    }

    public interface IBrowserSettings
    {
        CefState WebGl { get; set; }
    }

    public class BrowserSettings : IBrowserSettings
    {
        public CefState WebGl { get; set; }
    }

    public class BindingOptions
    {
        private static readonly BindingOptions defaultBinder = new BindingOptions();
        public static BindingOptions DefaultBinder { get { return defaultBinder; } }
    }

    public interface IJavascriptObjectRepository
    {
        void Register(string name, object objectToBind, bool isAsync = false, BindingOptions options = null);
    }

    /// <summary>Keeps the objects bound by name. The stand-in runs no page script, so nothing calls them from a page here.</summary>
    public class JavascriptObjectRepository : IJavascriptObjectRepository
    {
        private readonly Dictionary<string, object> objects = new Dictionary<string, object>();

        /// <summary>
        /// This stub ignores isAsync and options, and a bound object is only kept. In CefSharp they
        /// choose asynchronous or synchronous binding and the binder, and the object becomes
        /// callable from page script.
        /// </summary>
        public void Register(string name, object objectToBind, bool isAsync = false, BindingOptions options = null)
        {
            lock (objects)
            {
                if (objects.ContainsKey(name))
                    throw new ArgumentException("Object already bound with name: " + name, "name");
                objects[name] = objectToBind;
            }
        }
    }

    public class RequestContextSettings
    {
        public string CachePath { get; set; }
        public bool PersistSessionCookies { get; set; }
        public bool PersistUserPreferences { get; set; }
    }

    /// <summary>A browser context: it keeps the preferences that are set on it ("proxy" is read by the browser when it fetches).</summary>
    public class RequestContext : IRequestContext
    {
        private readonly Dictionary<string, object> preferences = new Dictionary<string, object>();

        public RequestContext() : this(new RequestContextSettings()) { }

        /// <summary>
        /// The settings are only stored in this stub. CachePath and the persist flags create or use
        /// no cache or profile on disk, unlike a CefSharp request context.
        /// </summary>
        public RequestContext(RequestContextSettings settings)
        {
            Settings = settings;
        }

        public RequestContextSettings Settings { get; private set; }

        /// <summary>
        /// This stub accepts any non-empty name from any thread and keeps the value as given. CEF
        /// refuses names that are not registered preferences, and CefSharp requires the call on the
        /// CEF UI thread.
        /// </summary>
        public bool SetPreference(string name, object value, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(name))
            {
                error = "Trying to set a preference with an empty name";
                return false;
            }
            lock (preferences)
                preferences[name] = value;
            return true;
        }

        public object GetPreference(string name)
        {
            object value;
            lock (preferences)
                preferences.TryGetValue(name, out value);
            return value;
        }
    }

    public static class Cef
    {
        private static readonly TaskFactory uiThreadTaskFactory = new TaskFactory(new CefThreadScheduler("CefUIThread"));

        /// <summary>Runs work on the browser's own thread, one task after another, as the CEF UI thread does.</summary>
        public static TaskFactory UIThreadTaskFactory { get { return uiThreadTaskFactory; } }
    }

    internal class CefThreadScheduler : TaskScheduler
    {
        private readonly System.Collections.Concurrent.BlockingCollection<Task> tasks = new System.Collections.Concurrent.BlockingCollection<Task>();
        private readonly Thread thread;

        public CefThreadScheduler(string name)
        {
            thread = new Thread(() =>
            {
                foreach (Task t in tasks.GetConsumingEnumerable())
                    TryExecuteTask(t);
            });
            thread.Name = name;
            thread.IsBackground = true;
            thread.Start();
        }

        protected override void QueueTask(Task task) { tasks.Add(task); }

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            return Thread.CurrentThread == thread && TryExecuteTask(task);
        }

        protected override IEnumerable<Task> GetScheduledTasks() { return tasks.ToArray(); }
    }

    /// <summary>A response that a resource handler gives instead of the network.</summary>
    public class ResourceHandler : IResourceHandler
    {
        public ResourceHandler(string mimeType = "text/html", Stream stream = null, bool autoDisposeStream = false, string charset = null)
        {
            MimeType = mimeType; Stream = stream; AutoDisposeStream = autoDisposeStream; Charset = charset;
            StatusCode = 200; StatusText = "OK";
        }

        public Stream Stream { get; set; }
        public string MimeType { get; set; }
        public int StatusCode { get; set; }
        public string StatusText { get; set; }
        public string Charset { get; set; }
        public bool AutoDisposeStream { get; set; }

        public static ResourceHandler FromStream(Stream stream, string mimeType = "text/html", bool autoDisposeStream = false, string charSet = null)
        {
            return new ResourceHandler(mimeType, stream, autoDisposeStream, charSet);
        }

        public static ResourceHandler FromByteArray(byte[] data, string mimeType = null, string charSet = null)
        {
            return new ResourceHandler(mimeType ?? "text/html", new MemoryStream(data), true, charSet);
        }

        /// <summary>
        /// This stub ignores autoDisposeStream and always passes true, so the file stream is
        /// disposed with the handler. CefSharp passes the argument on.
        /// </summary>
        public static ResourceHandler FromFilePath(string fileName, string mimeType = null, bool autoDisposeStream = false)
        {
            return new ResourceHandler(mimeType ?? "text/html", new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), true);
        }

        public static ResourceHandler ForErrorMessage(string html, HttpStatusCode statusCode)
        {
            ResourceHandler handler = new ResourceHandler("text/html", new MemoryStream(Encoding.UTF8.GetBytes(html)), true, "UTF-8");
            handler.StatusCode = (int)statusCode;
            handler.StatusText = statusCode.ToString();
            return handler;
        }

        public void Dispose()
        {
            if (AutoDisposeStream && Stream != null)
                Stream.Dispose();
            Stream = null;
        }
    }
}
