/*
 * Holds the client's last known clouds, books, users, comments, stars, notifications and external
 * actions, merges server JSON responses into them, and keeps them as JSON files in the app data
 * directory. One lazily created instance loads the disk cache in its constructor and pushes the
 * cached stars to StarMgr. ProcessGetAllResponse and ProcessDeltaResponse hand the raw JSON to
 * DbMgr, deserialize it with Json.NET, and merge clouds, books and users through
 * SynchronizeResults. They also pass app states to AppStateMgr, replace or merge stars, and
 * rewrite the cache. SynchronizeResults starts cover downloads when books change and raises
 * Messenger.SendUpdateClouds. Getters expose the merged results, and the title helpers build
 * display labels from them and from CommentMgr, AnnotationsHolder and CloudsHolder.
 */
using FenbeTor.Logic.RCLibrary;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FenbeTor.Logic.RCLibrary
{
    public class DataMgr
    {
        public delegate void VoidDelegate();
        public static VoidDelegate SendUpdateNotif;

        /// <summary>
        /// Each result envelope stays null until it is loaded from the cache or created on the
        /// first sync. Clear sets them all back to null, and each getter returns null in that
        /// state.
        /// </summary>
        private RCResult<RCCloudResult> cloudResult;
        private RCResult<RCBookResult> bookResult;
        private RCResult<RCUserResult> userResult;
        private RCResult<RCCommentResult> commentResult;
        private RCResult<RCStarResult> starResult;
        private RCResult<RCNotificationResult> notifResult;
        /// <summary>
        /// External actions are not part of datamgr.cache. They live in their own ext_actions.cache
        /// file and are reloaded lazily by GetActionResult.
        /// </summary>
        private RCActionResult actionResult;

        /// <summary>
        /// Full path of datamgr.cache, set once in the constructor and shared by SaveToCache and
        /// LoadFromCache.
        /// </summary>
        private string cachePath;

        private static object syncRoot = new Object();
        /// <summary>
        /// Marked volatile so that a thread reading it outside the lock in Instance sees a fully
        /// constructed object.
        /// </summary>
        private static volatile DataMgr instance;

        /// <summary>
        /// Private, so Instance is the only way to get an object. The cache is loaded before
        /// StarMgr is synced, so StarMgr receives the stars read from disk. Nothing is pushed when
        /// the cache held no star result.
        /// </summary>
        private DataMgr()
        {
            cachePath = Utility.GetAppDataDalreNorDir() + "\\datamgr.cache";
            this.LoadFromCache();

            if (starResult != null && starResult.result != null)
            {
                StarMgr.Instance.SyncWithDataMgr(starResult.result.stars);
            }
        }

        public static DataMgr Instance
        {
            get
            {
                // The outer check avoids taking the lock on every access. The inner check, under
                // the lock, keeps two threads that both saw null from each building an instance.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new DataMgr();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Merges an incremental response and returns its serverMillisec. It returns -1 when
        /// rdeltas is null or empty, or when any step throws, parse errors included, because every
        /// exception is caught. isGetAllForBook picks the plural fields (clouds, books, appStates)
        /// instead of the singular delta fields (cloud, book, appState). Annotations, comments,
        /// bookmarks and tags are passed as null.
        /// </summary>
        public long ProcessDeltaResponse(string rdeltas, string rusers, bool isGetAllForBook = false)
        {
            if (String.IsNullOrEmpty(rdeltas))
            {
                return -1;
            }

            RCResult<RCDeltaResult> resultDeltas = null;

            try
            {
                // The raw JSON goes to DbMgr before this class deserializes it. The flag is false
                // here and true in ProcessGetAllResponse.
                DbMgr.Instance.ParseApiData(rdeltas, false);

                resultDeltas = JsonConvert.DeserializeObject<RCResult<RCDeltaResult>>(rdeltas);
                // A response with no result object is handled as an empty RCDeltaResult, so the
                // field reads below do not hit a null result.
                if (resultDeltas.result == null)
                {
                    resultDeltas.result = new RCDeltaResult();
                }

                // The user list is replaced outright, not merged, and only when the delta has at
                // least one cloud entry and rusers is non-empty. In every other case the existing
                // userResult is kept. SynchronizeResults then gets null for users.
                if (resultDeltas.result.cloud.Count > 0 && !String.IsNullOrEmpty(rusers))
                {
                    userResult = JsonConvert.DeserializeObject<RCResult<RCUserResult>>(rusers);
                }

                // Makes sure a user envelope exists even when none was cached or sent, so
                // GetUserResult returns a non-null result from here on.
                if (userResult == null)
                {
                    userResult = new RCResult<RCUserResult> { result = new RCUserResult() };
                }

                if (isGetAllForBook)
                {
                    this.SynchronizeResults(
                        resultDeltas.result.clouds, resultDeltas.result.books, null, null, null, null, null, resultDeltas.result.appStates,
                        resultDeltas.result.serverMillisec, false, isGetAllForBook);
                }
                else
                {
                    this.SynchronizeResults(
                        resultDeltas.result.cloud, resultDeltas.result.book, null, null, null, null, null, resultDeltas.result.appState,
                        resultDeltas.result.serverMillisec);
                }

                // Stars are touched only when the delta carries some. Each incoming star first
                // removes every stored star with the same subject and is then appended. For
                // example, stored stars for subjects A and B plus an incoming A leave B and the
                // new A. The merged list then goes to StarMgr and the cache.
                if (resultDeltas.result.star.Count > 0)
                {
                    if (starResult == null)
                    {
                        starResult = new RCResult<RCStarResult> { result = new RCStarResult() };
                    }
                    foreach (RCStar star in resultDeltas.result.star)
                    {
                        starResult.result.stars.RemoveAll(s => s.subject == star.subject);
                        starResult.result.stars.Add(star);
                    }
                    this.SyncStars();
                }
                return resultDeltas.result.serverMillisec;
            }
            catch (Exception)
            {
            }
            // Reached only when an exception was caught above.
            return -1;
        }

        /// <summary>
        /// Full refresh. It merges clouds, books and users with isGetAll set and passes the users
        /// from the response directly. It returns serverMillisec, or -1 for empty input or any
        /// exception.
        /// </summary>
        public long ProcessGetAllResponse(string res)
        {
            if (String.IsNullOrEmpty(res))
            {
                return -1;
            }

            RCResult<RCGetAllResult> resultAll = null;

            try
            {
                DbMgr.Instance.ParseApiData(res, true);

                resultAll = JsonConvert.DeserializeObject<RCResult<RCGetAllResult>>(res);
                if (resultAll.result == null)
                {
                    resultAll.result = new RCGetAllResult();
                }

                this.SynchronizeResults(
                    resultAll.result.clouds, resultAll.result.books, resultAll.result.users, null, null, null, null, resultAll.result.appStates,
                    resultAll.result.serverMillisec, true);

                // Unlike the delta path, the full response replaces the stored stars wholesale, so
                // stars missing from it are dropped.
                starResult = new RCResult<RCStarResult> { result = new RCStarResult { stars = resultAll.result.stars } };
                this.SyncStars();

                return resultAll.result.serverMillisec;
            }
            catch (Exception)
            {
            }
            return -1;
        }

        /// <summary>
        /// Creates any missing envelope, then merges the three lists through each result's own
        /// Synchronize, which reports whether anything changed. It forwards app states to
        /// AppStateMgr and then reacts to changes. Notification, cover download and cache save are
        /// all skipped when nothing changed, except for the empty get-all case below.
        /// </summary>
        public void SynchronizeResults(
            List<RCCloud> newClouds,
            List<RCBook> newBooks,
            List<RCUser> newUsers,
            List<RCAnnotation> newAnnotations,
            List<Comment> newComments,
            List<RCBookmark> newBookmarks,
            List<RCTag> newTags,
            List<AppState> appStates,
            long serverMillisec = 0,
            bool  isGetAll = false,
            bool  isGetAllForBook = false)
        {
            // The envelopes are created lazily so the Synchronize calls below always have a
            // non-null result to work on.
            if (cloudResult == null)
            {
                cloudResult = new RCResult<RCCloudResult>
                {
                    result = new RCCloudResult()
                };
            }

            if (bookResult == null)
            {
                bookResult = new RCResult<RCBookResult>
                {
                    result = new RCBookResult()
                };
            }

            if (userResult == null)
            {
                userResult = new RCResult<RCUserResult>
                {
                    result = new RCUserResult()
                };
            }

            if (commentResult == null)
            {
                commentResult = new RCResult<RCCommentResult>
                {
                    result = new RCCommentResult()
                };
            }

            // All three merges run before any notification, so listeners see the combined state.
            // isGetAll is given only to the cloud merge.
            bool cloudsChanged = cloudResult.result.Synchronize(newClouds, isGetAll);
            bool booksChanged = bookResult.result.Synchronize(newBooks);
            bool usersChanged = userResult.result.Synchronize(newUsers);

            if (appStates != null)
            {
                // AppStateMgr is told it has a full response for both a get-all and a
                // get-all-for-book response.
                AppStateMgr.Instance.ProcessServerResponse(appStates, serverMillisec, isGetAll || isGetAllForBook);
            }

            if (booksChanged)
            {
                // When the book list changes, a cover pass over every book starts. The empty id
                // tells the worker not to filter by book, and a pass already running makes this
                // call return at once.
                DownloadManager.Instance.StartDownloadCoverAsync("");
            }

            if ((cloudsChanged || booksChanged || usersChanged) && Messenger.SendUpdateClouds != null)
            {
                Messenger.SendUpdateClouds();
            }

            // After a full refresh that leaves no clouds, listeners are notified even if nothing
            // changed. If something did change as well, this raises SendUpdateClouds a second
            // time.
            if (isGetAll && cloudResult.result.cloud.Count == 0 && Messenger.SendUpdateClouds != null)
            {
                Messenger.SendUpdateClouds();
            }

            // The cache file is rewritten only when one of the three lists changed. App-state
            // updates alone do not cause a save.
            if (cloudsChanged || booksChanged || usersChanged)
            {
                this.SaveToCache();
            }
        }

        /// <summary>
        /// Needs starResult to be non-null, which both callers ensure first. It pushes the stars to
        /// StarMgr and then saves the whole cache, stars included.
        /// </summary>
        private void SyncStars()
        {
            StarMgr.Instance.SyncWithDataMgr(starResult.result.stars);
            this.SaveToCache();
        }

        /// <summary>
        /// Returns early for null or empty input and when deserialization throws. On success, a
        /// missing result is replaced with an empty RCDeltaResult.
        /// </summary>
        public void ProcessMoreAnnotResponse(string rannot)
        {
            if (String.IsNullOrEmpty(rannot))
            {
                return;
            }

            RCResult<RCDeltaResult> resultAnnot = null;

            try
            {
                resultAnnot = JsonConvert.DeserializeObject<RCResult<RCDeltaResult>>(rannot);
            }
            catch (Exception)
            {
                return;
            }

            if (resultAnnot.result == null)
            {
                resultAnnot.result = new RCDeltaResult();
            }
        }

        /// <summary>
        /// Runs the same parse steps as ProcessMoreAnnotResponse, on a comment response.
        /// </summary>
        public void ProcessMoreCommentResponse(string rcomment)
        {
            if (String.IsNullOrEmpty(rcomment))
            {
                return;
            }

            RCResult<RCDeltaResult> resultComment = null;

            try
            {
                resultComment = JsonConvert.DeserializeObject<RCResult<RCDeltaResult>>(rcomment);
            }
            catch (Exception)
            {
                return;
            }

            if (resultComment.result == null)
            {
                resultComment.result = new RCDeltaResult();
            }
        }

        public void ProcessActions(string ractions)
        {
            if (String.IsNullOrEmpty(ractions))
            {
                return;
            }

            // Cleared before parsing, so a parse failure leaves it null. The next GetActionResult
            // then falls back to the copy in ext_actions.cache.
            actionResult = null;

            try
            {
                actionResult = JsonConvert.DeserializeObject<RCActionResult>(ractions);
                // Only a successful parse is written to disk, replacing the previous file.
                this.SaveExtActionsToCache();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Unwraps the envelope. It returns null before any sync or load, or after Clear.
        /// </summary>
        public RCUserResult GetUserResult()
        {
            if (userResult == null)
            {
                return null;
            }
            else
            {
                return userResult.result;
            }
        }

        public RCCloudResult GetCloudResult()
        {
            if (cloudResult == null)
            {
                return null;
            }
            else
            {
                return cloudResult.result;
            }
        }

        public RCBookResult GetBookResult()
        {
            if (bookResult == null)
            {
                return null;
            }
            else
            {
                return bookResult.result;
            }
        }

        public RCNotificationResult GetNotifResult()
        {
            if (notifResult == null)
            {
                return null;
            }
            else
            {
                return notifResult.result;
            }
        }

        /// <summary>
        /// Reloads from ext_actions.cache only when nothing is held in memory. The result is still
        /// null if the file is missing or unreadable.
        /// </summary>
        public RCActionResult GetActionResult()
        {
            if (actionResult == null) 
            {
                this.LoadExtActionsFromCache();
            }

            if (actionResult == null)
            {
                return null;
            }
            else
            {
                return actionResult;
            }
        }

        /// <summary>
        /// Builds a one-line label for the comment (isComment true) or annotation with id uid. The
        /// label has the author name, then the book title unless excludeBook is set, then a cloud
        /// name and/or a visibility word. Example: author "Reader", book "Notes", one cloud "Class
        /// A", shared with two users gives "Reader - Notes - Class A / Multiple users".
        /// </summary>
        public string GetUserCloudBookTitleForActivity(string uid, bool isComment, bool excludeBook = false)
        {
            string authorId = "";
            string firstRow = "";
            string bookId = "";
            List<string> visibleInClouds = new List<string>();
            List<string> visibleToUsers = new List<string>();

            // If the item is not found, the ids stay empty and the user list stays empty. Unless a
            // user or book matches an empty id, the label is then just "Private".
            if (isComment)
            {
                Comment comment = CommentMgr.Instance.FindById(uid);
                if (comment!= null)
                {
                    authorId = comment.authorId;

                    RCBook book = CommentMgr.Instance.GetBookOfComment(uid);
                    if (book != null)
                    {
                        bookId = book.id;
                    }

                    visibleInClouds = CommentMgr.Instance.GetCloudsOfComment(uid);
                    visibleToUsers = CommentMgr.Instance.GetUsersOfComment(uid);
                }
            }
            else
            {
                RCAnnotation annot = AnnotationsHolder.Instance.GetAnnotationById(uid);
                if (annot != null)
                {
                    authorId = annot.author;
                    bookId = annot.book;
                    visibleInClouds = annot.visibleInClouds;
                    visibleToUsers = annot.visibleToUsers;
                }
            }

            RCUserResult userResult = Instance.GetUserResult();
            if (userResult != null)
            {
                RCUser user = userResult.FindById(authorId);
                if (user != null)
                {
                    firstRow += user.getFriendlyName();
                }
            }

            if (!excludeBook)
            {
                RCBookResult bookResult = Instance.GetBookResult();
                if (bookResult != null)
                {
                    RCBook book = bookResult.FindById(bookId);
                    if (book != null)
                    {
                        if (firstRow.Length > 0)
                        {
                            firstRow += " - ";
                        }
                        firstRow += book.title;
                    }
                }
            }
    

            string secondRow = "";
            string thirdRow = "";
            // secondRow is "Multiple clouds" for two or more clouds, the cloud's name for one, and
            // "Unknown cloud" when that id is not in the cloud result. It stays empty when there
            // are no clouds or no cloud result is held.
            if (visibleInClouds != null && visibleInClouds.Count() > 0)
            {
                if (visibleInClouds.Count() > 1)
                {
                    secondRow = "Multiple clouds";
                }
                else
                {
                    RCCloudResult cloudResult = Instance.GetCloudResult();
                    if (cloudResult != null)
                    {
                        RCCloud cloud = cloudResult.FindById(visibleInClouds[0]);
                        if (cloud != null)
                        {
                            secondRow =cloud.name;
                        }
                        else
                        {
                            secondRow = "Unknown cloud";
                        }
                    }
                }
            }

            // thirdRow is "Private" when no user is listed, or when the only listed user is the
            // logged-in user, who is also the author. Any other non-empty list, even a single
            // other user, gives "Multiple users". These three cases cover every input, so thirdRow
            // is never empty.
            if (visibleToUsers == null || visibleToUsers.Count() == 0)
            {
                thirdRow = "Private";
            }
            else if (visibleToUsers != null && visibleToUsers.Count() == 1 && visibleToUsers[0].Equals(URLRequest.loginResult.GetUserId()) && authorId.Equals(URLRequest.loginResult.GetUserId()))
            {
                thirdRow = "Private";
            }
            else if (visibleToUsers != null && visibleToUsers.Count() > 0)
            {
                thirdRow = "Multiple users";
            }

            // The separator is added only when a cloud or visibility part follows a non-empty
            // author/book part.
            if (firstRow.Length > 0)
            {
                if (secondRow.Length > 0 || thirdRow.Length > 0)
                {
                    firstRow += " - ";
                }
            }

            // secondRow is shown instead of thirdRow unless thirdRow is "Multiple users". Multiple
            // clouds plus multiple users gives "Multiple clouds/users", a named cloud gives "name
            // / Multiple users", and no cloud gives thirdRow alone, such as "Private".
            if (thirdRow.Equals("Multiple users") && secondRow.Equals("Multiple clouds"))
            {
                firstRow += "Multiple clouds/users";
            }
            else if (thirdRow.Equals("Multiple users") && !String.IsNullOrEmpty(secondRow))
            {
                firstRow += secondRow + " / Multiple users";
            }
            else if (String.IsNullOrEmpty(secondRow))
            {
                firstRow += thirdRow;
            }
            else
            {
                firstRow += secondRow;
            }

            return firstRow;
        }

        /// <summary>
        /// Returns the author's friendly name, then " - " and the book title from CloudsHolder when
        /// both exist. Either part appears alone when the other is missing, and the result is an
        /// empty string when neither resolves.
        /// </summary>
        public string GetUserCloudBookTitle(string bookId, string authorId)
        {
            string firstRow = "";

            RCUserResult userResult = Instance.GetUserResult();
            if (userResult != null)
            {
                RCUser user = userResult.FindById(authorId);
                if (user != null)
                {
                    firstRow += user.getFriendlyName();
                }
            }

            if (!String.IsNullOrEmpty(bookId))
            {
                string bookTitle = CloudsHolder.Instance.GetBookTitle(bookId);
                if (!String.IsNullOrEmpty(bookTitle))
                {
                    if (firstRow.Length > 0)
                    {
                        firstRow += " - ";
                    }
                    firstRow += bookTitle;
                }
            }

            return firstRow;
        }



        /// <summary>
        /// Logout, so start dropping DataMgr
        /// </summary>
        public void Clear()
        {
            // Only the in-memory references are dropped. Both cache files stay on disk, and later
            // syncs recreate the envelopes from empty.
            cloudResult = null;
            bookResult = null;
            userResult = null;
            commentResult = null;
            starResult = null;
            notifResult = null;
            actionResult = null;
        }

        /// <summary>
        /// Maps a configurable parameter to a fixed address and appends query as given where the
        /// address takes one. justTest makes some cases return a bare host name; the other cases
        /// ignore it. The result is null for any parameter without a case.
        /// </summary>
        public static string GetStringForConfigurableParam(ConfigurableParams param, string query = "", bool justTest = false)
        {
            string url = null;

            switch (param)
            {
                case ConfigurableParams.ConfigurableParamWikipediaUrl:
                    {
                        if (justTest) {
                            url = "wikipedia.org";
                        } else {
                            url = "https://wikipedia.org";
                        }
                        break;
                    }
                case ConfigurableParams.ConfigurableParamWikipediaSearchUrl:
                    {
                        url = "https://en.wikipedia.org/w/index.php?search=" + query;
                        break;
                    }
                case ConfigurableParams.ConfigurableParamWikipediaThumbnailUrl:
                    {
                        url = "https://www.wikipedia.org/static/apple-touch/wikipedia.png";
                        break;
                    }
                case ConfigurableParams.ConfigurableParamWiktionaryUrl:
                    {
                        if (justTest) {
                            url = "en.wiktionary.org";
                        } else {
                            url = "https://en.wiktionary.org/w/index.php?search=" + query;
                        }
                        break;
                    }
                case ConfigurableParams.ConfigurableParamFeedbooksSearchUrl:
                    {
                        url = "https://api.bookservice.example/search/feedbooks.atom?&query=" + System.Text.Encoding.UTF8.GetString(System.Text.Encoding.Default.GetBytes(query));
                        break;
                    }
                case ConfigurableParams.ConfigurableParamGoogleDocsUrl:
                    {
                        url = "https://docs.google.com/viewer?url=" + query;
                        break;
                    }
                case ConfigurableParams.ConfigurableParamGoogleSearchUrl:
                    {
                        // In this case an empty query, not justTest, selects the plain home page.
                        if (String.IsNullOrEmpty(query)) {
                            url = "https://google.com";
                        } else {
                            url = "https://www.google.com/search?q=" + query;
                        }
                        break;
                    }
                case ConfigurableParams.ConfigurableParamGoogleMapsUrl:
                    {
                        if (justTest) {
                            url = "maps.google.com";
                        } else {
                            url = "https://maps.google.com/maps?q=" + query;
                        }
                        break;
                    }
                case ConfigurableParams.ConfigurableParamGoogleTranslateUrl:
                    {
                        if (justTest) {
                            url = "translate.google.com";
                        } else {
                            url = "https://translate.google.com/#auto/en/" + query;
                        }
                        break;
                    }
                case ConfigurableParams.ConfigurableParamYoutubeUrl:
                    {
                        if (justTest) {
                            url = "youtube.com";
                        } else {
                            url = "https://youtube.com";
                        }
                        break;
                    }
                case ConfigurableParams.ConfigurableParamYoutubeThumbnailUrl:
                    {
                        if (justTest) {
                            url = "img.youtube.com";
                        } else {
                            url = "https://img.youtube.com/vi/" + query + "/0.jpg";
                        }
                        break;
                    }
                case ConfigurableParams.ConfigurableParamYoutubeDataUrl:
                    {
                        url = "https://gdata.youtube.com/feeds/api/videos/" + query + "?v=2";
                        break;
                    }
                    case ConfigurableParams.ConfigurableParamVimeoDataUrl:
                    {
                        url = "http://vimeo.com/api/v2/video/" + query + ".xml";
                        break;
                    }
                case ConfigurableParams.ConfigurableParamKhanacademyUrl:
                    {
                        url = "https://khanacademy.org";
                        break;
                    }
                case ConfigurableParams.ConfigurableParamTedUrl:
                    {
                        url = "https://ted.com";
                        break;
                    }
                case ConfigurableParams.ConfigurableParamBookStoreUrl:
                    {
                        url = "http://acs.bookservice.example";
                        break;
                    }
                case ConfigurableParams.ConfigurableParamDigitalEditionsUrl:
                {
                    url = "http://adeactivate.adobe.com/";
                    break;
                }
            }

            return url;
        }

        /// <summary>
        /// Snapshots the six result references into DMCache and writes them as JSON.
        /// FileMode.Create truncates any earlier file. Actions are not included. Any failure is
        /// logged and otherwise ignored, so a failed save leaves the previous file in whatever
        /// state the error left it.
        /// </summary>
        private void SaveToCache()
        {
            try
            {
                DMCache cachedData = new DMCache(cloudResult, bookResult, userResult,
                    commentResult, starResult, notifResult);
                FileStream cachedDataStream = new FileStream(cachePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                StreamWriter writer = new StreamWriter(cachedDataStream);
                writer.Write(JsonConvert.SerializeObject(cachedData));
                writer.Flush();
                cachedDataStream.Close();
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog("Exception while saving data to cache: " + ex.Message);
            }
        }

        /// <summary>
        /// Called only from the constructor. A missing file means a cold start with every result
        /// null. Read or parse exceptions are swallowed before any field is assigned, so a bad file
        /// also leaves everything null.
        /// </summary>
        private void LoadFromCache()
        {
            try
            {
                if (!File.Exists(cachePath))
                {
                    return;
                }

                FileStream cachedDataStream = new FileStream(cachePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                StreamReader reader = new StreamReader(cachedDataStream);
                DMCache cachedData = JsonConvert.DeserializeObject<DMCache>(reader.ReadToEnd());

                URLRequest UrlRequest = new URLRequest();

                cloudResult = cachedData.cloudResult;
                bookResult = cachedData.bookResult;
                userResult = cachedData.userResult;
                commentResult = cachedData.commentResult;
                starResult = cachedData.starResult;
                notifResult = cachedData.notifResult;

                cachedDataStream.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes actionResult to ext_actions.cache, replacing the file. The local path is distinct
        /// from the datamgr.cache field. Errors are logged.
        /// </summary>
        private void SaveExtActionsToCache()
        {
            try
            {
                string cachePath = Utility.GetAppDataDalreNorDir() + "\\ext_actions.cache";

                FileStream cachedDataStream = new FileStream(cachePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                StreamWriter writer = new StreamWriter(cachedDataStream);
                writer.Write(JsonConvert.SerializeObject(actionResult));
                writer.Flush();
                cachedDataStream.Close();
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog("Exception while saving ext actions to cache: " + ex.Message);
            }
        }

        /// <summary>
        /// Leaves actionResult unchanged when the file is missing, and swallows read or parse
        /// errors.
        /// </summary>
        private void LoadExtActionsFromCache()
        {
            try
            {
                string cachePath = Utility.GetAppDataDalreNorDir() + "\\ext_actions.cache";

                if (!File.Exists(cachePath))
                {
                    return;
                }

                FileStream cachedDataStream = new FileStream(cachePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                StreamReader reader = new StreamReader(cachedDataStream);
                actionResult = JsonConvert.DeserializeObject<RCActionResult>(reader.ReadToEnd());

                cachedDataStream.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns false when no cloud result is held, the cloud id is unknown, or the cloud has no
        /// member list. Otherwise it is a plain Contains on the member ids.
        /// </summary>
        public bool UserBelongsToCloud(string userId, string cloudId)
        {
            RCCloudResult cloudResult = Instance.GetCloudResult();
            if (cloudResult == null)
            {
                return false;
            }

            RCCloud cloud = cloudResult.FindById(cloudId);
            if (cloud == null || cloud.members == null)
            {
                return false;
            }

            if (cloud.members.Contains(userId))
            {
                return true;
            }
            else {
                return false;
            }
        }

        /// <summary>
        /// Asks the cloud result for every cloud id that lists the book and checks whether cloudId
        /// is among them. It returns false when the cloud result or that list is missing.
        /// </summary>
        public bool BookBelongsToCloud(string bookId, string cloudId) {
            RCCloudResult cloudResult = Instance.GetCloudResult();

            if (cloudResult == null)
            {
                return false;
            }

            List<String> cloudsForTheBook = cloudResult.FindAllCloudsContainingBook(bookId);

            if (cloudsForTheBook == null)
            {
                return false;
            }

            if (cloudsForTheBook.Contains(cloudId))
            {
                return true;
            }
            else {
                return false;
            }
        }
    }

    /// <summary>
    /// Cache struct to be written to disk
    /// </summary>
    [Serializable]
    internal struct DMCache
    {
        /// <summary>
        /// Public fields, which Json.NET serializes by default. Their names become the JSON keys in
        /// datamgr.cache, so renaming one makes older cache files load with that field null.
        /// </summary>
        public RCResult<RCCloudResult> cloudResult;
        public RCResult<RCBookResult> bookResult;
        public RCResult<RCUserResult> userResult;
        public RCResult<RCCommentResult> commentResult;
        public RCResult<RCStarResult> starResult;
        public RCResult<RCNotificationResult> notifResult;

        public DMCache(
            RCResult<RCCloudResult> c,
            RCResult<RCBookResult> b,
            RCResult<RCUserResult> u,
            RCResult<RCCommentResult> com,
            RCResult<RCStarResult> star,
            RCResult<RCNotificationResult> notif) 
        {
            this.cloudResult = c;
            this.bookResult = b;
            this.userResult = u;
            this.commentResult = com;
            this.starResult = star;
            this.notifResult = notif;
        }
    }
}
