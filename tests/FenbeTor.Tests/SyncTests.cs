// Issue 4: the client's background sync jobs (PollMgr/DataMgr/DbMgr, config, web components, covers and branding,
// service notifications, app states, activity log, reading statistics) against the server stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using FenbeTor.Logic.RCLibrary;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FenbeTor.Tests
{
    // The client names its version with Assembly.GetEntryAssembly(), which is null in the domain xunit runs tests in:
    // run the client's own program (welvonex) once in this domain, as the process would, so Mono takes it as the entry assembly.
    static class ClientProcess
    {
        public static void Enter()
        {
            if (Assembly.GetEntryAssembly() == null)
                AppDomain.CurrentDomain.ExecuteAssembly(Assembly.Load("welvonex").Location, new string[0]);
        }

        public static bool WaitFor(Func<bool> done, int seconds = 10)
        {
            for (int i = 0; i < seconds * 20 && !done(); i++)
                System.Threading.Thread.Sleep(50);
            return done();
        }
    }

    [Collection("AppData")]
    public class SyncTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture fx;

        public SyncTests(ServerFixture fx)
        {
            ClientProcess.Enter();
            this.fx = fx;
            ServerFixture.PointClientAt(fx.Server.ApiUrl);
            StateWatcher.isOnline = true;
            Assert.Null(fx.SignIn(ServerFixture.StudentEmail, ServerFixture.StudentPwd));
        }

        [Fact]
        public void FirstSyncThenDeltasThroughPolling()
        {
            PollMgr.Reset();
            var services = new ServicesMgr();
            int updates = 0;
            Messenger.SendUpdateClouds = () => updates++;
            try
            {
                services.StartAllRunningServices("");
                Assert.True(ClientProcess.WaitFor(() => DataMgr.Instance.GetBookResult() != null
                    && DataMgr.Instance.GetBookResult().FindById("64a1b2c300000000000000b2") != null));
                Assert.True(DataMgr.Instance.GetCloudResult().FindByName("Reading Club") != null, string.Join(",", DataMgr.Instance.GetCloudResult().cloud.Select(c => c.name)));
                Assert.True(DataMgr.Instance.GetUserResult().FindByEmail(ServerFixture.TeacherEmail) != null, string.Join(",", DataMgr.Instance.GetUserResult().user.Select(c => c.email)));
                Assert.NotNull(DbMgr.Instance.GetBookmarks("64a1b2c300000000000000c1", "64a1b2c300000000000000b2", "2").SingleOrDefault());
                Assert.Contains("64a1b2c300000000000000a1", DbMgr.Instance.GetAnnotationsIdsForBook("64a1b2c300000000000000b1"));
                Assert.True(File.Exists(Utility.GetAppDataDalreNorDir() + "\\datamgr.cache"));

                string newBook;
                lock (fx.Server.State.Sync)
                {
                    var book = new JObject { ["title"] = "Late Arrival", ["authorName"] = "Dee Later", ["type"] = "EBook", ["categories"] = new JArray(),
                        ["downloadURI"] = "files/field-notes.pdf", ["imageThumbnailURI"] = "files/cover-field-notes.png", ["options"] = new JObject(), ["fileSize"] = 0 };
                    fx.Server.State.Touch(book);
                    fx.Server.State.Books.Add(book);
                    newBook = (string)book["id"];
                    JObject cloud = CloudStateFind(fx.Server.State.Clouds, "64a1b2c300000000000000c1");
                    ((JArray)cloud["books"]).Add(newBook);
                    fx.Server.State.Touch(cloud);
                    fx.Server.State.MarkDeleted(CloudStateFind(fx.Server.State.Annotations, "64a1b2c300000000000000a1"));
                }
                PollMgr.Instance.ForceDeltaPolling();

                Assert.True(ClientProcess.WaitFor(() => DataMgr.Instance.GetBookResult().FindById(newBook) != null));
                Assert.Contains(newBook, DataMgr.Instance.GetCloudResult().FindById("64a1b2c300000000000000c1").books);
                Assert.True(ClientProcess.WaitFor(() => !DbMgr.Instance.GetAnnotationsIdsForBook("64a1b2c300000000000000b1").Contains("64a1b2c300000000000000a1")));
                Assert.True(ClientProcess.WaitFor(() => updates >= 2));

                bool stopped = false;
                Messenger.ReportAllServicesStopped = () => stopped = true;
                services.StopAllRunningServices("reportAllServicesStopped");
                Assert.True(ClientProcess.WaitFor(() => stopped), "stopped");
            }
            finally
            {
                Messenger.SendUpdateClouds = null;
                Messenger.ReportAllServicesStopped = null;
                PollMgr.Reset();
            }
        }

        static JObject CloudStateFind(List<JObject> list, string id)
        {
            return BookCloud.CloudState.FindById(list, id);
        }
    }
}
