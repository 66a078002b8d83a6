// Issue 5: books, notes and content management of the client (RCBook rules, FileDownloader3, AnnotationsHolder, CommentMgr,
// BookmarkMgr, ActivityMgr, StarMgr, LocalCloudMgr, CloudsHolder, URLRequest content calls, PagesMgr) against the server stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BookCloud;
using FenbeTor.Logic.RCLibrary;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FenbeTor.Tests
{
    [Collection("AppData")]
    public class ContentTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// Cloud ids from the server's starting data. Class7A is the cloud the student's notes,
        /// comments, bookmarks and saved pages use, and StudentPurchases receives the
        /// interactive-login title.
        /// </summary>
        const string Class7A = "64a1b2c300000000000000c1", StudentPurchases = "64a1b2c300000000000000c4";
        /// <summary>
        /// Book ids from the server's starting data. TeachersNote is an annotation id, not a book,
        /// though it is declared beside the books. LockedTitle is asserted locked, and LakeLab is
        /// asserted to be a media title with LTI.
        /// </summary>
        const string ShortStory = "64a1b2c300000000000000b1", FieldNotes = "64a1b2c300000000000000b2", LockedTitle = "64a1b2c300000000000000b3",
            LakeLab = "64a1b2c300000000000000b4", TeachersNote = "64a1b2c300000000000000a1";
        /// <summary>
        /// The signed-in student's id. Annotation authors, bookmark authors and star userIds are
        /// compared with it, and it names the interactive-login file and the saved-pages folder.
        /// </summary>
        const string StudentId = "64a1b2c30000000000000003";

        /// <summary>
        /// xUnit creates the ServerFixture once for the class and hands the same instance to every
        /// test's constructor, so the server and its state persist from test to test.
        /// </summary>
        private readonly ServerFixture fx;
        /// <summary>
        /// The server's in-memory data. Every read or write of its lists here is done under
        /// State.Sync, since the server's handlers change the same lists from their own threads.
        /// </summary>
        private CloudState State { get { return fx.Server.State; } }

        /// <summary>
        /// xUnit builds a new ContentTests for each test, so this setup runs before every Fact.
        /// Client singletons such as DataMgr keep what earlier tests left in them.
        /// </summary>
        public ContentTests(ServerFixture fx)
        {
            this.fx = fx;
            // Points the client at this server's API URL before anything is requested.
            ServerFixture.PointClientAt(fx.Server.ApiUrl);
            // The client is marked online so that requests are sent straight away; the offline
            // parts of the tests go through fx.Offline instead.
            StateWatcher.isOnline = true;
            // SignIn gives null when signing in works, and anything else fails the test.
            Assert.Null(fx.SignIn(ServerFixture.StudentEmail, ServerFixture.StudentPwd));
            // A full sync, so that the client's books, clouds and notes match the server before
            // the test body starts.
            Sync();
        }

        /// <summary>
        /// Fetches the whole account with GetAll and lets DataMgr apply it. The value returned must
        /// be positive; StarOnAndOff passes that same value as the starting point of GetDeltaAll.
        /// </summary>
        static void Sync()
        {
            Assert.True(DataMgr.Instance.ProcessGetAllResponse(new URLRequest().GetAll()) > 0);
        }

        /// <summary>
        /// Looks a book up in DataMgr's current results. A book added on the server is therefore
        /// only found after the next Sync().
        /// </summary>
        static RCBook Book(string id)
        {
            return DataMgr.Instance.GetBookResult().FindById(id);
        }

        // a book the server lists in a cloud of the student (state changed as the server's own handlers do)
        string AddServerBook(string cloudId, JObject book)
        {
            // Changes the server's lists under its lock, in the same way its own handlers do, so
            // nothing reads them halfway through the change.
            lock (State.Sync)
            {
                // The callers pass objects without an id, and the id read back at the end is there
                // after Touch, so Touch has to run before the book is listed anywhere.
                State.Touch(book);
                State.Books.Add(book);
                // The cloud's "books" array holds book ids, so the new id is appended there for
                // the client to see the book in that cloud.
                JObject cloud = CloudState.FindById(State.Clouds, cloudId);
                ((JArray)cloud["books"]).Add((string)book["id"]);
                // The cloud is touched as well as the book, since its book list has changed too.
                State.Touch(cloud);
                return (string)book["id"];
            }
        }

        /// <summary>
        /// Reads under the same lock the server uses. It gives the first match, or null when there
        /// is none; the callers rely on that null to see that something is absent or deleted.
        /// </summary>
        JObject OnServer(List<JObject> list, Func<JObject, bool> which)
        {
            lock (State.Sync)
                return list.FirstOrDefault(which);
        }

        /// <summary>
        /// A JSON round trip turns an anonymous object into the Dictionary&lt;string, object&gt;
        /// shape the reader passes to the client. Nested objects and arrays come back as JObject
        /// and JArray, and whole numbers as long; pageNum = 6, for example, arrives as 6L.
        /// </summary>
        static Dictionary<string, object> FromReader(object payload)
        {
            return JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(payload));
        }

        // the next poll of the running services: it replays the offline queue, then syncs
        static void NextPoll()
        {
            // The poll state is reset before the services start and again afterwards, so that this
            // forced poll does not carry over into later tests.
            PollMgr.Reset();
            var services = new ServicesMgr();
            bool synced = false;
            // Annotations are the last thing the poll reports, so this flag means the offline
            // queue was replayed and the sync that follows it was applied.
            Messenger.SendUpdateAnnotations = () => synced = true;
            try
            {
                // Starting the services triggers a poll. Its replay of the offline queue is what
                // sends the items a test made inside fx.Offline.
                services.StartAllRunningServices("");
                // If no poll finishes within Wait.For's limit, the test fails here rather than at
                // a later, less clear assert.
                Assert.True(Wait.For(() => synced));
            }
            finally
            {
                // The handler is cleared in finally, so a failed wait does not leave it set for
                // other tests.
                Messenger.SendUpdateAnnotations = null;
                PollMgr.Reset();
            }
        }

        /// <summary>
        /// Checks how the client classifies a free book, a locked book, a media title, an ACS
        /// title, and an RCS title without a licence and with an ended one.
        /// </summary>
        [Fact]
        public void OpeningRulesOfFreeLockedMediaAcsAndRcsBooks()
        {
            // This RCS title has one Bookbytes resource of type application/pdf whose url has no
            // file extension, and it has no licence fields.
            string sealedAtlas = AddServerBook(Class7A, new JObject { ["title"] = "Sealed Atlas", ["type"] = "EBook", ["isbn"] = "9780000000048",
                ["categories"] = new JArray(), ["options"] = new JObject(), ["fileSize"] = 0,
                ["rcsData"] = new JObject { ["resources"] = new JArray(new JObject { ["type"] = "Bookbytes", ["index"] = 1, ["minor"] = 2, ["mimeType"] = "application/pdf",
                    ["urls"] = new JArray("files/rcs/0f8fad5b-d9cb-469f-a165-70867728950e") }) } });
            // A downloadURI ending in .acsm is what the assert on k_drmType below expects to be
            // reported as "ACS".
            string adobe = AddServerBook(Class7A, new JObject { ["title"] = "Adobe Title", ["type"] = "EBook", ["downloadURI"] = "files/URLLink.acsm",
                ["categories"] = new JArray(), ["options"] = new JObject(), ["fileSize"] = 0 });
            // The two books were added straight into the server's state, so the client only knows
            // them after this sync.
            Sync();

            // A free PDF book is unlocked, reports its bookbytes as "PDF", and has no k_drmType
            // key at all.
            var free = Book(FieldNotes).rcGetProperties();
            Assert.False((bool)free["k_isLocked"]);
            Assert.Equal("PDF", free["k_bookbytesType"]);
            Assert.False(free.ContainsKey("k_drmType"));

            // A book the student has not bought is locked, and its message combines the
            // not-purchased text with the title on a second line.
            RCBook locked = Book(LockedTitle);
            Assert.True((bool)locked.rcGetProperties()["k_isLocked"]);
            Assert.Equal("DRM book", locked.rcGetProperties()["k_bookbytesType"]);
            Assert.Equal("You cannot download this book until you have purchased it.\nTitle: The Locked Title",
                locked.GetErrorDescr(RCBook.ErrorDescrKeys.ErrNotPurchasedBook));

            // A media title counts as a non-book. It stays unlocked and its bookbytes type is
            // "Media".
            RCBook media = Book(LakeLab);
            Assert.True(media.IsNonBook());
            Assert.False((bool)media.rcGetProperties()["k_isLocked"]);
            Assert.Equal("Media", media.rcGetProperties()["k_bookbytesType"]);

            Assert.Equal("ACS", Book(adobe).rcGetProperties()["k_drmType"]);
            // The not-supported message follows the same pattern: the reason, a newline, then
            // "Title: " and the title.
            Assert.Equal("This book is not supported.\nTitle: Adobe Title", Book(adobe).GetErrorDescr(RCBook.ErrorDescrKeys.ErrNotSupported));

            // RCS without a licence: locked, not expired, nothing to decrypt with
            RCBook noLicence = Book(sealedAtlas);
            // Without a licence the RCS book is locked, but it does not count as expired.
            var p = noLicence.rcGetProperties();
            Assert.True((bool)p["k_isLocked"]);
            Assert.Equal("RCS", p["k_drmType"]);
            Assert.False(noLicence.isExpired());
            // With no licence, GetBookRcsData gives four empty values: three empty strings and a
            // zero.
            Assert.Equal(new List<object> { "", "", 0, "" }, CloudsHolder.Instance.GetBookRcsData(sealedAtlas));
            // The resource url has no extension, so the ".pdf" of the first download candidate can
            // only come from the resource's mimeType.
            Assert.Equal(".pdf", Path.GetExtension(RcsMgr.getDownloadCandidates(noLicence, new RcsMgr.ResourceType(RcsMgr.ResourceType.Bookbytes))[0].filePath));

            // RCS whose licence ended: locked, expired, with its end date in the message
            RCBook ended = JsonConvert.DeserializeObject<RCBook>(JsonConvert.SerializeObject(noLicence));
            // The copy is made by a JSON round trip so that changing it leaves noLicence as it is.
            // It gets its own id so that it is added beside the original rather than over it.
            ended.id = "64a1b2c300000000000000b9";
            ended.rcsData.licenceToken = "licence-of-2024";
            ended.rcsData.productToken = "product-9780000000048";
            ended.rcsData.licenceExpires = "2024-01-31T00:00:00Z";
            // The copied book is passed in the books slot of SynchronizeResults, which adds it to
            // DataMgr as if a sync had brought it.
            DataMgr.Instance.SynchronizeResults(null, new List<RCBook> { ended }, null, null, null, null, null, null);
            // A licence whose end date has passed makes the book locked and expired, and no
            // downloaded file path is reported for it.
            p = ended.rcGetProperties();
            Assert.True((bool)p["k_isLocked"]);
            Assert.False(p.ContainsKey("k_downloadedFilePath"));
            Assert.True(ended.isExpired());
            // The expected date is built with the same conversion the client uses, server string
            // to date and then to local short text, so the assert holds in any time zone or
            // culture.
            Assert.Equal("This title licence expired on " + Utility.DateToLocalStrShort(Utility.ServerStrToDate("2024-01-31T00:00:00Z")) + "\nTitle: Sealed Atlas",
                ended.GetErrorDescr(RCBook.ErrorDescrKeys.ErrLicenceExpiredShort));
            // An ended licence gives no RCS data and no book path, the same as no licence at all.
            Assert.Equal(new List<object> { "", "", 0, "" }, CloudsHolder.Instance.GetBookRcsData(ended.id));
            Assert.Null(CloudsHolder.Instance.GetBookPath(ended.id));

            // the reader's decryption of a range of an RCS file (AES-CTR), here with an IV whose first byte is zero
            byte[] key = Enumerable.Range(1, 16).Select(i => (byte)(i * 7)).ToArray();
            // An IV whose first byte is zero, as the comment above says, is the case this check
            // covers.
            byte[] iv = { 0, 0x1f, 0x9c, 0x04, 0x5e, 0xa1, 0x33, 0xd0, 0x7b, 0x12, 0xee, 0x48, 0x90, 0x06, 0xc5, 0x2d };
            byte[] plain = System.Text.Encoding.ASCII.GetBytes("%PDF-1.4 page one of the sealed atlas, page two of it");
            var encrypted = new MemoryStream();
            // The whole plaintext is encrypted in one pass, and the range below is then decrypted
            // on its own.
            RcsEncryptor.AesCtrTransform(key, iv, new MemoryStream(plain), encrypted);
            // In CTR mode with 16-byte blocks, offset 20 lies in block 1 (20 / 16) at byte 4 (20 %
            // 16). The range decryption must therefore start from the counter one block past the
            // IV and drop 4 keystream bytes to give plaintext bytes 20 to 44.
            Assert.Equal(plain.Skip(20).Take(25), RcsEncryptor.DecryptRangeFromFile(key, iv, new MemoryStream(encrypted.ToArray()), 20, 25));
        }

        /// <summary>
        /// The downloader callbacks are static, so each one this test sets is cleared again in
        /// finally.
        /// </summary>
        [Fact]
        public void DownloadTwoBooksOneAfterTheOtherThenRemoveOne()
        {
            // The finished callback adds to this list under a lock, in case the downloader reports
            // from another thread.
            var finished = new List<DownloadResult>();
            int progress = 0;
            FileDownloader3.SendDownloadFinished = r => { lock (finished) finished.Add(r); };
            FileDownloader3.SendProgress = (percent, sender) => progress = percent;
            try
            {
                // The two books are downloaded in this order, and the order of the finished
                // reports is asserted afterwards.
                foreach (string id in new[] { FieldNotes, ShortStory })
                {
                    RCBook book = Book(id);
                    // The destination is the shared books folder, then the book id, then the
                    // extension of its downloadURI. For example, a URI ending in field-notes.pdf
                    // gives <id>.pdf.
                    string dest = Path.Combine(Utility.GetSharedBooksDir(), book.id + Path.GetExtension(book.downloadURI));
                    // The expected bytes are read from the server's files folder, looked up by the
                    // file name of the downloadURI.
                    byte[] served = File.ReadAllBytes(Path.Combine(State.FilesDir, Path.GetFileName(book.downloadURI)));
                    // Progress is reset so that the assert for 100 can only pass on this
                    // download's own reports.
                    progress = 0;

                    // The asserts right after this call rely on the download having finished, and
                    // its report having been sent, by the time StartDownload returns.
                    new FileDownloader3().StartDownload(book.id, book.downloadURI, dest);

                    Assert.Equal(served, File.ReadAllBytes(dest));
                    Assert.Equal(100, progress);
                    // A finished download is recorded, so the library gives its file path for the
                    // book and the book's properties report it as well.
                    Assert.Equal(dest, CloudsHolder.Instance.GetBookPath(book.id));
                    Assert.Equal(dest, book.rcGetProperties()["k_downloadedFilePath"]);
                }
                Assert.Equal(new[] { FieldNotes, ShortStory }, finished.Select(r => (string)r.sender));
                Assert.All(finished, r => Assert.Equal(DownloadResult.Status.Ok, r.status));

                // the libcurl downloader: a whole file, one stopped at its first progress report, one from a server out of reach
                var curl = new List<DownloadResult>();
                FileDownloaderLibCurlNet.SendDownloadFinished = r => curl.Add(r);
                string copy = Path.Combine(Utility.GetSharedBooksDir(), "copy.pdf");
                // The relative downloadURI works here too, and the file that comes down must match
                // the one the server holds.
                new FileDownloaderLibCurlNet().StartDownload("whole", Book(FieldNotes).downloadURI, copy);
                Assert.Equal(DownloadResult.Status.Ok, curl[0].status);
                Assert.Equal(File.ReadAllBytes(Path.Combine(State.FilesDir, "field-notes.pdf")), File.ReadAllBytes(copy));
                var stopped = new FileDownloaderLibCurlNet();
                // The progress handler stops the same downloader at its first report. The result
                // that follows is then the canceled one, with the message "Canceled by request".
                FileDownloaderLibCurlNet.SendProgress = (percent, sender) => stopped.Stop();
                stopped.StartDownload("stopped", Book(FieldNotes).downloadURI, copy);
                FileDownloaderLibCurlNet.SendProgress = null;
                Assert.Equal("Canceled by request", curl[1].message);
                // An absolute URL to the same file is used while the server cannot be reached. The
                // result must be an error, and it must not be mistaken for a cancel.
                fx.Offline(() => new FileDownloaderLibCurlNet().StartDownload("unreachable", StateWatcher.getServerUrl(true) + "files/field-notes.pdf", copy));
                Assert.Equal(DownloadResult.Status.Error, curl[2].status);
                Assert.NotEqual("Canceled by request", curl[2].message);

                string pdf = CloudsHolder.Instance.GetBookPath(FieldNotes);
                // Removing one book deletes its file and forgets its path, while the other
                // downloaded book keeps its own.
                CloudsHolder.Instance.RemoveBookFromLibrary(FieldNotes);
                Assert.False(File.Exists(pdf));
                Assert.Null(CloudsHolder.Instance.GetBookPath(FieldNotes));
                Assert.NotNull(CloudsHolder.Instance.GetBookPath(ShortStory));
            }
            finally
            {
                FileDownloader3.SendDownloadFinished = null;
                FileDownloader3.SendProgress = null;
                FileDownloaderLibCurlNet.SendDownloadFinished = null;
            }
        }

        /// <summary>
        /// Builds an annotation in the reader's shape: a text highlight on ShortStory by the
        /// student, visible in Class7A, at page 2.0 with a range. Only the id and text vary between
        /// calls.
        /// </summary>
        static object Highlight(string id, string text)
        {
            return new
            {
                id, book = ShortStory, author = StudentId, color = "#FF0000", text, selectedText = "The lake was still", type = "Text", version = "2",
                bookType = "epub", textFormat = "PLAIN", visibleInClouds = new[] { Class7A }, visibleToUsers = new string[0], tags = new string[0],
                location = new { pageNumber = 2.0, range = "/4/2/6" }, created = DateTime.UtcNow, updated = DateTime.UtcNow,
                clientCreated = DateTime.UtcNow, clientUpdated = DateTime.UtcNow
            };
        }

        [Fact]
        public void AnnotationsOnlineOfflineAndRejected()
        {
            // Deleted annotations stay in the server's list, marked as deleted, so lookups by text
            // skip them.
            Func<string, JObject> onServer = text => OnServer(State.Annotations, a => (string)a["text"] == text && !CloudState.IsDeleted(a));

            // online: the server's id replaces the reader's one
            string localId = Guid.NewGuid().ToString();
            // The reader supplies its own random id. The server gives the annotation a new one,
            // and the steps below follow that swap.
            AnnotationsHolder.Instance.AddAnnotation(FromReader(Highlight(localId, "calm water")));
            // The "step" texts show which wait timed out when an assert fails.
            Assert.True(Wait.For(() => onServer("calm water") != null), "step 1");
            string serverId = (string)onServer("calm water")["id"];
            Assert.True(Wait.For(() => AnnotationsHolder.Instance.GetAnnotationById(serverId) != null), "step 2");
            Assert.Null(AnnotationsHolder.Instance.GetAnnotationById(localId));
            // Filtering by cloud and filtering by author both find the new highlight. The
            // teacher's note on the same book is left out of the student's list.
            Assert.Contains(serverId, AnnotationsHolder.Instance.GetFilteredAnnotations(new List<string> { Class7A }, null, ShortStory));
            List<string> byStudent = AnnotationsHolder.Instance.GetFilteredAnnotations(null, new List<string> { StudentId }, ShortStory);
            Assert.Contains(serverId, byStudent);
            Assert.DoesNotContain(TeachersNote, byStudent);

            // The update is sent under the server's id, because the local id no longer exists
            // after the swap.
            AnnotationsHolder.Instance.UpdateAnnotation(FromReader(Highlight(serverId, "very calm water")));
            Assert.True(Wait.For(() => onServer("very calm water") != null), "step 3");
            AnnotationsHolder.Instance.DeleteAnnotation(serverId);
            Assert.True(Wait.For(() => AnnotationsHolder.Instance.GetAnnotationById(serverId) == null), "step 4");
            // The server keeps the deleted annotation marked as deleted instead of dropping it,
            // which the lookup by id shows.
            Assert.True(CloudState.IsDeleted(OnServer(State.Annotations, a => (string)a["id"] == serverId)));

            // offline: kept as addLater, replayed on the next poll under the server's id
            string offlineId = Guid.NewGuid().ToString();
            // While the server cannot be reached, the annotation is still added locally under the
            // reader's id.
            fx.Offline(() =>
            {
                AnnotationsHolder.Instance.AddAnnotation(FromReader(Highlight(offlineId, "written on the train")));
                Assert.True(Wait.For(() => AnnotationsHolder.Instance.GetAnnotationById(offlineId) != null, 30), "step 5");
            });
            // The annotation must not have reached the server before the poll that replays the
            // queue.
            Assert.Null(onServer("written on the train"));
            NextPoll();
            JObject replayed = onServer("written on the train");
            Assert.NotNull(replayed);
            // After the replay, the local entry under the reader's id is replaced by one under the
            // server's id.
            Assert.Null(AnnotationsHolder.Instance.GetAnnotationById(offlineId));
            Assert.Equal("written on the train", AnnotationsHolder.Instance.GetAnnotationById((string)replayed["id"]).text);

            // rejected: the teacher's note cannot be changed by the student, so the local copy goes
            Assert.NotNull(AnnotationsHolder.Instance.GetAnnotationById(TeachersNote));
            // The note's author is set to an id other than the student's. The server refuses this
            // update, and the client then drops its local copy of the note.
            var note = FromReader(Highlight(TeachersNote, "my own words"));
            note["author"] = "64a1b2c30000000000000002";
            AnnotationsHolder.Instance.UpdateAnnotation(note);
            Assert.True(Wait.For(() => AnnotationsHolder.Instance.GetAnnotationById(TeachersNote) == null), "step 6");
            // The text on the server is still the teacher's, so the refused update changed nothing
            // there.
            Assert.Equal("Notice the setting.", (string)OnServer(State.Annotations, a => (string)a["id"] == TeachersNote)["text"]);

            // one on a named page whose location has only a range
            var named = new RCAnnotation { pageID_str = "Preface", location = JObject.Parse("{\"range\":\"/4/2/6\"}") };
            // With no pageNumber in the location, the page location falls back to the range.
            Assert.Equal("/4/2/6", named.GetPageLocation());
            // The named page is carried in the add request as pageID_str.
            Assert.Contains("\"pageID_str\":\"Preface\"", named.GetRequestAddJsonString());
            // and one whose page number the reader wrote as a whole number
            Assert.Equal("12", new RCAnnotation { location = JObject.Parse("{\"pageNumber\":12,\"range\":\"/4/2/6\"}") }.GetPageLocation());
        }

        [Fact]
        public void CommentsOnlineAndOffline()
        {
            // Comments, like annotations, stay on the server marked as deleted, so lookups by text
            // skip the deleted ones.
            Func<string, JObject> onServer = text => OnServer(State.Comments, c => (string)c["text"] == text && !CloudState.IsDeleted(c));

            CommentMgr.Instance.AddComment(FieldNotes, "Great birds", new List<string> { Class7A });
            Assert.True(Wait.For(() => onServer("Great birds") != null));
            string id = (string)onServer("Great birds")["id"];
            // Exactly one comment is listed for the book, under the server's id; no second entry
            // is left under a local id.
            Assert.True(Wait.For(() => CommentMgr.Instance.GetCommentsForSubject(FieldNotes).Select(c => c.id).SequenceEqual(new[] { id })));

            // Non-ASCII text must survive the round trip to the server. A second update follows,
            // and the local copy must end up with the last text.
            CommentMgr.Instance.UpdateComment(id, "Große Vögel – Reiher");
            Assert.True(Wait.For(() => onServer("Große Vögel – Reiher") != null));
            CommentMgr.Instance.UpdateComment(id, "Great birds and fish");
            Assert.True(Wait.For(() => onServer("Great birds and fish") != null));
            Assert.True(Wait.For(() => CommentMgr.Instance.FindById(id).text == "Great birds and fish"));

            // the reader's form: a reply to the teacher's note
            string replyId = Guid.NewGuid().ToString();
            // A reply in the reader's form. The comment's subject is the teacher's annotation,
            // while the first argument names the book it belongs to.
            CommentMgr.Instance.AddCommentFromRC2(ShortStory, FromReader(new { id = replyId, subjectId = TeachersNote, subjectType = "Annotation", text = "Agreed",
                authorId = StudentId, visibleInClouds = new[] { Class7A }, version = "2", created = DateTime.UtcNow, updated = DateTime.UtcNow }));
            Assert.True(Wait.For(() => onServer("Agreed") != null));
            Assert.True(Wait.For(() => CommentMgr.Instance.FindById((string)onServer("Agreed")["id"]) != null));
            // As with annotations, the reader's id is replaced by the server's.
            Assert.Null(CommentMgr.Instance.FindById(replyId));

            CommentMgr.Instance.DeleteComment(id, false);
            // Once deleted, the comment is gone both from the server's live list and from the
            // local manager.
            Assert.True(Wait.For(() => onServer("Great birds and fish") == null && CommentMgr.Instance.FindById(id) == null));

            // offline: marked local until sent; one never sent is deleted from the panel at once, the other replayed by the next poll
            fx.Offline(() =>
            {
                // Both comments are marked addLater while the server cannot be reached.
                CommentMgr.Instance.AddComment(FieldNotes, "Seen from the bus", new List<string> { Class7A });
                CommentMgr.Instance.AddComment(FieldNotes, "Never sent", new List<string> { Class7A });
                Assert.True(Wait.For(() => CommentMgr.Instance.GetCommentsForSubject(FieldNotes).Count(c => c.addLater) == 2, 30));
            });
            bool reloaded = false;
            // SendUpdateComments is checked right after DeleteComment with no wait, so the panel
            // update for a never-sent comment is expected to happen at once.
            CommentMgr.SendUpdateComments = () => reloaded = true;
            CommentMgr.Instance.DeleteComment(CommentMgr.Instance.GetCommentsForSubject(FieldNotes).Single(c => c.text == "Never sent").id, true);
            CommentMgr.SendUpdateComments = null;
            Assert.True(reloaded);
            // The poll sends the remaining queued comment. The check after it expects only one
            // local copy, kept under the server's id.
            NextPoll();
            Assert.NotNull(onServer("Seen from the bus"));
            Assert.Equal(new[] { (string)onServer("Seen from the bus")["id"] },
                CommentMgr.Instance.GetCommentsForSubject(FieldNotes).Where(c => c.text == "Seen from the bus").Select(c => c.id));
        }

        [Fact]
        public void BookmarksOnlineAndOffline()
        {
            Func<string, JObject> onServer = text => OnServer(State.Bookmarks, b => (string)b["text"] == text && !CloudState.IsDeleted(b));
            // Only version "2" bookmarks of FieldNotes in Class7A are listed here; DbMgr's list
            // below covers every version.
            Func<List<RCBookmark>> mine = () => BookmarkMgr.Instance.GetBookmarks(Class7A, FieldNotes, "2");
            // The bookmark service is started for this test and stopped at its end.
            BookmarkMgr.Instance.StartService();
            // An AutoResetEvent clears itself on each WaitOne, so every step below waits for its
            // own answer rather than an earlier one.
            var answered = new System.Threading.AutoResetEvent(false);     // the program's report that the server's answer is applied
            Messenger.SendUpdateBookmarks = () => answered.Set();

            // pageNum 6 reaches the client as a long through FromReader. The server stores it as
            // the number 6.0, as the check further down shows.
            BookmarkMgr.Instance.AddBookmarkFromRC2(FromReader(new { id = Guid.NewGuid().ToString(), bookId = FieldNotes, authorId = StudentId, location = "7",
                text = "Herons", pageNum = 6, cloudIds = new[] { Class7A }, version = "2", clientCreated = DateTime.UtcNow, clientUpdated = DateTime.UtcNow }));
            // WaitOne takes milliseconds here, so each step allows up to a minute.
            Assert.True(answered.WaitOne(60000));
            string id = (string)onServer("Herons")["id"];
            Assert.Contains(mine(), b => b.id == id);
            Assert.Contains(DbMgr.Instance.GetBookmarks(Class7A, FieldNotes), b => b.id == id);     // of any version
            Assert.Equal(6.0, (double)onServer("Herons")["pageNum"]);

            BookmarkMgr.Instance.UpdateBookmarkFromRC2(FromReader(new { id, bookId = FieldNotes, authorId = StudentId, location = "7", text = "Grey herons",
                pageNum = 6, cloudIds = new[] { Class7A }, version = "2", clientUpdated = DateTime.UtcNow }));
            Assert.True(answered.WaitOne(60000));
            Assert.NotNull(onServer("Grey herons"));
            // After the delete, the bookmark has neither a live entry on the server nor a local
            // one.
            BookmarkMgr.Instance.DeleteBookmark(id);
            Assert.True(answered.WaitOne(60000));
            Assert.Null(onServer("Grey herons"));
            Assert.DoesNotContain(mine(), b => b.id == id);

            // Added while the server cannot be reached, the bookmark is listed locally, and the
            // next poll sends it.
            fx.Offline(() =>
            {
                BookmarkMgr.Instance.AddBookmarkFromRC2(FromReader(new { id = Guid.NewGuid().ToString(), bookId = FieldNotes, authorId = StudentId, location = "9",
                    text = "Kingfisher", pageNum = 8, cloudIds = new[] { Class7A }, version = "2", clientCreated = DateTime.UtcNow, clientUpdated = DateTime.UtcNow }));
                Assert.True(Wait.For(() => mine().Any(b => b.text == "Kingfisher"), 30));
            });
            NextPoll();
            Assert.NotNull(onServer("Kingfisher"));
            // After the poll there is exactly one "Kingfisher" bookmark locally, under the
            // server's id.
            Assert.Equal(new[] { (string)onServer("Kingfisher")["id"] }, mine().Where(b => b.text == "Kingfisher").Select(b => b.id));
            Messenger.SendUpdateBookmarks = null;
            BookmarkMgr.Instance.StopService();
        }

        [Fact]
        public void TagsAddRenameDelete()
        {
            Func<string, JObject> onServer = name => OnServer(State.Tags, t => (string)t["name"] == name && !CloudState.IsDeleted(t));
            // The tag service is started for this test and stopped at its end. It starts again
            // further down, to send a delete that was queued while offline.
            ActivityMgr.Instance.StartService();
            // The server's starting data gives FieldNotes exactly one tag, "Homework".
            Assert.Equal(new[] { "Homework" }, ActivityMgr.Instance.GetTagsForBook(FieldNotes).Select(t => t.name));
            var answered = new System.Threading.AutoResetEvent(false);     // the program's report that the server's answer is applied
            Messenger.SendUpdateTags = () => answered.Set();

            ActivityMgr.Instance.AddTag(new RCTag { name = "Birds", type = "Book", version = "2", bookIds = new List<string> { FieldNotes } });
            Assert.True(answered.WaitOne(60000));
            string id = (string)onServer("Birds")["id"];
            Assert.Contains(ActivityMgr.Instance.GetTagsForBook(FieldNotes), t => t.id == id);

            // The rename also widens the tag to two books, and the server keeps their order.
            ActivityMgr.Instance.OnUpdateTagWC(FromReader(new { id, name = "Water birds", type = "Book", version = "2", bookIds = new[] { FieldNotes, ShortStory } }));
            Assert.True(answered.WaitOne(60000));
            Assert.Equal(new[] { FieldNotes, ShortStory }, CloudState.Strings(onServer("Water birds")["bookIds"]));

            ActivityMgr.Instance.DeleteTag(id);
            Assert.True(answered.WaitOne(60000));
            Assert.Null(onServer("Water birds"));
            Assert.DoesNotContain(ActivityMgr.Instance.GetTagsForBook(FieldNotes), t => t.id == id);

            // deleted offline: no longer listed for its book, and sent when the service starts again
            string homework = ActivityMgr.Instance.GetTagsForBook(FieldNotes).Single().id;
            // Even offline, the delete still reports back through SendUpdateTags.
            fx.Offline(() =>
            {
                ActivityMgr.Instance.DeleteTag(homework);
                Assert.True(answered.WaitOne(60000));
            });
            // The tag is no longer listed for its book, but it stays in DbMgr with the operation
            // "deleteLater" until it has been sent.
            Assert.Empty(ActivityMgr.Instance.GetTagsForBook(FieldNotes));
            Assert.Equal("deleteLater", (DbMgr.Instance.FindObject(typeof(DbTag), homework) as DbTag).operation);
            // Starting the service again sends the queued delete. After that the server has no
            // live "Homework" tag.
            ActivityMgr.Instance.StartService();
            Assert.True(answered.WaitOne(60000));
            Assert.Null(onServer("Homework"));
            Messenger.SendUpdateTags = null;
            ActivityMgr.Instance.StopService();
        }

        [Fact]
        public void StarOnAndOff()
        {
            // Each call to AddOrDeleteStar toggles the star. FindStarNum gives the count as a
            // string.
            Assert.False(StarMgr.Instance.IsStarredByMe(FieldNotes));
            StarMgr.Instance.AddOrDeleteStar(FieldNotes);
            Assert.True(StarMgr.Instance.IsStarredByMe(FieldNotes));
            Assert.Equal("1", StarMgr.Instance.FindStarNum(FieldNotes));
            // The server's star for the book lists only the student among its userIds.
            Assert.Equal(new[] { StudentId }, CloudState.Strings(OnServer(State.Stars, s => (string)s["subject"] == FieldNotes)["userIds"]));

            StarMgr.Instance.AddOrDeleteStar(FieldNotes);
            Assert.False(StarMgr.Instance.IsStarredByMe(FieldNotes));
            Assert.Equal("0", StarMgr.Instance.FindStarNum(FieldNotes));
            // Taking the star off leaves the star entry on the server with an empty userIds list.
            Assert.Empty(OnServer(State.Stars, s => (string)s["subject"] == FieldNotes)["userIds"]);

            // stars made elsewhere: the student's own come with the first sync, the teacher's with a delta poll
            Action<string, string> starredOnServer = (subject, userId) =>
            {
                // The star is written under the server's lock and touched, in the same way
                // AddServerBook writes a book.
                lock (State.Sync)
                {
                    var star = new JObject { ["subject"] = subject, ["userIds"] = new JArray(userId) };
                    State.Touch(star);
                    State.Stars.Add(star);
                }
            };
            starredOnServer(LockedTitle, StudentId);
            // The value the full sync returns is kept and used as the since point of the delta
            // request below.
            long since = DataMgr.Instance.ProcessGetAllResponse(new URLRequest().GetAll());
            Assert.True(StarMgr.Instance.IsStarredByMe(LockedTitle));
            // A star by a user other than the student, which arrives through the delta poll.
            starredOnServer(ShortStory, "64a1b2c30000000000000002");
            Assert.True(DataMgr.Instance.ProcessDeltaResponse(new URLRequest().GetDeltaAll(since, null, null), null) > 0);
            // The count includes the other user's star, while IsStarredByMe stays false for the
            // student.
            Assert.Equal("1", StarMgr.Instance.FindStarNum(ShortStory));
            Assert.False(StarMgr.Instance.IsStarredByMe(ShortStory));
        }

        [Fact]
        public void LocalBooksStayOnThisComputer()
        {
            // The app data folder lies under the test fixture's temporary config folder, so files
            // written here are removed with it.
            string file = Path.Combine(Utility.GetAppDataDalreNorDir(), "my-own.epub");
            File.Copy(Path.Combine(State.FilesDir, "short-story.epub"), file, true);
            // The local cloud is cleared first, so that Single() finds only the book added here.
            LocalCloudMgr.Instance.Clear();
            LocalCloudMgr.Instance.AddBookToLocalCloud("My Own", file, "");
            string id = LocalCloudMgr.Instance.GetLocalCloud().books.Single();
            // The title is edited in place, keeping the same file.
            LocalCloudMgr.Instance.EditLocalBook(id, "My Own Story", file);

            // as after a restart
            LocalCloudMgr.Instance.Clear();
            // Clearing the local cloud and opening it again reloads it from what was saved, as a
            // restart would.
            LocalCloudMgr.Instance.Open();
            Assert.Equal("Local Books", LocalCloudMgr.Instance.GetLocalCloud().name);
            Assert.Equal("My Own Story", LocalCloudMgr.Instance.FindById(id).title);
            Assert.True(LocalCloudMgr.Instance.FindById(id).isLocalBook());
            // A local book's path is the file it was added from, not a copy.
            Assert.Equal(file, CloudsHolder.Instance.GetBookPath(id));

            // notes on a local book are not sent
            AnnotationsHolder.Instance.AddAnnotation(FromReader(new { id = Guid.NewGuid().ToString(), book = id, author = StudentId, text = "mine only",
                created = DateTime.UtcNow, updated = DateTime.UtcNow }));
            // The note is kept locally, and nothing with its text appears on the server.
            Assert.Single(AnnotationsHolder.Instance.GetFilteredAnnotations(null, null, id));
            Assert.Null(OnServer(State.Annotations, a => (string)a["text"] == "mine only"));

            bool updated = false;
            Messenger.SendUpdateClouds = () => updated = true;
            try
            {
                // SendUpdateClouds is checked right after the call, so deleting the book reports
                // the change before DeleteBookFromLocalCloud returns.
                LocalCloudMgr.Instance.DeleteBookFromLocalCloud(id);
            }
            finally
            {
                Messenger.SendUpdateClouds = null;
            }
            Assert.True(updated);
            Assert.Null(LocalCloudMgr.Instance.FindById(id));
            // Deleting the local book also removes its notes, but the file itself stays on disk.
            Assert.Empty(AnnotationsHolder.Instance.GetFilteredAnnotations(null, null, id));
            Assert.True(File.Exists(file));
        }

        [Fact]
        public void InteractiveLoginCredentialsAndLtiLaunch()
        {
            // The server holds the user name and password Base64-encoded in userIntLoginData. The
            // client gives them back decoded.
            string portal = AddServerBook(StudentPurchases, new JObject { ["title"] = "Science Portal", ["type"] = "Media", ["pdfURI"] = "nonBook",
                ["isbn"] = "RC_INTLOGIN_SCIENCE", ["downloadURI"] = "files/lab.html", ["categories"] = new JArray(), ["options"] = new JObject(), ["fileSize"] = 0,
                ["intLoginData"] = new JObject { ["lti"] = false, ["ltiWinLaunch"] = false, ["nonRealLti"] = false, ["injectableJS"] = "login('%U%','%P%')", ["dialogText"] = "Portal login" },
                ["userIntLoginData"] = new JObject { ["userName"] = Utility.Base64Encode("sara7a"), ["password"] = Utility.Base64Encode("given-by-school") } });
            Sync();

            // A title with interactive-login data is listed in the local cloud named "My
            // Interactive Logins".
            RCCloud intLogins = LocalCloudMgr.Instance.GetMyIntLoginCloud();
            Assert.Equal("My Interactive Logins", intLogins.name);
            Assert.Equal(new[] { portal }, intLogins.books);

            string user, pwd;
            CloudsHolder.Instance.GetInteractiveLoginData(portal, out user, out pwd);
            Assert.Equal("sara7a", user);
            Assert.Equal("given-by-school", pwd);

            // Credentials saved on this computer replace the ones the server gave.
            CloudsHolder.Instance.SaveInteractiveLoginData(portal, "sara-home", "my secret");
            CloudsHolder.Instance.GetInteractiveLoginData(portal, out user, out pwd);
            Assert.Equal("sara-home", user);
            Assert.Equal("my secret", pwd);
            // The file the saved login is written to must not hold the password as plain text.
            Assert.DoesNotContain("my secret", File.ReadAllText(Utility.GetAppDataDalreNorDir() + "\\intlogin_" + StudentId));

            Assert.True(Book(LakeLab).intLoginData.lti);
            // The LTI launch data for an lti title carries an html field in its result.
            Assert.NotNull(JObject.Parse(new URLRequest().GetLtiLaunchData(LakeLab))["result"]["html"]);
        }

        [Fact]
        public void TeacherUploadsAddsEditsAndDeletesBooksAndClouds()
        {
            // The teacher signs in for this test. The finally block signs the student back in even
            // if an assert fails.
            Assert.Null(fx.SignIn(ServerFixture.TeacherEmail, ServerFixture.TeacherPwd));
            try
            {
                string file = Path.Combine(Utility.GetAppDataDalreNorDir(), "pond-life.pdf");
                File.Copy(Path.Combine(State.FilesDir, "field-notes.pdf"), file, true);
                // UploadFile answers with JSON whose result carries the userUploadId, which the
                // server keys the stored bytes by.
                string upload = new URLRequest().UploadFile(file, "Book", "");
                string uploadId = (string)JObject.Parse(upload)["result"]["userUploadId"];
                Assert.False(string.IsNullOrEmpty(uploadId));
                lock (State.Sync)
                    Assert.Equal(File.ReadAllBytes(file), State.Uploads[uploadId].Bytes);
                Assert.NotNull(new URLRequest().UploadBook(file));      // the older upload call, under a default proxy without an address

                // The book's content comes from the earlier upload through bookbytesUploadId, and
                // its downloadURI is empty.
                var req = new AddBookRequest { title = "Pond Life", description = "Week 3", authorName = "Tom Teacher", type = "EBook", downloadURI = "",
                    bookbytesUploadId = uploadId, cloudIds = new List<string> { Class7A } };
                string added = new URLRequest().AddBook(req);
                string errMsg;
                Assert.True(ReqParser.IsResponceOk(added, out errMsg));
                // The new book id is read from the add response. The server also logs a "BookAdd"
                // activity with the result "Success".
                string bookId = Utility.GetIdFromResponse(added);
                Assert.Equal("Success", (string)fx.WaitForActivity(ServerFixture.TeacherEmail, "BookAdd")["result"]);
                JObject book = OnServer(State.Books, b => (string)b["id"] == bookId);
                Assert.Equal("Pond Life", (string)book["title"]);
                Assert.Contains(bookId, CloudState.Strings(OnServer(State.Clouds, c => (string)c["id"] == Class7A)["books"]));

                // The edit sends only the new title, with no upload id.
                req.title = "Pond Life (2nd ed.)";
                req.bookbytesUploadId = null;
                Assert.True(ReqParser.IsResponceOk(new URLRequest().EditBook(req, bookId), out errMsg));
                Assert.Equal("Pond Life (2nd ed.)", (string)OnServer(State.Books, b => (string)b["id"] == bookId)["title"]);
                Assert.Equal("Success", (string)fx.WaitForActivity(ServerFixture.TeacherEmail, "BookUpdate")["result"]);

                // Deleting the book from Class7A removes its id from that cloud's book list.
                Assert.True(ReqParser.IsResponceOk(new URLRequest().DeleteBook(bookId, Class7A), out errMsg));
                Assert.DoesNotContain(bookId, CloudState.Strings(OnServer(State.Clouds, c => (string)c["id"] == Class7A)["books"]));
                Assert.Equal("Success", (string)fx.WaitForActivity(ServerFixture.TeacherEmail, "BookDelete")["result"]);

                var cloudReq = new AddCloudRequest { name = "Pond Project", description = "Group work", members = new List<string> { StudentId } };
                string cloudAdded = new URLRequest().AddCloud(cloudReq);
                Assert.True(ReqParser.IsResponceOk(cloudAdded, out errMsg));
                string cloudId = Utility.GetIdFromResponse(cloudAdded);
                Assert.Equal("Success", (string)fx.WaitForActivity(ServerFixture.TeacherEmail, "CloudAdd")["result"]);
                cloudReq.name = "Pond Project 2";
                // The rename shows up in the server's cloud. The deleted cloud then stays marked
                // as deleted rather than being removed.
                Assert.True(ReqParser.IsResponceOk(new URLRequest().EditCloud(cloudReq, cloudId), out errMsg));
                Assert.Equal("Pond Project 2", (string)OnServer(State.Clouds, c => (string)c["id"] == cloudId)["name"]);
                Assert.Equal("Success", (string)fx.WaitForActivity(ServerFixture.TeacherEmail, "CloudUpdate")["result"]);
                Assert.True(ReqParser.IsResponceOk(new URLRequest().DeleteCloud(cloudId), out errMsg));
                Assert.True(CloudState.IsDeleted(OnServer(State.Clouds, c => (string)c["id"] == cloudId)));
                Assert.Equal("Success", (string)fx.WaitForActivity(ServerFixture.TeacherEmail, "CloudDelete")["result"]);

                // a student may not add to a cloud only its admins fill
                Assert.Null(fx.SignIn(ServerFixture.StudentEmail, ServerFixture.StudentPwd));
                // The student reuses the same request for Class7A. The server refuses it and logs
                // "Failure" for the student.
                req.title = "Not mine to add";
                Assert.False(ReqParser.IsResponceOk(new URLRequest().AddBook(req), out errMsg));
                Assert.Equal("Failure", (string)fx.WaitForActivity(ServerFixture.StudentEmail, "BookAdd")["result"]);
            }
            finally
            {
                // Signs the student back in whatever happened above.
                Assert.Null(fx.SignIn(ServerFixture.StudentEmail, ServerFixture.StudentPwd));
            }
        }

        [Fact]
        public void SavedPagesAreFoundOnDisk()
        {
            // Saved pages sit under Pages, then the user id, then the cloud id, then the book id,
            // as one image file per page.
            string userPages = Utility.GetAppDataDalreNorDir() + "\\Pages\\" + StudentId;
            // Creating the folder on each pass is harmless, since CreateDirectory does nothing
            // when the folder already exists.
            foreach (string page in new[] { "p12", "p13" })
            {
                Directory.CreateDirectory(Path.Combine(userPages, Class7A, FieldNotes));
                File.WriteAllBytes(Path.Combine(userPages, Class7A, FieldNotes, page + ".png"), new byte[] { 137, 80, 78, 71 });
            }
            // A cloud and book the client does not know. The only names for them come from the
            // cloud.info and book.info files written below.
            Directory.CreateDirectory(Path.Combine(userPages, "64a1b2c300000000000000cf", "64a0e669f2a02bb205f1d4b8"));
            File.WriteAllBytes(Path.Combine(userPages, "64a1b2c300000000000000cf", "64a0e669f2a02bb205f1d4b8", "p1.png"), new byte[] { 137, 80, 78, 71 });
            File.WriteAllText(userPages + "\\64a1b2c300000000000000cf\\cloud.info", "{\"cloudName\":\"Old Class\"}");
            File.WriteAllText(userPages + "\\64a1b2c300000000000000cf\\64a0e669f2a02bb205f1d4b8\\book.info", "{\"bookTitle\":\"Gone Book\"}");

            bool updated = false;
            Messenger.SendUpdatePages = () => updated = true;
            try
            {
                // The scan reports when it is done through SendUpdatePages, and that report is
                // waited on before the results are read.
                PagesMgr.Instance.ScanPagesFromDisk();
                Assert.True(Wait.For(() => updated));
            }
            finally
            {
                Messenger.SendUpdatePages = null;
            }

            // The name "Class 7A" comes from the synced cloud, and "Old Class" from cloud.info.
            Assert.Equal(new[] { "Class 7A", "Old Class" }, PagesMgr.Instance.GetClouds().Select(c => c.name).OrderBy(n => n));
            Assert.Equal(2, PagesMgr.Instance.GetNumberOfPagesForBook(Class7A, FieldNotes));
            // Page names are the file names without their extension.
            Assert.Equal(new[] { "p12", "p13" }, PagesMgr.Instance.GetPagesForCloudBook(Class7A, FieldNotes).Select(p => p.name).OrderBy(n => n));
            // The book title is read from book.info, because the client's data holds no such book.
            Assert.Equal("Gone Book", PagesMgr.Instance.GetBookTitleFromInfo("64a1b2c300000000000000cf", "64a0e669f2a02bb205f1d4b8"));
        }
    }
}
