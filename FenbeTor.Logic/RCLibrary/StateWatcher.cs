/*
 * Holds process-wide static state for the client: session id, reader and navigation flags, API
 * base URL and a cached connectivity flag. It also polls connectivity. Constructing an instance
 * takes a first reading and starts one shared 5-second timer. Each tick re-probes and raises
 * Messenger.SendNetworkChanged only when the result differs from the previous tick. Between ticks,
 * isOnline serves the cached value and re-probes itself once that value is older than two seconds,
 * so callers can read it often without querying the system each time. Server URLs come from the
 * "ServerUrl" setting, with the built-in constants as fallback.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;

namespace FenbeTor.Logic.RCLibrary
{
    // Application-wide state: server address, brand, session and connectivity.
    // The instance (created once by the application) watches connectivity and reports changes through Messenger.SendNetworkChanged.
    public class StateWatcher
    {
        public const string PROD_SERVER_URL = "https://api.bookservice.example/api/v14/";
        public const string DEV_SERVER_URL = "https://api.bookservice-test.example/api/v14/";
        public static string API_KEY = "dalrenor-windows-desktop";

        /// <summary>
        /// A new random GUID at each process start, so every run reports a distinct session; the
        /// automatic error report sends it as sessionId.
        /// </summary>
        public static string sessionId = Guid.NewGuid().ToString();
        public static bool sessionExpired;
        public static Dictionary<string, string> logoutUserInfo;

        public static string openedBookId;
        public static string pageFromExternalUrl;
        public static string startupExternalUrl;
        public static bool isReaderPreloading;
        public static int selectedInstitutionIdx;
        public static object mainWindow;
        public static bool activityFullyLoaded;
        public static bool activationWarningGiven;

        /// <summary>
        /// lastOnline is read and written by both the timer callback and isOnline; lastOnlineCheck
        /// starts at MinValue, so the first isOnline read probes even before any instance exists.
        /// </summary>
        private static bool lastOnline;
        private static bool reportedOnline;     // the state the timer last saw (isOnline's own checks do not move it)
        private static DateTime lastOnlineCheck = DateTime.MinValue;
        /// <summary>
        /// Static so that a second StateWatcher construction reuses the running timer instead of
        /// starting another one.
        /// </summary>
        private static Timer networkTimer;

        public StateWatcher()
        {
            // Both fields are seeded from the same probe, so the first tick compares against a
            // real reading and does not report a change just because the fields began as false.
            reportedOnline = lastOnline = CheckOnline();
            lastOnlineCheck = DateTime.Now;
            // First callback after 5000 ms, then every 5000 ms; the static field keeps the timer
            // referenced so it is not collected.
            if (networkTimer == null)
                networkTimer = new Timer(OnNetworkTimer, null, 5000, 5000);
        }

        private static void OnNetworkTimer(object state)
        {
            // Compares with reportedOnline, not lastOnline, because the isOnline getter and setter
            // can move lastOnline between ticks. Example: a tick sees true, the setter then stores
            // false, and the next tick probes true; prev is true, so no change is reported.
            bool prev = reportedOnline;
            reportedOnline = lastOnline = CheckOnline();
            lastOnlineCheck = DateTime.Now;
            // Timer callbacks run on a thread-pool thread, so the handler is invoked there, not on
            // the UI thread.
            if (prev != lastOnline && Messenger.SendNetworkChanged != null)
                Messenger.SendNetworkChanged();
        }

        public static bool isOnline
        {
            get
            {
                // Example: a read at 0 s probes, a read at 1.5 s returns the cached value, and a
                // read at 2.1 s probes again.
                if ((DateTime.Now - lastOnlineCheck).TotalSeconds > 2)
                {
                    lastOnline = CheckOnline();
                    lastOnlineCheck = DateTime.Now;
                }
                return lastOnline;
            }
            set
            {
                // A value set here is served until the cached reading goes stale after two seconds
                // or the next tick overwrites it.
                lastOnline = value;
                lastOnlineCheck = DateTime.Now;
            }
        }

        private static bool CheckOnline()
        {
            try
            {
                bool bypass;
                // Only a setting that parses as true forces online; a missing or unparsable value
                // fails TryParse and falls through to the real probe.
                if (bool.TryParse(CacheHolder.Instance.GetValue("BypassWindowsConnectivity"), out bypass) && bypass)
                    return true;
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    return IsConnectedToInternetWindows();
                return NetworkInterface.GetIsNetworkAvailable();
            }
            catch (Exception)
            {
                // Any failure in the setting lookup or the COM call falls back to the framework's
                // network-availability check.
                return NetworkInterface.GetIsNetworkAvailable();
            }
        }

        // Windows Network List Manager (NETWORKLIST.INetworkListManager.IsConnectedToInternet, DispId 5), called late-bound
        private static bool IsConnectedToInternetWindows()
        {
            Type nlmType = Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"));
            object nlm = Activator.CreateInstance(nlmType);
            try
            {
                // The property is read by name at run time; the finally block releases the COM
                // object even when the call throws.
                return (bool)nlmType.InvokeMember("IsConnectedToInternet", BindingFlags.GetProperty, null, nlm, null);
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(nlm);
            }
        }

        // Base url of the API, ending with '/'. The "ServerUrl" setting wins; otherwise the production or development server.
        public static string getServerUrl(bool api14, bool dev = false)
        {
            // Example: with an empty setting, api14 false and dev false, the production constant
            // is used and its "/api/v14/" becomes "/api/v12/". A custom URL without that segment
            // is left as is by Replace. The trailing slash is added so that relative paths resolve
            // beneath the API path.
            string url = CacheHolder.Instance.GetValue("ServerUrl");
            if (string.IsNullOrEmpty(url))
                url = dev ? DEV_SERVER_URL : PROD_SERVER_URL;
            if (!api14)
                url = url.Replace("/api/v14/", "/api/v12/");
            if (!url.EndsWith("/"))
                url += "/";
            return url;
        }

        // Host (and port) of the API server, without scheme and path
        public static string getApiHostName()
        {
            // Authority includes the port only when it is not the scheme's default, e.g.
            // "host:8443" but plain "host" for https on 443.
            return new Uri(getServerUrl(true)).Authority;
        }

        // Brand strings: "app_name", "small_brand", "brand_code", "helprc", "app_folder"
        private static readonly Dictionary<string, string> brandData = new Dictionary<string, string>()
        {
            { "app_name", "DalreNor" },
            { "small_brand", "DalreNor" },
            { "brand_code", "dalrenor" },
            { "helprc", "dalrenor" },
            { "app_folder", "DalreNor" }
        };

        public static string GetBrandData(string key)
        {
            string value;
            // Unknown keys yield "" rather than null, so callers can concatenate the result
            // directly.
            return brandData.TryGetValue(key, out value) ? value : "";
        }

        // At the first poll: check that the configured proxy lets requests through; on 407 ask for proxy settings
        public static void TestProxyUrl()
        {
            try
            {
                string proxy = CacheHolder.Instance.GetValue("Proxy");
                // The setting value "none" means a direct connection and is passed to the test as
                // an empty proxy.
                if (proxy.Equals("none"))
                    proxy = "";
                bool ok = new URLRequest().TestProxyByResponse(getServerUrl(true), proxy,
                    CacheHolder.Instance.GetValue("ProxyUsername"), CacheHolder.Instance.GetValue("ProxyPassword"));
                // The dialog is requested only when the test reports failure and a UI handler is
                // registered.
                if (!ok && Messenger.BringUpNetworkDialog != null)
                    Messenger.BringUpNetworkDialog();
            }
            catch (Exception e)
            {
                // Failures here are only logged, so startup continues without a proxy check.
                LogWriter.Instance.WriteToLog("StateWatcher.TestProxyUrl: " + e.Message);
            }
        }
    }
}
