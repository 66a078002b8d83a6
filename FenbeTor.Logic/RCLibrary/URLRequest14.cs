/*
 * Handles the client's HTTP traffic with the sync server: sign-in and tokens, fetching library
 * data, and create, update and delete calls for books, clouds, annotations, comments, bookmarks,
 * tags, stars, statistics and passwords. Nearly every public method builds a URL from
 * StateWatcher.getServerUrl(true) and usually a JSON body, then hands both to PerformRequest.
 * PerformRequest adds the cached bearer token, waits up to five seconds, and makes up to five
 * attempts, calling GetToken before a retry when the access token is rejected. Most methods return
 * the raw response, or null when an exception escapes. The book, cloud and password commands also
 * parse the reply to write an ActivityLogMgr entry. A static disableRequests flag is raised by
 * DoLogout and lowered by EnableRequests or UsernameValidation; while it is raised, calls that use
 * or refresh a token return null, but token, validation, password-reset and status calls still go
 * through.
 */
using System;

using System.Collections.Generic;




using System.IO;

using System.IO.IsolatedStorage;


using System.Net;

using System.Net.Http;

using System.Net.Http.Headers;

using System.Net.Http.Formatting;

using System.Net.Mail;

using System.Net.NetworkInformation;


using System.Reflection;


using System.Security.Cryptography;

using System.Security.Cryptography.X509Certificates;

using System.Text;


using System.Windows;

using System.Windows.Controls;




using System.Windows.Resources;

using System.Xml;

using System.Xml.Serialization;

using System.Threading;
using System.Web;
using Newtonsoft.Json;
using System.Windows.Media.TextFormatting;

namespace FenbeTor.Logic.RCLibrary {
    /// <summary>
    /// Each instance keeps only upToVersion. The logout gate is static, so a DoLogout through one
    /// instance blocks token-bearing requests through every instance until EnableRequests or
    /// UsernameValidation clears it.
    /// </summary>
    public class URLRequest14 {

        public URLRequest ur;

        /// <summary>
        /// Set by DoLogout and cleared by EnableRequests and UsernameValidation. While it is true,
        /// PerformRequest returns null at once, but only for calls that send or refresh an access
        /// token.
        /// </summary>
        private static bool disableRequests;
        /// <summary>
        /// Protocol level sent as upToVersion in the sync queries and request bodies. The
        /// constructor raises it to "3" when URLRequest.app2020 is set.
        /// </summary>
        private string upToVersion = "2";

        public URLRequest14() {
            if (URLRequest.app2020)
                upToVersion = "3";
        }

        #region login METHODS

        /// <summary>
        /// Lowers the static gate that DoLogout raised. Cached tokens and credentials in
        /// CacheHolder are left as they are.
        /// </summary>
        public void EnableRequests() {
            disableRequests = false;
        }

        /// <summary>
        /// Asks the server whether an email may sign in; no token is involved. On success the raw
        /// reply is returned in result, parsed into URLRequest.validationResult and saved. On a
        /// server error, result carries the parsed message and false is returned.
        /// </summary>
        public bool UsernameValidation(string email, out string result) {
            // A new sign-in attempt clears the expired-session mark and lifts the logout gate, so
            // an earlier forced logout does not block requests made after this validation.
            StateWatcher.sessionExpired = false;
            // Encoding keeps special characters in the address from splitting the query string;
            // for example '+' becomes %2b and '@' becomes %40.
            email = HttpUtility.UrlEncode(email);
            disableRequests = false;
            string brandName = StateWatcher.GetBrandData("app_name");
            string url = StateWatcher.getServerUrl(true) + "username_validation?email=" + email + "&clientId=windows&clientVersion=" + Assembly.GetEntryAssembly().GetName().Version.ToString() + "&clientBrandName=" + brandName;
            // Both token flags are false, so no Authorization header is sent and no refresh is
            // attempted; that also lets the request pass the logout gate.
            string perfResult = PerformRequest(url, "", "GET", false, false);
            try {
                string errMessage;
                // Any exception while checking the reply is turned into a fixed message and false
                // instead of propagating.
                if (!ReqParser.IsResponseSuccessful(perfResult, out errMessage)) {
                    result = errMessage;
                    return false;
                }
            } catch (Exception) {
                result = "Couldn't validate user name";
                return false;
            }
            result = perfResult;
            // The result is parsed and saved only after success, so a failed validation leaves the
            // previous validationResult in place.
            URLRequest.validationResult = new ReqParser().GetValidationResult(result);
            URLRequest.SaveValidationData();
            return true;
        }

        /// <summary>
        /// Obtains a new access and refresh token pair; it returns null on success and an error
        /// text otherwise. A non-null refreshToken selects the RefreshToken grant. Otherwise a
        /// non-null email, even an empty one, selects the Password grant. PerformRequest calls this
        /// with ("", "", stored refresh token) after an access token is rejected. This method calls
        /// PerformRequest with both token flags false, so the token request never carries a bearer
        /// header and never starts another refresh.
        /// </summary>
        public string GetToken(string email, string pwd, string refreshToken) {
            try {
                Dictionary<string, string> reqTokenObj = new Dictionary<string, string> ();
                reqTokenObj.Add("clientId", "windows");
                reqTokenObj.Add("clientVersion", Assembly.GetEntryAssembly().GetName().Version.ToString());
                string brandName = StateWatcher.GetBrandData("app_name");
                reqTokenObj.Add("clientBrandName", brandName);
                if(refreshToken != null) {
                    reqTokenObj.Add("refreshToken", refreshToken);
                    reqTokenObj.Add("grantType", "RefreshToken");
                } else if(email != null) {
                    reqTokenObj.Add("email", email);
                    reqTokenObj.Add("password", pwd);
                    reqTokenObj.Add("grantType", "Password");
                }
                // The API key travels in the query string, while the grant fields travel in the
                // JSON body.
                string url = StateWatcher.getServerUrl(true) + "token?apiKey=" + StateWatcher.API_KEY;
                string response = PerformRequest(url, JsonConvert.SerializeObject(reqTokenObj, Newtonsoft.Json.Formatting.None), "POST", false, false);
                // A rejected refresh token ends the session. The current user id is kept for the
                // logout handlers, the session is marked expired, and DoLogout raises the gate.
                // ResponseHasRefreshTokenExpired returns false for null or unparsable input, so a
                // missing reply does not log the user out here.
                if (ResponseHasRefreshTokenExpired(response)) {
                    StateWatcher.logoutUserInfo = new Dictionary<string, string> {
                        { "userId", URLRequest.loginResult.GetUserId() }
                    };
                    StateWatcher.sessionExpired = true;
                    DoLogout();
                    return "Refresh token expired";
                }
                TokenResponse tr = response == null ? null : JsonConvert.DeserializeObject<TokenResponse>(response);    // null: no answer (network)
                if (tr == null) {
                    return "Unknown error";
                }
                // Errors are checked in this order: top-level error text, missing result, then
                // result.error. The last one counts only when no refresh token was given. On a
                // refresh, an error inside result is ignored and the tokens in it are stored.
                if (!string.IsNullOrEmpty(tr.error)) {
                    return tr.error;
                }
                if (tr.result == null) {
                    return "Unknown error";
                }
                if (string.IsNullOrEmpty(refreshToken) && !string.IsNullOrEmpty(tr.result.error)) {
                    return tr.result.error;
                }
                // Credentials are cached only when they are non-empty. Refresh calls pass empty
                // strings, so the stored login and password survive a token refresh.
                if (!string.IsNullOrEmpty(email))
                    CacheHolder.Instance.SetValue("DalreNorLogin", email, "Settings");
                if (!string.IsNullOrEmpty(pwd))
                    CacheHolder.Instance.SetValue("DalreNorPassword", pwd, "Settings");
                // The new pair overwrites the cached tokens. PerformRequest reads AccessToken from
                // the cache on each attempt, so the retry after a refresh sends the new value.
                CacheHolder.Instance.SetValue("AccessToken", tr.result.accessToken, "Settings");
                CacheHolder.Instance.SetValue("RefreshToken", tr.result.refreshToken, "Settings");
                // Subscribers are notified only after both tokens are stored, so they see the new
                // pair.
                if(Messenger.SendTokensUpdated != null)
                    Messenger.SendTokensUpdated();
                return null;
            } catch(Exception) {
                DoLogout();
                return "Unknown error";
            }
        }

        /// <summary>
        /// Checks a refresh token against the token endpoint without changing any state: nothing is
        /// stored, no logout happens and no event is raised. Returns true when the server accepts
        /// it and false when it rejects it or reports an error. Returns null when an exception
        /// occurs, including one from deserializing a missing reply. This lets callers tell a
        /// rejected token from a check that could not be made.
        /// </summary>
        public bool? IsRefreshTokenValid(string refreshToken) {
            try {
                Dictionary<string, string> reqTokenObj = new Dictionary<string, string>();
                reqTokenObj.Add("clientId", "windows");
                reqTokenObj.Add("clientVersion", Assembly.GetEntryAssembly().GetName().Version.ToString());
                string brandName = StateWatcher.GetBrandData("app_name");
                reqTokenObj.Add("clientBrandName", brandName);
                // With a null refreshToken no grant type is sent, and the server's reply alone
                // decides the outcome.
                if(refreshToken != null) {
                    reqTokenObj.Add("refreshToken", refreshToken);
                    reqTokenObj.Add("grantType", "RefreshToken");
                }
                string url = StateWatcher.getServerUrl(true) + "token?apiKey=" + StateWatcher.API_KEY;
                string response = PerformRequest(url, JsonConvert.SerializeObject(reqTokenObj, Newtonsoft.Json.Formatting.None), "POST", false, false);
                if (ResponseHasRefreshTokenExpired(response)) {
                    return false;
                }
                TokenResponse tr = JsonConvert.DeserializeObject<TokenResponse>(response);
                if(tr == null) {
                    return false;
                }
                if(!string.IsNullOrEmpty(tr.error)) {
                    return false;
                }
                if(tr.result == null) {
                    return false;
                }
                // As in GetToken, result.error counts only when no refresh token was supplied.
                if(string.IsNullOrEmpty(refreshToken) && !string.IsNullOrEmpty(tr.result.error)) {
                    return false;
                }
                return true;
            } catch(Exception) {
                return null;
            }
        }

        /// <summary>
        /// Registers this device with the server using the cached bearer token, so it belongs after
        /// GetToken has stored one. Element 0 of Utility.GetDeviceId is sent as the device id and
        /// element 1 as its source. The parsed reply becomes URLRequest.loginResult and is saved.
        /// Any exception yields an RCLoginResult whose error is the exception message, so callers
        /// get an object in both paths.
        /// </summary>
        public RCLoginResult TryLogin() {
            try {
                Dictionary<string, string> obj = new Dictionary<string, string> ();
                string[] deviceIdData = Utility.GetDeviceId();
                obj.Add("deviceId", deviceIdData[0]);
                obj.Add("deviceIdSource", deviceIdData[1]);
                obj.Add("osName", "Windows");
                obj.Add("osVersion", Utility.GetOSFriendlyName());
                obj.Add("appVersion", Assembly.GetEntryAssembly().GetName().Version.ToString());
                string url = StateWatcher.getServerUrl(true) + "login";
                // Default flags mean the bearer token is sent and the call is blocked while the
                // logout gate is up.
                string resp = PerformRequest(url, new ReqParser().DictionaryToJsonString(obj), "POST");
                URLRequest.loginResult = new ReqParser().GetLoginResult(resp);
                URLRequest.SaveLoginData();
                return URLRequest.loginResult;
            } catch (Exception ex) {
                LogWriter.Instance.WriteToLog("Login exception: " + ex.Message);
                return new RCLoginResult() { error = ex.Message };
            }
        }

        #endregion // #region login methods

        #region lit methods

        /// <summary>
        /// Requests clouds, books, users, annotations, bookmarks, comments, tags and, optionally,
        /// app states in one POST to get/all. Annotations and comments are ordered by most recent
        /// update first. Returns the raw reply, or null when an exception escapes.
        /// </summary>
        public string GetAll() {
            try {
                string obj = "{ \"upToVersion\": \"2\",\r\n" +
                                       "                                        \"cloudOpts\": { \"get\": true },\r\n" +
                                       "                                        \"bookOpts\": { \"get\": true },\r\n" +
                                       "                                        \"userOpts\": { \"get\": true },                                        \r\n" +
                                       "                                       \"annotationOpts\": { \"get\": true, \"order\": \"-updated\" },\r\n" +
                                       "                                       \"bookmarkOpts\": { \"get\": true },\r\n" +
                                       "                                       \"commentOpts\": { \"get\": true, \"order\": \"-updated\"},\r\n" +
                                       "                                        app_state_opts                                       \r\n" +
                                       "                                       \"tagOpts\": { \"get\": true }}";
                // The placeholder is replaced by a fragment that carries its own trailing comma,
                // so the JSON stays valid whether the fragment is inserted or the placeholder is
                // removed. App states are requested only when they are enabled and their sync is
                // not disabled.
                obj = obj.Replace("app_state_opts", AppStateMgr.enableAppStates && !AppStateMgr.Instance.IsDisableSync() ? "\"appStateOpts\": { \"get\": true }," : "");
                // The only '2' in this template is the upToVersion value, so this replacement sets
                // the protocol level; for example "2" becomes "3" when app2020 is set.
                obj = obj.Replace("2", upToVersion);
                return PerformRequest(String.Format(StateWatcher.getServerUrl(true) + "get/all"), obj, "POST");
            } catch(Exception ex) {
                // Failures are logged only while online.
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception in GetAll: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Lists clouds. When URLRequest.userForResellerAdmin is set, that user's email is appended
        /// unencoded. The URL ends in '?' so each optional parameter can be added with '&amp;',
        /// giving list/cloud?&amp;userEmail=... . If an exception escapes PerformRequest, such as
        /// from WebRequest.Create rejecting a malformed URL outside its try block, SwitchProxyAuto
        /// is called before null is returned.
        /// </summary>
        public string GetClouds() {
            try {
                string url = StateWatcher.getServerUrl(true) + "list/cloud?";
                if (!string.IsNullOrEmpty(URLRequest.userForResellerAdmin))
                    url += "&userEmail=" + URLRequest.userForResellerAdmin;
                return PerformRequest(url, "", "GET");
            } catch(Exception ex) {
                CacheHolder.Instance.SwitchProxyAuto();
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Get clouds exception: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Same pattern as GetClouds, for the book list.
        /// </summary>
        public string GetBooks() {
            try {
                string url = StateWatcher.getServerUrl(true) + "list/book?";
                if (!string.IsNullOrEmpty(URLRequest.userForResellerAdmin))
                    url += "&userEmail=" + URLRequest.userForResellerAdmin;
                return PerformRequest(url, "", "GET");
            } catch(Exception ex) {
                CacheHolder.Instance.SwitchProxyAuto();
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Get books exception: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// ids, when given, is appended to the query as is, after the optional reseller user.
        /// </summary>
        public string GetUsers(string ids = null) {
            try {
                string url = StateWatcher.getServerUrl(true) + "list/user?";
                if (!string.IsNullOrEmpty(URLRequest.userForResellerAdmin))
                    url += "&userEmail=" + URLRequest.userForResellerAdmin;
                if (!string.IsNullOrEmpty(ids))
                    url += "&ids=" + ids;
                return PerformRequest(url, "", "GET");
            } catch(Exception ex) {
                CacheHolder.Instance.SwitchProxyAuto();
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Get users exception: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// This base URL has no '?', so the reseller parameter is added as "?&amp;userEmail=".
        /// </summary>
        public string GetActions() {
            try {
                string url = StateWatcher.getServerUrl(true) + "my_actions";
                if (!string.IsNullOrEmpty(URLRequest.userForResellerAdmin))
                    url += "?&userEmail=" + URLRequest.userForResellerAdmin;
                return PerformRequest(url, "", "GET");
            } catch(Exception ex) {
                CacheHolder.Instance.SwitchProxyAuto();
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Get actions exception: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Fetches delta/all with deltaTime sent as millisec; the cast truncates rather than
        /// rounds, so 1234.9 is sent as millisec=1234.
        /// </summary>
        public string GetDeltaAll(double deltaTime) {
            try {
                string url = StateWatcher.getServerUrl(true) + "delta/all?&upToVersion=" + upToVersion + "&millisec=" + ((long)deltaTime).ToString();
                if (!string.IsNullOrEmpty(URLRequest.userForResellerAdmin))
                    url += "&userEmail=" + URLRequest.userForResellerAdmin;
                return PerformRequest(url, "", "GET");
            } catch(Exception ex) {
                CacheHolder.Instance.SwitchProxyAuto();
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Get delta all exception: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns one page of at most 50 annotations, most recently updated first, limited to
        /// those updated strictly before dateUtc. '%20&lt;' encodes the space in the filter key
        /// "updated &lt;". Passing the oldest updated time of one page fetches the next older page.
        /// Unlike the list calls, this does not call SwitchProxyAuto on an escaped exception.
        /// </summary>
        public string GetAnnotations(DateTime dateUtc) {
            try {
                string dateStr = Utility.DateToServerStr(dateUtc);
                string url = StateWatcher.getServerUrl(true) + "list/annotation?&upToVersion=" + upToVersion + "&order=-updated&limit=50&filterKey=updated%20<&filterValue=" + dateStr;
                if (!string.IsNullOrEmpty(URLRequest.userForResellerAdmin))
                    url += "&userEmail=" + URLRequest.userForResellerAdmin;
                return PerformRequest(url, "", "GET");
            } catch(Exception ex) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception while getting annotations: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Same paging as GetAnnotations, for comments. The date is inserted through the {0}
        /// placeholder, and no reseller user is appended.
        /// </summary>
        public string GetComments(DateTime dateUtc) {
            try {
                string dateStr = Utility.DateToServerStr(dateUtc);
                return PerformRequest(String.Format(StateWatcher.getServerUrl(true) + "list/comment?order=-updated&limit=50&filterKey=updated%20<&filterValue={0}&upToVersion=" + upToVersion, dateStr), "", "GET");
            } catch(Exception ex) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception while getting comments: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Same paging as GetComments, for bookmarks.
        /// </summary>
        public string GetBookmarks(DateTime dateUtc) {
            try {
                string dateStr = Utility.DateToServerStr(dateUtc);
                return PerformRequest(String.Format(StateWatcher.getServerUrl(true) + "list/bookmark?order=-updated&limit=50&filterKey=updated%20<&filterValue={0}&upToVersion=" + upToVersion, dateStr), "", "GET");
            } catch(Exception ex) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception while getting bookmarks: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Fetches all tags at the current protocol level, without paging or a reseller user.
        /// </summary>
        public string GetTags() {
            try {
                return PerformRequest(StateWatcher.getServerUrl(true) + "list/tag?upToVersion=" + upToVersion, "", "GET");
            } catch(Exception ex) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception while getting tags: " + ex.Message);
            }
            return null;
        }

        // {  bookOpts : { get: true, id: 123 }, ... }
        public string GetAllOnBookOpening(string bookId) {
            // Fetches annotations, bookmarks, comments, tags and, optionally, app states for a
            // single book through get/all, using the same template approach as GetAll.
            try {
                string obj = "{ \"upToVersion\": \"2\",\r\n" +
                                       "                                       \"filterBookIds\": [\"book_id\"],\r\n" +
                                       "                                       \"annotationOpts\": { \"get\": true },\r\n" +
                                       "                                       \"bookmarkOpts\": { \"get\": true },\r\n" +
                                       "                                       \"commentOpts\": { \"get\": true },\r\n" +
                                       "                                       app_state_opts\r\n" +
                                       "                                       \"tagOpts\": { \"get\": true }}";
                obj = obj.Replace("app_state_opts", AppStateMgr.enableAppStates && !AppStateMgr.Instance.IsDisableSync() ? "\"appStateOpts\": { \"get\": true }," : "");
                // book_id is replaced after the version, so digits '2' inside the book id are not
                // rewritten. The id is inserted into the JSON as given.
                obj = obj.Replace("2", upToVersion).Replace("book_id", bookId);
                return PerformRequest(String.Format(StateWatcher.getServerUrl(true) + "get/all"), obj, "POST");
            } catch(Exception ex) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception in GetAllOnBookOpening: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Gets LTI launch data for one book; the id is placed in the query as given.
        /// </summary>
        public string GetLtiLaunchData(string bookId) {
            try {
                return PerformRequest(String.Format(StateWatcher.getServerUrl(true) + "lti_launch_data?bookId={0}", bookId), "", "GET");
            } catch(Exception ex) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception while getting lti data: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Fetches configuration, with the same reseller parameter and proxy switch on failure as
        /// the list calls.
        /// </summary>
        public string GetConfig() {
            try {
                string url = StateWatcher.getServerUrl(true) + "config?";
                if (!string.IsNullOrEmpty(URLRequest.userForResellerAdmin))
                    url += "&userEmail=" + URLRequest.userForResellerAdmin;
                return PerformRequest(url, "", "GET");
            } catch(Exception ex) {
                CacheHolder.Instance.SwitchProxyAuto();
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Get config exception: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Posts sinfo as the body and discards the reply. Failures are logged whether or not the
        /// client is online.
        /// </summary>
        public void Audit(string sinfo) {
            try {
                string url = StateWatcher.getServerUrl(true) + "audit";
                PerformRequest(url, sinfo, "POST");
            } catch(Exception ex) {
                LogWriter.Instance.WriteToLog("Audit exception: " + ex.Message);
            }
        }

        #endregion // #region lit methods

        #region Comand methods

        /// <summary>
        /// Posts jsonStr unchanged to user_activity with the bearer token and returns the raw
        /// reply, or null.
        /// </summary>
        public string AddUserActivityLog(string jsonStr, string username = null, string pwd = null) {
            try {
                return PerformRequest(StateWatcher.getServerUrl(true) + "user_activity", jsonStr, "POST");
            } catch(Exception exp) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception while adding user activitylog: " + exp.Message);
            }
            return null;
        }

        /// <summary>
        /// Serializes the app-state updates and sends them with PUT.
        /// </summary>
        public string AddAppState(List<AppStateUpdateRequest> state) {
            try {
                string jsonStr = new ReqParser().ObjectToJsonString(state);
                // Client time in whole milliseconds since the Unix epoch; fractions are truncated
                // by the cast.
                long currentDateMs = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                return PerformRequest(StateWatcher.getServerUrl(true) + "update/app_state?currentDateMs=" + currentDateMs.ToString(), jsonStr, "PUT");
            } catch(Exception exp) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception while adding user app state: " + exp.Message);
            }
            return null;
        }

        /// <summary>
        /// Polls service notifications for Windows and the running app version. Like the list
        /// calls, it calls SwitchProxyAuto when an exception escapes.
        /// </summary>
        public string GetServiceNotifications() {
            try {
                string url = StateWatcher.getServerUrl(true) + "service_notifications?osName=Windows&appVersion=" + Assembly.GetEntryAssembly().GetName().Version.ToString();
                string result = PerformRequest(url, "", "GET");
                return result;
            } catch (Exception ex) {
                CacheHolder.Instance.SwitchProxyAuto();
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception in GetServiceNotifications: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Adds a book through add/book. When bookbytesUploadId is set, it sends the same body to
        /// update/book/wc instead. The reseller user is appended in both cases, and one BookAdd
        /// activity entry is written for each reply received.
        /// </summary>
        public string AddBook(AddBookRequest req) {
            try {
                string url = StateWatcher.getServerUrl(true) + "add/book?";
                if (!string.IsNullOrEmpty(req.bookbytesUploadId))
                    url = StateWatcher.getServerUrl(true) + "update/book/wc?";
                if (!string.IsNullOrEmpty(URLRequest.userForResellerAdmin))
                    url += "&userEmail=" + URLRequest.userForResellerAdmin;
                string result = PerformRequest(url, new ReqParser().AddBookReqToStr(req), "POST");

                string errMessage;
                // The id is extracted and converted before success is known. On failure it is
                // cleared and the error message is logged instead; on success the converted id
                // goes into the activity entry.
                string id = Utility.UUIDToMongoId(Utility.GetIdFromResponse(result));
                string status = "Success";
                Dictionary<string, object> activity = new Dictionary<string, object>{
                    { "Clouds", CloudsHolder.Instance.GetCloudsInfo(req.cloudIds) },
                    { "Title", req.title }
                };
                if(!ReqParser.IsResponceOk(result, out errMessage)) {
                    id = "";
                    activity["err"] = errMessage;
                    status = "Failure";
                } else {
                    activity["ID"] = id;
                }
                ActivityLogMgr.Instance.AddActivity("BookAdd", activity, status);
                return result;
            } catch(Exception ex) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception while adding book: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Updates book metadata with PUT. The activity entry also carries the ISBN taken from the
        /// local CloudsHolder data.
        /// </summary>
        public string EditBook(AddBookRequest req, string bookId) {
            try {
                string url = StateWatcher.getServerUrl(true) + "update/book/wc?bookId=" + bookId;
                if (!string.IsNullOrEmpty(URLRequest.userForResellerAdmin))
                    url += "&userEmail=" + URLRequest.userForResellerAdmin;
                string result = PerformRequest(url, new ReqParser().AddBookReqToStr(req), "PUT");
                Dictionary<string, object> activity = new Dictionary<string, object>{
                    { "Title", req.title},
                    { "Clouds", CloudsHolder.Instance.GetCloudsInfo(req.cloudIds)},
                    { "ISBN", CloudsHolder.Instance.GetBookIsbn(bookId)}
                };

                string errMessage;
                string status = "Success";
                if(!ReqParser.IsResponceOk(result, out errMessage)) {
                    activity["err"] = errMessage;
                    status = "Failure";
                }
                ActivityLogMgr.Instance.AddActivity("BookUpdate", activity, status);
                return result;
            } catch(Exception ex) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception while updating book: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Deletes a book from one cloud. The title and ISBN for the activity entry are looked up
        /// in CloudsHolder after the request returns.
        /// </summary>
        public string DeleteBook(string bookId, string cloudId) {
            try {
                string url = StateWatcher.getServerUrl(true) + "delete/book?bookId=" + bookId + "&cloudId=" + cloudId;
                if (!string.IsNullOrEmpty(URLRequest.userForResellerAdmin))
                    url += "&userEmail=" + URLRequest.userForResellerAdmin;
                string result = PerformRequest(url, "", "DELETE");
                Dictionary<string, object> activity = new Dictionary<string, object>{
                    { "Clouds", cloudId },
                    { "Title", CloudsHolder.Instance.GetBookTitle(bookId)},
                    { "ID", bookId },
                    { "ISBN", CloudsHolder.Instance.GetBookIsbn(bookId)}
                };
                string errMessage;
                string status = "Success";
                if(!ReqParser.IsResponceOk(result, out errMessage)) {
                    activity["err"] = errMessage;
                    status = "Failure";
                }
                ActivityLogMgr.Instance.AddActivity("BookDelete", activity, status);
                return result;
            } catch(Exception ex) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception while deleting book: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// The body comes from the annotation itself, and the reply is returned unparsed.
        /// </summary>
        public string AddAnnotation(RCAnnotation annotation) {
            try {
                string objStr = annotation.GetRequestAddJsonString();
                return PerformRequest(StateWatcher.getServerUrl(true) + "add/annotation", objStr, "POST");
            } catch(Exception ex) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception while adding annotation: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// The id goes into the query as stored, whereas DeleteAnnotation converts it with
        /// UUIDToMongoId first.
        /// </summary>
        public string UpdateAnnotation(RCAnnotation annotation) {
            try {
                string objStr = annotation.GetRequestUpdateJsonString();
                return PerformRequest(StateWatcher.getServerUrl(true) + "update/annotation?id=" + annotation.id, objStr, "PUT");
            } catch(Exception ex) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception while updating annotation: " + ex.Message);
            }
            return null;
        }

        public string DeleteAnnotation(RCAnnotation annotation) {
            try {
                return PerformRequest(StateWatcher.getServerUrl(true) + "delete/annotation?id=" + Utility.UUIDToMongoId(annotation.id), "", "DELETE");
            } catch(Exception ex) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception while deleting annotation: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Builds the comment body key by key, so optional keys can be left out.
        /// </summary>
        public string AddComment(Comment comment) {
            try {
                Dictionary<string, object> obj = new Dictionary<string, object>();
                obj["subjectId"] = comment.subjectId;
                obj["subjectType"] = comment.subjectType;
                obj["text"] = comment.text;
                obj["visibleInClouds"] = comment.visibleInClouds;
                // An id is sent only when it is non-empty and contains no hyphen; ids with a
                // hyphen are left out of the body.
                if(!string.IsNullOrEmpty(comment.id) && comment.id.IndexOf('-') < 0)
                    obj["id"] = comment.id;
                // Client timestamps are sent only when present, so an empty value omits the key
                // instead of sending an empty string.
                if (!string.IsNullOrEmpty(comment.clientCreated))
                    obj["clientCreated"] = comment.clientCreated;
                if(!string.IsNullOrEmpty(comment.clientUpdated))
                    obj["clientUpdated"] = comment.clientUpdated;
                string objStr = JsonConvert.SerializeObject(obj);
                return PerformRequest(StateWatcher.getServerUrl(true) + "add/comment", objStr, "POST");
            } catch(Exception ex) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception while adding comment: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Only the text, the cloud visibility and the optional client update time are sent; the
        /// subject fields are not.
        /// </summary>
        public string UpdateComment(Comment comment) {
            try {
                Dictionary<string, object> obj = new Dictionary<string, object>();
                obj["text"] = comment.text;
                obj["visibleInClouds"] = comment.visibleInClouds;
                if (!string.IsNullOrEmpty(comment.clientUpdated))
                    obj["clientUpdated"] = comment.clientUpdated;
                string objStr = JsonConvert.SerializeObject(obj);
                return PerformRequest(StateWatcher.getServerUrl(true) + "update/comment?id=" + comment.id, objStr, "PUT");
            } catch(Exception ex) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception while updating comment: " + ex.Message);
            }
            return null;
        }

        public string DeleteComment(Comment comment) {
            try {
                return PerformRequest(StateWatcher.getServerUrl(true) + "delete/comment?id=" + comment.id, "", "DELETE");
            } catch(Exception ex) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception while deleting comment: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Adds a cloud. Like AddBook, the id is read from the reply and logged only on success,
        /// with one CloudAdd entry per reply.
        /// </summary>
        public string AddCloud(AddCloudRequest req) {
            try {
                string url = StateWatcher.getServerUrl(true) + "add/cloud?";
                if (!string.IsNullOrEmpty(URLRequest.userForResellerAdmin))
                    url += "&userEmail=" + URLRequest.userForResellerAdmin;
                string result = PerformRequest(url, new ReqParser().AddCloudReqToStr(req), "POST");

                Dictionary<string, object> activity = new Dictionary<string, object>{
                    { "Name", req.name},
                };
                string errMessage;
                string id = Utility.UUIDToMongoId(Utility.GetIdFromResponse(result));
                string status = "Success";
                if(!ReqParser.IsResponceOk(result, out errMessage)) {
                    status = "Failure";
                    id = "";
                    activity["err"] = errMessage;
                } else {
                    activity["ID"] = id;
                }
                ActivityLogMgr.Instance.AddActivity("CloudAdd", activity, status);
                return result;
            } catch(Exception ex) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception while adding cloud: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Updates a cloud with PUT. The activity entry carries the given cloud id and the new
        /// name.
        /// </summary>
        public string EditCloud(AddCloudRequest req, string cloudId) {
            try {
                string url = StateWatcher.getServerUrl(true) + "update/cloud?cloudId=" + cloudId;
                if (!string.IsNullOrEmpty(URLRequest.userForResellerAdmin))
                    url += "&userEmail=" + URLRequest.userForResellerAdmin;
                string result = PerformRequest(url, new ReqParser().AddCloudReqToStr(req), "PUT");

                Dictionary<string, object> activity = new Dictionary<string, object>{
                    { "Name", req.name},
                    { "ID", cloudId}
                };
                string errMessage;
                string status = "Success";
                if(!ReqParser.IsResponceOk(result, out errMessage)) {
                    status = "Failure";
                    activity["err"] = errMessage;
                }
                ActivityLogMgr.Instance.AddActivity("CloudUpdate", activity, status);
                return result;
            } catch(Exception ex) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception while editing cloud: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Deletes a cloud. Its name for the activity entry is looked up in CloudsHolder after the
        /// request returns.
        /// </summary>
        public string DeleteCloud(string id) {
            try {
                string url = StateWatcher.getServerUrl(true) + "delete/cloud?cloudId=" + id;
                if (!string.IsNullOrEmpty(URLRequest.userForResellerAdmin))
                    url += "&userEmail=" + URLRequest.userForResellerAdmin;
                string result = PerformRequest(url, "", "DELETE");
                Dictionary<string, object> activity = new Dictionary<string, object>{
                    { "ID", id},
                    { "Name", CloudsHolder.Instance.GetCloudNameById(id)}
                };
                string errMessage;
                string status = "Success";
                if(!ReqParser.IsResponceOk(result, out errMessage)) {
                    status = "Failure";
                    activity["err"] = errMessage;
                }
                ActivityLogMgr.Instance.AddActivity("CloudDelete", activity, status);
                return result;
            } catch(Exception ex) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception while deleting cloud: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Anonymous-object property names become the JSON keys. The page number comes from
        /// getPageNumStart0.
        /// </summary>
        public string AddBookmark(RCBookmark bm) {
            try {
                string objStr = JsonConvert.SerializeObject(new { id = bm.id,
                                                                        bookId = bm.bookId,
                                                                        location = bm.location,
                                                                        text = bm.text,
                                                                        pageNum = bm.getPageNumStart0(),
                                                                        cloudIds = bm.cloudIds,
                                                                        version = bm.version,
                                                                        clientCreated = bm.clientCreated,
                                                                        clientUpdated = bm.clientUpdated
                });
                return PerformRequest(StateWatcher.getServerUrl(true) + "add/bookmark", objStr, "POST");
            } catch(Exception ex) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception while adding bookmark: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Only the text, the cloud membership and the client update time are sent, with the id in
        /// the query.
        /// </summary>
        public string UpdateBookmark(RCBookmark bm) {
            try {
                string objStr = JsonConvert.SerializeObject(new {
                    text = bm.text,
                    cloudIds = bm.cloudIds,
                    clientUpdated = bm.clientUpdated
                });
                return PerformRequest(StateWatcher.getServerUrl(true) + "update/bookmark?id=" + bm.id, objStr, "PUT");
            } catch(Exception ex) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception while updating bookmark: " + ex.Message);
            }
            return null;
        }

        public string DeleteBookmark(string id) {
            try {
                return PerformRequest(StateWatcher.getServerUrl(true) + "delete/bookmark?id=" + id, "", "DELETE");
            } catch(Exception ex) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception while deleting bookmark: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Creates a tag from its type, version, name and book ids.
        /// </summary>
        public string AddTag(RCTag t) {
            try {
                string objStr = JsonConvert.SerializeObject(new { type = t.type,
                                                                        version = t.version,
                                                                        name = t.name,
                                                                        bookIds = t.bookIds
                });
                return PerformRequest(StateWatcher.getServerUrl(true) + "add/tag", objStr, "POST");
            } catch(Exception ex) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception while adding tag: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Same body as AddTag; the tag id travels only in the query.
        /// </summary>
        public string UpdateTag(RCTag t) {
            try {
                string objStr = JsonConvert.SerializeObject(new { type = t.type,
                                                                        version = t.version,
                                                                        name = t.name,
                                                                        bookIds = t.bookIds
                });
                return PerformRequest(StateWatcher.getServerUrl(true) + "update/tag?id=" + t.id, objStr, "PUT");
            } catch(Exception ex) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception while updating tag: " + ex.Message);
            }
            return null;
        }

        public string DeleteTag(string id) {
            try {
                return PerformRequest(StateWatcher.getServerUrl(true) + "delete/tag?id=" + id, "", "DELETE");
            } catch(Exception ex) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception while deleting tag: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Stars a subject by id, sent in a JSON body.
        /// </summary>
        public string AddStar(string subjId) {
            try {
                string objStr = JsonConvert.SerializeObject(new { subjectId = subjId });
                return PerformRequest(StateWatcher.getServerUrl(true) + "add/star", objStr, "POST");
            } catch(Exception ex) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception while adding star: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Removes a star; the subject id goes into the query as given.
        /// </summary>
        public string DeleteStar(string subjId) {
            try {
                return PerformRequest(StateWatcher.getServerUrl(true) + "delete/star?subjectId=" + subjId, "", "DELETE");
            } catch(Exception ex) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception while deleting star: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Starts a password reset for an email. It is sent without a token, so it passes the
        /// logout gate. Placeholder {0} is the encoded email and {1} is the API key.
        /// </summary>
        public string ResetPwdGen(string email) {
            try {
                email = HttpUtility.UrlEncode(email);
                return PerformRequest(String.Format(StateWatcher.getServerUrl(true) + "resetpasswordgen?apiKey={1}&email={0}", email, StateWatcher.API_KEY), "", "GET", false, false);
            } catch(Exception ex) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception in URLRequest14.resetPwdGen: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Completes a reset with POST and an empty body, without a token. {0} is the URL-encoded
        /// email, {1} the temporary password as given, {2} the new password escaped with
        /// Uri.EscapeDataString, and {3} the API key.
        /// </summary>
        public string ResetPwd(string email, string tmpPwd, string newPwd) {
            try {
                email = HttpUtility.UrlEncode(email);
                return PerformRequest(String.Format(StateWatcher.getServerUrl(true) + "resetpassword?apiKey={3}&email={0}&tmpPwd={1}&newPwd={2}",
                    email, tmpPwd, Uri.EscapeDataString(newPwd), StateWatcher.API_KEY), "", "POST", false, false);
            } catch(Exception ex) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception in URLRequest14.resetPwd: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Sets a new password for the signed-in user or, when a reseller user is set, for that
        /// user. The JSON body is built by concatenation with newPwd percent-escaped, so "a b" is
        /// sent as "a%20b". The activity entry carries only Success or Failure.
        /// </summary>
        public string ChangePwd(string newPwd) {
            try {
                string url = StateWatcher.getServerUrl(true) + "setpassword?";
                string email = URLRequest.dalreNorLogin;
                if (!string.IsNullOrEmpty(URLRequest.userForResellerAdmin)) {
                    url += "&userEmail=" + URLRequest.userForResellerAdmin;
                    email = URLRequest.userForResellerAdmin;
                }
                string obj = "{\"email\":\"" + email + "\", \"newPassword\":\"" + Uri.EscapeDataString(newPwd) + "\"}"; 
                string result = PerformRequest(url, obj, "POST"); 
                string errMessage;
                string status = "Success";
                if(!ReqParser.IsResponceOk(result, out errMessage)) {
                    status = "Failure";
                }
                ActivityLogMgr.Instance.AddActivity("PasswordChange", "", status);
                return result;
            } catch(Exception ex) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception while changing password: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Uploads a book file. GetToken first refreshes the tokens from the cached refresh token;
        /// its result is not checked.
        /// </summary>
        public string UploadBook(string fname) {
            GetToken("", "", CacheHolder.Instance.GetValue("RefreshToken"));
            string url = StateWatcher.getServerUrl(true) + "uploadFile";
            // Proxy setting: "none" and "auto:" mean no proxy, "auto" is resolved by
            // Utility.GetProxy for this URL, and any other value is used as given.
            string proxy = CacheHolder.Instance.GetValue("Proxy");
            if(proxy.CompareTo("none") == 0 || proxy.CompareTo("auto:") == 0)
                proxy = "";
            else if(proxy.CompareTo("auto") == 0)
                proxy = Utility.GetProxy(proxy, url);
            string proxyUser = CacheHolder.Instance.GetValue("ProxyUsername");
            string proxyPwd = CacheHolder.Instance.GetValue("ProxyPassword");

            HttpWebRequest httpWReq = (HttpWebRequest)WebRequest.Create(url);
            DetectProxyForRequest(httpWReq);
            // If the default proxy of a request to the same URL is a WebProxy with an address,
            // that address overrides the setting.
            if (httpWReq.Proxy is WebProxy && (httpWReq.Proxy as WebProxy).Address != null) {
                proxy = (httpWReq.Proxy as WebProxy).Address.AbsoluteUri;
            }
            URLRequest.AddTokenToHeaders(httpWReq, true);

            // The type is "book_" plus the extension without its dot, so novel.epub gives
            // book_epub. fname must have an extension: an empty one makes Substring(1) throw
            // ArgumentOutOfRangeException, which reaches the caller.
            return new FileUploader().UploadFile(fname, "book_" + Path.GetExtension(fname).Substring(1), proxy, proxyUser, proxyPwd, url, true);
        }

        /// <summary>
        /// Same token refresh and proxy resolution as UploadBook, but checked against the server
        /// base URL. The upload is handed to FileUploader2 with the caller's file type and MIME
        /// type.
        /// </summary>
        public string UploadFile(string fpath, string fileType, string mimeType) {
            GetToken("", "", CacheHolder.Instance.GetValue("RefreshToken"));
            string proxy = CacheHolder.Instance.GetValue("Proxy");
            if(proxy.CompareTo("none") == 0 || proxy.CompareTo("auto:") == 0)
                proxy = "";
            else if(proxy.CompareTo("auto") == 0)
                proxy = Utility.GetProxy(proxy, StateWatcher.getServerUrl(true));
            string proxyUser = CacheHolder.Instance.GetValue("ProxyUsername");
            string proxyPwd = CacheHolder.Instance.GetValue("ProxyPassword");

            HttpWebRequest httpWReq = (HttpWebRequest)WebRequest.Create(StateWatcher.getServerUrl(true));
            DetectProxyForRequest(httpWReq);
            if (httpWReq.Proxy is WebProxy && (httpWReq.Proxy as WebProxy).Address != null) {
                proxy = (httpWReq.Proxy as WebProxy).Address.AbsoluteUri;
            }
            URLRequest.AddTokenToHeaders(httpWReq, true);

            return new FileUploader2().UploadFile(fpath, fileType, mimeType, proxy, proxyUser, proxyPwd);
        }

		/// <summary>
		/// Posts reading statistics serialized by ReqParser and returns the raw reply.
		/// </summary>
		public string AddReadStat(List<ReadStat> req) {
			try {
				return PerformRequest(StateWatcher.getServerUrl(true) + "add/statistics", new ReqParser().AddReadStatToStr(req), "POST");
			} catch(Exception ex) {
				if (StateWatcher.isOnline)
					LogWriter.Instance.WriteToLog("Exception while adding statistics: " + ex.Message);
			}
			return null;
		}

		/// <summary>
		/// Queries reading statistics with a POST body built by ReqParser.
		/// </summary>
		public string GetReadStat(StatisticsGetRequest req) {
			try {
				return PerformRequest(StateWatcher.getServerUrl(true) + "get/statistics", new ReqParser().GetReadStatToStr(req), "POST");
			} catch(Exception ex) {
				if (StateWatcher.isOnline)
					LogWriter.Instance.WriteToLog("Exception while getting statistics: " + ex.Message);
			}
			return null;
		}

        /// <summary>
        /// Lists institutions with the bearer token.
        /// </summary>
        public string GetInstitutions() {
            try {
                return PerformRequest(StateWatcher.getServerUrl(true) + "list/institution", "", "GET");
            }
            catch (Exception ex) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception while getting institutions: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// The institution, key and search text go into the query as given, without encoding.
        /// </summary>
        public string SearchUser(string institution, string searchKey, string searchString) {
            try {
                return PerformRequest(StateWatcher.getServerUrl(true) + "search/user?institution=" + institution +
                    "&searchKey="+searchKey+"&searchString="+searchString, "", "GET");
            }
            catch (Exception ex) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception while searching user: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Same query shape as SearchUser, on the cloud search endpoint.
        /// </summary>
        public string SearchCloud(string institution, string searchKey, string searchString) {
            try {
                return PerformRequest(StateWatcher.getServerUrl(true) + "search/cloud?institution=" + institution +
                    "&searchKey=" + searchKey + "&searchString=" + searchString, "", "GET");
            }
            catch (Exception ex) {
                if (StateWatcher.isOnline)
                    LogWriter.Instance.WriteToLog("Exception in SearchCloud: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// True when the status endpoint answers with a non-empty body. No token is sent, so it
        /// works while logged out. useShortTimeout makes a WebException return null at once instead
        /// of retrying, so an unreachable server gives false after one five-second wait.
        /// </summary>
        public bool IsServerStatusOk() {
            string url =StateWatcher.getServerUrl(true) + "status";
            string result= PerformRequest(url, "", "GET", false, false, true);            
            return !String.IsNullOrEmpty(result);
        }

        /// <summary>
        /// Fetches any URL with GET and no bearer token. Returns the raw reply, or null when an
        /// exception escapes.
        /// </summary>
        public string RequestURL14(string url) {
            try {
                return PerformRequest(url, "", "GET", false);
            } catch(Exception) {
            }
            return null;
        }
        #endregion // #region Comand methods

        #region BACKGROUND METHODS        

        /// <summary>
        /// Sends one request and returns its body, an error body, or null. An attempt is repeated
        /// after a generic exception, a proxy error recognised by URLRequest.ResponseHasWrongProxy,
        /// or a token error. After a token error, requestForNewAccessToken is set so the next
        /// attempt first calls GetToken. A timeout, or any WebException when useShortTimeout is
        /// set, returns null at once. Other WebExceptions return the server's error body, or
        /// ex.Message when there is none, so callers receive text rather than null.
        /// </summary>
        private string PerformRequest(string url, string postData, string method, bool useAccessToken = true, bool requestForNewAccessToken = false, bool useShortTimeout = false) {
            // The gate blocks only calls that send or refresh a token. Token, validation, reset
            // and status calls pass false for both flags and still go through.
            if (disableRequests && (useAccessToken | requestForNewAccessToken)) {
                return null;
            }
            string result = null;
            // Starting at -1 and incrementing first gives tryNum 0, 1, 2, 3, 4: five attempts
            // before the loop ends with result still null.
            int tryNum = -1;
            while(tryNum < 4) {
                tryNum++;
                // Once set, the flag stays true, so each later retry, including one after a proxy
                // error, refreshes the token again before sending.
                if (requestForNewAccessToken) {
                    GetToken("", "", CacheHolder.Instance.GetValue("RefreshToken"));
                }
                ExtendedLogger.WriteLog("URLRequest.PerformRequest: " + Utility.RemovePassword(url));
                HttpWebRequest httpWReq = (HttpWebRequest)WebRequest.Create(url);
                try {
                    // The URL and body pass through Utility.RemovePassword before they are
                    // recorded.
                    RecordReqResp(Utility.RemovePassword(url) + "\n" + Utility.RemovePassword(postData));
                    DetectProxyForRequest(httpWReq);
                    UTF8Encoding utf8 = new UTF8Encoding();
                    byte[] postBytes = utf8.GetBytes(postData);
                    httpWReq.Method = method;
                    httpWReq.ContentType = "application/json";
                    // ContentLength is set even for GET and DELETE. HttpWebRequest refuses a
                    // request stream for GET, so the body is written only when it has bytes.
                    httpWReq.ContentLength = postBytes.Length;
                    httpWReq.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                    // The token is read from the cache on every attempt, so a value stored by
                    // GetToken during a refresh is used on the retry.
                    if (useAccessToken)
                        httpWReq.Headers.Add("Authorization", "Bearer " + CacheHolder.Instance.GetValue("AccessToken"));
                    // Each attempt waits at most five seconds, whatever useShortTimeout says.
                    httpWReq.Timeout = 5000;
                    string response = "";
                    if(httpWReq.ContentLength > 0) {
                        using(Stream stream = httpWReq.GetRequestStream()) {
                            stream.Write(postBytes, 0, postBytes.Length);
                        }
                    }
                    using(HttpWebResponse httpWResp = (HttpWebResponse)httpWReq.GetResponse()) {
                        ExtendedLogger.WriteLog("URLRequest.PerformRequest: status " + httpWResp.StatusCode.ToString());
                        // Only 200 and 302 bodies are read; any other status that does not throw
                        // leaves the response empty. HttpWebRequest raises a WebException for
                        // error statuses, and that is handled below.
                        if(httpWResp.StatusCode == HttpStatusCode.OK || httpWResp.StatusCode == HttpStatusCode.Found) {
                            StreamReader reader = new StreamReader(httpWResp.GetResponseStream());
                            response = reader.ReadToEnd();
                        }
                    }
                    // A token error triggers one refresh. If the refreshed attempt is rejected
                    // again, the flag is already set and that reply is returned.
                    if (ResponseHasAccessTokenExpired(response) && !requestForNewAccessToken) {
                        requestForNewAccessToken = true;
                        continue;
                    }
                    RecordReqResp(response);
                    result = response;
                    break;
                } catch(WebException ex) {
                    ExtendedLogger.WriteLog("URLRequest.PerformRequest: web ex: " + ex.Message + ex.Status.ToString());
                    if (useShortTimeout) {
                        return null;
                    }
                    // A timeout skips all remaining attempts and returns null.
                    if (ex.Status == WebExceptionStatus.Timeout)
                    {
                        return null;
                    }
                    // Without a response body, the exception message becomes the result; for
                    // example, a refused connection returns that message.
                    string response = ex.Message;
                    if (ex.Response != null && ex.Response.GetResponseStream() != null) {
                        response = new StreamReader(ex.Response.GetResponseStream()).ReadToEnd();
                        ExtendedLogger.WriteLog("URLRequest.PerformRequest: web ex: r= " + response);
                    }
                    // A proxy failure is retried while attempts remain, reusing the same settings
                    // on the next pass.
                    if (URLRequest.ResponseHasWrongProxy(ex)) {
                        continue;
                    }
                    // A token error inside an error reply is handled like one in a successful
                    // reply: refresh once and retry. Any other error body is returned.
                    if (ResponseHasAccessTokenExpired(response) && !requestForNewAccessToken) {
                        requestForNewAccessToken = true;
                        continue;
                    } else {
                        ExtendedLogger.WriteLog("URLRequest.PerformRequest: returned " + response);
                        result = response;
                        break;
                    }
                } catch(Exception ex) {
                    ExtendedLogger.WriteLog("URLRequest.PerformRequest: ex = " + ex.Message);
                    // Collects the proxy's domain, user name and address parts for the log, but
                    // not its password, then retries the request.
                    string debStr = "", debStr2 = "";
                    if (httpWReq.Proxy is WebProxy) {
                        WebProxy wp = (WebProxy)httpWReq.Proxy;
                        if (wp != null) {
                            NetworkCredential wpNC = (NetworkCredential)wp.Credentials;
                            if (wpNC != null) {
                                debStr = "\r\nPROXY: domain: " + wpNC.Domain + ", username: " + wpNC.UserName;
                            }
                            if (wp.Address != null) {
                                debStr2 = "\r\nADDRESS: AbsolutePath: " + wp.Address.AbsolutePath +
                                    "\r\nAbsoluteUri: " + wp.Address.AbsoluteUri +
                                    "\r\nAuthority: " + wp.Address.Authority +
                                    "\r\nDnsSafeHost: " + wp.Address.DnsSafeHost +
                                    "\r\nFragment: " + wp.Address.Fragment +
                                    "\r\nHost: " + wp.Address.Host +
                                    "\r\nPathAndQuery: " + wp.Address.PathAndQuery +
                                    "\r\nPort: " + wp.Address.Port.ToString() +
                                    "\r\nQuery: " + wp.Address.Query +
                                    "\r\nScheme: " + wp.Address.Scheme +
                                    "\r\nUserInfo: " + wp.Address.UserInfo;
                            }
                        }
                    }
                    if (StateWatcher.isOnline)
                        LogWriter.Instance.WriteToLog("Exception while requesting url: " + Utility.RemovePassword(url) + "\r\nDetails: " +
                            ex.Message + debStr + debStr2);
                    ExtendedLogger.WriteLog("URLRequest.PerformRequest: msg Exception while requesting url: " + Utility.RemovePassword(url) + "\r\nDetails: " +
                            ex.Message + debStr + debStr2);
                    continue;
                }
            }
            // Result is still null only when every attempt ended in a retry; this is recorded as
            // the text "null".
            if(result == null) {
                RecordReqResp("null");
                ExtendedLogger.WriteLog("URLRequest.PerformRequest: returned null");
            }
            return result;
        }

        private void RecordReqResp(string s) {
            // Each request and reply goes both to URLRequest's record and to the extended log.
            URLRequest.RecordReqResp(s);
            ExtendedLogger.WriteLog("URLRequest.RecordReqResp: " + s);
        }

        /// <summary>
        /// Only credentials are set; the proxy remains the request's default. Credentials are
        /// attached when a proxy user name or password is stored and the request has a proxy.
        /// </summary>
        private void DetectProxyForRequest(HttpWebRequest httpWReq) {
            string proxyUser = CacheHolder.Instance.GetValue("ProxyUsername");
            string proxyPwd = CacheHolder.Instance.GetValue("ProxyPassword");
            if(!string.IsNullOrEmpty(proxyUser) || !string.IsNullOrEmpty(proxyPwd)) {
                if(httpWReq.Proxy != null) {
                    httpWReq.Proxy.Credentials = new NetworkCredential(proxyUser, proxyPwd);
                }
            }
        }

        /// <summary>
        /// Detects the two token errors by substring search in the raw body. A match must start
        /// after position 0, which holds inside a JSON object because it opens with '{'. A null
        /// body gives false.
        /// </summary>
        private bool ResponseHasAccessTokenExpired(string resp) {
            try {
                if (resp != null) {
                    if (resp.IndexOf("\"error\":\"Token is absent\"") > 0 || resp.IndexOf("\"error\":\"Invalid token\"") > 0)
                        return true;
                }
            } catch (Exception) {
            }
            return false;
        }

        /// <summary>
        /// Recognises a rejected refresh token in either the top-level error or result.error, using
        /// an exact, case-sensitive comparison with two texts. Parse failures and null input give
        /// false instead of throwing.
        /// </summary>
        private bool ResponseHasRefreshTokenExpired(string resp) {
            try {
                TokenResponse tr = JsonConvert.DeserializeObject<TokenResponse>(resp);
                if (tr == null)
                    return false;
                if(tr.error != null) {
                    if ("Unknown refresh token".Equals(tr.error) || "Refresh token expired".Equals(tr.error))
                        return true;
                }
                if(tr.result != null && tr.result.error != null) {
                    if("Unknown refresh token".Equals(tr.result.error) || "Refresh token expired".Equals(tr.result.error))
                        return true;
                }
            } catch(Exception) {
            }
            return false;
        }

        /// <summary>
        /// Ends the session only when a logout handler is registered; otherwise nothing happens,
        /// and the gate stays open. The gate is raised first, so token-bearing requests made while
        /// services stop return null at once. Services and notifications are then stopped, and the
        /// handler runs last.
        /// </summary>
        private void DoLogout() {
            if(Messenger.DoLogout != null) {
                disableRequests = true;
                new ServicesMgr().StopAllRunningServices("logout");
                ServiceNotificationMgr.Instance.StopService();
                Messenger.DoLogout();
            }
        }

        #endregion // #region BACKGROUND METHODS

    }

}
