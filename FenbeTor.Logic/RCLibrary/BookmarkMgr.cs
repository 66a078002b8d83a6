/*
 * Keeps bookmarks in the local database and mirrors their changes to the server through one lazily
 * created shared instance. FromRC2 normalises incoming payloads into DbBookmark rows. Bookmarks of
 * books that are not on the server, and ones not yet uploaded, are only saved or deleted locally.
 * The others go through RunRequest, which calls URLRequest on a BackgroundWorker and applies the
 * reply with DbMgr.ApplyServerResult. StartService sends no queued changes; it only clears the
 * stop flag and refreshes listeners.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace FenbeTor.Logic.RCLibrary
{
    public class BookmarkMgr
    {
        private static volatile BookmarkMgr instance;
        private static object syncRoot = new Object();

        /// <summary>
        /// True after StopService; bWorker_CompletedRequest then drops server replies instead of
        /// applying them.
        /// </summary>
        private bool serviceStopped;

        private BookmarkMgr() { }

        public static BookmarkMgr Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new BookmarkMgr();
                    }
                }

                return instance;
            }
        }

        public void StartService()
        {
            serviceStopped = false;
            // Only refreshes listeners; no pending bookmark is sent from here.
            SendUpdateBookmarks();
        }

        public void StopService()
        {
            serviceStopped = true;
        }

        public List<RCBookmark> GetBookmarks(string cloudId, string bookId, string version)
        {
            return DbMgr.Instance.GetBookmarks(cloudId, bookId, version);
        }

        public void AddBookmarkFromRC2(Dictionary<string, object> payload)
        {
            // The payload is changed in place, so the caller sees the added keys. Example: a
            // payload with only clientCreated and clientUpdated gets created and updated from
            // them; with neither, both become now.
            if (!payload.ContainsKey("created"))
                payload["created"] = payload.ContainsKey("clientCreated") ? payload["clientCreated"] : DateTime.UtcNow;
            var dbBookmark = new DbBookmark(FromRC2(payload));

            var bookResult = DataMgr.Instance.GetBookResult();
            // Without a loaded book list the check is skipped and the bookmark is sent to the
            // server.
            if (bookResult != null)
            {
                var cloudBook = bookResult.FindById(dbBookmark.bookId);
                // Bookmarks of books missing from the list, or of local books, get the local mark
                // instead of a request.
                if (cloudBook == null || cloudBook.isLocalBook())
                {
                    DbMgr.Instance.SetOperation(dbBookmark, DbObject.OperationTypes.local);
                    SendUpdateBookmarks();
                    return;
                }
            }

            RunRequest("add", dbBookmark);
        }

        public void UpdateBookmarkFromRC2(Dictionary<string, object> payload)
        {
            // The payload must carry "id" as a string; a missing key throws. An unknown id is
            // ignored.
            var dbBookmark = DbMgr.Instance.FindObject(typeof(DbBookmark), (string)payload["id"]) as DbBookmark;
            if (dbBookmark == null)
                return;
            if (!payload.ContainsKey("created"))
                payload["created"] = dbBookmark.created;
            dbBookmark.SetValuesFromDict(FromRC2(payload));

            // Local-only and not-yet-uploaded bookmarks have no server copy to update, so they are
            // only saved.
            if (DbObject.OperationTypes.local.ToString().Equals(dbBookmark.operation) || DbObject.OperationTypes.addLater.ToString().Equals(dbBookmark.operation))
            {
                DbMgr.Instance.SaveObject(dbBookmark);
                SendUpdateBookmarks();
                return;
            }

            RunRequest("update", dbBookmark);
        }

        public void DeleteBookmark(string id)
        {
            var dbBookmark = DbMgr.Instance.FindObject(typeof(DbBookmark), id) as DbBookmark;
            if (dbBookmark == null)
                return;

            // For the same reason these are deleted locally without a delete request.
            if (DbObject.OperationTypes.local.ToString().Equals(dbBookmark.operation) || DbObject.OperationTypes.addLater.ToString().Equals(dbBookmark.operation))
            {
                DbMgr.Instance.DeleteObjectById<DbBookmark>(id);
                SendUpdateBookmarks();
                return;
            }

            RunRequest("delete", dbBookmark);
        }

        public void RemoveBookmarkById(string id)
        {
            // Removes the row with no server call and no listener notice.
            DbMgr.Instance.DeleteObjectById<DbBookmark>(id);
        }

        // DbBookmark reads created/updated first and pageNum as double
        private Dictionary<string, object> FromRC2(Dictionary<string, object> payload)
        {
            if (!payload.ContainsKey("updated"))
                payload["updated"] = payload.ContainsKey("clientUpdated") ? payload["clientUpdated"] : DateTime.UtcNow;
            // Example: a pageNum of 12 read as a long becomes 12.0; a null pageNum is left as it
            // is.
            if (payload.ContainsKey("pageNum") && payload["pageNum"] != null)
                payload["pageNum"] = Convert.ToDouble(payload["pageNum"]);
            return payload;
        }

        private void RunRequest(string operation, DbBookmark dbBookmark)
        {
            BackgroundWorker bWorker = new BackgroundWorker();
            bWorker.DoWork += new DoWorkEventHandler(bWorker_DoWorkRequest);
            bWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bWorker_CompletedRequest);
            // Both handlers rely on the dictionary keys "operation" and "dbo".
            bWorker.RunWorkerAsync(new Dictionary<string, object> { { "operation", operation }, { "dbo", dbBookmark } });
        }

        private void bWorker_DoWorkRequest(object sender, DoWorkEventArgs e)
        {
            Dictionary<string, object> pms = e.Argument as Dictionary<string, object>;
            var dbBookmark = pms["dbo"] as DbBookmark;
            var operation = pms["operation"] as string;

            string ret = "";
            // An unknown operation leaves ret as "" and makes no request.
            if ("add".Equals(operation))
                ret = new URLRequest().AddBookmark(dbBookmark.toRCBookmark(), null, null);
            else if ("update".Equals(operation))
                ret = new URLRequest().UpdateBookmark(dbBookmark.toRCBookmark(), null, null);
            else if ("delete".Equals(operation))
                ret = new URLRequest().DeleteBookmark(dbBookmark.id, null, null);

            e.Result = new Dictionary<string, object> { { "operation", operation }, { "ret", ret }, { "dbo", dbBookmark } };
        }

        private void bWorker_CompletedRequest(object sender, RunWorkerCompletedEventArgs e)
        {
            // A failed request or a stopped service leaves the local row unchanged and sends no
            // notice.
            if (serviceStopped || e.Error != null)
                return;

            var eResult = e.Result as Dictionary<string, object>;
            DbMgr.Instance.ApplyServerResult<DbBookmark>(eResult["operation"] as string, eResult["ret"] as string, eResult["dbo"] as DbBookmark);
            SendUpdateBookmarks();
        }

        private void SendUpdateBookmarks()
        {
            // The null check means nothing happens when no listener is attached.
            if (Messenger.SendUpdateBookmarks != null)
                Messenger.SendUpdateBookmarks();
        }
    }
}
