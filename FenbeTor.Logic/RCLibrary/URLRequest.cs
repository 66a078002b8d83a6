/*
 * Serves as the app's gateway to web-service calls and holds state shared by the whole process.
 * Each instance owns a URLRequest14 worker, and most instance methods forward to it. Static
 * members hold the login and validation results and cache them as JSON files in the app data
 * folder. They also test proxies, download files, attach the bearer token to requests and keep the
 * last 100 request and response lines for debug output. The static getters load those files
 * lazily, so a value assigned without calling SaveLoginData or SaveValidationData is not on disk
 * for the next start.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using System.Net;

namespace FenbeTor.Logic.RCLibrary
{
    public class URLRequest
    {
        public static string dalreNorLogin { get; set; }
        public static string dalreNorPassword { get; set; }
        public static string userForResellerAdmin { get; set; }
        /// <summary>
        /// These are backing fields. Read them through loginResult and validationResult, which load
        /// from disk when the fields are empty.
        /// </summary>
        public static RCLoginResult _loginResult;
        public static RCValidationResult _validationResult;
        public static bool app2020;

        public delegate void StopDelegate(string bookId);
        /// <summary>
        /// Static hooks shared by all instances; each stays null until something assigns it.
        /// </summary>
        public static StopDelegate SendStop;

        public delegate void DownloadProgressDelegate(int prc, string url);
        public static DownloadProgressDelegate SendDownloadProgress;

        /// <summary>
        /// The worker that carries out the requests, created once per URLRequest.
        /// </summary>
        private URLRequest14 urlRequest14;

        //249308: added reqs_resps debug output
        private static Queue<string> reqs_resps = new Queue<string>();


        /// <summary>
        /// Links the pair both ways: setting ur to this gives the worker a reference back to this
        /// instance.
        /// </summary>
        public URLRequest()
        {
            urlRequest14 = new URLRequest14();
            urlRequest14.ur = this;
        }
        public void EnableRequests() { urlRequest14.EnableRequests(); }


        /// <summary>
        /// Lazy getter. While nothing is cached, each read tries the validationdata file. If that
        /// yields nothing, it returns a fresh empty RCValidationResult without caching it, so a
        /// later load or a setter call still takes effect.
        /// </summary>
        public static RCValidationResult validationResult
        {
            get
            {
                if (_validationResult == null)
                {
                    OpenValidationData();
                    if (_validationResult == null)
                        return new RCValidationResult();
                }
                return _validationResult;
            }
            set { _validationResult = value; }
        }

        /// <summary>
        /// Same lazy pattern as validationResult. With no file or an unreadable one, every read
        /// returns a new empty RCLoginResult, whose role and module checks are all false.
        /// _loginResult stays null, so the file is tried again on the next read.
        /// </summary>
        public static RCLoginResult loginResult
        {
            get
            {
                if (_loginResult == null)
                {
                    OpenLoginData();
                    if (_loginResult == null)
                    {
                        return new RCLoginResult();
                    }
                }
                return _loginResult;
            }
            set { _loginResult = value; }
        }

        public static void ClearSavedProxy()
        {
            HttpWebRequest.Create("https://api.bookservice.example").Proxy = new WebProxy();
        }

        public bool UsernameValidation(string email, out string result)
        {
            return urlRequest14.UsernameValidation(email, out result);
        }

        public string GetToken(string email, string pwd, string refreshToken)
        {
            return urlRequest14.GetToken(email, pwd, refreshToken);
        }

        public RCLoginResult TryLogin()
        {
            return urlRequest14.TryLogin();
        }

        public void Audit(string sinfo) { urlRequest14.Audit(sinfo); }

        /// <summary>
        /// From here, instance methods forward to URLRequest14 and return its string result
        /// unchanged.
        /// </summary>
        public string GetAll() { return urlRequest14.GetAll(); }
        public string GetAllOnBookOpening(string bookId) { return urlRequest14.GetAllOnBookOpening(bookId); }
        public string GetClouds(string username = null, string pwd = null) { return urlRequest14.GetClouds(); }
        public string GetBooks(string username = null, string pwd = null) { return urlRequest14.GetBooks(); }
        public string GetUsers(string ids = null, string username = null, string pwd = null) { return urlRequest14.GetUsers(ids); }
        public string GetDeltaAll(double deltaTime, string username = null, string pwd = null) { return urlRequest14.GetDeltaAll(deltaTime); }
        public string GetServiceNotifications(string username = null, string pwd = null) { return urlRequest14.GetServiceNotifications(); }
        public string GetConfig() { return urlRequest14.GetConfig(); }

        public string AddAnnotation(RCAnnotation annotation, string username = null, string pwd = null) {return urlRequest14.AddAnnotation(annotation);}
        public string UpdateAnnotation(RCAnnotation annotation, string username = null, string pwd = null) { return urlRequest14.UpdateAnnotation(annotation); }
        public string DeleteAnnotation(RCAnnotation annotation, string username = null, string pwd = null) { return urlRequest14.DeleteAnnotation(annotation); }
        public string GetAnnotations(DateTime dateUtc, string username = null, string pwd = null) { return urlRequest14.GetAnnotations(dateUtc); }
        public string GetComments(DateTime dateUtc, string username = null, string pwd = null) { return urlRequest14.GetComments(dateUtc); }
        public string GetBookmarks(DateTime dateUtc, string username = null, string pwd = null) { return urlRequest14.GetBookmarks(dateUtc); }
        public string GetTags() { return urlRequest14.GetTags(); }
        public string GetLtiLaunchData(string bookId) { return urlRequest14.GetLtiLaunchData(bookId); }
        
        public string AddComment(Comment comment, string username = null, string pwd = null) { return urlRequest14.AddComment(comment); }
        public string UpdateComment(Comment comment, string username = null, string pwd = null) { return urlRequest14.UpdateComment(comment); }
        public string DeleteComment(Comment comment, string username = null, string pwd = null) { return urlRequest14.DeleteComment(comment); }
        public string AddStar(string subjId, string username = null, string pwd = null) { return urlRequest14.AddStar(subjId); }
        public string DeleteStar(string subjId, string username = null, string pwd = null) { return urlRequest14.DeleteStar(subjId); }

        public string GetActions() { return urlRequest14.GetActions(); }

        public string AddCloud(AddCloudRequest req, string username= null, string pwd = null) { return urlRequest14.AddCloud(req); }
        public string EditCloud(AddCloudRequest req, string cloudId, string username= null, string pwd = null)
        {
            return urlRequest14.EditCloud(req, cloudId);
        }
        public string DeleteCloud(string id, string username = null, string pwd = null) { return urlRequest14.DeleteCloud(id); }

        public string AddBook(AddBookRequest req, string username = null, string pwd = null) { return urlRequest14.AddBook(req); }
        public string EditBook(AddBookRequest req, string bookId, string username = null, string pwd = null)
        {
            return urlRequest14.EditBook(req, bookId);
        }
        public string DeleteBook(string bookId, string cloudId, string username = null, string pwd = null) { return urlRequest14.DeleteBook(bookId, cloudId); }

        public string AddBookmark(RCBookmark bm, string username = null, string pwd = null) { return urlRequest14.AddBookmark(bm); }
        public string UpdateBookmark(RCBookmark bm, string username = null, string pwd = null) { return urlRequest14.UpdateBookmark(bm); }
        public string DeleteBookmark(string id, string username = null, string pwd = null) { return urlRequest14.DeleteBookmark(id); }

        public string AddTag(RCTag t) { return urlRequest14.AddTag(t); }
        public string UpdateTag(RCTag t) { return urlRequest14.UpdateTag(t); }
        public string DeleteTag(string id) { return urlRequest14.DeleteTag(id); }
        public string RegisterUser(AddUserRequest req) { return null; }
        public string ResetPwdGen(string email) { return urlRequest14.ResetPwdGen(email); }
        public string ResetPwd(string email, string tmpPwd, string newPwd) { return urlRequest14.ResetPwd(email, tmpPwd, newPwd); }
        public string ChangePwd(string newPwd) { return urlRequest14.ChangePwd(newPwd); }

        public string UploadUserPic(string fname, string username = null, string pwd = null) { return null; }
        public string DownloadUserPic(string email, bool forceDownload = false) { return null; }

        public string UploadBook(string fname, string username = null, string pwd = null) { return urlRequest14.UploadBook(fname); }
        public string UploadFile(string fname, string fileType, string mimeType) { return urlRequest14.UploadFile(fname, fileType, mimeType); }

        public string AddReadStat(List<ReadStat> req, string username = null, string pwd = null) { return urlRequest14.AddReadStat(req); }
        public string GetReadStat(StatisticsGetRequest req, string username = null, string pwd = null) { return urlRequest14.GetReadStat(req); }

        public string GetInstitutions(string username = null, string pwd = null) { return urlRequest14.GetInstitutions(); }
        public string SearchUser(string institution, string searchKey, string searchString, string username = null, string pwd = null) { return urlRequest14.SearchUser(institution, searchKey, searchString); }
        public string SearchCloud(string institution, string searchKey, string searchString, string username = null, string pwd = null) { return urlRequest14.SearchCloud(institution, searchKey, searchString); }

        public string AddUserActivityLog(string jsonStr, string username = null, string pwd = null) { return urlRequest14.AddUserActivityLog(jsonStr, null, null); }

        /// <summary>
        /// Takes the update shape. Each AppState can be reduced to it first with the
        /// AppStateUpdateRequest(AppState) constructor.
        /// </summary>
        public string AddAppState(List<AppStateUpdateRequest> state)
        {
            return urlRequest14.AddAppState(state);
        }

        public string RequestURL(string url) { return urlRequest14.RequestURL14(url); }


        /// <summary>
        /// Treats any status other than 407 as a working proxy. This includes the NotFound that
        /// TestUrlByResponse returns when no HTTP response arrives at all. Only a 407 is written to
        /// both logs and the debug queue and reported as false.
        /// </summary>
        public bool TestProxyByResponse(string url, string _proxy, string _proxyUserName, string _proxyPassword)
        {
            HttpStatusCode res = TestUrlByResponse(url, _proxy, _proxyUserName, _proxyPassword);
            ExtendedLogger.WriteLog("URLRequest.TestProxyByResponse res = " + res.ToString());
            if (res != HttpStatusCode.ProxyAuthenticationRequired)
                return true;

            string s = "URLRequest.TestProxyByResponse failed with the result " + res.ToString() + "; " + url + "; " + _proxy;
            RecordReqResp(s); LogWriter.Instance.WriteToLog(s);
            return false;
        }

        /// <summary>
        /// Sends one GET request and reports the HTTP status. Error statuses are read from the
        /// WebException's attached response. NotFound is the fallback when there is no response or
        /// another exception occurs.
        /// </summary>
        public HttpStatusCode TestUrlByResponse(string url, string _proxy, string _proxyUserName, string _proxyPassword)
        {
            HttpStatusCode res = HttpStatusCode.NotFound;
            try
            {
                // This sets the allowed TLS versions for the whole process through
                // ServicePointManager, so every later request is affected, not only this one.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                var req = (HttpWebRequest)HttpWebRequest.Create(url);
                req.UserAgent = "Mozilla/5.0 (Windows NT 6.1) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/41.0.2228.0 Safari/537.36";
                // Redirects are not followed, so a 3xx status is reported as it is instead of the
                // final page's status.
                req.AllowAutoRedirect = false;
                AddTokenToHeaders(req, false);
                // A value of auto or auto: means no explicit proxy, so the request keeps its
                // default proxy. A null _proxy throws here and ends in the general catch, which
                // returns NotFound.
                if (_proxy.Equals("auto:") || _proxy.Equals("auto")) _proxy = "";
                if (!string.IsNullOrEmpty(_proxy))
                {
                    // A slash is appended to the given address. The true argument makes local
                    // addresses bypass the proxy.
                    var proxy = new WebProxy(_proxy + "/", true);
                    req.Proxy = proxy;
                }
                // Credentials are set on whichever proxy the request has, explicit or default, and
                // only when a name or password is given.
                if (!string.IsNullOrEmpty(_proxyUserName) || !string.IsNullOrEmpty(_proxyPassword))
                {
                    if (req.Proxy != null)
                    {
                        req.Proxy.Credentials = new NetworkCredential(_proxyUserName, _proxyPassword);
                    }
                }
                // The password is masked, so the log shows only whether one was supplied.
                ExtendedLogger.WriteLog("URLRequest.TestUrlByResponse " + url + " " + _proxy + " " + _proxyUserName + " " + (string.IsNullOrEmpty(_proxyPassword) ? "" : "****"));
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    ExtendedLogger.WriteLog("URLRequest.TestUrlByResponse " + resp.StatusCode);
                    return resp.StatusCode;
                }
            }
            catch (WebException web_ex)
            {
                ExtendedLogger.WriteLog("URLRequest.TestUrlByResponse web_ex " + web_ex.Message);
                // Protocol errors such as 407 arrive as exceptions, so their status is read from
                // the attached response.
                var resp = web_ex.Response as HttpWebResponse;
                if (resp != null)
                {
                    ExtendedLogger.WriteLog("URLRequest.TestUrlByResponse web_ex " + resp.StatusCode);
                    return resp.StatusCode;
                }
            }
            catch (Exception ex)
            {
                ExtendedLogger.WriteLog("URLRequest.TestUrlByResponse ex " + ex.Message);
            }

            ExtendedLogger.WriteLog("URLRequest.TestUrlByResponse return " + res);
            return res;
        }

        public bool IsServerStatusOk() { return urlRequest14.IsServerStatusOk(); }


        /// <summary>
        /// Returns the same text as GetDebugInfo12: the recent request and response lines.
        /// </summary>
        public static string GetDebugInfo()
        {
            return GetDebugInfo12();
        }

        /// <summary>
        /// Reads the logindata file as JSON into loginResult. A missing file leaves the current
        /// value as it is, and any read or parse failure is swallowed.
        /// </summary>
        public static void OpenLoginData()
        {
            string fname = Utility.GetAppDataDalreNorDir() + "\\logindata";
            if (!System.IO.File.Exists(fname)) return;
            try
            {
                //258528: should use FileShare.Read, otherwise FileAccessException may be raised in book-specific launchers
                FileStream fs = new FileStream(fname, FileMode.Open, FileAccess.Read, FileShare.Read);
                StreamReader reader = new StreamReader(fs);
                // This goes through the setter, so _loginResult becomes whatever the JSON yields,
                // including null for a literal null.
                loginResult = JsonConvert.DeserializeObject<RCLoginResult>(reader.ReadToEnd());
                reader.Close();
            }
            catch (Exception ex)  { }
        }

        /// <summary>
        /// Deletes only the cached file; the in-memory login result is left as it is.
        /// </summary>
        public static void ClearLoginData()  { Utility.DeleteLockedFile(Utility.GetAppDataDalreNorDir() + "\\logindata"); }

        /// <summary>
        /// Writes whatever the loginResult getter yields. With nothing cached and no file, that is
        /// a new empty RCLoginResult. FileMode.Create replaces any earlier content, and
        /// FileShare.ReadWrite lets others open the file while it is being written.
        /// </summary>
        public static void SaveLoginData()
        {
            try
            {
                if (loginResult == null) return;

                FileStream fs = new FileStream(Utility.GetAppDataDalreNorDir() + "\\logindata", FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                StreamWriter writer = new StreamWriter(fs);
                writer.Write(JsonConvert.SerializeObject(loginResult));
                writer.Close();
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Same pattern as OpenLoginData, applied to the validationdata file and validationResult.
        /// </summary>
        public static void OpenValidationData()
        {
            string fname = Utility.GetAppDataDalreNorDir() + "\\validationdata";
            if (!System.IO.File.Exists(fname)) return;
            try
            {
                //258528: should use FileShare.Read, otherwise FileAccessException may be raised in book-specific launchers
                FileStream fs = new FileStream(fname, FileMode.Open, FileAccess.Read, FileShare.Read);
                StreamReader reader = new StreamReader(fs);
                validationResult = JsonConvert.DeserializeObject<RCValidationResult>(reader.ReadToEnd());
                reader.Close();
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Same pattern as SaveLoginData, applied to validationResult and the validationdata file.
        /// </summary>
        public static void SaveValidationData()
        {
            try
            {
                if (validationResult == null) return;
                FileStream fs = new FileStream(Utility.GetAppDataDalreNorDir() + "\\validationdata", FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                StreamWriter writer = new StreamWriter(fs);
                writer.Write(JsonConvert.SerializeObject(validationResult));
                writer.Close();
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Keeps at most the 100 newest entries: the 101st enqueue drops the oldest. Null or empty
        /// strings are ignored. If the queue throws, it is replaced by an empty one and the history
        /// is lost.
        /// </summary>
        public static void RecordReqResp(string s)
        {
            try
            {
                if (string.IsNullOrEmpty(s)) return;
                reqs_resps.Enqueue(s);
                if (reqs_resps.Count() > 100) reqs_resps.Dequeue();
            }
            catch (Exception ex) { reqs_resps = new Queue<string>(); }
        }


        /// <summary>
        /// Joins the queued entries from oldest to newest, one per line.
        /// </summary>
        public static string GetDebugInfo12()
        {
            var sb = new System.Text.StringBuilder();
            foreach (string s in reqs_resps) sb.AppendLine(s);
            return sb.ToString();
        }

        /// <summary>
        /// Decides whether a failed request points at bad proxy settings, using the Proxy value
        /// cached in CacheHolder. Three cases return true: a name-resolution failure whose message
        /// contains the proxy host, a ProtocolError with status 407, and any connection failure.
        /// The first two can also open the network dialog when a handler is set. Anything else, or
        /// an exception during the check, returns false.
        /// </summary>
        public static bool ResponseHasWrongProxy(WebException we)
        {
            try
            {
                var _proxy_abs = CacheHolder.Instance.GetValue("Proxy");
                // An absolute URI is reduced to its host so it can be found in the exception
                // message; any other value is searched for as it stands.
                var _proxy_rel = Uri.IsWellFormedUriString(_proxy_abs, UriKind.Absolute) ? new System.Uri(_proxy_abs).Host : _proxy_abs;

                // A missing response gives null here, which skips the 407 check below.
                var r = ((HttpWebResponse)we.Response);
                ExtendedLogger.WriteLog("URLRequest.ResponseHasWrongProxy, message: " + we.Message + ", status: " + we.Status.ToString());
                if (we.Status == WebExceptionStatus.NameResolutionFailure && we.Message.IndexOf(_proxy_rel, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    ExtendedLogger.WriteLog("URLRequest.ResponseHasWrongProxy #1");
                    // In the name-resolution case, the dialog opens only when the cached setting
                    // is exactly auto.
                    if ((_proxy_abs.Equals("auto")) && (Messenger.BringUpNetworkDialog != null))
                    {
                        ExtendedLogger.WriteLog("URLRequest.ResponseHasWrongProxy #2");
                        Messenger.BringUpNetworkDialog();
                    }
                    return true;
                }
                if (r != null)
                {
                    ExtendedLogger.WriteLog("URLRequest.ResponseHasWrongProxy, response.StatusCode: " + r.StatusCode.ToString());
                    if (we.Status == WebExceptionStatus.ProtocolError && r.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        if (Messenger.BringUpNetworkDialog != null)
                        {
                            ExtendedLogger.WriteLog("URLRequest.ResponseHasWrongProxy #4");
                            Messenger.BringUpNetworkDialog();
                        }
                        return true;
                    }
                }
                // Any connection failure counts, whether a proxy is configured or not.
                if (we.Status == WebExceptionStatus.ConnectFailure)
                {
                    ExtendedLogger.WriteLog("URLRequest.ResponseHasWrongProxy #5");
                    return true;
                }
            }
            catch (Exception ex)
            {
                ExtendedLogger.WriteLog("URLRequest.ResponseHasWrongProxy exception: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Downloads url to destPath through MyWebClient, which adds the bearer token for service
        /// hosts and a 5-second timeout. Cached proxy credentials are applied to the client's proxy
        /// when a name or password exists. Any exception makes it return false.
        /// </summary>
        public static bool DownloadFileSimple(string url, string destPath)
        {
            try
            {
                using (var myWebClient = new MyWebClient())
                {
                    var _proxyUserName = CacheHolder.Instance.GetValue("ProxyUsername");
                    var _proxyPassword = CacheHolder.Instance.GetValue("ProxyPassword");
                    if (!string.IsNullOrEmpty(_proxyUserName) || !string.IsNullOrEmpty(_proxyPassword))
                    {
                        if (myWebClient.Proxy != null)
                        {
                            myWebClient.Proxy.Credentials = new NetworkCredential(_proxyUserName, _proxyPassword);
                        }
                    }
                    myWebClient.DownloadFile(url, destPath);
                    Utility.GrantAccess(destPath); //regardless of the fact whether it's a signed zip or not
                    return true;
                }
            }
            catch (Exception e) { }
            return false;
        }

        /// <summary>
        /// Adds or replaces an Authorization header of the form Bearer plus the cached AccessToken.
        /// This happens when the request is flagged as an API call or its host is the service
        /// domain. It does nothing when no token is cached and swallows any error.
        /// </summary>
        public static void AddTokenToHeaders(HttpWebRequest req, bool isApiRequest)
        {
            try
            {
                if (req == null || string.IsNullOrEmpty(req.Host)) return;

                // The leading dot makes the bare domain match as well. A host that only ends in
                // the same letters without a dot before them becomes one longer label and fails
                // EndsWith.
                var host = "." + req.RequestUri.Host.ToLower();     // the service's host or one of its subdomains, not any host naming it
                var isDalreNor = host.EndsWith(".bookservice.example") || host.EndsWith(".bookservice-test.example");
                if (isApiRequest || isDalreNor)
                {
                    var token = CacheHolder.Instance.GetValue("AccessToken");
                    if (string.IsNullOrEmpty(token)) return;

                    // Setting by key replaces an existing value, whereas Add would append a second
                    // value to the same header.
                    if (req.Headers.AllKeys.Contains("Authorization"))
                        req.Headers["Authorization"] = "Bearer " + token;
                    else
                        req.Headers.Add("Authorization", "Bearer " + token);
                }
            }
            catch (Exception e) { }
        }
    }


    /// <summary>
    /// A WebClient whose requests all get the bearer-token check and a 5000 ms timeout. A non-HTTP
    /// URI makes the cast to HttpWebRequest throw.
    /// </summary>
    class MyWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest w = base.GetWebRequest(uri);
            URLRequest.AddTokenToHeaders((HttpWebRequest)w, false);
            w.Timeout = 5000;
            return w;
        }
    }
}
