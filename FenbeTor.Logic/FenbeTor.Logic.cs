/*
 * Gathers part of an e-reader's logic layer: substring-based HTML scraping that builds link
 * previews and a YouTube embed page, a controller that turns an open request into a UI action,
 * login helpers, a generated resource accessor, and shared enums and records. The controllers do
 * not touch the UI directly. They return ActionResult objects that name an action and carry a data
 * dictionary, and the caller acts on these. ReadBook and SetLoginDataFromRcWebApp first write
 * process-wide static state on CloudsHolder, StateWatcher and URLRequest, and later code reads
 * those values. Every HTML helper works on raw strings, so its results depend on the exact
 * spelling, quoting and order of tags in the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Security.AccessControl;
using System.Windows.Forms;
using System.Windows;
using SQLite;
using System.Web;
using System.IO;
using Ionic.Zip;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Reflection;
using System.Windows.Input;
using Microsoft.Win32;
using System.Management;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Web.Script.Serialization;
using NETWORKLIST;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Xml.Linq;
using Semver;
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Logic.Resources;
using System.Security.Authentication;

namespace FenbeTor.Logic
{
    namespace RCLibrary
    {
        /// <summary>
        /// Wraps three user32 calls so managed code can put a system cursor back on screen.
        /// </summary>
        public class CefTouchShowCursor
        {
            /// <summary>
            /// ShowCursor moves a per-thread display counter, and the cursor is visible only while
            /// that counter is zero or more, so one call with true undoes only one earlier hide.
            /// </summary>
            [DllImport("User32.dll")]
            private static extern int ShowCursor(bool bShow);
            [DllImport("user32.dll")]
            private static extern IntPtr LoadCursor(IntPtr hInstance, int lpCursorName);
            [DllImport("user32.dll")]
            public static extern IntPtr SetCursor(IntPtr handle);

            public static void ShowCursor()
            {
                // Passing IntPtr.Zero as the module selects the predefined system cursors. The
                // cursor is set as current before the counter is raised, so it is the one that
                // appears.
                IntPtr cursor = LoadCursor(IntPtr.Zero, 32649);
                SetCursor(cursor);
                ShowCursor(true);
            }
        }

        /// <summary>
        /// Extracts page metadata with plain IndexOf searches rather than an HTML parser.
        /// </summary>
        public class UtilMedia
        {
            /// <summary>
            /// Fills three out values for a link preview. All three start as "", and every
            /// exception is swallowed, so a failure part-way keeps whatever was already assigned.
            /// For YouTube urls the video id is taken from the first non-empty of four sources,
            /// tried in order, and that id alone sets the thumbnail. Title and description are then
            /// read for every url, and the title can stay null when neither source tag is found.
            /// </summary>
            public void GetWebsiteData(string html, string url, out string title, out string descr, out string thumbnail)
            {
                title = descr = thumbnail = "";
                try
                {
                    if (url.Contains("youtube"))
                    { 
                        string vid = GetStrBetweenTags(html, "data-youtube-id=\"", "\"");
                        if (String.IsNullOrEmpty(vid))
                        {
                            string lnk = GetStrBetweenTags(html, "<meta property=\"og:url\" content=\"", "\">");
                            vid = new ReqParser().GetYouTubeVideoId(lnk);
                        }
                        if (String.IsNullOrEmpty(vid))
                        {
                            vid = new ReqParser().GetYouTubeVideoId(url);
                        }
                        if (String.IsNullOrEmpty(vid))
                        {
                            vid = GetStrBetweenTags(html, "https://i.ytimg.com/vi/", "/");
                        }
                        if (!String.IsNullOrEmpty(vid))
                        {
                            thumbnail = "http://img.youtube.com/vi/" + vid + "/0.jpg";
                        }
                    }

                    // The end marker is the next double quote, so the description stops at the
                    // first raw quote. Trailing slashes and surrounding newlines are then removed,
                    // and the result is trimmed.
                    descr = GetStrBetweenTags(html, "<meta name=\"description\" content=\"", "\"");
                    if (!String.IsNullOrEmpty(descr))
                    {
                        descr = descr.TrimEnd(new char[] { '/' });
                        descr = descr.TrimStart(new char[] { '\n' }).TrimEnd(new char[] { '\n' }).Trim();
                    }
                    title = GetStrBetweenTags(html, "<title>", "</title>");
                    // The meta title is used only when <title> or </title> is missing altogether
                    // (null). An empty <title></title> yields "" and gets no fallback.
                    if (title == null)
                    {
                        title = GetStrBetweenTags(html, "<meta name=\"title\" content=\"", "\"");
                    }
                    if (!String.IsNullOrEmpty(title))
                    {
                        title = title.TrimEnd(new char[] { '/' });
                        // Tabs and line breaks inside the title become spaces so a title split
                        // over several lines reads as one line.
                        title = System.Text.RegularExpressions.Regex.Replace(title,
                            @"\t|\n|\r", " ");
                        title = title.Trim();
                    }

                    if (String.IsNullOrEmpty(thumbnail))
                    {
                        thumbnail = GetStrBetweenTags(html, "<meta property=\"og:image\"", ">");
                        if (!String.IsNullOrEmpty(thumbnail))
                        {
                            thumbnail = thumbnail.TrimEnd(new char[] { '/' });
                        }
                        if (!String.IsNullOrEmpty(thumbnail))
                        {
                            thumbnail = GetStrBetweenTags(thumbnail, "content=\"", "\"");
                        }
                        if (String.IsNullOrEmpty(thumbnail))
                        {
                            // Last resort: scans the raw html for any image file extension.
                            thumbnail = GetFirstImageUrl(url, html);
                        }

                        // The url is parsed here, so an invalid or relative url throws. The outer
                        // catch then keeps any thumbnail already found.
                        Uri uri = new Uri(url);
                        // On hosts that match the configured Wikipedia url, the scraped thumbnail
                        // is replaced with a configured fixed thumbnail url.
                        if (uri.Host.Contains(DataMgr.GetStringForConfigurableParam(ConfigurableParams.ConfigurableParamWikipediaUrl, "", true)))
                        {
                            thumbnail = DataMgr.GetStringForConfigurableParam(ConfigurableParams.ConfigurableParamWikipediaThumbnailUrl, "", false);
                        }
                    }
                } catch (Exception)
                {
                }
            }

            /// <summary>
            /// Returns the text between the first startTag and the next endTag after it. It returns
            /// null when either tag is absent, or when endTag appears only before startTag.
            /// Example: for "a&lt;b&gt;c&lt;/b&gt;", start = 1 + 3 = 4, end = IndexOf("&lt;/b&gt;",
            /// 4) = 5, and Substring(4, 1) gives "c". value must not be null, because Contains is
            /// called on it.
            /// </summary>
            public string GetStrBetweenTags(string value, string startTag, string endTag)
            {
                if(!value.Contains(startTag) || !value.Contains(endTag))
                {
                    return null;
                }

                int start = value.IndexOf(startTag) + startTag.Length;
                int end = value.IndexOf(endTag, start);
                if (end < 0)
                {
                    return null;
                }
                return value.Substring(start, end - start);
            }

            public string GetHttpLinkFromText(string text)
            {
                if (text == null) return "";
                var v = System.Text.RegularExpressions.Regex.Matches
                      (text, @"(www[^ \s]+|http[^ \s]+)([\s]|$)", RegexOptions.IgnoreCase);

                if (v.Count > 0)
                    return v[0].Value.Trim();
                else
                    return "";

            }

            /// <summary>
            /// Sizes the iframe from width using a fixed 1.66 ratio. A positive height then caps
            /// it, and the width is recomputed from the capped height. Example: width 500 and
            /// height 200 give h = (int)(500 / 1.66) = 301, which exceeds 200, so h = 200 and w =
            /// (int)(200 * 1.66) = 332. A height of 0 applies no cap.
            /// </summary>
            public String FormYoutubeVideoHtml(double width, string url, bool autoPlay = false, double height = 0)
            {
                int w = (int)width;
                int h = (int)(w / 1.66);
                if(height > 0 && h > height)
                {
                    h = (int)height;
                    w = (int)(h * 1.66);
                }

                int autoPlayValue = 0;
                if (autoPlay)
                {
                    autoPlayValue = 1;
                }

                string videoH = new ReqParser().GetYouTubeVideoId(url);
                // The X-UA-Compatible meta tag asks Internet Explorer-based rendering to use IE9
                // mode.
                return string.Format("<html><head>" +
                    "<meta http-equiv='X-UA-Compatible' content='IE=9'/>" +
                    "<body>" +
                    "<iframe id=\"ytplayer\" type=\"text/html\" width=\"{0}\" height=\"{1}\" " +
                    "src=\"http://www.youtube.com/embed/{2}?autoplay={3}\" frameborder=\"0\" allowfullscreen/></body></html>", 
                    w, h, videoH, autoPlayValue);
            }

            //Try to find a link to any image in the html, starting from url e.g. /res/image.jpg
            private string GetFirstImageUrl(string url, string html)
            {
                // Extensions are tried in this fixed order, and only the first occurrence of each
                // is examined. The first extension that produces a url wins, which need not be the
                // earliest image in the page. An occurrence before index 5 is ignored.
                string[] fileExtensions = new string[] { ".png", ".jpg", ".gif", ".jpeg", ".ico" };
                foreach (string fileExt in fileExtensions)
                {
                    int idx = html.IndexOf(fileExt);
                    if (idx >= 5)
                    {
                        // The url starts after whichever of the nearest preceding quote or opening
                        // parenthesis is closer. This handles both src="..." attributes and CSS
                        // url(...); for example, url(/res/a.png) yields "/res/a.png".
                        int start = html.LastIndexOf("\"", idx);
                        int start1 = html.LastIndexOf("(", idx);
                        start = Math.Max(start, start1);
                        if (start != -1)
                        {
                            int endIdx = idx + fileExt.Length;
                            // An extension that ends exactly at the end of html is skipped, and
                            // the next extension is tried.
                            if (endIdx > html.Length - 1)
                                continue;
                            string fileUrl = html.Substring(start + 1, endIdx - start - 1);

                            //Check if it is an absolute url - starting with http
                            if (fileUrl.IndexOf("http") == 0)
                                return fileUrl;

                            //If it is a relative url then construct an absolue one based on url
                            Uri uri = new Uri(url);
                            string host = uri.Host;
                            if (host.IndexOf("http") != 0)
                                host = "http://" + host;
                            Uri baseUri = new Uri(host);
                            Uri absUri = new Uri(baseUri, fileUrl);
                            return absUri.AbsoluteUri;
                        }
                    }
                }
                return null;
            }
        }
    }
}

namespace FenbeTor.Logic
{
    namespace RCLibrary.controllers
    {
        /// <summary>
        /// Tells the caller what to do next: action is a name such as "OpenBook", "DownloadBook" or
        /// "ErrorMsg", and data holds that action's arguments under action-specific keys.
        /// </summary>
        public class ActionResult
        {
            public string action;
            public Dictionary<string, object> data;

            public ActionResult() { }
            public ActionResult(string act, Dictionary<string, object> d)
            {
                action = act;
                data = d;
            }
        }

        public class ControllerAction
        {
            /// <summary>
            /// Maps an open request to one ActionResult by checking conditions in a fixed order.
            /// The two placeholder ids come first. Then the book is looked up in the catalog and,
            /// failing that, locally. After that come non-book items, locks, pending updates, and
            /// unsupported DRM. Last, a missing file leads to DownloadBook, and otherwise to
            /// OpenBook. When no book result is loaded, every other id becomes DownloadBook,
            /// because the file path is only set inside that branch. It returns null after an
            /// exception and after an LTI launch.
            /// </summary>
            public static ActionResult ReadBook(string cloudId, string bookId, string annotId = null)
            {
                try
                {
                    string drm = "";
                    string filePath = "";

                    // These ids are stored before any check, so a failed open still leaves them as
                    // the current ids.
                    CloudsHolder.cloudId = cloudId;
                    CloudsHolder.bookId = bookId;
                    StateWatcher.openedBookId = bookId;

                    if (bookId.CompareTo("add_media") == 0)
                    {
                        return new ActionResult("AddMedia", new Dictionary<string, object>() { { "cloudId", cloudId } });
                    }
                    else if (bookId.CompareTo("add_local") == 0)
                    {
                        return new ActionResult("AddLocal", new Dictionary<string, object>() { { "prm", 5 } });
                    }

                    RCBookResult bookResult = DataMgr.Instance.GetBookResult();
                    if (bookResult != null)
                    {
                        // A local entry is accepted only when its downloadURI names an existing
                        // file, and that path then overrides k_downloadedFilePath below. A missing
                        // local file returns an error right away.
                        RCBook b = bookResult.FindById(bookId);
                        if (b == null)
                        {
                            //try to find local book that can have same id but different cloudid
                            b = LocalCloudMgr.Instance.FindById(bookId);
                            if (b != null && System.IO.File.Exists(b.downloadURI))
                            {
                                filePath = b.downloadURI;
                            }
                            else
                            {
                                return new ActionResult("ErrorMsg", new Dictionary<string, object>() { { "msg", "This local book is missing" } });
                            }
                        }

                        if (b == null)
                        {
                            ActivityLogMgr.Instance.AddActivityBookOpen(bookId, cloudId, "Not found", "Book Id is unknown", "Failure");
                            return new ActionResult("ErrorMsg", new Dictionary<string, object>() { { "msg", "This book cannot be opened" } });
                        }

                        var properties = b.rcGetProperties();
                        // Lock state and DRM type are read from the book's property dictionary
                        // rather than from fields on the book.
                        bool isLocked = Convert.ToBoolean(Utility.GetValueDictStr(properties, "k_isLocked"));
                        drm = Utility.GetValueDictStr(properties, "k_drmType") as string;
                        if (String.IsNullOrEmpty(filePath))
                            filePath = Utility.GetValueDictStr(properties, "k_downloadedFilePath") as string;
                        
                        //deep link, url or image
                        if (b != null && b.IsNonBook())
                        {
                            if (b.downloadURI == null)
                            {
                                string err = b.GetErrorDescr(RCBook.ErrorDescrKeys.ErrNotPurchasedContent);
                                ActivityLogMgr.Instance.AddActivityBookOpen(bookId, cloudId, "Not available", err, "Failure");
                                return new ActionResult("ErrorMsg", new Dictionary<string, object>() { { "msg", err } });
                            }
                            if (!StateWatcher.isOnline)
                            {
                                return new ActionResult("ErrorMsg", new Dictionary<string, object>() { { "msg", "Not connected" } });
                            }

                            ActivityLogMgr.Instance.AddActivityBookOpen(bookId, cloudId, null, null, "Success");

                            if (b.intLoginData != null && b.intLoginData.ltiWinLaunch)
                            {                                
                                new URLRequest().GetLtiLaunchData(b.id);
                                Process.Start(String.Format(StateWatcher.getServerUrl(true, false) + "lti_launch?bookId={0}&auth={1}",
                                    bookId, CacheHolder.Instance.GetValue(ConstsFileParams.AccessToken.ToString())));
                                return null;
                            }

                            return new ActionResult("GotoWebBrowserView", new Dictionary<string, object>() { { "bookId", b.id }});
                        }

                        // Locked books fail with the not-purchased message. When the DRM type is
                        // "RCS" and the book reports itself expired, they fail with the short
                        // licence-expired message instead.
                        if (isLocked)
                        {
                            RCBook.ErrorDescrKeys errKey = RCBook.ErrorDescrKeys.ErrNotPurchasedBook;
                            if("RCS".Equals(drm) && b.isExpired())
                            {
                                errKey = RCBook.ErrorDescrKeys.ErrLicenceExpiredShort;
                            }
                            ActivityLogMgr.Instance.AddActivityBookOpen(bookId, cloudId, 
                                errKey != 0 ? "Not available" : "Expired", b.GetErrorDescr(errKey), "Failure");
                            return new ActionResult("ErrorMsg", new Dictionary<string, object>() { { "msg", b.GetErrorDescr(errKey) } });
                        }

                        //Check update is available for current book
                        if (Convert.ToBoolean(Utility.GetValueDictStr(properties, "k_isUpdateAvailable")))
                        {
                            return new ActionResult("UpdateIsAvailable", new Dictionary<string, object>()
                                { {"bookId", bookId},  {"cloudId", cloudId},
                                    { "onSuccessfulDownloadDeleteFile", Utility.GetValueDictStr(properties, "k_downloadedFilePath") as string} });
                        }

                        // "ACS" DRM is refused only after the lock and update checks have passed.
                        if ("ACS".Equals(drm))
                        {
                            string err = b.GetErrorDescr(RCBook.ErrorDescrKeys.ErrNotSupported);
                            ActivityLogMgr.Instance.AddActivityBookOpen(bookId, cloudId, "Not supported", err, "Failure");
                            return new ActionResult("ErrorMsg", new Dictionary<string, object>() { { "msg", err } });
                        }
                    }

                    // An empty path means the book has never been downloaded. annotId is passed
                    // along so the request can resume after the download.
                    if (String.IsNullOrEmpty(filePath))
                    {
                        //First time
                        return new ActionResult("DownloadBook", new Dictionary<string, object>()
                        { {"bookId", bookId},  {"cloudId", cloudId}, { "annotId", annotId} });
                    }

                    CloudsHolder.Instance.GetBookPath(bookId);
                    if (bookResult != null)
                    {
                        // The book is looked up again because the earlier variable is scoped to
                        // the previous block. The catalog is tried first and the local library
                        // second.
                        RCBook b = bookResult.FindById(bookId);
                        if (b == null)
                            b = LocalCloudMgr.Instance.FindById(bookId);

                        //If we are trying to open a book from an annotation
                        if (!String.IsNullOrEmpty(annotId))
                        {
                            RCAnnotation annot = AnnotationsHolder.Instance.GetAnnotationById(annotId);
                            if (annot != null)
                            {
                                string pageLocation = annot.GetPageLocation();
                                if (!String.IsNullOrEmpty(pageLocation))
                                {
                                    StateWatcher.pageFromExternalUrl = pageLocation;
                                }
                            }
                        }

                        ActivityLogMgr.Instance.AddActivityBookOpen(bookId, cloudId, null, null, "Success");
                        return new ActionResult("OpenBook", new Dictionary<string, object>() { { "book", b }, { "cloudId", cloudId } });
                    }
                }
                catch (Exception e)
                {
                    // Clears any cursor override so the UI does not stay in a busy state, then
                    // logs the error and falls through to return null.
                    System.Windows.Input.Mouse.OverrideCursor = null;
                    LogWriter.Instance.WriteToLog("Exception in ControllerAction.ReadBook: " + e.Message);                    
                }
                return null;
            }
        }
    }
}

namespace FenbeTor.Logic
{
    namespace RCLibrary.controllers
    {
        public class ControllerLogin
        {
            /// <summary>
            /// Builds URLRequest.loginResult from a web-app payload and persists it. The indexer
            /// throws KeyNotFoundException for a missing key, and "as string" turns values that are
            /// not strings into null. The stored password is "". If module_permissions is missing
            /// or is not a JArray, the failure is ignored and availableAppModules stays unset.
            /// </summary>
            public static void SetLoginDataFromRcWebApp(Dictionary<string, object> payload)
            {
                SaveCredentials(payload["email"] as string, "");
                
                URLRequest.loginResult = new RCLoginResult();
                URLRequest.loginResult.login = new RCLogin();
                URLRequest.loginResult.login.userID = payload["id"] as string;
                URLRequest.loginResult.login.email = payload["email"] as string;
                URLRequest.loginResult.login.role = payload["role"] as string;
                URLRequest.loginResult.login.firstName = payload["firstName"] as string;
                URLRequest.loginResult.login.lastName = payload["lastName"] as string;
                URLRequest.loginResult.login.institution = payload["institution"] as string;
                try
                {
                    JArray modules = (JArray)payload["module_permissions"];
                    URLRequest.loginResult.login.availableAppModules = modules.ToObject<List<string>>();
                }
                catch (Exception)
                { }

                URLRequest.SaveLoginData();

                // Tokens are cached only while online and only when the refresh token checks as
                // true. A false or null result keeps the previously cached tokens. Requests are
                // enabled afterwards in every case.
                string refreshToken = payload["refresh_token"] as string;
                if (StateWatcher.isOnline)
                {
                    bool? isRefreshTokenValid = (new URLRequest14()).IsRefreshTokenValid(refreshToken);
                    if (true == isRefreshTokenValid)
                    {
                        CacheHolder.Instance.SetValue("AccessToken", payload["access_token"] as string, "Settings");
                        CacheHolder.Instance.SetValue("RefreshToken", refreshToken, "Settings");
                    }
                }

                URLRequest r = new URLRequest();
                r.EnableRequests();
            }

            /// <summary>
            /// Writes the email and password to both the persistent Settings cache and the static
            /// URLRequest fields, so the two stay in step.
            /// </summary>
            public static void SaveCredentials(string eml, string pwd)
            {
                CacheHolder.Instance.SetValue(ConstsFileParams.DalreNorLogin.ToString(), eml, "Settings");
                CacheHolder.Instance.SetValue(ConstsFileParams.DalreNorPassword.ToString(), pwd, "Settings");
                URLRequest.dalreNorLogin = eml;
                URLRequest.dalreNorPassword = pwd;
            }

            /// <summary>
            /// The result is Failure whenever err is not null. An empty err still gives Failure but
            /// adds no "err" key, because that key is added only for non-empty text.
            /// </summary>
            public static void SendActivityManualLogin(string err = null, string ssoLoginProvider = null)
            { 
                string name = StateWatcher.GetBrandData("app_name");
                string reader = Utility.GetLatestWCFileName("reader");
                string content = Utility.GetLatestWCFileName("content");
                Dictionary<string, object> data = new Dictionary<string, object>()
                {
                    { "App Name", name },
                    { "IP", Utility.GetLocalIPAddress() },
                    { "Auto Login", false },
                    { "Reader Version", reader },
                    { "Content Version",content}
                };
                if (!string.IsNullOrEmpty(err))
                    data["err"] = err;
                if (!string.IsNullOrEmpty(ssoLoginProvider))
                    data["SSO Login Provider"] = ssoLoginProvider;

                ActivityLogMgr.Instance.AddActivity("Login", data, err == null ? "Success" : "Failure", false, null, null);
            }
            /// <summary>
            /// Records the same fields as a manual login, but with Auto Login true and a result
            /// that is always Success.
            /// </summary>
            public static void SendActivityAutoLogin()
            {
                string name = StateWatcher.GetBrandData("app_name");
                string reader = Utility.GetLatestWCFileName("reader");
                string content = Utility.GetLatestWCFileName("content");
                Dictionary<string, object> data = new Dictionary<string, object>()
                {
                    { "App Name", name },
                    { "IP", Utility.GetLocalIPAddress() },
                    { "Auto Login", true },
                    { "Reader Version", reader },
                    { "Content Version",content}
                };
                ActivityLogMgr.Instance.AddActivity("Login", data, "Success", false, null, null);
            }

            /// <summary>
            /// Polling state is reset before the local library is opened.
            /// </summary>
            public static void OnLoginFinished()
            {
                PollMgr.Reset();
                LocalCloudMgr.Instance.Open();
            }
        }
    }
}

namespace FenbeTor.Logic.Resources
{
    using System;
    
    
    /// <summary>
    /// Generated from a .resx file, so hand edits here are overwritten when the file is
    /// regenerated.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                // The manager is created lazily on first access without a lock. Concurrent first
                // calls may each create one, and the last assignment is kept.
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("FenbeTor.Logic.Resources.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        /// Each property returns the localized string for its key, or null when the resource has no
        /// such key.
        /// </summary>
        public static string help_1_0_11 {
            get {
                return ResourceManager.GetString("help_1_0_11", resourceCulture);
            }
        }

        public static string STR_AGO {
            get {
                return ResourceManager.GetString("STR_AGO", resourceCulture);
            }
        }

        public static string STR_HOUR {
            get {
                return ResourceManager.GetString("STR_HOUR", resourceCulture);
            }
        }

        public static string STR_HOURS {
            get {
                return ResourceManager.GetString("STR_HOURS", resourceCulture);
            }
        }

        public static string STR_MINUTE {
            get {
                return ResourceManager.GetString("STR_MINUTE", resourceCulture);
            }
        }

        public static string STR_MINUTES {
            get {
                return ResourceManager.GetString("STR_MINUTES", resourceCulture);
            }
        }

        public static string STR_SECONDS {
            get {
                return ResourceManager.GetString("STR_SECONDS", resourceCulture);
            }
        }
    }
}
namespace FenbeTor.Logic.RCLibrary
{
    /// <summary>
    /// The aliases share values with the first three members. Parsing "Production" or "PROD" yields
    /// Prod14, and ToString on a value that several names share can return any of those names.
    /// </summary>
    public enum ApiUrlVariant
    {
        Prod14,
        Dev14,
        Other14,
        Other12,
        PROD = Prod14,
        Prod = Prod14,
        Production = Prod14,
        DEV = Dev14,
        Dev = Dev14,
    }

    /// <summary>
    /// A struct, so assigning it copies the fields. Changing a skip count on a copy leaves the
    /// original unchanged, although the List fields still refer to the same lists.
    /// </summary>
    internal struct BgWorkerStruct
    {
        public List<System.Collections.Generic.Dictionary<string, object>> annotList;
        public Int32 annotListSkip; //skip
        public List<System.Collections.Generic.Dictionary<string, object>> bmList;
        public Int32 bmListSkip; //skip
        public List<System.Collections.Generic.Dictionary<string, object>> cList;
        public Int32 cListSkip; //skip
        public List<System.Collections.Generic.Dictionary<string, object>> tList;
        public int tListSkip; //skip
        public List<DbObject> oListAsync;
    }

    /// <summary>
    /// Members are numbered from 0 in declaration order. The names after DigitalEditionsUrl are
    /// aliases for earlier members, so there are 18 distinct values.
    /// </summary>
    public enum ConfigurableParams
    {
        ConfigurableParamWikipediaUrl,
        ConfigurableParamWikipediaSearchUrl,
        ConfigurableParamWikipediaThumbnailUrl,
        ConfigurableParamWiktionaryUrl,
        ConfigurableParamFeedbooksSearchUrl,
        ConfigurableParamGoogleDocsUrl,
        ConfigurableParamGoogleSearchUrl,
        ConfigurableParamGoogleMapsUrl,
        ConfigurableParamGoogleTranslateUrl,
        ConfigurableParamYoutubeUrl,
        ConfigurableParamYoutubeThumbnailUrl,
        ConfigurableParamYoutubeDataUrl,
        ConfigurableParamYoutubeVideoOnlyUrl,
        ConfigurableParamVimeoDataUrl,
        ConfigurableParamKhanacademyUrl,
        ConfigurableParamTedUrl,
        ConfigurableParamBookStoreUrl,
        ConfigurableParamDigitalEditionsUrl,
        CONFIGPARAM_YOUTUBE_THUMBURL = ConfigurableParamYoutubeThumbnailUrl,
        GOOGLE_MEDIA_THUMBNAIL = ConfigurableParamYoutubeThumbnailUrl,
        ACTIVITY_YOUTUBE_THUMB_URL = ConfigurableParamYoutubeThumbnailUrl,
        Misc_YouTube_ThumbnailURL = ConfigurableParamYoutubeThumbnailUrl,
        EncyclopediaUrl = ConfigurableParamWikipediaUrl,
        TranslateUrl = ConfigurableParamGoogleTranslateUrl,
        DictionaryUrl = ConfigurableParamWiktionaryUrl,
        MapsUrl = ConfigurableParamGoogleMapsUrl,
        SEARCH_LINKS_GOOGLE = ConfigurableParamGoogleSearchUrl,
        SEARCH_LINKS_YOUTUBE = ConfigurableParamYoutubeUrl,
        SEARCH_LINKS_AMADEUS = ConfigurableParamWikipediaSearchUrl,
        SEARCH_LINKS_SEARCH_PROVIDER = ConfigurableParamGoogleSearchUrl,
    }


    /// <summary>
    /// PO_None is 0, so it is the value of an unassigned PollOperation.
    /// </summary>
    enum PollOperation
    {
        PO_None,
        PO_Full_Force,
        PO_Delta_Force,
        PO_Full_Scheduled,
        PO_Delta_Scheduled
    }

    public interface RunningService
    {
        void OnServiceRequest(string serviceName, string operation, Dictionary<string, object> info);
    }

    /// <summary>
    /// One activity record: device, session, OS and app identity, together with a type,
    /// description, result and free-form data.
    /// </summary>
    [Serializable]
    struct UserActivity
    {
        public string date;
        public string deviceId;
        public string deviceIdSource;
        public string sessionId;
        public string osName;
        public string osVersion;
        public string appVersion;
        public string type;
        public string description;
        public string result;
        public Dictionary<string, object> data;

    }
}
namespace NETWORKLIST
{
    /// <summary>
    /// TypeIdentifier makes the runtime match this interface to the COM type by its Guid rather
    /// than through a separate interop assembly.
    /// </summary>
    [ComImport]
    [Guid("DCB00000-570F-4A9B-8D69-199FDBA5723B")]
    [TypeIdentifier]
    public interface INetworkListManager
    {
        /// <summary>
        /// Only this getter is declared, bound to dispatch id 5. It reports whether the machine has
        /// internet connectivity.
        /// </summary>
        [DispId(5)]
        bool IsConnectedToInternet { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)][DispId(5)] get; }

    }
}
