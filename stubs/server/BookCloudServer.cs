// Stand-in for the maker's book-cloud API server (stubs/server): HTTP transport.
// System.Net.HttpListener on 127.0.0.1; the API lives under /api/v14/ (any /api/<version>/ prefix is taken), static files
// (books, covers, branding images, web-component bundles) under /files/<name> for GET and HEAD without a token.
// Replies are compact JSON with status 200; URLs in replies are made from the request's Host, never a fixed address.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BookCloud
{
    public partial class BookCloudServer
    {
        public class Req
        {
            public HttpListenerRequest Http;
            public string Method;
            public string Path;
            public NameValueCollection Query;
            public byte[] BodyBytes;
            public string Body;
            public string BaseUrl;
            public JObject User;   // owner of the access token
            public JObject Actor;  // the user the request is for (userEmail when an admin acts for a user)
            public string ContentType = "application/json";
            public string Redirect;

            public string Q(string key)
            {
                return Query[key];
            }

            public JObject Json()
            {
                try
                {
                    return CloudState.Parse(Body) as JObject ?? new JObject();
                }
                catch (Exception)
                {
                    return new JObject();
                }
            }

            public JArray JsonArray()
            {
                try
                {
                    return CloudState.Parse(Body) as JArray ?? new JArray();
                }
                catch (Exception)
                {
                    return new JArray();
                }
            }
        }

        private delegate string Handler(Req r);

        private class Route
        {
            public Handler Run;
            public bool NeedsToken;
            public bool TakesUserEmail;
        }

        public CloudState State = new CloudState();
        public int Port { get; private set; }
        public string BaseUrl { get { return "http://127.0.0.1:" + Port + "/"; } }
        public string ApiUrl { get { return BaseUrl + "api/v14/"; } }

        private HttpListener listener;
        private Thread loop;
        private Dictionary<string, Route> routes = new Dictionary<string, Route>();

        public BookCloudServer(string dataDir = null)
        {
            if (dataDir == null)
            {
                // beside the program; CodeBase is the original place when a test runner shadow-copies the assembly
                dataDir = Path.Combine(Path.GetDirectoryName(new Uri(typeof(BookCloudServer).Assembly.CodeBase).LocalPath), "data");
            }
            State.Load(dataDir);
            AddRoutes();
        }

        // Requests the client tags with userEmail when an admin acts for a user; the others are answered for the user named last.
        private static readonly string[] UserEmailRequests = { "config", "delta/all", "list/cloud", "list/book", "list/user", "my_actions",
            "add/book", "update/book/wc", "delete/book", "add/cloud", "update/cloud", "delete/cloud", "setpassword" };

        private void On(string method, string path, Handler h, bool needsToken = true)
        {
            routes[method + " " + path] = new Route { Run = h, NeedsToken = needsToken, TakesUserEmail = Array.IndexOf(UserEmailRequests, path) >= 0 };
        }

        /// <summary>Starts listening on 127.0.0.1:port (0 = a free port).</summary>
        public void Start(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            listener = new HttpListener();
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            loop = new Thread(Loop) { IsBackground = true, Name = "BookCloudServer" };
            loop.Start();
        }

        public void Stop()
        {
            if (listener == null)
                return;
            listener.Stop();
            listener.Close();
            listener = null;
        }

        private void Loop()
        {
            HttpListener l = listener;
            while (l != null && l.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = l.GetContext();
                }
                catch (Exception)
                {
                    break;
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
            }
        }

        private void Serve(HttpListenerContext ctx)
        {
            try
            {
                var r = new Req { Http = ctx.Request, Method = ctx.Request.HttpMethod };
                r.BaseUrl = "http://" + (ctx.Request.Headers["Host"] ?? ("127.0.0.1:" + Port)) + "/";
                string raw = ctx.Request.RawUrl;
                int qi = raw.IndexOf('?');
                r.Path = Uri.UnescapeDataString(qi < 0 ? raw : raw.Substring(0, qi));
                r.Query = ParseQuery(qi < 0 ? "" : raw.Substring(qi + 1));
                using (var ms = new MemoryStream())
                {
                    ctx.Request.InputStream.CopyTo(ms);
                    r.BodyBytes = ms.ToArray();
                }
                r.Body = Encoding.UTF8.GetString(r.BodyBytes);

                if (r.Path.StartsWith("/files/"))
                {
                    ServeFile(ctx, r);
                    return;
                }
                string reply;
                if (r.Path.StartsWith("/api/") && r.Path.IndexOf('/', 5) > 0)
                {
                    string name = r.Path.Substring(r.Path.IndexOf('/', 5) + 1);
                    reply = Dispatch(r, name);
                }
                else
                {
                    reply = Error("Unknown request");
                }
                byte[] bytes = Encoding.UTF8.GetBytes(reply ?? "");
                ctx.Response.StatusCode = r.Redirect == null ? 200 : 302;
                if (r.Redirect != null)
                    ctx.Response.RedirectLocation = r.Redirect;
                ctx.Response.ContentType = r.ContentType + "; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("BookCloudServer: " + ex);
                try
                {
                    ctx.Response.StatusCode = 500;
                    ctx.Response.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        private static NameValueCollection ParseQuery(string q)
        {
            var result = new NameValueCollection();
            foreach (string part in q.Split('&'))
            {
                if (part.Length == 0)
                    continue;
                int eq = part.IndexOf('=');
                string key = HttpUtility.UrlDecode(eq < 0 ? part : part.Substring(0, eq));
                result[key] = eq < 0 ? "" : HttpUtility.UrlDecode(part.Substring(eq + 1));
            }
            return result;
        }

        private string Dispatch(Req r, string name)
        {
            Route route;
            if (!routes.TryGetValue(r.Method + " " + name, out route))
                return Error("Unknown request");
            lock (State.Sync)
            {
                if (route.NeedsToken)
                {
                    string error;
                    string auth = r.Http.Headers["Authorization"] ?? "";
                    string token = auth.StartsWith("Bearer ") ? auth.Substring(7).Trim() : "";
                    r.User = State.UserForAccessToken(token, out error);
                    if (r.User == null)
                        return Error(error);
                    r.Actor = r.User;
                    string userEmail = r.Q("userEmail");
                    string session = State.SessionOf(token);
                    if (route.TakesUserEmail && string.IsNullOrEmpty(userEmail))
                        State.ActingFor.Remove(session);
                    else if (route.TakesUserEmail)
                        State.ActingFor[session] = userEmail;
                    else if (State.ActingFor.ContainsKey(session))
                        userEmail = State.ActingFor[session];
                    if (!string.IsNullOrEmpty(userEmail) && !userEmail.Equals((string)r.User["email"], StringComparison.OrdinalIgnoreCase))
                    {
                        r.Actor = State.FindUserByEmail(userEmail);
                        if (r.Actor == null)
                            return Error("User not found");
                        if (!State.MayActFor(r.User, r.Actor))
                            return Error("Access denied");
                    }
                }
                return route.Run(r);
            }
        }

        private void ServeFile(HttpListenerContext ctx, Req r)
        {
            string name = r.Path.Substring("/files/".Length);
            byte[] bytes = null;
            lock (State.Sync)
            {
                foreach (var up in State.Uploads.Values)
                {
                    if (name == "uploads/" + up.Id + "." + up.Extension)
                        bytes = up.Bytes;
                }
            }
            string path = Path.GetFullPath(Path.Combine(State.FilesDir, name));
            if (bytes == null && path.StartsWith(Path.GetFullPath(State.FilesDir) + Path.DirectorySeparatorChar) && File.Exists(path))
                bytes = File.ReadAllBytes(path);
            if (bytes == null || (r.Method != "GET" && r.Method != "HEAD"))
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
                return;
            }
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = MimeType(name);
            ctx.Response.ContentLength64 = bytes.Length;
            if (r.Method == "GET")
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        public static string MimeType(string name)
        {
            switch (Path.GetExtension(name).ToLowerInvariant())
            {
                case ".epub": return "application/epub+zip";
                case ".pdf": return "application/pdf";
                case ".png": return "image/png";
                case ".html": return "text/html; charset=utf-8";
                default: return "application/octet-stream";
            }
        }

        // ---------------------------------------------------------------- reply helpers

        private static string Json(JToken t)
        {
            return t.ToString(Formatting.None);
        }

        private static string Error(string message)
        {
            return Json(new JObject { ["error"] = message });
        }

        private static string Ok()
        {
            return Json(new JObject { ["status"] = "ok" });
        }

        private static string OkId(string id)
        {
            return Json(new JObject { ["status"] = "ok", ["id"] = id, ["result"] = new JObject { ["status"] = "ok", ["id"] = id } });
        }

        private static string Result(JToken t)
        {
            return Json(new JObject { ["result"] = t });
        }
    }
}
