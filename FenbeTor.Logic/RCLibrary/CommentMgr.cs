/*
 * Reads and writes comments on books, annotations and other comments through one shared instance.
 * Reads ask DbMgr for matching comment ids first and then load the comment objects for those ids.
 * Writes build or change a DbComment. When the change can stay on the device, it is stored in the
 * database right away. Otherwise a BackgroundWorker sends an add, update or delete request, and
 * the completion handler records the server's answer as the comment's pending operation or removes
 * the comment. After a write that asks for a reload, SendUpdateComments is raised if it has a
 * handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace FenbeTor.Logic.RCLibrary
{
    public class CommentMgr
    {
        public delegate void VoidDelegate();
        /// <summary>
        /// Static callback raised after a write when a reload is requested; each call site checks
        /// it for null first, so leaving it unset just skips the notification.
        /// </summary>
        public static VoidDelegate SendUpdateComments;

        /// <summary>
        /// volatile so a thread that skips the lock in Instance sees a fully built object and not a
        /// stale null.
        /// </summary>
        private static volatile CommentMgr instance;
        private static object syncRoot = new Object();

        /// <summary>
        /// Private so that Instance is the only way to create an object.
        /// </summary>
        private CommentMgr() { }

        public static CommentMgr Instance
        {
            get
            {
                // Double-checked locking: the outer test avoids taking the lock on every read, and
                // the inner test stops two threads that both saw null from each creating an
                // instance.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new CommentMgr();
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// Null filters and the limit are passed straight to DbMgr. The empty list made first is
        /// replaced by the result of the id lookup.
        /// </summary>
        public List<Comment> GetFilteredComments(List<string> cloudIds = null, List<string> authorIds = null, int limit = Int32.MaxValue)
        {
            var ret = new List<Comment>();

            List<string> cids = DbMgr.Instance.GetFilteredCommentIds(cloudIds, authorIds, limit);
            ret = DbMgr.Instance.GetRcCommentsByIds(cids);
            
            return ret;
        }

        /// <summary>
        /// Collects three levels in this order: comments on the book, then for each annotation of
        /// the book in the given cloud its comments followed by the replies to each of them. Each
        /// group comes newest first from GetCommentsForSubject, but the combined list is not sorted
        /// again.
        /// </summary>
        public List<Comment> GetCommentsForCloudBook(string cloudId, string bookId)
        {
            var ret = new List<Comment>();
            
            List<Comment> bookComments = GetCommentsForSubject(bookId);
            if (bookComments != null) ret.AddRange(bookComments);

            List<string> clouds = new List<string>();
            clouds.Add(cloudId);
            // The cloud is passed as a one-item list so the annotation filter is limited to that
            // cloud.
            List<string> annotIds = AnnotationsHolder.Instance.GetFilteredAnnotations(clouds, null, bookId, true);

            if (annotIds != null)
            {
                foreach (string annotId in annotIds)
                {
                    List<Comment> annotComments = GetCommentsForSubject(annotId);
                    if (annotComments != null)
                    {
                        ret.AddRange(annotComments);

                        foreach (var annotComment in annotComments)
                        {
                            List<Comment> comments = GetCommentsForSubject(annotComment.id);
                            if (comments != null)
                            {
                                ret.AddRange(comments);
                            }
                        }
                    }
                }
            }
            
            return ret;
        }

        /// <summary>
        /// Returns null unless the lookup yields exactly one comment, so both no match and several
        /// matches give null.
        /// </summary>
        public Comment FindById(string uid)
        {           
            List<string> uids = new List<string>();
            uids.Add(uid);
            List<Comment> comments = DbMgr.Instance.GetRcCommentsByIds(uids);
            if(comments != null && comments.Count == 1)
            {
                return comments[0];
            }

            return null;
        }

        public List<Comment> GetCommentsForSubject(string subjectId, int limit = Int32.MaxValue) 
        {
            // The subject id is converted with UUIDToMongoId before querying, so it matches the
            // form DbMgr stores.
            subjectId = Utility.UUIDToMongoId(subjectId);
            List<string> commentIds = DbMgr.Instance.GetCommentsIdsForSubject(subjectId, limit);
            var comments = DbMgr.Instance.GetRcCommentsByIds(commentIds);

            // c2 is compared with c1, which sorts descending: a comment updated at 10:00 comes
            // before one updated at 09:00.
            comments.Sort((c1, c2) => Utility.ServerStrToDate(c2.updated).CompareTo(Utility.ServerStrToDate(c1.updated))); //The newest first

            return comments;
        }

        /// <summary>
        /// Builds the payload for a new comment on a book, with a fresh Guid as id and the
        /// logged-in user as author, then sends it through AddCommentFromRC2 with a reload
        /// requested.
        /// </summary>
        public void AddComment(string bookId, string note, List<string> visibleInClouds)
        {
            bookId = Utility.UUIDToMongoId(bookId);
            Dictionary<string, object> payload = new Dictionary<string, object>();
            payload["id"] = Guid.NewGuid().ToString();
            payload["subjectId"] = bookId;
            payload["subjectType"] = "Book";
            payload["text"] = note;
            // The chained assignment gives all four timestamps the same UtcNow value.
            payload["updated"] = payload["created"] = payload["clientCreated"] = payload["clientUpdated"] = DateTime.UtcNow;
            payload["authorId"] = URLRequest.loginResult.GetUserId();
            payload["visibleInClouds"] = visibleInClouds;

            AddCommentFromRC2(bookId, payload, true);
        }
       
        /// <summary>
        /// If the book list is loaded and the book is missing from it or is local, the comment is
        /// only stored with operation local and no request is made. If no book list is loaded, the
        /// comment always goes to the server path.
        /// </summary>
        public void AddCommentFromRC2(string bookId, Dictionary<string, object> payload, bool bSendReload = false)
        {
            var dbComment = new DbComment(payload);

            var bookResult = DataMgr.Instance.GetBookResult();
            if (bookResult != null)
            {
                var cloudBook = bookResult.FindById(bookId);
                if (cloudBook == null || cloudBook.isLocalBook())
                {
                    DbMgr.Instance.SetOperation(dbComment, DbObject.OperationTypes.local);
                    if (bSendReload && SendUpdateComments != null)
                        SendUpdateComments();
                    return;
                }
            }

            // These keys (operation, dbo and an optional reload) are the ones
            // bWorker_DoWorkRequest reads.
            Dictionary<string, object> pms = new Dictionary<string, object>() {
                { "operation", "add"},
                { "dbo", dbComment}
            };

            if (bSendReload)
                pms["reload"] = true;

            // A new worker is made for each request. Both handlers are methods of this shared
            // instance.
            BackgroundWorker bWorker = new BackgroundWorker();
            bWorker.DoWork += new DoWorkEventHandler(bWorker_DoWorkRequest);
            bWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bWorker_CompletedRequest);
            bWorker.RunWorkerAsync(pms);
        }

        /// <summary>
        /// Merges the payload into the stored comment whose id it carries, and does nothing if none
        /// is found. A comment still marked local or addLater has no server copy to update, so it
        /// is only saved again.
        /// </summary>
        public void UpdateCommentWC(Dictionary<string, object> payload, bool bSendReload = false)
        {
            var dbComment = DbMgr.Instance.FindObject(typeof(DbComment), (string)payload["id"]) as DbComment;
            if (dbComment == null)
                return;
            dbComment.SetValuesFromDict(payload);

            // The pending operation is stored as the enum's name, so it is compared as a string.
            if (DbComment.OperationTypes.local.ToString().Equals(dbComment.operation) || DbComment.OperationTypes.addLater.ToString().Equals(dbComment.operation))
            {
                DbMgr.Instance.SaveObject(dbComment);
                if (bSendReload && SendUpdateComments != null)
                    SendUpdateComments();
                return;
            }

            Dictionary<string, object> pms = new Dictionary<string, object>() {
                { "operation", "update"},
                { "dbo", dbComment}
            };

            if (bSendReload)
                pms["reload"] = true;

            BackgroundWorker bWorker = new BackgroundWorker();
            bWorker.DoWork += new DoWorkEventHandler(bWorker_DoWorkRequest);
            bWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bWorker_CompletedRequest);
            bWorker.RunWorkerAsync(pms);
        }

        /// <summary>
        /// Rebuilds a full payload from the stored comment with the new text. The stored date
        /// strings are parsed back into dates, the two update times are set to now, and
        /// visibleInClouds is parsed from its JSON string back into a list. It always asks for a
        /// reload.
        /// </summary>
        public void UpdateComment(string _id, string note)
        {
            var dbComment = DbMgr.Instance.FindObject(typeof(DbComment), _id) as DbComment;
            if (dbComment == null)
                return;

            Dictionary<string, object> payload = new Dictionary<string, object>();
            payload["id"] = dbComment.id;
            payload["subjectId"] = dbComment.subjectId;
            payload["subjectType"] = dbComment.subjectType;
            payload["text"] = note;
            payload["updated"] = DateTime.UtcNow;
            payload["created"] = Utility.ServerStrToDate(dbComment.created);
            payload["clientCreated"] = Utility.ServerStrToDate(dbComment.clientCreated);
            payload["clientUpdated"] = DateTime.UtcNow;
            payload["authorId"] = dbComment.authorId;

            payload["visibleInClouds"] = (new ReqParser().JsonStringToListString(dbComment.visibleInClouds));

            UpdateCommentWC(payload, true);
        }

        /// <summary>
        /// A comment marked local or addLater is removed from the database directly. Any other
        /// comment gets a delete request sent to the server.
        /// </summary>
        public void DeleteComment(string _id, bool reloadComments)
        {
            var dbComment = DbMgr.Instance.FindObject(typeof(DbComment), _id) as DbComment;
            if (dbComment == null)
                return;

            if (DbObject.OperationTypes.local.ToString().Equals(dbComment.operation) || DbObject.OperationTypes.addLater.ToString().Equals(dbComment.operation))
            {
                DbMgr.Instance.DeleteObjectById<DbComment>(_id);
                if (reloadComments && SendUpdateComments != null)
                    SendUpdateComments();
                return;
            }

            Dictionary<string, object> pms = new Dictionary<string, object>() {
                { "operation", "delete"},
                { "dbo", dbComment}
            };
            if(reloadComments)
                pms["reload"] = true;

            BackgroundWorker bWorker = new BackgroundWorker();
            bWorker.DoWork += new DoWorkEventHandler(bWorker_DoWorkRequest);
            bWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bWorker_CompletedRequest);
            bWorker.RunWorkerAsync(pms);
        }

        /// <summary>
        /// Runs on the worker thread and calls the URLRequest method named by operation, passing
        /// the comment in its RC form. An unknown operation leaves ret as "". The result repeats
        /// every input because the completion handler only receives e.Result. reload defaults to
        /// false.
        /// </summary>
        private void bWorker_DoWorkRequest(object sender, DoWorkEventArgs e)
        {
            Dictionary<string, object> pms = e.Argument as Dictionary<string, object>;
            var dbComment = pms["dbo"] as DbComment ;
            var operation = pms["operation"] as string;

            string ret = ""; 
            if ("add".Equals(operation))
            {    
                 ret = new URLRequest().AddComment(dbComment.toRCComment(), null, null);
            }
            else if ("update".Equals(operation))
            {
                 ret = new URLRequest().UpdateComment(dbComment.toRCComment(), null, null);
            }
            else if ("delete".Equals(operation))
            {
                 ret = new URLRequest().DeleteComment(dbComment.toRCComment(), null, null);
            }

            e.Result = new Dictionary<string, object>()
            {
                { "operation", operation}, //on which operation was the action made
                { "ret", ret}, //what's the returned string
                { "dbo", dbComment}, //the comment itself
                { "reload", pms.ContainsKey("reload") ? pms["reload"] : false}
            };
        }

        /// <summary>
        /// A response containing "error" deletes the local comment, whatever the operation was.
        /// Otherwise an empty response is treated as not delivered: the comment is marked addLater,
        /// updateLater or deleteLater. A non-empty response sets operation none, and also takes the
        /// server id for an add or removes the comment for a delete.
        /// </summary>
        private void bWorker_CompletedRequest(object sender, RunWorkerCompletedEventArgs e)
        {

            var eResult = e.Result as Dictionary<string, object>;
            var ret = eResult["ret"] as string;
            var operation = eResult["operation"] as string;
            // reload is read as bool? and tested with == true, so a missing or non-bool value
            // counts as false.
            var reload = eResult["reload"] as bool?;
            var dbComment = eResult["dbo"] as DbComment;

            if (ret != null && ret.Contains("\"error\""))
            {
                DbMgr.Instance.DeleteObjectById<DbComment>(dbComment.id);
                if (reload == true && SendUpdateComments != null)
                    SendUpdateComments();
                return;
            }

            if ("add".Equals(operation))
            {
                DbComment.OperationTypes operationSet = DbComment.OperationTypes.none;
                if (string.IsNullOrEmpty(ret))
                {
                    operationSet = DbComment.OperationTypes.addLater;
                }
                else
                {
                    // The server's id for the new comment replaces the local Guid when one can be
                    // read from the response.
                    string id = Utility.GetIdFromResponse(ret);
                    if (!string.IsNullOrEmpty(id))
                        DbMgr.Instance.SetId(dbComment, id);
                }

                DbMgr.Instance.SetOperation(dbComment, operationSet);

            }
            else if ("update".Equals(operation))
            {
                DbComment.OperationTypes operationSet = DbComment.OperationTypes.none;
                if (string.IsNullOrEmpty(ret))
                    operationSet = DbComment.OperationTypes.updateLater;

                DbMgr.Instance.SetOperation(dbComment, operationSet);
            }
            else if ("delete".Equals(operation))
            {
                if (string.IsNullOrEmpty(ret))
                {
                    DbMgr.Instance.SetOperation(dbComment, DbComment.OperationTypes.deleteLater);
                }
                else
                {
                    DbMgr.Instance.DeleteObjectById<DbComment>(dbComment.id);
                }
            }

            if (reload == true && SendUpdateComments != null)
                SendUpdateComments();
        }

        /// <summary>
        /// Removes the comment from the local database only; no server request is made.
        /// </summary>
        public void RemoveCommentById(string id)
        {
            DbMgr.Instance.DeleteObjectById<DbComment>(id);
        }

        /// <summary>
        /// Walks up from the comment to its book. For example, reply R on comment C on annotation A
        /// on book B gives R to C, C to A, and A.book to B. Only one level of reply is followed. If
        /// the subject is not an annotation, it is taken as the book id.
        /// </summary>
        public RCBook GetBookOfComment(string id)
        {
            Comment comm = FindById(id);
            if (comm == null)
                return null;

            string subjectId = comm.subjectId;
            Comment commentOnComment = FindById(subjectId);
            if (commentOnComment != null)
                subjectId = commentOnComment.subjectId;

            string bookId = subjectId;
            RCAnnotation annot = AnnotationsHolder.Instance.GetAnnotationById(subjectId);
            if (annot != null)
                bookId = annot.book;

            var bookResult = DataMgr.Instance.GetBookResult();
            if (bookResult != null)
                return bookResult.FindById(bookId);

            return null;
        }

        /// <summary>
        /// Returns the comment's own visibleInClouds when it is non-empty. Otherwise it moves to
        /// the parent comment if the subject is a comment, and asks that comment for its containing
        /// clouds.
        /// </summary>
        public List<string> GetCloudsOfComment(string id)
        {
            Comment comm = FindById(id);
            if (comm == null)
                return null;

            if (comm.visibleInClouds != null && comm.visibleInClouds.Count() > 0)
            {
                return comm.visibleInClouds;
            }

            Comment commentOnComment = FindById(comm.subjectId);
            if (commentOnComment != null)
                comm = commentOnComment;

            return comm.GetContainingClouds();
        }

        /// <summary>
        /// Moves to the parent comment if this is a reply, then returns the visibleToUsers of the
        /// annotation it is on. It returns null when the subject is not an annotation, for example
        /// a book.
        /// </summary>
        public List<string> GetUsersOfComment(string id)
        {
            Comment comm = FindById(id);
            if (comm == null)
                return null;

            Comment commentOnComment = FindById(comm.subjectId);
            if (commentOnComment != null)
                comm = commentOnComment;

            RCAnnotation annot = AnnotationsHolder.Instance.GetAnnotationById(comm.subjectId);
            if (annot != null)
                return annot.visibleToUsers;

            return null;
        }
    }
}
