/*
 * Static helpers used across the client: per-user data folders, file deletion and access rights,
 * generated covers, versioned web component files, server and local date conversion, id and string
 * helpers, device and network facts, and error reports. Folder getters create their directory on
 * every call, so callers always get an existing path. Web component files are named
 * "<name>_<version>.html". The version is parsed from the name and compared by semantic-version
 * precedence to find the newest. Error reports collect settings, device and OS data, request debug
 * info and the log file, and are sent to the server or written to a file with a mail draft.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Semver;

namespace FenbeTor.Logic.RCLibrary
{
    // Helpers shared by the logic and the views. The WPF helpers at the end (visual tree, touch keyboard, cloning)
    // are called only by the WPF program and sit in methods of their own, so the rest runs under Mono.
    public static class Utility
    {
        /// <summary>
        /// Set by the views; when it is null the error report simply omits that section.
        /// </summary>
        public delegate string StringDelegate();
        // Debug dump of the views' global lists, appended to error reports
        public static StringDelegate GetGlobalData;

        #region folders

        // Per-user application data folder of the brand ("...\DalreNor"), created if absent, without trailing separator
        public static string GetAppDataDalreNorDir()
        {
            // Directory.CreateDirectory does nothing when the folder exists, so calling it on
            // every request costs no more than an existence check.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StateWatcher.GetBrandData("app_folder"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static string GetAppDataSubDir(string name)
        {
            string dir = Path.Combine(GetAppDataDalreNorDir(), name);
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string GetLogDir() { return GetAppDataSubDir("Logs"); }

        // Downloaded non-RCS books "<bookId>.pdf|epub"
        public static string GetSharedBooksDir() { return GetAppDataSubDir("SharedBooks"); }

        // Covers "<bookId>.png"
        public static string GetSharedCoversDir() { return GetAppDataSubDir("SharedCovers"); }

        // Help web component "help_<version>.html"
        public static string GetHelpDir() { return GetAppDataSubDir("Help"); }

        // Puts the help bundled with the program (resource help_1_0_11) and help components downloaded by PollMgr
        // (AppData "help_<version>.html") into the help folder
        public static void CopyHelpDir()
        {
            try
            {
                string helpDir = GetHelpDir();
                // The bundled help is written only when the file is absent, so an existing copy is
                // never overwritten; an empty resource writes nothing.
                string bundled = Path.Combine(helpDir, "help_1.0.11.html");
                if (!File.Exists(bundled))
                {
                    string html = FenbeTor.Logic.Resources.Resources.help_1_0_11;
                    if (!string.IsNullOrEmpty(html))
                        File.WriteAllText(bundled, html);
                }
                // Copies help files from the brand folder's root into Help, keeping any file of
                // the same name that is already there.
                foreach (string f in Directory.GetFiles(GetAppDataDalreNorDir(), "help_*.html"))
                {
                    string dest = Path.Combine(helpDir, Path.GetFileName(f));
                    if (!File.Exists(dest))
                        File.Copy(f, dest);
                }
            }
            catch (Exception e)
            {
                // An exception stops the remaining copies; what was already copied stays.
                LogWriter.Instance.WriteToLog("Utility.CopyHelpDir: " + e.Message);
            }
        }

        #endregion

        #region files

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, int dwFlags);
        private const int MOVEFILE_DELAY_UNTIL_REBOOT = 0x4;

        // Deletes a file that may be locked by another process: retries, and on Windows leaves it for deletion at reboot
        public static void DeleteLockedFile(string path)
        {
            // Null, empty or already-missing paths return silently.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return;
            // Up to three attempts 100 ms apart. Attributes are reset first because a read-only
            // file cannot be deleted.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                    return;
                }
                catch (Exception)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
            try
            {
                // After three failures, a null target with the delay flag asks Windows to delete
                // the file at the next restart; a failure of that request is ignored.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    MoveFileEx(path, null, MOVEFILE_DELAY_UNTIL_REBOOT);
            }
            catch (Exception)
            {
            }
        }

        // Gives all users full access to a downloaded file (Windows ACL)
        public static void GrantAccess(string path)
        {
            // A no-op on other platforms and for missing files.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT || !File.Exists(path))
                return;
            try
            {
                FileSecurity fs = File.GetAccessControl(path);
                // Adds an allow rule for the world SID (all users) with full control to the file's
                // existing ACL, then writes the ACL back.
                fs.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    FileSystemRights.FullControl, AccessControlType.Allow));
                File.SetAccessControl(path, fs);
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog("Utility.GrantAccess: " + e.Message);
            }
        }

        // Generic cover for a local book: the title on a plain background
        public static void CreateCover(string title, string pngPath)
        {
            try
            {
                // The cover is 226 x 333 pixels. The text rectangle leaves 15-pixel margins on
                // each side: 15 + 196 + 15 = 226 and 15 + 303 + 15 = 333.
                using (var bmp = new System.Drawing.Bitmap(226, 333))
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                using (var font = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, 16, System.Drawing.FontStyle.Bold))
                using (var format = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center })
                {
                    g.Clear(System.Drawing.Color.FromArgb(0x5B, 0x7F, 0xA6));
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                    // A null title draws an empty string, so a plain cover is still saved; the
                    // text is centred both ways and wraps inside the rectangle.
                    g.DrawString(title ?? "", font, System.Drawing.Brushes.White, new System.Drawing.RectangleF(15, 15, 196, 303), format);
                    bmp.Save(pngPath, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            catch (Exception e)
            {
                // On failure only a log line is written and no PNG exists afterwards.
                LogWriter.Instance.WriteToLog("Utility.CreateCover: " + e.Message);
            }
        }

        #endregion

        #region web components

        private static SemVersion GetWCVersion(string fileName, string wcName)
        {
            // Example: "help_1.0.11.html" with wcName "help" loses its extension and the first
            // five characters ("help_"), leaving "1.0.11". The Any style accepts loose forms, and
            // an unparsable rest gives null.
            string v = Path.GetFileNameWithoutExtension(fileName).Substring(wcName.Length + 1);
            SemVersion version;
            return SemVersion.TryParse(v, SemVersionStyles.Any, out version) ? version : null;
        }

        private static List<string> GetWCFiles(string wcName)
        {
            // Help components live in the Help folder; every other component lives in the brand
            // folder's root.
            string dir = "help".Equals(wcName) ? GetHelpDir() : GetAppDataDalreNorDir();
            // Only names whose version part parses are kept, so callers can compare GetWCVersion
            // results without null checks.
            return Directory.GetFiles(dir, wcName + "_*.html").Select(f => Path.GetFileName(f))
                .Where(f => GetWCVersion(f, wcName) != null).ToList();
        }

        // File name of the newest "<wcName>_<version>.html" on disk ("<wcName>.html" when there is none)
        public static string GetLatestWCFileName(string wcName)
        {
            try
            {
                string latest = null;
                foreach (string f in GetWCFiles(wcName))
                {
                    // Precedence compares numerically: help_1.0.11 beats help_1.0.9, which a
                    // string comparison would rank the other way. On equal precedence the earlier
                    // file is kept.
                    if (latest == null || SemVersion.ComparePrecedence(GetWCVersion(f, wcName), GetWCVersion(latest, wcName)) > 0)
                        latest = f;
                }
                if (latest != null)
                    return latest;
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog("Utility.GetLatestWCFileName: " + e.Message);
            }
            // Reached when no versioned file exists or listing failed.
            return wcName + ".html";
        }

        public static bool isGreaterBundleVersionAlreadyOnDisk(string component, string version)
        {
            SemVersion v;
            // An unparsable version counts as "not greater", returning false.
            if (!SemVersion.TryParse(version, SemVersionStyles.Any, out v))
                return false;
            // Strictly greater only: the same version already on disk gives false.
            return GetWCFiles(component).Any(f => SemVersion.ComparePrecedence(GetWCVersion(f, component), v) > 0);
        }

        public static bool IsVersionCorrect(string version)
        {
            SemVersion v;
            // Strict is tighter than the Any style used for file names, e.g. it rejects a version
            // lacking the patch number.
            return SemVersion.TryParse(version, SemVersionStyles.Strict, out v);
        }

        #endregion

        #region dates

        // ISO-8601 UTC without milliseconds, e.g. 2020-01-31T12:00:00Z
        public static string DateToServerStr(DateTime dt)
        {
            // Converts to UTC first (an Unspecified value is treated as local), drops
            // milliseconds, and uses the invariant culture so separators never follow the user's
            // locale.
            return dt.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        // Server date string to UTC DateTime; DateTime.MinValue for null/""/unreadable
        public static DateTime ServerStrToDate(string s)
        {
            DateTime dt;
            // Strings without an offset are taken as UTC, strings with one are converted. What the
            // invariant culture cannot read falls through to the current-culture attempt.
            if (!string.IsNullOrEmpty(s) && DateTime.TryParse(s, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out dt))
                return dt;
            return StrToDate(s);
        }

        // Any date string (server or local format) to UTC DateTime; DateTime.MinValue when it cannot be read
        public static DateTime StrToDate(string s)
        {
            DateTime dt;
            // Example: a local-format time of 13:00 on a machine at UTC+1 is assumed local and
            // returned as 12:00 UTC.
            if (!string.IsNullOrEmpty(s) && DateTime.TryParse(s, CultureInfo.CurrentCulture,
                    DateTimeStyles.AssumeLocal | DateTimeStyles.AdjustToUniversal, out dt))
                return dt;
            // Null, empty and unreadable strings all end here as MinValue.
            return DateTime.MinValue;
        }

        public static string DateToLocalStr(DateTime dt)
        {
            // The long date format of the current culture, in local time.
            return dt.ToLocalTime().ToLongDateString();
        }

        public static string DateToLocalStrShort(DateTime dt)
        {
            return dt.ToLocalTime().ToShortDateString();
        }

        // "n seconds/minutes/hours ago", the local date for older ones
        public static string GetFriendlyDate(DateTime dt)
        {
            // A date in the future (clock skew) is clamped to zero and shows as "0 seconds ago".
            TimeSpan ago = DateTime.UtcNow - dt.ToUniversalTime();
            if (ago.TotalSeconds < 0)
                ago = TimeSpan.Zero;
            // Examples: 45 s gives "45" plus the seconds and "ago" strings; 61 s gives 1 with the
            // singular minute word; 90 min gives 1 with the singular hour word; 26 h falls through
            // to the short date. Seconds have no singular form.
            if (ago.TotalMinutes < 1)
                return (int)ago.TotalSeconds + " " + FenbeTor.Logic.Resources.Resources.STR_SECONDS + " " + FenbeTor.Logic.Resources.Resources.STR_AGO;
            if (ago.TotalHours < 1)
                return (int)ago.TotalMinutes + " " + ((int)ago.TotalMinutes == 1 ? FenbeTor.Logic.Resources.Resources.STR_MINUTE : FenbeTor.Logic.Resources.Resources.STR_MINUTES) + " " + FenbeTor.Logic.Resources.Resources.STR_AGO;
            if (ago.TotalDays < 1)
                return (int)ago.TotalHours + " " + ((int)ago.TotalHours == 1 ? FenbeTor.Logic.Resources.Resources.STR_HOUR : FenbeTor.Logic.Resources.Resources.STR_HOURS) + " " + FenbeTor.Logic.Resources.Resources.STR_AGO;
            return DateToLocalStrShort(dt);
        }

        #endregion

        #region ids, strings, dictionaries

        // Local ids are GUIDs; the server keeps 24-hex ObjectIds. Ids that are not GUIDs pass unchanged.
        public static string UUIDToMongoId(string id)
        {
            Guid g;
            // Only 36-character strings that parse as GUIDs are converted: the dashes are removed,
            // leaving 32 hex digits, of which the first 24 are kept in lower case.
            if (string.IsNullOrEmpty(id) || id.Length != 36 || !Guid.TryParse(id, out g))
                return id;
            return id.Replace("-", "").Substring(0, 24).ToLower();
        }

        // "id" of the object created by an add/* request ({"id":..} or {"result":{"id":..}}); null if none
        public static string GetIdFromResponse(string json)
        {
            try
            {
                // Invalid JSON or null input throws and returns null through the catch.
                JToken t = JToken.Parse(json);
                // A top-level string "id" wins. Otherwise the first nested "id" or "_id" string in
                // document order is taken. A bare JSON value fails the container cast and yields
                // null.
                if (t is JObject && t["id"] != null && t["id"].Type == JTokenType.String)
                    return (string)t["id"];
                JProperty p = ((JContainer)t).Descendants().OfType<JProperty>()
                    .FirstOrDefault(x => (x.Name == "id" || x.Name == "_id") && x.Value.Type == JTokenType.String);
                return p != null ? (string)p.Value : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Book id without version marker ("<id>_<marker>")
        public static string GetPureBookId(string bookId)
        {
            if (string.IsNullOrEmpty(bookId))
                return bookId;
            int pos = bookId.IndexOf('_');
            // Cut at the first underscore: "abc_2" gives "abc". An underscore at position 0 leaves
            // the id unchanged.
            return pos > 0 ? bookId.Substring(0, pos) : bookId;
        }

        public static string ReplaceLastOccurrence(string source, string find, string replace)
        {
            // Example: ("a.b.c", ".", "-") gives "a.b-c"; when find does not occur, source is
            // returned unchanged.
            int pos = source.LastIndexOf(find);
            if (pos < 0)
                return source;
            return source.Remove(pos, find.Length).Insert(pos, replace);
        }

        // Value of key, null when the dictionary or the key is absent
        private static TValue Lookup<TKey, TValue>(Dictionary<TKey, TValue> d, TKey key) where TValue : class
        {
            TValue value;
            // Checking for null avoids the exceptions that a null dictionary or a null key would
            // raise; the class constraint is what allows null as the "absent" result.
            if (d == null || key == null || !d.TryGetValue(key, out value))
                return null;
            return value;
        }

        public static object GetValueDict(Dictionary<object, object> d, object key) { return Lookup(d, key); }

        public static object GetValueDictStr(Dictionary<string, object> d, string key) { return Lookup(d, key); }

        public static string GetValueDictStrStr(Dictionary<string, string> d, string key) { return Lookup(d, key); }

        // Value as text: strings as they are, anything else (lists, objects, numbers) as JSON; null if absent
        public static string GetValueDictToString(Dictionary<string, object> d, string key)
        {
            object value = GetValueDictStr(d, key);
            if (value == null)
                return null;
            // Plain strings and string JValues come back without quotes; everything else is
            // compact JSON, e.g. a list of 1 and 2 becomes "[1,2]".
            if (value is string)
                return (string)value;
            if (value is JValue && ((JValue)value).Type == JTokenType.String)
                return (string)(JValue)value;
            return JsonConvert.SerializeObject(value, Formatting.None);
        }

        // Query parameters of an external link (dalrenor://...?u=&uid=&cid=&bid=&p=)
        public static Dictionary<string, string> ParseExternalUrlParam(string url)
        {
            var param = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(url))
                return param;
            int pos = url.IndexOf('?');
            string query = pos >= 0 ? url.Substring(pos + 1) : url.Substring(url.IndexOf("://") >= 0 ? url.IndexOf("://") + 3 : 0);
            foreach (string part in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                string k = Uri.UnescapeDataString(eq >= 0 ? part.Substring(0, eq) : part);
                // '+' becomes a space in values only, before unescaping; a part without '=' maps
                // to "", and a repeated key keeps its last value.
                string v = eq >= 0 ? Uri.UnescapeDataString(part.Substring(eq + 1).Replace('+', ' ')) : "";
                param[k] = v;
            }
            return param;
        }

        // Masks password query values (and password members of a JSON body) before a url or body is logged
        public static string RemovePassword(string url)
        {
            if (string.IsNullOrEmpty(url))
                return url;
            // Masks JSON members: {"password":"abc"} becomes {"password":"****"}. The character
            // class skips escaped characters, so an escaped quote inside the value does not end
            // the match early.
            url = Regex.Replace(url, "(\"(?:password|newPassword)\"\\s*:\\s*\")(?:[^\"\\\\]|\\\\.)*", "$1****", RegexOptions.IgnoreCase);
            // Masks query values up to the next '&': "a?pwd=abc&x=1" becomes "a?pwd=****&x=1".
            // Matching ignores case.
            return Regex.Replace(url, "((?:password|pwd|tmpPwd|newPwd)=)[^&]*", "$1****", RegexOptions.IgnoreCase);
        }

        public static string ExceptionToStr(Exception e)
        {
            var sb = new StringBuilder();
            // Messages are joined from the outermost to the innermost exception with " -> "; a
            // null exception gives "".
            for (Exception ex = e; ex != null; ex = ex.InnerException)
            {
                if (sb.Length > 0)
                    sb.Append(" -> ");
                sb.Append(ex.Message);
            }
            return sb.ToString();
        }

        public static string Base64Encode(string s)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        }

        public static string Base64Decode(string s)
        {
            // Input that is not valid Base64 throws FormatException, which callers must handle.
            return Encoding.UTF8.GetString(Convert.FromBase64String(s));
        }

        #endregion

        #region device, network

        // { deviceId, deviceIdSource }
        public static string[] GetDeviceId()
        {
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    // The 64-bit registry view is opened explicitly, so a 32-bit process reads the
                    // same MachineGuid as a 64-bit one. The sources are tried in order: machine
                    // GUID or /etc/machine-id, then a MAC address, then the machine name. The
                    // second element names the source used.
                    using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    {
                        string guid = k != null ? k.GetValue("MachineGuid") as string : null;
                        if (!string.IsNullOrEmpty(guid))
                            return new string[] { guid, "MachineGuid" };
                    }
                }
                else if (File.Exists("/etc/machine-id"))
                {
                    string id = File.ReadAllText("/etc/machine-id").Trim();
                    if (!string.IsNullOrEmpty(id))
                        return new string[] { id, "machine-id" };
                }
            }
            catch (Exception)
            {
            }
            try
            {
                // The first non-loopback adapter with a 6-byte address in enumeration order is
                // used, whatever its state.
                NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                    n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetPhysicalAddress().GetAddressBytes().Length == 6);
                if (nic != null)
                    return new string[] { nic.GetPhysicalAddress().ToString(), "MAC" };
            }
            catch (Exception)
            {
            }
            // The last resort when every other source failed or threw.
            return new string[] { Environment.MachineName, "MachineName" };
        }

        // e.g. "Windows 10 Pro"; on other systems the distribution name
        public static string GetOSFriendlyName()
        {
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    {
                        string name = k != null ? k.GetValue("ProductName") as string : null;
                        if (!string.IsNullOrEmpty(name))
                            return name;
                    }
                }
                else if (File.Exists("/etc/os-release"))
                {
                    // The value of PRETTY_NAME is returned without its surrounding quotes.
                    string line = File.ReadAllLines("/etc/os-release").FirstOrDefault(l => l.StartsWith("PRETTY_NAME="));
                    if (line != null)
                        return line.Substring("PRETTY_NAME=".Length).Trim('"');
                }
            }
            catch (Exception)
            {
            }
            // Used when the registry or file gave nothing, or reading them threw.
            return Environment.OSVersion.VersionString;
        }

        // Local IPv4 address as text ("" when there is none)
        public static string GetLocalIPAddress()
        {
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Returns the first IPv4 address of the first interface that is up and not
                    // loopback, in enumeration order.
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;
                    foreach (UnicastIPAddressInformation a in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (a.Address.AddressFamily == AddressFamily.InterNetwork)
                            return a.Address.ToString();
                    }
                }
            }
            catch (Exception)
            {
            }
            return "";
        }

        // "host:port" of the proxy to use for url ("" when direct). proxySetting "auto" = the system proxy.
        public static string GetProxy(string proxySetting, string url)
        {
            try
            {
                // Any setting other than "auto" is returned as given, whether a fixed "host:port",
                // an empty string or null.
                if (!"auto".Equals(proxySetting))
                    return proxySetting;
                Uri uri = new Uri(url);
                IWebProxy proxy = WebRequest.GetSystemWebProxy();
                if (proxy == null || proxy.IsBypassed(uri))
                    return "";
                Uri p = proxy.GetProxy(uri);
                // The system proxy returns the destination itself when no proxy applies, which the
                // p == uri check treats as a direct connection. Authority gives "host:port",
                // omitting a default port.
                if (p == null || p == uri)
                    return "";
                return p.Authority;
            }
            catch (Exception)
            {
                // A malformed url or a system error means a direct connection.
                return "";
            }
        }

        public static FenbeTor.Logic.RCLibrary.ApiUrlVariant GetApiUrlVariant()
        {
            string url = CacheHolder.Instance.GetValue("ServerUrl");
            // Comparisons are exact strings: the production URL without its trailing slash is not
            // matched here and ends up as Other14.
            if (string.IsNullOrEmpty(url) || url.Equals(StateWatcher.PROD_SERVER_URL))
                return ApiUrlVariant.Prod14;
            if (url.Equals(StateWatcher.DEV_SERVER_URL))
                return ApiUrlVariant.Dev14;
            // Any URL containing "/v12" is taken for the older API, whatever its host.
            if (url.Contains("/v12"))
                return ApiUrlVariant.Other12;
            return ApiUrlVariant.Other14;
        }

        // Two-letter code of the language chosen in the options ("Language"), else of the system
        public static string GetLanguageCode()
        {
            string lang = CacheHolder.Instance.GetLanguage();
            if (!string.IsNullOrEmpty(lang))
            {
                // The setting may hold a code, an English name or a native name; "de", "German"
                // and "Deutsch" all give "de". Unmatched values fall back to the UI culture.
                CultureInfo ci = CultureInfo.GetCultures(CultureTypes.NeutralCultures).FirstOrDefault(c =>
                    lang.Equals(c.Name, StringComparison.OrdinalIgnoreCase) || lang.Equals(c.EnglishName, StringComparison.OrdinalIgnoreCase)
                    || lang.Equals(c.NativeName, StringComparison.OrdinalIgnoreCase));
                if (ci != null)
                    return ci.TwoLetterISOLanguageName;
            }
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        }

        #endregion

        #region application, error reports

        public static void SetExitCode(bool cleanExit)
        {
            // The code only takes effect when the process later exits: 0 for a clean exit, 1
            // otherwise.
            Environment.ExitCode = cleanExit ? 0 : 1;
        }

        public static void RestartApp(Process proc)
        {
            // Starts the same executable again without arguments, then ends this process with
            // Kill, so no shutdown code of the current process runs.
            Process.Start(proc.MainModule.FileName);
            proc.Kill();
        }

        private static string BuildErrorReport(string descr)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Description: " + descr);
            sb.AppendLine("User: " + CacheHolder.Instance.GetValue("DalreNorLogin"));
            sb.AppendLine("OS: " + GetOSFriendlyName());
            sb.AppendLine("Device: " + string.Join(" ", GetDeviceId()));
            // GetEntryAssembly can be null when started from unmanaged code, in which case the
            // version is left empty.
            sb.AppendLine("App: " + StateWatcher.GetBrandData("app_name") + " " + (System.Reflection.Assembly.GetEntryAssembly() != null ?
                System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString() : ""));
            sb.AppendLine("Server: " + StateWatcher.getServerUrl(true) + ", online: " + StateWatcher.isOnline);
            sb.AppendLine("#### Requests ####");
            sb.AppendLine(URLRequest.GetDebugInfo());
            if (GetGlobalData != null)
                sb.AppendLine(GetGlobalData());
            try
            {
                if (File.Exists(LogWriter.logPath))
                {
                    sb.AppendLine("#### Log ####");
                    // FileShare.ReadWrite allows reading the log while LogWriter keeps it open for
                    // writing; if reading fails, the report is returned without the log section.
                    using (var fs = new FileStream(LogWriter.logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var reader = new StreamReader(fs))
                        sb.AppendLine(reader.ReadToEnd());
                }
            }
            catch (Exception)
            {
            }
            return sb.ToString();
        }

        // Sends the report to the server as an "ErrorReport" user activity; true when the server accepted it
        public static bool SendAutomaticErrorReport(string descr)
        {
            try
            {
                string[] src = GetDeviceId();
                var activity = new List<Dictionary<string, object>>
                {
                    new Dictionary<string, object>
                    {
                        { "date", DateToServerStr(DateTime.Now).Replace("Z", ".000Z") },
                        { "deviceId", src[0] },
                        { "deviceIdSource", src[1] },
                        { "sessionId", StateWatcher.sessionId },
                        { "osName", "Windows" },
                        { "osVersion", GetOSFriendlyName() },
                        { "type", "ErrorReport" },
                        { "description", descr },
                        { "result", "Success" },
                        { "data", new Dictionary<string, object> { { "report", BuildErrorReport(descr) } } }
                    }
                };
                // A null response counts as failure, and any exception is logged and also returns
                // false.
                string ret = new URLRequest().AddUserActivityLog(JsonConvert.SerializeObject(activity, Formatting.None));
                string err;
                return ret != null && ReqParser.IsResponseSuccessful(ret, out err);
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog("Utility.SendAutomaticErrorReport: " + e.Message);
                return false;
            }
        }

        // Writes the report into the log folder and opens a new e-mail with it (the file is to be attached)
        public static void SendManualErrorReport(string descr)
        {
            // Named by local time to the second, so two reports within the same second write the
            // same file.
            string path = Path.Combine(GetLogDir(), "error_report_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
            File.WriteAllText(path, BuildErrorReport(descr));
            string subject = StateWatcher.GetBrandData("app_name") + " error report";
            string body = descr + "\r\n\r\nPlease attach the report file: " + path;
            // The mailto link has no recipient. Subject and body are escaped, and the file is not
            // attached automatically; the body tells the user where it is.
            Process.Start("mailto:?subject=" + Uri.EscapeDataString(subject) + "&body=" + Uri.EscapeDataString(body));
        }

        #endregion

        #region WPF and Windows desktop helpers (called only by the WPF program)

        [DllImport("user32.dll")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
        private const uint WM_SYSCOMMAND = 0x0112;
        private const int SC_CLOSE = 0xF060;

        public static void ShowTouchKeyboard()
        {
            try
            {
                // TabTip is looked for under Common Program Files; when it is absent nothing is
                // started.
                string tabTip = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), @"microsoft shared\ink\TabTip.exe");
                if (File.Exists(tabTip))
                    Process.Start(tabTip);
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog("Utility.ShowTouchKeyboard: " + e.Message);
            }
        }

        public static void CloseTouchKeyboard()
        {
            try
            {
                // The keyboard window is found by its class name; PostMessage queues the close
                // command and returns without waiting.
                IntPtr wnd = FindWindow("IPTip_Main_Window", null);
                if (wnd != IntPtr.Zero)
                    PostMessage(wnd, WM_SYSCOMMAND, new IntPtr(SC_CLOSE), IntPtr.Zero);
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog("Utility.CloseTouchKeyboard: " + e.Message);
            }
        }

        // True while one of the application's windows is the active one
        public static bool IsApplicationActivated()
        {
            // no lambda here: its cached delegate would sit in the class shared by all lambdas of Utility and
            // make them fail without WPF
            if (System.Windows.Application.Current == null)
                return false;
            // Returns false when no Application exists, e.g. outside the WPF program.
            foreach (System.Windows.Window w in System.Windows.Application.Current.Windows)
            {
                if (w.IsActive)
                    return true;
            }
            return false;
        }

        // First element of the given type below element in the visual tree (element itself included)
        public static System.Windows.Media.Visual GetDescendantByType(this System.Windows.Media.Visual element, Type type)
        {
            // Exact type match, so subclasses of type are not found. ApplyTemplate runs first so
            // templated children exist before they are counted. The search is depth-first and
            // stops at the first match.
            if (element == null)
                return null;
            if (element.GetType() == type)
                return element;
            if (element is System.Windows.FrameworkElement)
                (element as System.Windows.FrameworkElement).ApplyTemplate();
            System.Windows.Media.Visual found = null;
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(element) && found == null; i++)
            {
                found = GetDescendantByType(System.Windows.Media.VisualTreeHelper.GetChild(element, i) as System.Windows.Media.Visual, type);
            }
            return found;
        }

        // First element with the given Tag below element in the visual tree
        public static object GetDescendantByTag(System.Windows.Media.Visual element, object tag)
        {
            if (element == null)
                return null;
            // tag must not be null, since its Equals is called on every FrameworkElement visited.
            if (element is System.Windows.FrameworkElement && tag.Equals((element as System.Windows.FrameworkElement).Tag))
                return element;
            if (element is System.Windows.FrameworkElement)
                (element as System.Windows.FrameworkElement).ApplyTemplate();
            object found = null;
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(element) && found == null; i++)
            {
                found = GetDescendantByTag(System.Windows.Media.VisualTreeHelper.GetChild(element, i) as System.Windows.Media.Visual, tag);
            }
            return found;
        }

        // Nearest ancestor of the given type (null if none)
        public static System.Windows.Media.Visual GetParentByType(System.Windows.DependencyObject element, Type type)
        {
            // The search starts at the parent, so element itself never matches; IsInstanceOfType
            // also accepts subclasses, unlike GetDescendantByType.
            System.Windows.DependencyObject parent = element != null ? System.Windows.Media.VisualTreeHelper.GetParent(element) : null;
            while (parent != null && !type.IsInstanceOfType(parent))
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            return parent as System.Windows.Media.Visual;
        }

        // Paints the background of element and of its scroll viewer with color
        public static void ColorElement(System.Windows.FrameworkElement element, System.Windows.Media.Color color)
        {
            var brush = new System.Windows.Media.SolidColorBrush(color);
            // Only a Control or a Panel gets the background; one brush instance is shared with the
            // scroll viewer.
            if (element is System.Windows.Controls.Control)
                (element as System.Windows.Controls.Control).Background = brush;
            else if (element is System.Windows.Controls.Panel)
                (element as System.Windows.Controls.Panel).Background = brush;
            // The first ScrollViewer in the tree below element is coloured, and element itself
            // when it is one.
            var scroller = GetDescendantByType(element, typeof(System.Windows.Controls.ScrollViewer)) as System.Windows.Controls.ScrollViewer;
            if (scroller != null)
                scroller.Background = brush;
        }

        // Copy of a WPF element (through XAML)
        public static object DeepCopy(object element)
        {
            // The copy contains only what XamlWriter can serialise; event handlers attached in
            // code do not carry over.
            string xaml = System.Windows.Markup.XamlWriter.Save(element);
            return System.Windows.Markup.XamlReader.Parse(xaml);
        }

        #endregion
    }
}
