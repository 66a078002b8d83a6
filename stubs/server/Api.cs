// Stand-in for the maker's book-cloud API server (stubs/server): the v14 requests the client sends
// (URLRequest14, FileUploader2), each answered from the state in CloudState and the request.
// Writes answer {"status":"ok"} (with "id" for new records), failures {"error":"..."}.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Newtonsoft.Json.Linq;

namespace BookCloud
{
    public partial class BookCloudServer
    {
        private static readonly string[] AnnotationKeys = { "color", "text", "selectedText", "type", "version", "bookType", "textFormat", "visibleInClouds",
            "visibleToUsers", "tags", "location", "data", "options", "fragmentStartLocation", "fragmentEndLocation", "pageID_str", "pageID_num", "clientCreated", "clientUpdated" };

        private void AddRoutes()
        {
            // sign-in, session and account
            On("GET", "username_validation", UsernameValidation, false);
            On("POST", "token", Token, false);
            On("POST", "login", Login);
            On("GET", "resetpasswordgen", ResetPasswordGen, false);
            On("POST", "resetpassword", ResetPassword, false);
            On("POST", "setpassword", SetPassword);
            On("GET", "status", r => Json(new JObject { ["status"] = "ok", ["serverMillisec"] = CloudState.NowMs() }), false);

            // sync
            On("GET", "config", r => Result(new JObject { ["config"] = CloudState.Out(State.Config, r.BaseUrl) }));
            On("POST", "get/all", GetAll);
            On("GET", "delta/all", DeltaAll);
            On("GET", "list/user", ListUser);
            On("GET", "list/cloud", r => Result(new JObject { ["cloud"] = new JArray(State.CloudsOf(r.Actor).Select(c => CloudState.Out(c, r.BaseUrl))) }));
            On("GET", "list/book", r => Result(new JObject { ["book"] = new JArray(State.Books.Where(b => State.BookIdsOf(r.Actor).Contains((string)b["id"]) && !CloudState.IsDeleted(b)).Select(b => CloudState.Out(b, r.BaseUrl))) }));
            On("GET", "my_actions", r => Result(new JArray(State.Actions.Select(a => CloudState.Out(a, r.BaseUrl)))));
            On("GET", "service_notifications", ServiceNotifications);
            On("POST", "user_activity", UserActivity, false);
            On("PUT", "update/app_state", UpdateAppState);
            On("POST", "add/statistics", AddStatistics);
            On("POST", "get/statistics", GetStatistics);
            On("POST", "audit", r => { State.Audits.Add(r.Body); return Ok(); });

            // notes
            On("POST", "add/annotation", AddAnnotation);
            On("PUT", "update/annotation", UpdateAnnotation);
            On("DELETE", "delete/annotation", r => DeleteNote(r, State.Annotations, "author", "Annotation"));
            On("POST", "add/comment", AddComment);
            On("PUT", "update/comment", r => UpdateNote(r, State.Comments, "authorId", "Comment", "text", "visibleInClouds", "clientUpdated"));
            On("DELETE", "delete/comment", r => DeleteNote(r, State.Comments, "authorId", "Comment"));
            On("POST", "add/bookmark", AddBookmark);
            On("PUT", "update/bookmark", r => UpdateNote(r, State.Bookmarks, "authorId", "Bookmark", "text", "cloudIds", "clientUpdated"));
            On("DELETE", "delete/bookmark", r => DeleteNote(r, State.Bookmarks, "authorId", "Bookmark"));
            On("POST", "add/tag", AddTag);
            On("PUT", "update/tag", r => UpdateNote(r, State.Tags, "owner", "Tag", "type", "version", "name", "bookIds"));
            On("DELETE", "delete/tag", r => DeleteNote(r, State.Tags, "owner", "Tag"));
            On("POST", "add/star", r => Star(r, true));
            On("DELETE", "delete/star", r => Star(r, false));

            // content management
            On("POST", "upload/book", UploadFile);
            On("POST", "upload_file", UploadFile);
            On("POST", "add/book", AddBook);
            On("POST", "update/book/wc", r => string.IsNullOrEmpty(r.Q("bookId")) ? AddBook(r) : UpdateBook(r));
            On("PUT", "update/book/wc", UpdateBook);
            On("DELETE", "delete/book", DeleteBook);
            On("POST", "add/cloud", AddCloud);
            On("PUT", "update/cloud", UpdateCloud);
            On("DELETE", "delete/cloud", DeleteCloud);
            On("GET", "lti_launch_data", LtiLaunchData);
            On("GET", "lti_launch", LtiLaunch, false);
            On("GET", "sso/login", SsoPage, false);
            On("POST", "sso/login", SsoLogin, false);

            // admin
            On("GET", "list/institution", ListInstitution);
            On("GET", "search/user", SearchUser);
            On("GET", "search/cloud", SearchCloud);
        }

        // ---------------------------------------------------------------- sign-in, session and account

        private string UsernameValidation(Req r)
        {
            string email = r.Q("email");
            if (string.IsNullOrWhiteSpace(email))
                return Error("Email is required");
            JObject user = State.FindUserByEmail(email);
            if (user == null)
                return Error("User not found");
            JObject inst = State.Institution((string)user["institution"]) ?? new JObject();
            var reply = new JObject
            {
                ["userId"] = user["id"],
                ["branding"] = inst["branding"] ?? new JObject(),
                ["ssoParams"] = new JObject { ["providers"] = inst["ssoProviders"] ?? new JArray() }
            };
            return Json(CloudState.Out(reply, r.BaseUrl));
        }

        private string Token(Req r)
        {
            if (string.IsNullOrEmpty(r.Q("apiKey")))
                return Error("Invalid api key");
            JObject body = r.Json();
            string grant = (string)body["grantType"];
            if (grant == "RefreshToken")
            {
                string error;
                string refreshToken = (string)body["refreshToken"];
                string access = State.RefreshAccessToken(refreshToken, out error);
                if (access == null)
                    return Error(error);
                return Result(new JObject { ["accessToken"] = access, ["refreshToken"] = refreshToken });
            }
            if (grant != "Password")
                return Error("Unknown grant type");
            string email = (string)body["email"];
            if (string.IsNullOrWhiteSpace(email))
                return Error("Email is required");
            JObject user = State.FindUserByEmail(email);
            if (user == null || !State.CheckPassword(user, (string)body["password"]))
                return Error("Invalid email or password");
            string[] tokens = State.IssueTokens(user);
            return Result(new JObject { ["accessToken"] = tokens[0], ["refreshToken"] = tokens[1] });
        }

        private string Login(Req r)
        {
            r.Actor["_device"] = r.Json();
            return Result(new JObject { ["login"] = CloudState.OutLogin(r.Actor, r.BaseUrl) });
        }

        private string ResetPasswordGen(Req r)
        {
            JObject user = State.FindUserByEmail(r.Q("email"));
            if (user == null)
                return Error("User not found");
            string tmp = State.NewTempPassword(user);
            Console.WriteLine("Mail to " + user["email"] + ": your temporary password is " + tmp);
            return Ok();
        }

        private string ResetPassword(Req r)
        {
            JObject user = State.FindUserByEmail(r.Q("email"));
            if (user == null)
                return Error("User not found");
            if (string.IsNullOrEmpty(r.Q("newPwd")))
                return Error("Password is required");
            if (!State.UseTempPassword(user, r.Q("tmpPwd")))
                return Error("Invalid temporary password");
            State.SetPassword(user, r.Q("newPwd"));
            return Ok();
        }

        private string SetPassword(Req r)
        {
            JObject body = r.Json();
            JObject user = string.IsNullOrEmpty((string)body["email"]) ? r.Actor : State.FindUserByEmail((string)body["email"]);
            if (user == null)
                return Error("User not found");
            if (user != r.Actor && !State.MayActFor(r.User, user))
                return Error("Access denied");
            string pwd = Uri.UnescapeDataString((string)body["newPassword"] ?? "");
            if (pwd.Length == 0)
                return Error("Password is required");
            State.SetPassword(user, pwd);
            return Ok();
        }

        // ---------------------------------------------------------------- sync

        private static int UpTo(string v)
        {
            int n;
            return int.TryParse(v, out n) ? n : 2;
        }

        private string GetAll(Req r)
        {
            JObject body = r.Json();
            return Result(State.Collect(r.Actor, r.BaseUrl, -1, UpTo((string)body["upToVersion"]), body["appStateOpts"] != null));
        }

        private string DeltaAll(Req r)
        {
            long since;
            if (!long.TryParse(r.Q("millisec"), out since))
                return Error("Invalid millisec");
            return Result(State.Collect(r.Actor, r.BaseUrl, Math.Max(since, 0), UpTo(r.Q("upToVersion")), true));
        }

        private string ListUser(Req r)
        {
            IEnumerable<JObject> users = State.UsersSeenBy(r.Actor);
            if (!string.IsNullOrEmpty(r.Q("ids")))
            {
                var ids = r.Q("ids").Split(',');
                users = (CloudState.IsAdmin(r.User) ? State.Users.Where(u => State.MayActFor(r.User, u) || u == r.User) : users).Where(u => ids.Contains((string)u["id"]));
            }
            return Result(new JObject { ["user"] = new JArray(users.Select(u => CloudState.OutUser(u, r.BaseUrl))) });
        }

        private static Version ParseVersion(string v)
        {
            Version result;
            return Version.TryParse(v ?? "", out result) ? result : null;
        }

        private string ServiceNotifications(Req r)
        {
            Version app = ParseVersion(r.Q("appVersion"));
            var list = State.ServiceNotifications.Where(n =>
                (n["osName"] == null || (string)n["osName"] == r.Q("osName"))
                && (n["minAppVersion"] == null || (app != null && app >= ParseVersion((string)n["minAppVersion"])))
                && (n["maxAppVersion"] == null || (app != null && app <= ParseVersion((string)n["maxAppVersion"]))));
            return Result(new JArray(list.Select(n => new JObject { ["type"] = n["type"], ["message"] = n["message"], ["level"] = n["level"], ["params"] = n["params"] ?? new JObject() })));
        }

        private string UserActivity(Req r)
        {
            string error;
            string auth = r.Http.Headers["Authorization"] ?? "";
            JObject user = State.UserForAccessToken(auth.StartsWith("Bearer ") ? auth.Substring(7).Trim() : "", out error);
            JToken body = r.Body.TrimStart().StartsWith("[") ? (JToken)r.JsonArray() : new JArray(r.Json());
            foreach (JObject a in body.Children<JObject>())
            {
                a["_user"] = user == null ? null : user["id"];
                a["_received"] = CloudState.DateStr(CloudState.NowMs());
                State.Activities.Add(a);
            }
            return Ok();
        }

        private string UpdateAppState(Req r)
        {
            string uid = (string)r.Actor["id"];
            foreach (JObject s in r.JsonArray().Children<JObject>())
            {
                JObject tags = s["tags"] as JObject ?? new JObject();
                string key = Json(new JObject(tags.Properties().OrderBy(p => p.Name)));
                JObject old = State.AppStates.FirstOrDefault(a => (string)a["_user"] == uid && (string)a["_key"] == key);
                DateTime newDate, oldDate;
                bool hasNew = DateTime.TryParse((string)s["date"], null, System.Globalization.DateTimeStyles.RoundtripKind, out newDate);
                if (old != null && hasNew && DateTime.TryParse((string)old["date"], null, System.Globalization.DateTimeStyles.RoundtripKind, out oldDate) && oldDate.ToUniversalTime() > newDate.ToUniversalTime())
                    continue;
                if (old == null)
                {
                    old = new JObject { ["_user"] = uid, ["_key"] = key };
                    State.AppStates.Add(old);
                }
                old["tags"] = tags;
                old["state"] = s["state"] ?? new JObject();
                old["date"] = s["date"];
                old["version"] = s["version"] ?? "3";
                old["deleted"] = false;
                State.Touch(old);
            }
            return Ok();
        }

        private string AddStatistics(Req r)
        {
            foreach (JObject s in r.JsonArray().Children<JObject>())
            {
                s["_user"] = r.Actor["id"];
                State.ReadStats.Add(s);
            }
            return Ok();
        }

        private string GetStatistics(Req r)
        {
            JObject body = r.Json();
            DateTime start, end;
            bool hasStart = DateTime.TryParse((string)body["dateStart"], null, System.Globalization.DateTimeStyles.RoundtripKind, out start);
            bool hasEnd = DateTime.TryParse((string)body["dateEnd"], null, System.Globalization.DateTimeStyles.RoundtripKind, out end);
            List<string> books = CloudState.Strings(body["bookIds"]), users = CloudState.Strings(body["userIds"]);
            var stats = State.ReadStats.Where(s =>
            {
                DateTime opened;
                if (!DateTime.TryParse((string)s["timeOpened"], null, System.Globalization.DateTimeStyles.RoundtripKind, out opened))
                    return false;
                return (!hasStart || opened >= start) && (!hasEnd || opened <= end)
                    && (books.Count == 0 || books.Contains((string)s["bookID"])) && (users.Count == 0 || users.Contains((string)s["userID"]));
            });
            var report = stats.GroupBy(s => (string)s["userID"] + "|" + (string)s["bookID"]).Select(g =>
            {
                JObject user = CloudState.FindById(State.Users, (string)g.First()["userID"]);
                JObject book = CloudState.FindById(State.Books, (string)g.First()["bookID"]);
                double seconds = g.Sum(s => (DateTime.Parse((string)s["timeClosed"], null, System.Globalization.DateTimeStyles.RoundtripKind) - DateTime.Parse((string)s["timeOpened"], null, System.Globalization.DateTimeStyles.RoundtripKind)).TotalSeconds);
                return new JObject
                {
                    ["userName"] = user == null ? "" : (string)user["firstName"] + " " + (string)user["lastName"],
                    ["bookTitle"] = book == null ? "" : (string)book["title"],
                    ["totalPagesNum"] = g.Select(s => (int)s["page"]).Distinct().Count(),
                    ["totalTimeSeconds"] = (int)seconds
                };
            });
            return Result(new JObject { ["statistics"] = new JArray(report) });
        }

        // ---------------------------------------------------------------- notes

        private static bool MayEditNote(JObject actor, JObject note, string authorKey)
        {
            return (string)note[authorKey] == (string)actor["id"] || (string)actor["role"] == "Teacher" || (string)actor["role"] == "Admin";
        }

        private string ClientId(JObject body)
        {
            string id = (string)body["id"];
            return string.IsNullOrEmpty(id) || id.Contains("-") ? State.NewId() : id;
        }

        private JObject Upsert(List<JObject> list, string id, string authorKey, JObject actor, out string error)
        {
            error = null;
            JObject o = CloudState.FindById(list, id);
            if (o != null && (string)o[authorKey] != (string)actor["id"])
            {
                error = "Access denied";
                return null;
            }
            if (o == null)
            {
                o = new JObject { ["id"] = id, [authorKey] = actor["id"] };
                list.Add(o);
            }
            o["deleted"] = false;
            return o;
        }

        private string AddAnnotation(Req r)
        {
            JObject body = r.Json();
            string bookId = (string)body["bookID"];
            if (!State.BookIdsOf(r.Actor).Contains(bookId ?? ""))
                return Error("Book not found");
            string error;
            JObject a = Upsert(State.Annotations, ClientId(body), "author", r.Actor, out error);
            if (a == null)
                return Error(error);
            a["book"] = bookId;
            foreach (string key in AnnotationKeys)
            {
                if (body[key] != null)
                    a[key] = body[key];
            }
            foreach (string key in new[] { "visibleInClouds", "visibleToUsers", "tags" })
            {
                if (!(a[key] is JArray))
                    a[key] = new JArray();
            }
            if (a["version"] == null)
                a["version"] = "";
            State.Touch(a);
            return OkId((string)a["id"]);
        }

        private string UpdateAnnotation(Req r)
        {
            return UpdateNote(r, State.Annotations, "author", "Annotation", AnnotationKeys);
        }

        private string UpdateNote(Req r, List<JObject> list, string authorKey, string kind, params string[] keys)
        {
            JObject o = CloudState.FindById(list, r.Q("id"));
            if (o == null || CloudState.IsDeleted(o))
                return Error(kind + " not found");
            if (!MayEditNote(r.Actor, o, authorKey))
                return Error("Access denied");
            JObject body = r.Json();
            foreach (string key in keys)
            {
                if (body[key] != null && body[key].Type != JTokenType.Null)
                    o[key] = body[key];
            }
            State.Touch(o);
            return OkId((string)o["id"]);
        }

        private string DeleteNote(Req r, List<JObject> list, string authorKey, string kind)
        {
            JObject o = CloudState.FindById(list, r.Q("id"));
            if (o == null)
                return Error(kind + " not found");
            if (CloudState.IsDeleted(o))
                return Error("Already deleted");
            if (!MayEditNote(r.Actor, o, authorKey))
                return Error("Access denied");
            State.MarkDeleted(o);
            return Ok();
        }

        private string AddComment(Req r)
        {
            JObject body = r.Json();
            string subject = (string)body["subjectId"] ?? "";
            if (!State.BookIdsOf(r.Actor).Contains(subject) && CloudState.FindById(State.Annotations, subject) == null && CloudState.FindById(State.Comments, subject) == null)
                return Error("Subject not found");
            string error;
            JObject c = Upsert(State.Comments, ClientId(body), "authorId", r.Actor, out error);
            if (c == null)
                return Error(error);
            foreach (string key in new[] { "subjectId", "subjectType", "text", "visibleInClouds", "version", "clientCreated", "clientUpdated" })
            {
                if (body[key] != null)
                    c[key] = body[key];
            }
            if (!(c["visibleInClouds"] is JArray))
                c["visibleInClouds"] = new JArray();
            State.Touch(c);
            return OkId((string)c["id"]);
        }

        private string AddBookmark(Req r)
        {
            JObject body = r.Json();
            string bookId = (string)body["bookId"];
            if (!State.BookIdsOf(r.Actor).Contains(bookId ?? ""))
                return Error("Book not found");
            string error;
            JObject b = Upsert(State.Bookmarks, ClientId(body), "authorId", r.Actor, out error);
            if (b == null)
                return Error(error);
            foreach (string key in new[] { "bookId", "location", "text", "version", "clientCreated", "clientUpdated" })
            {
                if (body[key] != null && body[key].Type != JTokenType.Null)
                    b[key] = body[key];
            }
            b["pageNum"] = body["pageNum"] == null ? 0.0 : (double)body["pageNum"];
            b["cloudIds"] = body["cloudIds"] as JArray ?? new JArray();
            State.Touch(b);
            return OkId((string)b["id"]);
        }

        private string AddTag(Req r)
        {
            JObject body = r.Json();
            if (string.IsNullOrEmpty((string)body["name"]))
                return Error("Name is required");
            var t = new JObject { ["owner"] = r.Actor["id"], ["name"] = body["name"], ["type"] = body["type"], ["version"] = body["version"] };
            t["bookIds"] = body["bookIds"] as JArray ?? new JArray();
            State.Touch(t);
            State.Tags.Add(t);
            return OkId((string)t["id"]);
        }

        private string Star(Req r, bool add)
        {
            JObject body = r.Body.Length > 0 ? r.Json() : new JObject();
            string subject = r.Q("subjectId") ?? r.Q("subject") ?? (string)body["subjectId"] ?? (string)body["subject"];
            if (string.IsNullOrEmpty(subject))
                return Error("Subject not found");
            string uid = (string)r.Actor["id"];
            JObject s = State.Stars.FirstOrDefault(x => (string)x["subject"] == subject);
            if (s == null)
            {
                if (!add)
                    return Error("Not starred");
                s = new JObject { ["subject"] = subject, ["userIds"] = new JArray() };
                State.Stars.Add(s);
            }
            JArray users = (JArray)s["userIds"];
            JToken mine = users.FirstOrDefault(u => (string)u == uid);
            if (!add && mine == null)
                return Error("Not starred");
            if (add && mine == null)
                users.Add(uid);
            if (!add)
                mine.Remove();
            State.Touch(s);
            return OkId((string)s["id"]);
        }

        // ---------------------------------------------------------------- content management

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                    j++;
                if (j == pattern.Length)
                    return i;
            }
            return -1;
        }

        private string UploadFile(Req r)
        {
            string ct = r.Http.ContentType ?? "";
            int bi = ct.IndexOf("boundary=");
            if (bi < 0)
                return Error("No file");
            string boundary = ct.Substring(bi + 9).Split(';')[0].Trim(' ', '"');
            int start = IndexOf(r.BodyBytes, Encoding.ASCII.GetBytes("--" + boundary), 0);
            int data = start < 0 ? -1 : IndexOf(r.BodyBytes, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
            int end = data < 0 ? -1 : IndexOf(r.BodyBytes, Encoding.ASCII.GetBytes("\r\n--" + boundary), data + 4);
            if (end < 0)
                return Error("No file");
            var up = new CloudState.Upload { Id = State.NewId(), Extension = (r.Q("fileExtension") ?? "bin").ToLowerInvariant(), Bytes = new byte[end - data - 4] };
            Array.Copy(r.BodyBytes, data + 4, up.Bytes, 0, up.Bytes.Length);
            State.Uploads[up.Id] = up;
            return Result(new JObject { ["userUploadId"] = up.Id });
        }

        private string SetBookFile(JObject book, string uploadId)
        {
            CloudState.Upload up;
            if (!State.Uploads.TryGetValue(uploadId, out up))
                return "Upload not found";
            book["downloadURI"] = "files/uploads/" + up.Id + "." + up.Extension;
            book["fileSize"] = up.Bytes.Length;
            return null;
        }

        private string AddBookToClouds(JObject user, JObject book, List<string> cloudIds)
        {
            var clouds = cloudIds.Select(id => CloudState.FindById(State.Clouds, id)).ToList();
            if (clouds.Any(c => c == null || CloudState.IsDeleted(c)))
                return "Cloud not found";
            if (clouds.Any(c => !Strings(c["books"]).Contains((string)book["id"]) && !State.MayAddBook(user, c)))
                return "Access denied";
            foreach (JObject c in clouds.Where(c => !Strings(c["books"]).Contains((string)book["id"])))
            {
                ((JArray)c["books"]).Add(book["id"]);
                State.Touch(c);
            }
            return null;
        }

        private static List<string> Strings(JToken t)
        {
            return CloudState.Strings(t);
        }

        private string AddBook(Req r)
        {
            JObject body = r.Json();
            if (string.IsNullOrWhiteSpace((string)body["title"]))
                return Error("Title is required");
            List<string> cloudIds = Strings(body["cloudIds"]);
            if (cloudIds.Count == 0)
                return Error("Cloud not found");
            var book = new JObject { ["id"] = State.NewId(), ["owner"] = r.Actor["id"], ["fileSize"] = 0, ["categories"] = new JArray() };
            foreach (string key in new[] { "title", "description", "authorName", "downloadURI", "imageThumbnailURI" })
                book[key] = body[key];
            book["author"] = body["authorName"];
            book["type"] = (string)body["type"] ?? "EBook";
            book["options"] = body["options"] as JObject ?? new JObject();
            string error = string.IsNullOrEmpty((string)body["bookbytesUploadId"]) ? null : SetBookFile(book, (string)body["bookbytesUploadId"]);
            error = error ?? AddBookToClouds(r.Actor, book, cloudIds);
            if (error != null)
                return Error(error);
            State.Touch(book);
            State.Books.Add(book);
            return OkId((string)book["id"]);
        }

        private string UpdateBook(Req r)
        {
            JObject book = CloudState.FindById(State.Books, r.Q("bookId"));
            if (book == null || CloudState.IsDeleted(book))
                return Error("Book not found");
            if (!State.MayEditBook(r.Actor, book))
                return Error("Access denied");
            JObject body = r.Json();
            string error = string.IsNullOrEmpty((string)body["bookbytesUploadId"]) ? null : SetBookFile(book, (string)body["bookbytesUploadId"]);
            error = error ?? AddBookToClouds(r.Actor, book, Strings(body["cloudIds"]));
            if (error != null)
                return Error(error);
            foreach (string key in new[] { "title", "description", "authorName", "downloadURI", "imageThumbnailURI", "type" })
            {
                if (body[key] != null && body[key].Type != JTokenType.Null)
                    book[key] = body[key];
            }
            if (body["options"] is JObject)
            {
                foreach (JProperty p in ((JObject)body["options"]).Properties())
                    ((JObject)(book["options"] ?? (book["options"] = new JObject())))[p.Name] = p.Value;
            }
            State.Touch(book);
            return Ok();
        }

        private string DeleteBook(Req r)
        {
            JObject cloud = CloudState.FindById(State.Clouds, r.Q("cloudId"));
            JObject book = CloudState.FindById(State.Books, r.Q("bookId"));
            if (cloud == null || book == null || !Strings(cloud["books"]).Contains((string)book["id"]))
                return Error("Book not found");
            if (!State.IsCloudAdmin(r.Actor, cloud) && (string)book["owner"] != (string)r.Actor["id"])
                return Error("Access denied");
            ((JArray)cloud["books"]).Where(t => (string)t == (string)book["id"]).ToList().ForEach(t => t.Remove());
            State.Touch(cloud);
            if (!State.Clouds.Any(c => !CloudState.IsDeleted(c) && Strings(c["books"]).Contains((string)book["id"])))
                State.MarkDeleted(book);
            return Ok();
        }

        private void SetCloudFields(JObject cloud, JObject body)
        {
            foreach (string key in new[] { "name", "description" })
            {
                if (body[key] != null && body[key].Type != JTokenType.Null)
                    cloud[key] = body[key];
            }
            cloud["addBookAdminOnly"] = (bool?)body["addBookAdminOnly"] ?? false;
            cloud["customBookSortOrder"] = (bool?)body["customBookSortOrder"] ?? false;
            foreach (string key in new[] { "members", "books", "admins", "archivedFor" })
            {
                if (body[key] is JArray && (key != "admins" || ((JArray)body[key]).Count > 0))
                    cloud[key] = body[key];
                else if (!(cloud[key] is JArray))
                    cloud[key] = new JArray();
            }
        }

        private string AddCloud(Req r)
        {
            JObject body = r.Json();
            if (string.IsNullOrWhiteSpace((string)body["name"]))
                return Error("Name is required");
            string role = (string)r.Actor["role"];
            if (role != "Teacher" && !CloudState.IsAdmin(r.Actor) && !Strings(r.Actor["availableAppModules"]).Contains("AddUserClouds"))
                return Error("Access denied");
            var cloud = new JObject { ["id"] = State.NewId(), ["type"] = "User", ["institution"] = r.Actor["institution"], ["deleted"] = false };
            SetCloudFields(cloud, body);
            if (!Strings(cloud["admins"]).Contains((string)r.Actor["id"]))
                ((JArray)cloud["admins"]).Add(r.Actor["id"]);
            State.Touch(cloud);
            State.Clouds.Add(cloud);
            return OkId((string)cloud["id"]);
        }

        private string UpdateCloud(Req r)
        {
            JObject cloud = CloudState.FindById(State.Clouds, r.Q("cloudId"));
            if (cloud == null || CloudState.IsDeleted(cloud))
                return Error("Cloud not found");
            if (!State.IsCloudAdmin(r.Actor, cloud))
                return Error("Access denied");
            var before = Strings(cloud["members"]).Concat(Strings(cloud["admins"])).ToList();
            SetCloudFields(cloud, r.Json());
            State.Touch(cloud);
            var after = Strings(cloud["members"]).Concat(Strings(cloud["admins"])).ToList();
            JObject left = cloud["_left"] as JObject ?? new JObject();
            foreach (string uid in before.Except(after))
                left[uid] = CloudState.Ms(cloud);
            cloud["_left"] = left;
            return Ok();
        }

        private string DeleteCloud(Req r)
        {
            JObject cloud = CloudState.FindById(State.Clouds, r.Q("cloudId"));
            if (cloud == null || CloudState.IsDeleted(cloud))
                return Error("Cloud not found");
            if (!State.IsCloudAdmin(r.Actor, cloud))
                return Error("Access denied");
            State.MarkDeleted(cloud);
            return Ok();
        }

        private string LtiLaunchData(Req r)
        {
            JObject book = CloudState.FindById(State.Books, r.Q("bookId"));
            if (book == null || !State.BookIdsOf(r.Actor).Contains((string)book["id"]))
                return Error("Book not found");
            if (!(book["intLoginData"] is JObject) || !((bool?)book["intLoginData"]["lti"] ?? false))
                return Error("Not an LTI item");
            string auth = r.Http.Headers["Authorization"].Substring(7).Trim();
            string html = "<html><body onload=\"document.forms[0].submit()\"><form method=\"get\" action=\"" + r.BaseUrl + "api/v14/lti_launch\">"
                + "<input type=\"hidden\" name=\"bookId\" value=\"" + book["id"] + "\"/><input type=\"hidden\" name=\"auth\" value=\"" + auth + "\"/></form></body></html>";
            return Result(new JObject { ["html"] = html });
        }

        private string LtiLaunch(Req r)
        {
            string error;
            r.ContentType = "text/html";
            JObject user = State.UserForAccessToken(r.Q("auth"), out error);
            JObject book = CloudState.FindById(State.Books, r.Q("bookId"));
            if (user == null || book == null || !State.BookIdsOf(user).Contains((string)book["id"]))
                return "<html><body><p>LTI launch refused: " + HttpUtility.HtmlEncode(error ?? "Book not found") + "</p></body></html>";
            return "<html><body><h1>" + HttpUtility.HtmlEncode((string)book["title"]) + "</h1><p>LTI launch for " + HttpUtility.HtmlEncode((string)user["firstName"] + " " + (string)user["lastName"])
                + " (" + HttpUtility.HtmlEncode((string)user["email"]) + ")</p></body></html>";
        }

        // ---------------------------------------------------------------- SSO (the provider's destinationUrl from username_validation)

        private string SsoPage(Req r)
        {
            r.ContentType = "text/html";
            JObject provider = State.Institutions.Where(i => i["ssoProviders"] is JArray).SelectMany(i => i["ssoProviders"].Children<JObject>()).FirstOrDefault(p => (string)p["id"] == r.Q("provider"));
            if (provider == null)
                return "<html><body><p>Unknown provider</p></body></html>";
            return "<html><body><h1>" + HttpUtility.HtmlEncode((string)provider["name"]) + "</h1><form method=\"post\">"
                + "<input name=\"email\" value=\"" + HttpUtility.HtmlEncode(r.Q("email") ?? "") + "\"/><input name=\"password\" type=\"password\"/><input type=\"submit\"/></form></body></html>";
        }

        /// <summary>Ends the flow where the client's SSO window waits: dalrenor://rc/token?TOKEN=&lt;tokens as JSON&gt; or TOKEN=fail.</summary>
        private string SsoLogin(Req r)
        {
            var form = ParseQuery(r.Body);
            JObject user = State.FindUserByEmail(form["email"]);
            string token = "fail";
            if (user != null && State.CheckPassword(user, form["password"]))
            {
                string[] tokens = State.IssueTokens(user);
                token = Uri.EscapeDataString(Json(new JObject { ["access_token"] = tokens[0], ["refresh_token"] = tokens[1] }));
            }
            r.Redirect = "dalrenor://rc/token?TOKEN=" + token;
            return "";
        }

        // ---------------------------------------------------------------- admin

        private string ListInstitution(Req r)
        {
            if (!CloudState.IsAdmin(r.User))
                return Error("Access denied");
            return Result(new JObject { ["institution"] = new JArray(State.InstitutionsOf(r.User).Select(i => new JObject { ["name"] = i["name"], ["resellerInstitutionName"] = i["resellerInstitutionName"] ?? "" })) });
        }

        private bool AdminOf(Req r, string institution)
        {
            return CloudState.IsAdmin(r.User) && State.InstitutionsOf(r.User).Any(i => (string)i["name"] == institution);
        }

        private static bool Matches(string value, string search)
        {
            return string.IsNullOrEmpty(search) || (value ?? "").IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private string SearchUser(Req r)
        {
            string inst = r.Q("institution");
            if (!AdminOf(r, inst))
                return Error("Access denied");
            string key = r.Q("searchKey"), s = r.Q("searchString");
            var users = State.Users.Where(u => (string)u["institution"] == inst && !CloudState.IsDeleted(u)
                && (key == "email" ? Matches((string)u["email"], s) : Matches((string)u["firstName"] + " " + (string)u["lastName"], s) || Matches((string)u["username"], s)));
            return Result(new JObject { ["user"] = new JArray(users.Select(u => CloudState.OutUser(u, r.BaseUrl))) });
        }

        private string SearchCloud(Req r)
        {
            string inst = r.Q("institution");
            if (!AdminOf(r, inst))
                return Error("Access denied");
            var clouds = State.Clouds.Where(c => (string)c["institution"] == inst && !CloudState.IsDeleted(c) && Matches((string)c["name"], r.Q("searchString")));
            return Result(new JObject { ["cloud"] = new JArray(clouds.Select(c => CloudState.Out(c, r.BaseUrl))) });
        }
    }
}
