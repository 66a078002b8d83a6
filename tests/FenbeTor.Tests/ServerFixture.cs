// Test fixture: starts the book-cloud server stand-in (stubs/server) in this process on a free loopback port and points the
// client at it through its own ServerUrl setting (Settings.ini, section Settings), as ApiUrlControl writes it.
// Use it as IClassFixture<ServerFixture> in [Collection("AppData")]: each test class gets a server with fresh seed state, and the
// classes that touch the client's static session (CacheHolder, URLRequest, StateWatcher) run one after another.
using System;
using System.Linq;
using System.Reflection;
using BookCloud;
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Logic.RCLibrary.controllers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FenbeTor.Tests
{
    public class ServerFixture : IDisposable
    {
        public const string StudentEmail = "student@example.com", StudentPwd = "student-pass";
        public const string TeacherEmail = "teacher@example.com", TeacherPwd = "teacher-pass";
        public const string AdminEmail = "admin@example.com", AdminPwd = "admin-pass";

        public BookCloudServer Server { get; private set; }

        /// <summary>
        /// Order matters: the server must be listening and ServerUrl set before anything marks the
        /// client online.
        /// </summary>
        public ServerFixture()
        {
            // In the test runner's AppDomain Mono has no entry assembly, and the client reads its version from
            // Assembly.GetEntryAssembly(): run the stand-in's Main once (it only prints its usage) so this domain has one.
            if (Assembly.GetEntryAssembly() == null)
                AppDomain.CurrentDomain.ExecuteAssembly(new Uri(typeof(BookCloudServer).Assembly.CodeBase).LocalPath);
            Server = new BookCloudServer();
            // Port 0 lets the system pick a free loopback port; ApiUrl then carries it.
            Server.Start(0);
            PointClientAt(Server.ApiUrl);
            CacheHolder.Instance.SetValue("BypassWindowsConnectivity", "True");     // online without asking the machine's network
            StateWatcher.isOnline = true;
        }

        public static void PointClientAt(string apiUrl)
        {
            CacheHolder.Instance.SetValue("ServerUrl", apiUrl, "Settings");
        }

        /// <summary>Runs the action while the client's server cannot be reached (ServerUrl on a closed loopback port).</summary>
        public void Offline(Action action)
        {
            // Binding port 0 and stopping at once yields a port with no listener, so requests to
            // it are refused.
            var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            closed.Start();
            int port = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            PointClientAt("http://127.0.0.1:" + port + "/api/v14/");
            try
            {
                action();
            }
            finally
            {
                // Restored in finally so a failing action never leaves later tests pointed at the
                // closed port.
                PointClientAt(Server.ApiUrl);
            }
        }

        /// <summary>Signs in through the client as the login view does (GetToken, SaveCredentials, TryLogin); null or the server's error.</summary>
        public string SignIn(string email, string pwd)
        {
            // The user an admin acts for is static and may be left by another test; sign in as
            // oneself.
            URLRequest.userForResellerAdmin = null;
            // Requests are enabled again on every sign-in, as RejectedRefreshTokenEndsTheSession
            // also does after ending a session.
            new URLRequest().EnableRequests();
            string err = new URLRequest().GetToken(email, pwd, null);
            // Credentials are saved and the login tried only when the token request succeeded.
            if (err == null)
            {
                ControllerLogin.SaveCredentials(email, pwd);
                new URLRequest().TryLogin();
            }
            return err;
        }

        /// <summary>The activity records the server received from a user, waiting a little for the client's thread pool.</summary>
        public JObject WaitForActivity(string email, string type)
        {
            // 50 tries 100 ms apart, about 5 seconds, then null; callers that index the result
            // throw on null.
            for (int i = 0; i < 50; i++)
            {
                // State is read under Sync, the same lock the tests take when they change it.
                lock (Server.State.Sync)
                {
                    string uid = (string)Server.State.FindUserByEmail(email)["id"];
                    JObject a = Server.State.Activities.LastOrDefault(x => (string)x["_user"] == uid && (string)x["type"] == type);
                    if (a != null)
                        return a;
                }
                // Sleeps outside the lock so the server can record the activity meanwhile.
                System.Threading.Thread.Sleep(100);
            }
            return null;
        }

        public void SetPassword(string email, string pwd)
        {
            lock (Server.State.Sync)
                Server.State.SetPassword(Server.State.FindUserByEmail(email), pwd);
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }
}
