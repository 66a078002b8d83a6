// Issue 4: the client's background sync jobs (PollMgr/DataMgr/DbMgr, config, web components, covers and branding,
// service notifications, app states, activity log, reading statistics) against the server stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BookCloud;
using FenbeTor.Logic.RCLibrary;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FenbeTor.Tests
{
    // the client works on timers and thread-pool threads: tests wait (briefly) for its results
    static class Wait
    {
        /// <summary>
        /// Checks done every 50 ms, up to seconds × 20 times; the default 10 seconds gives 200
        /// checks. A final check follows, so a result that lands during the last sleep still
        /// counts.
        /// </summary>
        public static bool For(Func<bool> done, int seconds = 10)
        {
            for (int i = 0; i < seconds * 20 && !done(); i++)
                System.Threading.Thread.Sleep(50);
            // The result of this last check is the answer, so a false here means the condition
            // never held within the time.
            return done();
        }
    }

    /// <summary>
    /// All tests share one server through the fixture. Tests that change its config or records
    /// either put them back at the end or rely on ids they created themselves.
    /// </summary>
    [Collection("AppData")]
    public class SyncTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture fx;

        /// <summary>
        /// Runs before every test: it points the client at this class's server, forces the online
        /// state and signs in as the student. Each test therefore starts with fresh tokens.
        /// </summary>
        public SyncTests(ServerFixture fx)
        {
            this.fx = fx;
            ServerFixture.PointClientAt(fx.Server.ApiUrl);
            StateWatcher.isOnline = true;
            Assert.Null(fx.SignIn(ServerFixture.StudentEmail, ServerFixture.StudentPwd));
        }

        [Fact]
        public void FirstSyncThenDeltasThroughPolling()
        {
            // Resetting PollMgr makes the first poll of the started services a full sync, not a
            // delta. The Reset in finally leaves the same clean state for later tests.
            PollMgr.Reset();
            var services = new ServicesMgr();
            int polls = 0, updates = 0;
            // The Messenger callbacks only count. polls shows that a sync reached the annotations
            // step, and updates shows that cloud changes were applied.
            Messenger.SendUpdateAnnotations = () => polls++;
            Messenger.SendUpdateClouds = () => updates++;
            var marks = new List<JObject>();     // more bookmarks than the portion size of 50
            lock (fx.Server.State.Sync)
                for (int i = 0; i < 55; i++)
                {
                    var mark = new JObject { ["bookId"] = "6479a14d5b366418354b61cc", ["authorId"] = "64a1b2c30000000000000003", ["location"] = i.ToString(),
                        ["text"] = "Mark " + i, ["pageNum"] = 1, ["cloudIds"] = new JArray("64cd0de7660d4872a279272a"), ["version"] = "2" };
                    // Touch stamps a record as changed so the server reports it. For the new book
                    // it also supplies the id, which is read right after.
                    fx.Server.State.Touch(mark);
                    fx.Server.State.Bookmarks.Add(mark);
                    marks.Add(mark);
                }
            // Counts the locally stored bookmarks for the cloud, book and version given to every
            // mark above.
            Func<int> markCount = () => DbMgr.Instance.GetBookmarks("64cd0de7660d4872a279272a", "6479a14d5b366418354b61cc", "2").Count;
            try
            {
                // StartAllRunningServices starts polling, and the first poll fetches books,
                // clouds, users, annotations and actions.
                services.StartAllRunningServices("");
                Assert.True(Wait.For(() => polls >= 1));
                Assert.NotNull(DataMgr.Instance.GetBookResult().FindById("647c9aae477caa4d8f570c3b"));
                Assert.NotNull(DataMgr.Instance.GetCloudResult().FindByName("Reading Club"));
                Assert.NotNull(DataMgr.Instance.GetUserResult().FindByEmail(ServerFixture.TeacherEmail));
                Assert.NotNull(DbMgr.Instance.GetBookmarks("64cd0de7660d4872a279272a", "647c9aae477caa4d8f570c3b", "2").SingleOrDefault());
                Assert.Contains("64a1b2c300000000000000a1", DbMgr.Instance.GetAnnotationsIdsForBook("6479a14d5b366418354b61cc"));
                Assert.True(File.Exists(Utility.GetAppDataDalreNorDir() + "\\datamgr.cache"));
                Assert.Equal("Book page", DataMgr.Instance.GetActionResult().FindActions(null, "Book").Single().name);
                // The bookmarks are waited for on their own, because they can arrive after the
                // first annotations callback.
                Assert.True(Wait.For(() => markCount() == 55));

                int updatesBefore = updates;
                string newBook;
                // The server changes in one locked step: a new book joins the cloud, one
                // annotation is deleted, and the marks change. The client then has to take all of
                // it from a single delta.
                lock (fx.Server.State.Sync)
                {
                    var book = new JObject { ["title"] = "Late Arrival", ["authorName"] = "Dee Later", ["type"] = "EBook", ["categories"] = new JArray(),
                        ["downloadURI"] = "files/field-notes.pdf", ["imageThumbnailURI"] = "files/cover-field-notes.png", ["options"] = new JObject(), ["fileSize"] = 0 };
                    fx.Server.State.Touch(book);
                    fx.Server.State.Books.Add(book);
                    newBook = (string)book["id"];
                    JObject cloud = CloudState.FindById(fx.Server.State.Clouds, "64cd0de7660d4872a279272a");
                    ((JArray)cloud["books"]).Add(newBook);
                    fx.Server.State.Touch(cloud);
                    fx.Server.State.MarkDeleted(CloudState.FindById(fx.Server.State.Annotations, "64a1b2c300000000000000a1"));
                    for (int i = 0; i < marks.Count; i++)     // all changed, the last three (past the first portion) deleted
                        if (i < 52) fx.Server.State.Touch(marks[i]); else fx.Server.State.MarkDeleted(marks[i]);
                }
                // ForceDeltaPolling runs a delta poll now instead of waiting for
                // deltaPollingIntervalSec (300 in the config).
                PollMgr.Instance.ForceDeltaPolling();

                Assert.True(Wait.For(() => DataMgr.Instance.GetBookResult().FindById(newBook) != null));
                Assert.Contains(newBook, DataMgr.Instance.GetCloudResult().FindById("64cd0de7660d4872a279272a").books);
                Assert.True(Wait.For(() => !DbMgr.Instance.GetAnnotationsIdsForBook("6479a14d5b366418354b61cc").Contains("64a1b2c300000000000000a1")));
                Assert.True(Wait.For(() => markCount() == 52));
                Assert.True(Wait.For(() => updates > updatesBefore));

                // sign-out, as the home page does it
                bool loggedOut = false;
                Messenger.DoLogout = () => loggedOut = true;
                // Stopping with "logout" ends in Messenger.DoLogout. That happens off this thread,
                // so the flag is waited for.
                services.StopAllRunningServices("logout");
                Assert.True(Wait.For(() => loggedOut));
                // the data is dropped at sign-out; a delta with no clouds that comes before any user data is still applied
                DataMgr.Instance.Clear();
                Assert.True(DataMgr.Instance.ProcessDeltaResponse(new URLRequest().GetDeltaAll(CloudState.NowMs()), null) > 0);
                // the same services start again afterwards
                int pollsBefore = polls;
                // The same ServicesMgr instance must start again after a stop; a new annotations
                // callback shows that polling resumed.
                services.StartAllRunningServices("");
                Assert.True(Wait.For(() => polls > pollsBefore));
            }
            finally
            {
                Messenger.SendUpdateAnnotations = null;
                Messenger.SendUpdateClouds = null;
                Messenger.DoLogout = null;
                // A reset PollMgr keeps the remaining tests of the class from meeting a running
                // poll or its delta state.
                PollMgr.Reset();
            }
        }

        [Fact]
        public void ConfigAndWebComponentUpdate()
        {
            // requestConfigFromApi loads the server's config before returning, since the values
            // are read right after it. It also writes the config to config.cache.
            ConfigMgr.Instance.requestConfigFromApi();

            Assert.Equal(300.0, Convert.ToDouble(ConfigMgr.Instance.getParam("deltaPollingIntervalSec")));
            // The 10 is only a fallback, so the 50 shows that the server's comments.portionSize
            // was used.
            Assert.Equal(50.0, Convert.ToDouble(ConfigMgr.Instance.getSubParam("comments", "portionSize", 10)));
            Assert.Contains("webComponents", File.ReadAllText(Utility.GetAppDataDalreNorDir() + "\\config.cache"));

            string dir = Utility.GetAppDataDalreNorDir();
            // Deleting the downloaded bundles leaves the plain reader.html as the latest one, so
            // the download below starts from nothing.
            foreach (string f in Directory.GetFiles(dir, "reader_*.html"))
                File.Delete(f);
            Assert.Equal("reader.html", Utility.GetLatestWCFileName("reader"));
            // ProcessWebComponentUpdate returns true when it starts fetching a bundle newer than
            // the one on disk. The file arrives asynchronously with its version in the name. A
            // second call returns false, because 1.0.0 is now present.
            Assert.True(PollMgr.Instance.ProcessWebComponentUpdate());
            Assert.True(Wait.For(() => File.Exists(Path.Combine(dir, "reader_1.0.0.html"))));
            Assert.Equal("reader_1.0.0.html", Utility.GetLatestWCFileName("reader"));
            Assert.False(PollMgr.Instance.ProcessWebComponentUpdate());

            // a bundle older than the one on disk is not fetched; a newer one is, and becomes the latest
            lock (fx.Server.State.Sync)
                fx.Server.State.Config["webComponents"][0]["version"] = "0.9.0";
            string notifiedVersion = null;      // what a listener of the update reads
            // The listener reads the config during the notification and sees 0.9.0. So the new
            // config is in place before SendUpdateConfig is raised.
            Messenger.SendUpdateConfig = () => notifiedVersion = (string)((JArray)ConfigMgr.Instance.getParam("webComponents"))[0]["version"];
            ConfigMgr.Instance.requestConfigFromApi();
            Messenger.SendUpdateConfig = null;
            Assert.Equal("0.9.0", notifiedVersion);
            Assert.True(Utility.isGreaterBundleVersionAlreadyOnDisk("reader", "0.9.0"));
            Assert.False(PollMgr.Instance.ProcessWebComponentUpdate());
            lock (fx.Server.State.Sync)
                fx.Server.State.Config["webComponents"][0]["version"] = "1.10.0";
            ConfigMgr.Instance.requestConfigFromApi();
            Assert.True(PollMgr.Instance.ProcessWebComponentUpdate());
            Assert.True(Wait.For(() => Utility.GetLatestWCFileName("reader") == "reader_1.10.0.html"));
            lock (fx.Server.State.Sync)
                fx.Server.State.Config["webComponents"][0]["version"] = "1.0.0";
            ConfigMgr.Instance.requestConfigFromApi();
        }

        [Fact]
        public void CoversAndBrandingImages()
        {
            string result;
            // Validation supplies the branding image URLs. GetAll, fed to DataMgr, supplies the
            // book whose cover is fetched below.
            Assert.True(new URLRequest().UsernameValidation(ServerFixture.StudentEmail, out result));
            DataMgr.Instance.ProcessGetAllResponse(new URLRequest().GetAll());
            var messages = new List<string>();
            // Downloads report on their own threads, so the list is locked on every add and read.
            DownloadManager.SendMessage = (category, message) => { lock (messages) messages.Add(category + ":" + message); };
            try
            {
                DownloadManager.Instance.StartDownloadBrandingImgsAsync();
                string big = Path.Combine(URLRequest.validationResult.GetUserBrandingDir(), "logo-big.png");
                // The wait covers only the small logo's message. After it, the big logo is
                // expected to be on disk already and recorded by GetDownloadedImgBig.
                Assert.True(Wait.For(() => { lock (messages) return messages.Contains("BrandingDownloadedSmall:" + Path.Combine(URLRequest.validationResult.GetUserBrandingDir(), "logo-small.png")); }));
                Assert.True(File.Exists(big));
                Assert.Equal(big, URLRequest.validationResult.branding.GetDownloadedImgBig());

                RCBook book = DataMgr.Instance.GetBookResult().FindById("647c9aae477caa4d8f570c3b");
                Assert.True(Wait.For(() =>
                {
                    // The cover download is started again on each check until
                    // getDownloadedCoverFilePath returns a path.
                    DownloadManager.Instance.StartDownloadCoverAsync(book.id);
                    return book.getDownloadedCoverFilePath() != null;
                }));
                // The cover is stored in the shared covers folder as the book id plus .png, byte
                // for byte the same as the server's file.
                Assert.Equal(Utility.GetSharedCoversDir() + "\\" + book.id + ".png", book.getDownloadedCoverFilePath());
                Assert.Equal(File.ReadAllBytes(Path.Combine(fx.Server.State.FilesDir, "cover-field-notes.png")), File.ReadAllBytes(book.getDownloadedCoverFilePath()));
            }
            finally
            {
                DownloadManager.SendMessage = null;
            }
        }

        [Fact]
        public void ServiceNotificationsForThisVersionAreShown()
        {
            // The notification is for Windows with minimum app version 1.0. Because the test
            // expects it shown, the client must pass both filters.
            lock (fx.Server.State.Sync)
                fx.Server.State.ServiceNotifications.Add(new JObject { ["type"] = "TEST", ["message"] = "Maintenance tonight", ["level"] = "info",
                    ["osName"] = "Windows", ["minAppVersion"] = "1.0", ["params"] = new JObject { ["mandatory"] = false } });
            var shown = new List<string>();
            Messenger.DisplayServiceNotification = (type, message, prms) => { lock (shown) shown.Add(type + ":" + message); };
            try
            {
                ServiceNotificationMgr.Instance.StartService();
                Assert.True(Wait.For(() => { lock (shown) return shown.Count > 0; }));
                // Exactly one entry shows the notification was raised only once, formatted as
                // type:message.
                Assert.Equal(new[] { "TEST:Maintenance tonight" }, shown);
            }
            finally
            {
                ServiceNotificationMgr.Instance.StopService();
                Messenger.DisplayServiceNotification = null;
            }
        }

        [Fact]
        public void ReadingStateIsSentKeptAcrossRestartAndTakenFromTheServer()
        {
            ConfigMgr.Instance.requestConfigFromApi();
            var tags = new Dictionary<string, string> { { "webComponent", "Reader" }, { "realm", "ViewState" }, { "bookId", "6479a14d5b366418354b61cc" } };
            AppStateMgr.Instance.StartService();
            // The state is kept under its tags and book id, and SaveToCache writes the unsent
            // state to disk.
            AppStateMgr.Instance.Add(tags, new Dictionary<string, object> { { "page", 4L } }, "6479a14d5b366418354b61cc");
            AppStateMgr.Instance.SaveToCache();

            // restart: the unsent state comes back from appstate.dat and is sent when the book closes
            AppStateMgr.Instance.StopService();
            // After StopService nothing is held in memory, so the next state can only come from
            // the cache file.
            Assert.Null(AppStateMgr.Instance.GetStateForBook("6479a14d5b366418354b61cc"));
            AppStateMgr.Instance.StartService();
            Assert.Equal(4L, AppStateMgr.Instance.GetStateForBook("6479a14d5b366418354b61cc")["page"]);
            lock (fx.Server.State.Sync)     // a slow network: the state is still read while the send waits for the server
            {
                // Holding the server's lock keeps the send waiting. The reader thread must still
                // finish within 3 seconds, which shows GetStateForBook does not block behind the
                // pending send.
                AppStateMgr.Instance.SendToServerOnBookClosing();
                System.Threading.Thread.Sleep(500);
                var reader = new System.Threading.Thread(() => AppStateMgr.Instance.GetStateForBook("6479a14d5b366418354b61cc"));
                reader.Start();
                Assert.True(reader.Join(3000));
            }
            Func<JObject> onServer = () =>
            {
                lock (fx.Server.State.Sync)
                    return fx.Server.State.AppStates.FirstOrDefault(a => (string)a["tags"]["bookId"] == "6479a14d5b366418354b61cc");
            };
            // Once the lock is released the pending send finishes, and the server holds page 4.
            Assert.True(Wait.For(() => onServer() != null && (long)onServer()["state"]["page"] == 4));

            // a newer state from another device arrives with the next get/all
            lock (fx.Server.State.Sync)
            {
                // The server copy gets page 9, a date one minute ahead and a Touch, so the next
                // get/all returns it as newer than the local page 4.
                JObject s = onServer();
                s["state"] = new JObject { ["page"] = 9 };
                s["date"] = Utility.DateToServerStr(DateTime.Now.AddMinutes(1));
                fx.Server.State.Touch(s);
            }
            AppStateMgr.Instance.Add(new Dictionary<string, string> { { "realm", "ViewState" } }, new Dictionary<string, object> { { "zoom", 2L } });   // no book id
            CloudsHolder.bookId = "6479a14d5b366418354b61cc";     // the book is open
            // GetAll brings the server's newer state for the open book, and page 9 replaces page 4
            // locally.
            DataMgr.Instance.ProcessGetAllResponse(new URLRequest().GetAll());
            CloudsHolder.bookId = null;
            Assert.Equal(9L, AppStateMgr.Instance.GetStateForBook("6479a14d5b366418354b61cc")["page"]);
            AppStateMgr.Instance.StopService();

            // sent by the timer every second (the config's whole number); a page turned while a send waits for the server is sent next
            lock (fx.Server.State.Sync)
                fx.Server.State.Config["appStates"]["flushIntervalSec"] = 1;
            // The 1-second flush interval must reach the client before the service starts its
            // timer.
            ConfigMgr.Instance.requestConfigFromApi();
            var tags2 = new Dictionary<string, string> { { "webComponent", "Reader" }, { "realm", "ViewState" }, { "bookId", "647c9aae477caa4d8f570c3b" } };
            Func<long> pageOnServer = () =>
            {
                lock (fx.Server.State.Sync)
                    return (long?)fx.Server.State.AppStates.FirstOrDefault(a => (string)a["tags"]["bookId"] == "647c9aae477caa4d8f570c3b")?["state"]["page"] ?? 0;
            };
            AppStateMgr.Instance.StartService();
            // While the server is held, page 10 is queued, and within 2.5 seconds the timer starts
            // a send that has to wait. Page 11, added during that wait, must go in the next send,
            // so the server ends on 11.
            lock (fx.Server.State.Sync)
            {
                AppStateMgr.Instance.Add(tags2, new Dictionary<string, object> { { "page", 10L } }, "647c9aae477caa4d8f570c3b");
                System.Threading.Thread.Sleep(2500);
                AppStateMgr.Instance.Add(tags2, new Dictionary<string, object> { { "page", 11L } }, "647c9aae477caa4d8f570c3b");
            }
            // A 5-second limit covers the waiting send plus at least one more timer tick.
            Assert.True(Wait.For(() => pageOnServer() == 11, 5));
            AppStateMgr.Instance.StopService();
            lock (fx.Server.State.Sync)
                fx.Server.State.Config["appStates"]["flushIntervalSec"] = 30.0;
            ConfigMgr.Instance.requestConfigFromApi();
        }

        [Fact]
        public void ActivityRecordsCarryDeviceAndSession()
        {
            // GetAll loads the book first, so the activity can carry its title, Field Notes, in
            // data.
            DataMgr.Instance.ProcessGetAllResponse(new URLRequest().GetAll());
            ActivityLogMgr.Instance.AddActivityBookOpen("647c9aae477caa4d8f570c3b", "64cd0de7660d4872a279272a", null, null, "Success");

            JObject a = fx.WaitForActivity(ServerFixture.StudentEmail, "BookOpen");
            Assert.Equal("Field Notes", (string)a["data"]["Title"]);
            Assert.Equal("64cd0de7660d4872a279272a", (string)a["data"]["Cloud ID"]);
            // Each record takes the first value of GetDeviceId and the static
            // StateWatcher.sessionId, and its date ends in .000Z: UTC with zero milliseconds.
            Assert.Equal(Utility.GetDeviceId()[0], (string)a["deviceId"]);
            Assert.Equal(StateWatcher.sessionId, (string)a["sessionId"]);
            Assert.Equal(Utility.GetOSFriendlyName(), (string)a["osVersion"]);
            Assert.EndsWith(".000Z", (string)a["date"]);
        }

        [Fact]
        public void ReadingStatisticsFollowTheConfig()
        {
            ConfigMgr.Instance.requestConfigFromApi();
            // readStat from the server config sets whether statistics are on and how long they are
            // kept before sending.
            StatisticsMgr.SetFromConfigurableParams(ConfigMgr.Instance.getParam("readStat"));
            Func<int> sent = () => { lock (fx.Server.State.Sync) return fx.Server.State.ReadStats.Count(s => (string)s["bookID"] == "647c9aae477caa4d8f570c3b"); };

            // These two Add calls end up as three records on the server for this book, which is
            // the count waited for below.
            StatisticsMgr.Instance.Add(1, 2, "647c9aae477caa4d8f570c3b");
            StatisticsMgr.Instance.Add(3, 3, "647c9aae477caa4d8f570c3b");
            StatisticsMgr.Instance.Save(false);   // within readStat.flushIntervalSec: kept
            System.Threading.Thread.Sleep(300);
            Assert.Equal(0, sent());
            StatisticsMgr.Instance.Save(true);    // book closed
            Assert.True(Wait.For(() => sent() == 3));

            // With enabled false, the next Add and Save send nothing, and the server count stays
            // at 3.
            StatisticsMgr.SetFromConfigurableParams(JObject.Parse("{\"enabled\":false}"));
            try
            {
                StatisticsMgr.Instance.Add(5, 5, "647c9aae477caa4d8f570c3b");
                StatisticsMgr.Instance.Save(true);
                System.Threading.Thread.Sleep(300);
                Assert.Equal(3, sent());
            }
            finally
            {
                // readStat is restored from the config, so a failed assert does not leave
                // statistics disabled for other tests.
                StatisticsMgr.SetFromConfigurableParams(ConfigMgr.Instance.getParam("readStat"));
            }
        }
    }
}
