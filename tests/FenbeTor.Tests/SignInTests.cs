// Issue 3: sign-in, session and account jobs of the client (URLRequest, URLRequest14, ControllerLogin) against the server stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Logic.RCLibrary.controllers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FenbeTor.Tests
{
    /// <summary>
    /// The AppData collection keeps these tests from overlapping with other classes that change the
    /// client's static session. IClassFixture gives the class one server whose state carries over
    /// from test to test.
    /// </summary>
    [Collection("AppData")]
    public class SignInTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture fx;

        /// <summary>
        /// xUnit builds a new instance for every test, so this runs before each one. It points the
        /// client back at this class's server, drops any user that AdminActsForAUser acted for, and
        /// calls EnableRequests, whatever the previous test left behind.
        /// </summary>
        public SignInTests(ServerFixture fx)
        {
            this.fx = fx;
            ServerFixture.PointClientAt(fx.Server.ApiUrl);
            URLRequest.userForResellerAdmin = null;
            new URLRequest().EnableRequests();
        }

        [Fact]
        public void SignInWithEmailAndPassword()
        {
            string result;
            // On success UsernameValidation fills the static URLRequest.validationResult, which
            // the next lines read.
            Assert.True(new URLRequest().UsernameValidation(ServerFixture.StudentEmail, out result));
            Assert.Equal("64a1b2c30000000000000003", URLRequest.validationResult.userId);
            // The branding image URL comes back resolved against the server's base URL, not
            // relative.
            Assert.Equal(fx.Server.BaseUrl + "files/logo-big.png", URLRequest.validationResult.branding.images["logo-big"].url);
            Assert.NotNull(URLRequest.validationResult.ssoParams["providers"]);
            // The validation answer is also written to the validationdata file in the app data
            // folder.
            Assert.True(File.Exists(Utility.GetAppDataDalreNorDir() + "\\validationdata"));
            // ReqParser accepts the answer wrapped in a result object and unwraps it to the same
            // userId.
            Assert.Equal("64a1b2c30000000000000003", new ReqParser().GetValidationResult("{\"result\":{\"userId\":\"64a1b2c30000000000000003\"}}").userId);   // the wrapped form

            // GetToken returns null on success and leaves both tokens in CacheHolder.
            Assert.Null(new URLRequest().GetToken(ServerFixture.StudentEmail, ServerFixture.StudentPwd, null));
            Assert.False(string.IsNullOrEmpty(CacheHolder.Instance.GetValue("AccessToken")));
            Assert.False(string.IsNullOrEmpty(CacheHolder.Instance.GetValue("RefreshToken")));
            // The password that GetToken just sent must not show up in the recorded request.
            Assert.DoesNotContain(ServerFixture.StudentPwd, URLRequest.GetDebugInfo());     // the request record goes into error reports

            // TryLogin signs in with the stored tokens, fills the static URLRequest.loginResult
            // and saves it to logindata.
            RCLoginResult login = new URLRequest().TryLogin();
            Assert.Equal(ServerFixture.StudentEmail, login.GetEmail());
            Assert.Equal("64a1b2c300000000000000c4", URLRequest.loginResult.GetMyPurchasesCloud());
            Assert.True(File.Exists(Utility.GetAppDataDalreNorDir() + "\\logindata"));

            // The activity reaches the server from a client pool thread, so WaitForActivity polls
            // for it instead of reading the server state at once.
            ControllerLogin.SendActivityManualLogin(null, null);
            JObject activity = fx.WaitForActivity(ServerFixture.StudentEmail, "Login");
            Assert.Equal("Success", (string)activity["result"]);
            ControllerLogin.OnLoginFinished();

            // sign-out as the home page does it: the next start finds no login and no tokens, so it opens the login view
            foreach (string key in new[] { "DalreNorLogin", "AccessToken", "RefreshToken" })
                CacheHolder.Instance.SetValue(key, "", "Settings");
            // Clearing the cached values and the static login makes the following reads see only
            // the emptied stored settings. A leftover dalreNorLogin would be returned ahead of the
            // stored value.
            CacheHolder.Instance.ClearValues();
            URLRequest.dalreNorLogin = null;
            Assert.Equal("", CacheHolder.Instance.GetValue("DalreNorLogin"));
            Assert.Equal("", CacheHolder.Instance.GetValue("AccessToken"));
        }

        [Fact]
        public void WrongPasswordIsRefusedWithTheServersMessage()
        {
            // On a refusal GetToken returns the server's message text instead of null.
            Assert.Equal("Invalid email or password", new URLRequest().GetToken(ServerFixture.StudentEmail, "wrong", null));
        }

        [Fact]
        public void EmptyEmailIsRefused()
        {
            string result;
            // UsernameValidation returns false and hands the message back through its out
            // parameter.
            Assert.False(new URLRequest().UsernameValidation("", out result));
            Assert.Equal("Email is required", result);
        }

        [Fact]
        public void ExpiredAccessTokenIsRefreshedOnceAndTheRequestRepeated()
        {
            // A negative lifetime makes the server issue access tokens that expired one minute
            // before they were made, while the refresh token stays usable.
            fx.Server.State.AccessTokenLifetime = TimeSpan.FromMinutes(-1);
            try
            {
                Assert.Null(new URLRequest().GetToken(ServerFixture.StudentEmail, ServerFixture.StudentPwd, null));
            }
            finally
            {
                // The server is shared by the whole class, so the normal one-hour lifetime is put
                // back even if sign-in fails.
                fx.Server.State.AccessTokenLifetime = TimeSpan.FromHours(1);
            }
            string expired = CacheHolder.Instance.GetValue("AccessToken");
            string refresh = CacheHolder.Instance.GetValue("RefreshToken");

            // GetConfig meets the expired token, refreshes it once and repeats the call. The
            // asserts check this: the answer holds a config, the access token changed and the
            // refresh token stayed the same.
            string config = new URLRequest().GetConfig();

            Assert.Contains("\"config\":", config);
            Assert.NotEqual(expired, CacheHolder.Instance.GetValue("AccessToken"));
            Assert.Equal(refresh, CacheHolder.Instance.GetValue("RefreshToken"));
        }

        [Fact]
        public void RejectedRefreshTokenEndsTheSession()
        {
            Assert.Null(fx.SignIn(ServerFixture.StudentEmail, ServerFixture.StudentPwd));
            bool loggedOut = false;
            Messenger.DoLogout = () => loggedOut = true;
            try
            {
                // a refresh that gets no answer keeps the session
                fx.Offline(() => Assert.Equal("Unknown error", new URLRequest().GetToken("", "", CacheHolder.Instance.GetValue("RefreshToken"))));
                Assert.False(loggedOut);

                // Tokens the server does not know make the refresh fail with "Invalid token". That
                // answer sets StateWatcher.sessionExpired and calls Messenger.DoLogout.
                CacheHolder.Instance.SetValue("AccessToken", "0000", "Settings");
                CacheHolder.Instance.SetValue("RefreshToken", "1111", "Settings");
                string config = new URLRequest().GetConfig();

                Assert.Contains("\"error\":\"Invalid token\"", config);
                Assert.True(StateWatcher.sessionExpired);
                Assert.True(loggedOut);
            }
            finally
            {
                // The logout hook is removed and requests are turned back on, so the ended session
                // does not carry into the next test.
                Messenger.DoLogout = null;
                new URLRequest().EnableRequests();
            }
        }

        [Fact]
        public void SignInFromTheWebAppPayload()
        {
            string[] tokens;
            // The server state is shared with its request threads, hence the lock. IssueTokens
            // returns the access token at index 0 and the refresh token at index 1, as the payload
            // uses them.
            lock (fx.Server.State.Sync)
                tokens = fx.Server.State.IssueTokens(fx.Server.State.FindUserByEmail(ServerFixture.TeacherEmail));
            var payload = new Dictionary<string, object>
            {
                { "id", "64a1b2c30000000000000002" }, { "email", ServerFixture.TeacherEmail }, { "role", "Teacher" },
                { "firstName", "Tom" }, { "lastName", "Teacher" }, { "institution", "Lakeside School" },
                { "module_permissions", new JArray("Pages", "Content") }, { "access_token", tokens[0] }, { "refresh_token", tokens[1] }
            };

            // Sign-in here takes no password: the payload alone stores both tokens and fills
            // loginResult. GetAll then succeeds with those tokens and returns a cloud with the
            // asserted id.
            ControllerLogin.SetLoginDataFromRcWebApp(payload);

            Assert.Equal(tokens[0], CacheHolder.Instance.GetValue("AccessToken"));
            Assert.Equal(tokens[1], CacheHolder.Instance.GetValue("RefreshToken"));
            Assert.True(URLRequest.loginResult.hasContent());
            Assert.Contains("\"id\":\"64a1b2c300000000000000c3\"", new URLRequest().GetAll());
        }

        [Fact]
        public void ForgotPasswordThenSignInWithTheNewOne()
        {
            string errMsg;
            try
            {
                // ResetPwdGen makes the server put a temporary password in its Outbox, keyed by
                // email. The last entry for the teacher is the newest one.
                Assert.True(ReqParser.IsResponceOk(new URLRequest().ResetPwdGen(ServerFixture.TeacherEmail), out errMsg));
                string tmpPwd;
                lock (fx.Server.State.Sync)
                    tmpPwd = fx.Server.State.Outbox.Last(m => m.Key == ServerFixture.TeacherEmail).Value;

                // The new password contains a space and an ampersand. Signing in with it
                // afterwards shows it reached the server unchanged.
                Assert.True(ReqParser.IsResponceOk(new URLRequest().ResetPwd(ServerFixture.TeacherEmail, tmpPwd, "new pass&1"), out errMsg));

                Assert.Null(new URLRequest().GetToken(ServerFixture.TeacherEmail, "new pass&1", null));
            }
            finally
            {
                // The shared server keeps the changed password, so the original is restored even
                // when an assert fails.
                fx.SetPassword(ServerFixture.TeacherEmail, ServerFixture.TeacherPwd);
            }
        }

        [Fact]
        public void ChangePassword()
        {
            string errMsg;
            // ChangePwd needs a signed-in session, which fx.SignIn supplies.
            Assert.Null(fx.SignIn(ServerFixture.StudentEmail, ServerFixture.StudentPwd));
            try
            {
                Assert.True(ReqParser.IsResponceOk(new URLRequest().ChangePwd("changed pass+2"), out errMsg));
                // The server records the change as a PasswordChange activity, which is polled for
                // the same way as logins.
                Assert.Equal("Success", (string)fx.WaitForActivity(ServerFixture.StudentEmail, "PasswordChange")["result"]);
                Assert.Null(new URLRequest().GetToken(ServerFixture.StudentEmail, "changed pass+2", null));
            }
            finally
            {
                // The student's original password goes back for the other tests of this class.
                fx.SetPassword(ServerFixture.StudentEmail, ServerFixture.StudentPwd);
            }
        }

        [Fact]
        public void ServerStatus()
        {
            // IsServerStatusOk is true against the running server and false once ServerUrl points
            // at a closed port.
            Assert.True(new URLRequest().IsServerStatusOk());
            fx.Offline(() => Assert.False(new URLRequest().IsServerStatusOk()));
        }

        [Fact]
        public void AdminActsForAUser()
        {
            // Only the admin can search across institutions, so this test signs in as the admin
            // first.
            Assert.Null(fx.SignIn(ServerFixture.AdminEmail, ServerFixture.AdminPwd));
            var req = new URLRequest();
            try
            {
                var institutions = JsonConvert.DeserializeObject<RCResult<RCInstitutionResult>>(req.GetInstitutions());
                Assert.Contains(institutions.result.institution, i => i.name == "Lakeside School");

                var users = JsonConvert.DeserializeObject<RCResult<RCUserResult>>(req.SearchUser("Lakeside School", "email", "student"));
                Assert.Equal(ServerFixture.StudentEmail, users.result.user.Single().email);

                var clouds = JsonConvert.DeserializeObject<RCResult<RCCloudResult>>(req.SearchCloud("Lakeside School", "", "Reading"));
                // The Reading cloud's single cloud is looked up, and its first admin id is turned
                // into an email through GetUsers(id). Setting userForResellerAdmin to that email
                // makes the later requests on req act for that user.
                string adminId = clouds.result.cloud.Single().admins.First();
                var byId = JsonConvert.DeserializeObject<RCResult<RCUserResult>>(req.GetUsers(adminId));
                URLRequest.userForResellerAdmin = byId.result.user[0].email;
                Assert.Equal(ServerFixture.StudentEmail, URLRequest.userForResellerAdmin);

                // With userForResellerAdmin set, GetClouds, GetUsers and GetAll answer with that
                // user's clouds and fellow members.
                var cloudsOfUser = JsonConvert.DeserializeObject<RCResult<RCCloudResult>>(req.GetClouds());
                Assert.NotNull(cloudsOfUser.result.FindByName("Reading Club"));
                var usersOfUser = JsonConvert.DeserializeObject<RCResult<RCUserResult>>(req.GetUsers());
                Assert.NotNull(usersOfUser.result.FindByEmail(ServerFixture.TeacherEmail));
                Assert.Contains("\"clouds\":[{", req.GetAll());
            }
            finally
            {
                // Cleared in finally, because the static value would make every later request act
                // for the student.
                URLRequest.userForResellerAdmin = null;
            }
        }
    }
}
