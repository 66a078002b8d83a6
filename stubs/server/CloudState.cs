// Stand-in for the maker's book-cloud API server (stubs/server): the server's data and rules.
// Users, tokens, institutions, clouds, books, annotations, comments, bookmarks, tags, stars, app states, activity records,
// read statistics, config, service notifications and actions, seeded from data/seed.json and kept in memory.
// Every record carries created/updated and an update stamp (epoch ms) so get/all gives the whole state and delta/all the changes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BookCloud
{
    public class CloudState
    {
        public class Token
        {
            public string Value;
            public string UserId;
            public DateTime Expires;
            public string Session;  // the refresh token an access token came from
        }

        public class Upload
        {
            public string Id;
            public string Extension;
            public byte[] Bytes;
        }

        public readonly object Sync = new object();

        public JObject Config = new JObject();
        public List<JObject> Institutions = new List<JObject>();
        public List<JObject> Users = new List<JObject>();
        public List<JObject> Clouds = new List<JObject>();
        public List<JObject> Books = new List<JObject>();
        public List<JObject> Annotations = new List<JObject>();
        public List<JObject> Comments = new List<JObject>();
        public List<JObject> Bookmarks = new List<JObject>();
        public List<JObject> Tags = new List<JObject>();
        public List<JObject> Stars = new List<JObject>();
        public List<JObject> AppStates = new List<JObject>();
        public List<JObject> Actions = new List<JObject>();
        public List<JObject> ServiceNotifications = new List<JObject>();
        public List<JObject> Activities = new List<JObject>();
        public List<JObject> ReadStats = new List<JObject>();
        public List<string> Audits = new List<string>();
        public Dictionary<string, Upload> Uploads = new Dictionary<string, Upload>();

        /// <summary>Mails the server would send (to, text), e.g. the temporary password of resetpasswordgen.</summary>
        public List<KeyValuePair<string, string>> Outbox = new List<KeyValuePair<string, string>>();

        public TimeSpan AccessTokenLifetime = TimeSpan.FromHours(1);
        public TimeSpan RefreshTokenLifetime = TimeSpan.FromDays(90);
        public TimeSpan TempPasswordLifetime = TimeSpan.FromHours(1);

        public string FilesDir;

        private Dictionary<string, string> passwordHashes = new Dictionary<string, string>();
        private Dictionary<string, Token> accessTokens = new Dictionary<string, Token>();
        private Dictionary<string, Token> refreshTokens = new Dictionary<string, Token>();
        private Dictionary<string, Token> tempPasswords = new Dictionary<string, Token>();

        /// <summary>Per session: the e-mail of the user an admin acts for (the last userEmail the client sent).</summary>
        public Dictionary<string, string> ActingFor = new Dictionary<string, string>();
        private long lastStamp;
        private long idCounter = new Random().Next(1 << 24);
        private RandomNumberGenerator rng = RandomNumberGenerator.Create();

        public static readonly string[] AdminRoles = { "Admin", "ResellerAdmin", "SchoolAdmin" };
        private static readonly string[] UrlKeys = { "downloadURI", "imageURI", "imageThumbnailURI", "url", "thumbnailURI", "photo", "destinationUrl" };

        public static JToken Parse(string json)
        {
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double })
            {
                return JToken.ReadFrom(reader);
            }
        }

        public void Load(string dataDir)
        {
            FilesDir = Path.Combine(dataDir, "files");
            JObject seed = (JObject)Parse(File.ReadAllText(Path.Combine(dataDir, "seed.json")));
            Config = (JObject)seed["config"] ?? new JObject();
            Institutions = List(seed, "institutions");
            Users = List(seed, "users");
            Clouds = List(seed, "clouds");
            Books = List(seed, "books");
            Annotations = List(seed, "annotations");
            Comments = List(seed, "comments");
            Bookmarks = List(seed, "bookmarks");
            Tags = List(seed, "tags");
            Actions = List(seed, "actions");
            ServiceNotifications = List(seed, "serviceNotifications");
            foreach (JObject u in Users)
            {
                SetPassword(u, (string)u["password"]);
                u.Remove("password");
            }
            foreach (JObject b in Books)
            {
                string uri = (string)b["downloadURI"];
                if (uri != null && uri.StartsWith("files/") && File.Exists(Path.Combine(FilesDir, uri.Substring(6))))
                    b["fileSize"] = (int)new FileInfo(Path.Combine(FilesDir, uri.Substring(6))).Length;
            }
            foreach (var list in new[] { Users, Clouds, Books, Annotations, Comments, Bookmarks, Tags })
            {
                foreach (JObject o in list)
                    Touch(o);
            }
        }

        private static List<JObject> List(JObject seed, string key)
        {
            return seed[key] == null ? new List<JObject>() : seed[key].Children<JObject>().ToList();
        }

        // ---------------------------------------------------------------- stamps, ids, dates

        public long Stamp()
        {
            long now = NowMs();
            lastStamp = Math.Max(now, lastStamp + 1);
            return lastStamp;
        }

        public static long NowMs()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        public static string DateStr(long ms)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(ms).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        }

        public void Touch(JObject o)
        {
            long ms = Stamp();
            if (o["created"] == null)
                o["created"] = DateStr(ms);
            o["updated"] = DateStr(ms);
            o["_ms"] = ms;
            if (o["id"] == null)
                o["id"] = NewId();
        }

        public void MarkDeleted(JObject o)
        {
            o["deleted"] = true;
            Touch(o);
        }

        public static long Ms(JObject o)
        {
            return o["_ms"] == null ? 0 : (long)o["_ms"];
        }

        public static bool IsDeleted(JObject o)
        {
            return o["deleted"] != null && o["deleted"].Type == JTokenType.Boolean && (bool)o["deleted"];
        }

        public string NewId()
        {
            long secs = NowMs() / 1000;
            idCounter++;
            return secs.ToString("x8") + idCounter.ToString("x16");
        }

        public string RandomString(int bytes)
        {
            byte[] b = new byte[bytes];
            rng.GetBytes(b);
            return string.Concat(b.Select(x => x.ToString("x2")));
        }

        public static JObject FindById(List<JObject> list, string id)
        {
            return id == null ? null : list.FirstOrDefault(o => id.Equals((string)o["id"]));
        }

        public JObject FindUserByEmail(string email)
        {
            if (string.IsNullOrEmpty(email))
                return null;
            return Users.FirstOrDefault(u => string.Equals((string)u["email"], email.Trim(), StringComparison.OrdinalIgnoreCase) && !IsDeleted(u));
        }

        public static List<string> Strings(JToken t)
        {
            return t is JArray ? t.Select(x => (string)x).Where(x => x != null).ToList() : new List<string>();
        }

        // ---------------------------------------------------------------- passwords and tokens

        private static string Hash(string userId, string pwd)
        {
            using (var sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(userId + ":" + pwd)));
            }
        }

        public void SetPassword(JObject user, string pwd)
        {
            passwordHashes[(string)user["id"]] = Hash((string)user["id"], pwd ?? "");
        }

        public bool CheckPassword(JObject user, string pwd)
        {
            string h;
            return passwordHashes.TryGetValue((string)user["id"], out h) && h == Hash((string)user["id"], pwd ?? "");
        }

        public string[] IssueTokens(JObject user)
        {
            var refresh = new Token { Value = RandomString(16), UserId = (string)user["id"], Expires = DateTime.UtcNow + RefreshTokenLifetime };
            refreshTokens[refresh.Value] = refresh;
            return new[] { IssueAccessToken(refresh), refresh.Value };
        }

        private string IssueAccessToken(Token refresh)
        {
            var access = new Token { Value = RandomString(16), UserId = refresh.UserId, Expires = DateTime.UtcNow + AccessTokenLifetime, Session = refresh.Value };
            accessTokens[access.Value] = access;
            return access.Value;
        }

        /// <summary>A new access token for a refresh token; the refresh token itself stays valid. Null and the error otherwise.</summary>
        public string RefreshAccessToken(string refreshToken, out string error)
        {
            Token t;
            error = null;
            if (string.IsNullOrEmpty(refreshToken) || !refreshTokens.TryGetValue(refreshToken, out t) || FindById(Users, t.UserId) == null)
            {
                error = "Unknown refresh token";
                return null;
            }
            if (t.Expires < DateTime.UtcNow)
            {
                error = "Refresh token expired";
                return null;
            }
            return IssueAccessToken(t);
        }

        /// <summary>The user of an access token; error "Token is absent" or "Invalid token" (unknown or expired) otherwise.</summary>
        public JObject UserForAccessToken(string accessToken, out string error)
        {
            Token t;
            error = null;
            if (string.IsNullOrEmpty(accessToken))
            {
                error = "Token is absent";
                return null;
            }
            JObject user = accessTokens.TryGetValue(accessToken, out t) ? FindById(Users, t.UserId) : null;
            if (user == null || t.Expires < DateTime.UtcNow || IsDeleted(user))
            {
                error = "Invalid token";
                return null;
            }
            return user;
        }

        /// <summary>The session (refresh token) of a valid access token.</summary>
        public string SessionOf(string accessToken)
        {
            Token t;
            return accessTokens.TryGetValue(accessToken ?? "", out t) ? t.Session : null;
        }

        public string NewTempPassword(JObject user)
        {
            var t = new Token { Value = RandomString(4), UserId = (string)user["id"], Expires = DateTime.UtcNow + TempPasswordLifetime };
            tempPasswords[t.UserId] = t;
            Outbox.Add(new KeyValuePair<string, string>((string)user["email"], t.Value));
            return t.Value;
        }

        public bool UseTempPassword(JObject user, string tmpPwd)
        {
            Token t;
            if (!tempPasswords.TryGetValue((string)user["id"], out t) || t.Value != tmpPwd || t.Expires < DateTime.UtcNow)
                return false;
            tempPasswords.Remove(t.UserId);
            return true;
        }

        // ---------------------------------------------------------------- roles and visibility

        public static bool IsAdmin(JObject user)
        {
            return AdminRoles.Contains((string)user["role"]);
        }

        public JObject Institution(string name)
        {
            return Institutions.FirstOrDefault(i => (string)i["name"] == name);
        }

        /// <summary>Institutions an admin looks after: all for Admin, else his own and those his reseller institution resells.</summary>
        public List<JObject> InstitutionsOf(JObject admin)
        {
            string own = (string)admin["institution"];
            if ((string)admin["role"] == "Admin")
                return Institutions.ToList();
            return Institutions.Where(i => (string)i["name"] == own || (string)i["resellerInstitutionName"] == own).ToList();
        }

        public bool MayActFor(JObject admin, JObject user)
        {
            return IsAdmin(admin) && InstitutionsOf(admin).Any(i => (string)i["name"] == (string)user["institution"]);
        }

        public List<JObject> CloudsOf(JObject user)
        {
            string id = (string)user["id"];
            return Clouds.Where(c => !IsDeleted(c) && (Strings(c["members"]).Contains(id) || Strings(c["admins"]).Contains(id))).ToList();
        }

        public HashSet<string> BookIdsOf(JObject user)
        {
            return new HashSet<string>(CloudsOf(user).SelectMany(c => Strings(c["books"])));
        }

        public bool IsCloudAdmin(JObject user, JObject cloud)
        {
            return Strings(cloud["admins"]).Contains((string)user["id"]) || (string)user["role"] == "Admin";
        }

        public bool MayAddBook(JObject user, JObject cloud)
        {
            if (IsCloudAdmin(user, cloud))
                return true;
            bool member = Strings(cloud["members"]).Contains((string)user["id"]);
            bool purchases = Users.Any(u => (string)u["myPurchasesCloud"] == (string)cloud["id"]);
            string type = (string)cloud["type"];
            return member && !purchases && (type == "User" || type == "School") && !(bool)(cloud["addBookAdminOnly"] ?? false);
        }

        public bool MayEditBook(JObject user, JObject book)
        {
            string id = (string)book["id"];
            return (string)book["owner"] == (string)user["id"] || (string)user["role"] == "Admin"
                || CloudsOf(user).Any(c => Strings(c["books"]).Contains(id) && IsCloudAdmin(user, c));
        }

        private static int VersionNum(JObject o)
        {
            int v;
            return int.TryParse((string)o["version"], out v) ? v : 1;
        }

        public bool AnnotationVisible(JObject a, JObject user, List<JObject> clouds, HashSet<string> bookIds, int upTo)
        {
            if (VersionNum(a) > upTo)
                return false;
            string uid = (string)user["id"];
            if ((string)a["author"] == uid)
                return true;
            if (!bookIds.Contains((string)a["book"]))
                return false;
            if (a["options"] is JObject && (string)a["options"]["type"] == "PUBLISHER")
                return true;
            return Strings(a["visibleToUsers"]).Contains(uid) || Strings(a["visibleInClouds"]).Intersect(clouds.Select(c => (string)c["id"])).Any();
        }

        public bool CommentVisible(JObject cm, JObject user, List<JObject> clouds, HashSet<string> bookIds, int upTo)
        {
            if ((string)cm["authorId"] == (string)user["id"])
                return true;
            if (Strings(cm["visibleInClouds"]).Intersect(clouds.Select(c => (string)c["id"])).Any())
                return true;
            JObject annot = FindById(Annotations, (string)cm["subjectId"]);
            return annot != null && Strings(cm["visibleInClouds"]).Count == 0 && AnnotationVisible(annot, user, clouds, bookIds, upTo);
        }

        // ---------------------------------------------------------------- output

        /// <summary>A copy for the reply: internal keys dropped, stored relative URLs ("files/...", "api/...") made absolute from the request's base.</summary>
        public static JObject Out(JObject o, string baseUrl)
        {
            JObject r = (JObject)o.DeepClone();
            foreach (var p in r.Properties().Where(p => p.Name.StartsWith("_")).ToList())
                p.Remove();
            foreach (JValue v in r.Descendants().OfType<JValue>().ToList())
            {
                var p = v.Parent is JArray ? v.Parent.Parent as JProperty : v.Parent as JProperty;
                if (p != null && (UrlKeys.Contains(p.Name) || p.Name == "urls") && v.Type == JTokenType.String && (((string)v).StartsWith("files/") || ((string)v).StartsWith("api/")))
                    v.Value = baseUrl + (string)v;
            }
            return r;
        }

        public static JObject OutUser(JObject u, string baseUrl)
        {
            var r = new JObject();
            foreach (string key in new[] { "id", "email", "firstName", "lastName", "username", "photo", "thumbnailURI", "institution", "role", "created", "updated" })
                r[key] = u[key] ?? "";
            return Out(r, baseUrl);
        }

        public static JObject OutLogin(JObject u, string baseUrl)
        {
            var r = new JObject();
            r["userID"] = u["id"];
            foreach (string key in new[] { "email", "firstName", "lastName", "role", "institution", "status", "language", "thumbnailURI", "adobeUuid", "myPurchasesCloud", "myIntLoginsCloud", "primaryCloudName" })
                r[key] = u[key] ?? "";
            r["availableAppModules"] = u["availableAppModules"] ?? new JArray();
            return Out(r, baseUrl);
        }

        /// <summary>The users a user may see: himself and the members and admins of his clouds.</summary>
        public List<JObject> UsersSeenBy(JObject user)
        {
            var ids = new HashSet<string>(CloudsOf(user).SelectMany(c => Strings(c["members"]).Concat(Strings(c["admins"]))));
            ids.Add((string)user["id"]);
            return Users.Where(u => ids.Contains((string)u["id"]) && !IsDeleted(u)).ToList();
        }

        /// <summary>get/all (since = -1: whole state, plural keys) or delta/all (changes since a stamp, singular keys).</summary>
        public JObject Collect(JObject user, string baseUrl, long since, int upTo, bool appStates)
        {
            bool all = since < 0;
            string uid = (string)user["id"];
            List<JObject> clouds = CloudsOf(user);
            HashSet<string> bookIds = BookIdsOf(user);
            Func<JObject, bool> changed = o => all ? !IsDeleted(o) : Ms(o) >= since;

            var cloudOut = clouds.Where(changed).ToList();
            if (!all)
            {
                // clouds deleted or left since then
                foreach (JObject c in Clouds.Where(c => Ms(c) >= since || (c["_left"] is JObject && c["_left"][uid] != null && (long)c["_left"][uid] >= since)))
                {
                    bool wasIn = Strings(c["members"]).Contains(uid) || Strings(c["admins"]).Contains(uid) || (c["_left"] is JObject && c["_left"][uid] != null);
                    if (!clouds.Contains(c) && wasIn)
                    {
                        JObject gone = (JObject)c.DeepClone();
                        gone["deleted"] = true;
                        cloudOut.Add(gone);
                    }
                }
            }
            var bookOut = Books.Where(b => bookIds.Contains((string)b["id"]) && !IsDeleted(b)
                && (all || Ms(b) >= since || cloudOut.Any(c => !IsDeleted(c) && Strings(c["books"]).Contains((string)b["id"])))).ToList();
            if (!all)
                bookOut.AddRange(Books.Where(b => IsDeleted(b) && Ms(b) >= since));

            var r = new JObject();
            r[all ? "clouds" : "cloud"] = new JArray(cloudOut.Select(c => Out(c, baseUrl)));
            r[all ? "books" : "book"] = new JArray(bookOut.Select(b => Out(b, baseUrl)));
            if (all)
                r["users"] = new JArray(UsersSeenBy(user).Select(u => OutUser(u, baseUrl)));
            r[all ? "annotations" : "annotation"] = new JArray(Annotations.Where(a => changed(a) && AnnotationVisible(a, user, clouds, bookIds, upTo)).Select(a => Out(a, baseUrl)));
            r[all ? "comments" : "comment"] = new JArray(Comments.Where(c => changed(c) && CommentVisible(c, user, clouds, bookIds, upTo)).Select(c => Out(c, baseUrl)));
            r[all ? "bookmarks" : "bookmark"] = new JArray(Bookmarks.Where(b => changed(b) && (string)b["authorId"] == uid).Select(b => Out(b, baseUrl)));
            r[all ? "tags" : "tag"] = new JArray(Tags.Where(t => changed(t) && (string)t["owner"] == uid).Select(t => Out(t, baseUrl)));
            r[all ? "stars" : "star"] = new JArray(Stars.Where(s => changed(s) && (bookIds.Contains((string)s["subject"]) || FindById(Annotations, (string)s["subject"]) != null || FindById(Comments, (string)s["subject"]) != null)).Select(s => Out(s, baseUrl)));
            if (appStates)
                r[all ? "appStates" : "appState"] = new JArray(AppStates.Where(s => (string)s["_user"] == uid && changed(s)).Select(s => Out(s, baseUrl)));
            r["serverMillisec"] = Math.Max(NowMs(), lastStamp);
            return r;
        }
    }
}
