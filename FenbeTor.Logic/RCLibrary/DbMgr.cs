/*
 * Keeps the signed-in user's local SQLite store of annotations, comments, bookmarks and tags, and
 * syncs it with server JSON. A lazily created singleton opens Activity.db in the user settings
 * folder on first use. ParseApiData writes a first portion of each list at once and hands the rest
 * to a BackgroundWorker, whose completion handler finishes the write. Rows carrying a pending
 * operation are re-inserted after every server write, so local unsent changes override server
 * copies. OnLogout drops the connection and raises a stop flag that the background pass checks,
 * and the query methods filter the tables in memory.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using URLRequest = FenbeTor.Logic.RCLibrary.URLRequest;

namespace FenbeTor.Logic.RCLibrary
{
    public class DbMgr
    {
        private static object syncRoot = new Object();
        /// <summary>
        /// Double-checked locking: volatile makes the fully built instance visible to other threads
        /// before the unlocked null test can skip the lock.
        /// </summary>
        private static volatile DbMgr instance;
        public static DbMgr Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        // The second test inside the lock keeps two threads that both saw null
                        // from building two managers.
                        if (instance == null)
                            instance = new DbMgr();
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Open connection for the current user; it is null until first use and again after logout,
        /// which makes GetDb reopen it.
        /// </summary>
        private SQLite.SQLiteConnection db;
        /// <summary>
        /// Set by OnLogout and cleared at the start of ParseApiData; the background parse checks it
        /// before each item, and the completion handler checks it before writing.
        /// </summary>
        private bool stopFlag;

        private DbMgr() { }

        public void InitDatabase()
        {
            // Returns early when already open, so repeated calls keep one connection.
            if (db != null) return;
            // The path comes from whichever login result URLRequest holds at this moment, so this
            // must run after login; a reopen after logout points at the folder of the user then
            // logged in.
            var dbPath = Path.Combine(URLRequest.loginResult.GetUserSettingsDir(), "Activity.db");
            
            db = new SQLite.SQLiteConnection(dbPath, true);
            // CreateTable makes each table only when it is absent, so stored rows are kept across
            // runs.
            db.CreateTable<DbAnnotation>();
            db.CreateTable<DbComment>();
            db.CreateTable<DbBookmark>();
            db.CreateTable<DbTag>();
        }

        public void OnLogout()
        {
            // Dropping the reference makes the next GetDb call reopen the store.
            db = null;
            stopFlag = true;
        }

        /// <summary>
        /// Every data method goes through here, so a call before init or after logout reopens the
        /// database instead of working on null.
        /// </summary>
        private SQLite.SQLiteConnection GetDb()
        {
            if (db == null) InitDatabase();
            return db;
        }

        /// <summary>
        /// Applies one server response. res must be JSON with a "result" object whose lists use
        /// plural keys for a full load (isGetAll) and singular keys for an incremental one. Entries
        /// flagged deleted are removed at once and the rest are queued; a full load empties all
        /// four tables before writing.
        /// </summary>
        public void ParseApiData(string res, bool isGetAll)
        {
            // Cleared so that a stop raised by an earlier logout does not cancel this run's
            // background pass.
            stopFlag = false;
            List<DbObject> listToWrite = new List<DbObject>();
            var jsonResult = JsonConvert.DeserializeObject<Dictionary<string, object>>(res);
            var resObject = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonResult["result"].ToString());

            bool mustLoadPortionData = false;
            
            List<Dictionary<string, object>> annotList = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> cList = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> bmList = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> tList = new List<Dictionary<string, object>>();

            int annotListSkip = 0;
            int cListSkip = 0;
            int bmListSkip = 0;
            int tListSkip = 0;

            string key;
            key = isGetAll ? "annotations" : "annotation";
            if (resObject.ContainsKey(key))
            {
                annotList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(resObject[key].ToString());
                // The portion size comes from config, default 50. Example: 120 entries with 5
                // deleted among the first 55. The loop deletes those 5, queues 50 and stops at the
                // 55th entry; Count 120 > 50 marks the rest for the background pass.
                annotListSkip = Convert.ToInt32(ConfigMgr.Instance.getSubParam("annotations", "portionSize", 50));
                int c = annotListSkip;
                if (annotList.Count > c) mustLoadPortionData = true;

                foreach (var ann in annotList)
                {
                    // Deleted entries are removed by id straight away and do not use up the
                    // portion counter c.
                    if (ann.ContainsKey("deleted") && (bool)ann["deleted"])
                    {
                        GetDb().Delete<DbAnnotation>(ann["id"]);
                    }
                    else
                    {
                        var dbObj = new DbAnnotation(ann);
                        listToWrite.Add(dbObj);

                        c--;
                        if (c == 0) break;
                    }
                }
            }

            // Comments, bookmarks and tags below follow the annotation pattern, each with its own
            // config section, key pair and portion counter.
            key = isGetAll ? "comments" : "comment";
            if (resObject.ContainsKey(key))
            {
                cList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(resObject[key].ToString());
                cListSkip = Convert.ToInt32(ConfigMgr.Instance.getSubParam("comments", "portionSize", 50));
                int c = cListSkip;
                if (cList.Count > c) mustLoadPortionData = true;

                foreach (var comm in cList)
                {
                    if (comm.ContainsKey("deleted") && (bool)comm["deleted"])
                    {
                        GetDb().Delete<DbComment>(comm["id"]);
                    }
                    else
                    {
                        var dbObj = new DbComment(comm);
                        listToWrite.Add(dbObj);

                        c--;
                        if (c == 0) break;
                    }
                }
            }

            key = isGetAll ? "bookmarks" : "bookmark";
            if (resObject.ContainsKey(key))
            {
                bmList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(resObject[key].ToString());
                bmListSkip = Convert.ToInt32(ConfigMgr.Instance.getSubParam("bookmarks", "portionSize", 50));
                int c = bmListSkip;
                if (bmList.Count > c) mustLoadPortionData = true;

                foreach (var bm in bmList)
                {
                    if (bm.ContainsKey("deleted") && (bool)bm["deleted"])
                    {
                        GetDb().Delete<DbBookmark>(bm["id"]);
                    }
                    else
                    {
                        var dbObj = new DbBookmark(bm);
                        listToWrite.Add(dbObj);

                        c--;
                        if (c == 0) break;
                    }
                }
            }

            key = isGetAll ? "tags" : "tag";
            if (resObject.ContainsKey(key))
            {
                tList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(resObject[key].ToString());
                tListSkip = Convert.ToInt32(ConfigMgr.Instance.getSubParam("tags", "portionSize", 50));
                int c = tListSkip;
                if (tList.Count > c) mustLoadPortionData = true;

                foreach (var t in tList)
                {
                    if (t.ContainsKey("deleted") && (bool)t["deleted"])
                    {
                        GetDb().Delete<DbTag>(t["id"]);
                    }
                    else
                    {
                        var dbObj = new DbTag(t);
                        listToWrite.Add(dbObj);

                        c--;
                        if (c == 0) break;
                    }
                }
            }

            // Pending local rows (non-empty operation) are read before the full-load wipe, which
            // would otherwise erase them.
            var recordsList = GetRecordsWithOperation();
            if (isGetAll)
            {
                GetDb().DeleteAll<DbAnnotation>();
                GetDb().DeleteAll<DbComment>();
                GetDb().DeleteAll<DbBookmark>();
                GetDb().DeleteAll<DbTag>();
            }
            // Server rows go in first and pending local rows second, so for a shared id the local
            // unsent version is the one left stored.
            GetDb().InsertAll(listToWrite, "OR REPLACE", true);
            GetDb().InsertAll(recordsList, "OR REPLACE", true);

            // Listeners are told after the first portion is written, before any background rows
            // exist.
            if (Messenger.SendUpdateAnnotations != null)
                Messenger.SendUpdateAnnotations();
            if (CommentMgr.SendUpdateComments != null)
                CommentMgr.SendUpdateComments();
            if (Messenger.SendUpdateBookmarks != null)
                Messenger.SendUpdateBookmarks();

            // The lists still hold every entry; the worker recounts them to skip what was handled
            // above.
            if (mustLoadPortionData)
            {
                var input = new BgWorkerStruct()
                {
                    annotList = annotList,
                    annotListSkip = annotListSkip,
                    cList = cList,
                    cListSkip = cListSkip,
                    bmList = bmList,
                    bmListSkip = bmListSkip,
                    tList = tList,
                    tListSkip = tListSkip
                };

                // DoWork runs on a pool thread; RunWorkerCompleted is raised through the starting
                // thread's synchronization context when there is one.
                BackgroundWorker bw = new BackgroundWorker();
                bw.DoWork += bw_ParseAsyncDoWork;
                bw.RunWorkerCompleted += bw_ParseAsync_Completed;
                bw.RunWorkerAsync(input);
            }

        }

        /// <summary>
        /// This is the second pass over the full lists. i counts every entry, deleted or not, and
        /// work starts once i reaches the skip value. With skip 50, processing resumes at the 50th
        /// entry (index 49) and runs to the end. Deletions hit the database here on the worker
        /// thread; inserts are only collected and left to the completion handler.
        /// </summary>
        void bw_ParseAsyncDoWork(object sender, DoWorkEventArgs e)
        {
            var input = (BgWorkerStruct)e.Argument;
            List<DbObject> listToWrite = new List<DbObject>();

            int i = 0;
            foreach (var ann in input.annotList)
            {
                // A logout mid-run ends this loop, and each later loop then breaks at its first
                // entry.
                if (stopFlag) break;
                i++;
                if (i >= input.annotListSkip)
                {
                    if (ann.ContainsKey("deleted") && (bool)ann["deleted"])
                        GetDb().Delete<DbAnnotation>(ann["id"]);
                    else
                        listToWrite.Add(new DbAnnotation(ann));
                }
            }

            i = 0;
            foreach (var comm in input.cList)
            {
                if (stopFlag) break;
                i++;
                if (i >= input.cListSkip)
                {
                    if (comm.ContainsKey("deleted") && (bool)comm["deleted"])
                        GetDb().Delete<DbComment>(comm["id"]);
                    else
                        listToWrite.Add(new DbComment(comm));
                }
            }

            i = 0;
            foreach (var bm in input.bmList)
            {
                if (stopFlag) break;
                i++;
                if (i >= input.bmListSkip)
                {
                    if (bm.ContainsKey("deleted") && (bool)bm["deleted"])
                        GetDb().Delete<DbBookmark>(bm["id"]);
                    else
                        listToWrite.Add(new DbBookmark(bm));
                }
            }

            i = 0;
            foreach (var t in input.tList)
            {
                if (stopFlag) break;
                i++;
                if (i >= input.tListSkip)
                {
                    if (t.ContainsKey("deleted") && (bool)t["deleted"])
                        GetDb().Delete<DbTag>(t["id"]);
                    else
                        listToWrite.Add(new DbTag(t));
                }
            }
            // The collected rows travel back in the same struct for the completion handler.
            input.oListAsync = listToWrite;
            e.Result = input;
        }

        /// <summary>
        /// Runs after DoWork and skips all writes if a logout happened meanwhile. Pending local
        /// rows are re-read and written after the background rows, so they again win over server
        /// copies. Only the annotation listeners are notified here.
        /// </summary>
        void bw_ParseAsync_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            if (stopFlag) return;
            var result = (BgWorkerStruct)e.Result;
            var recordsList = GetRecordsWithOperation();
            GetDb().InsertAll(result.oListAsync, "OR REPLACE", true);
            GetDb().InsertAll(recordsList, "OR REPLACE", true);
            if (Messenger.SendUpdateAnnotations != null)
                Messenger.SendUpdateAnnotations();
        }

        /// <summary>
        /// Scans each whole table in memory for rows with a non-empty operation, in annotation,
        /// comment, bookmark, tag order. Any exception ends the scan, and the rows gathered so far
        /// are returned, possibly none.
        /// </summary>
        private List<DbObject> GetRecordsWithOperation()
        {
            var recordsList = new List<DbObject>();
            try
            {
                IEnumerable<DbAnnotation> query1 = from a in GetDb().Table<DbAnnotation>().ToList()
                                                   where !String.IsNullOrEmpty(a.operation)
                                                   select a;
                recordsList.AddRange(query1.ToList());

                IEnumerable<DbComment> query2 = from a in GetDb().Table<DbComment>().ToList()
                                                where !String.IsNullOrEmpty(a.operation)
                                                select a;
                recordsList.AddRange(query2.ToList());

                IEnumerable<DbBookmark> query3 = from a in GetDb().Table<DbBookmark>().ToList()
                                                 where (!String.IsNullOrEmpty(a.operation))
                                                 select a;
                recordsList.AddRange(query3.ToList());

                IEnumerable<DbTag> query4 = from a in GetDb().Table<DbTag>().ToList()
                                            where (!String.IsNullOrEmpty(a.operation))
                                            select a;
                recordsList.AddRange(query4.ToList());
            }
            catch (Exception){}
            return recordsList;
        }

        /// <summary>
        /// Maps a runtime type to the generic Find call; any type other than the four returns null.
        /// </summary>
        public DbObject FindObject(Type type, string id)
        {
            if (type == typeof(DbAnnotation)) return GetDb().Find<DbAnnotation>(id);
            if (type == typeof(DbComment)) return GetDb().Find<DbComment>(id);
            if (type == typeof(DbBookmark)) return GetDb().Find<DbBookmark>(id);
            if (type == typeof(DbTag)) return GetDb().Find<DbTag>(id);
            return null;
        }

        /********* Annoations ***********/

        public void SetOperation(DbObject o, DbObject.OperationTypes op)
        {
            // none is stored as an empty string, the value GetRecordsWithOperation treats as
            // nothing pending. Other states are stored by enum name, which the WithOperation
            // queries match through op.ToString().
            o.operation = op == DbObject.OperationTypes.none ? "" : op.ToString();
            Instance.SaveObject(o);
        }

        public void SetId(DbObject o, string id)
        {
            // The old row is removed first because id is the key; InsertOrReplace under the new id
            // would otherwise leave the old row behind.
            GetDb().Delete(o);
            o.id = id;
            Instance.SaveObject(o);
        }

        public void SaveObject(DbObject o)
        {
            // Inserts the object, or overwrites the row that has the same primary key.
            GetDb().InsertOrReplace(o);
        }

        public void DeleteObjectById<T>(string id)
        {
            GetDb().Delete<T>(id);
        }

        // What the server's answer to an add/update/delete leaves of a synced object: a rejected one goes, an unanswered one
        // waits as addLater/updateLater/deleteLater, an added one takes the server's id
        public void ApplyServerResult<T>(string operation, string ret, DbObject o)
        {
            // Checked first, so an error reply never reaches the operation branches; a null ret
            // skips this test.
            if (ret != null && ret.Contains("\"error\""))
            {
                DeleteObjectById<T>(o.id);
                return;
            }

            // An operation string other than add, update or delete leaves the object untouched.
            if ("add".Equals(operation))
            {
                if (string.IsNullOrEmpty(ret))
                {
                    SetOperation(o, DbObject.OperationTypes.addLater);
                }
                else
                {
                    // When no id can be read from the reply, the local id stays and only the
                    // pending mark is cleared.
                    string id = Utility.GetIdFromResponse(ret);
                    if (!string.IsNullOrEmpty(id))
                        SetId(o, id);
                    SetOperation(o, DbObject.OperationTypes.none);
                }
            }
            else if ("update".Equals(operation))
            {
                SetOperation(o, string.IsNullOrEmpty(ret) ? DbObject.OperationTypes.updateLater : DbObject.OperationTypes.none);
            }
            else if ("delete".Equals(operation))
            {
                // Any non-empty reply without an error counts as a confirmed delete and removes
                // the row.
                if (string.IsNullOrEmpty(ret))
                    SetOperation(o, DbObject.OperationTypes.deleteLater);
                else
                    DeleteObjectById<T>(o.id);
            }
        }

        public List<RCAnnotation> GetRcAnnotationsByIds(List<String> aids)
        {
            // Loads the whole table and keeps rows whose id is in aids; results follow table
            // order, and unknown ids simply do not appear.
            IEnumerable<DbAnnotation> query = from a in GetDb().Table<DbAnnotation>().ToList()
                                              where aids.Contains(a.id)
                                              select a;
            var result = new List<RCAnnotation>();
            foreach (var dbm in query)
            {
                result.Add(dbm.toRCAnnotation());
            }
            return result;
        }


        /// <summary>
        /// Selects annotations from database for specified clouds and users and limits amount of selected annotations.
        /// </summary>
        /// <returns></returns>
        public List<string> GetFilteredAnnotationIds(List<string> cloudIds, List<string> authorIds, int limit)
        {
            List<string> result = new List<string>();

            List<string> bookIds = new List<string>();
            if (cloudIds != null && cloudIds.Count() > 0)
            {
                // The book ids of the chosen clouds let annotations with no visibility lists match
                // by book alone.
                bookIds = CloudsHolder.Instance.GetBooksIdsOfClouds(cloudIds);
            }

            // Only text annotations with PLAIN or empty format qualify, and rows marked
            // deleteLater are hidden. A row matches if both visibility lists are "[]" and its book
            // belongs to a chosen cloud. It also matches if visibleInClouds contains a cloud id
            // past position 0, if visibleToUsers contains an author id, if the author equals one,
            // or if neither clouds nor authors were given.
            Func<DbAnnotation, bool> func = dba =>
            {
                if (DbObject.OperationTypes.deleteLater.ToString().Equals(dba.operation)) return false;
                if ("Text".Equals(dba.type) && ("PLAIN".Equals(dba.textFormat) || String.IsNullOrEmpty(dba.textFormat)))
                {
                    if (cloudIds != null)
                    {
                        if (dba.visibleInClouds.Equals("[]") && dba.visibleToUsers.Equals("[]") && bookIds.Contains(dba.book)) return true;
                        foreach (var cloudId in cloudIds)
                        {
                            // IndexOf > 0 ignores a match at position 0; for example, the text
                            // ["c1"] with cloud c1 gives 2 and matches.
                            if (!(String.IsNullOrEmpty(dba.visibleInClouds)) && dba.visibleInClouds.IndexOf(cloudId) > 0) return true;
                        }
                    }
                    if (authorIds != null)
                    {
                        foreach (var userId in authorIds)
                        {
                            // && binds tighter than ||, so an exact author match counts even when
                            // visibleToUsers is empty.
                            if (!(String.IsNullOrEmpty(dba.visibleToUsers)) && dba.visibleToUsers.Contains(userId) || dba.author.Equals(userId)) return true;
                        }
                    }
                    // Null and empty lists both mean no filter only here; an empty, non-null
                    // cloudIds still enters the cloud test above and matches nothing there.
                    if (cloudIds == null || cloudIds.Count == 0)
                    {
                        if (authorIds == null || authorIds.Count == 0) return true;
                    }
                }
                return false;
            };

            // Rows are sorted newest first before filtering, so Take(limit) keeps the most
            // recently updated matches; limit 0 gives an empty list.
            IEnumerable<DbAnnotation> query = from a in GetDb().Table<DbAnnotation>().ToList().OrderByDescending(ann => ann.updated).Where(func).Take(limit)
                                              select a;
            foreach (var dbm in query)
            {
                result.Add(dbm.id);
            }

            return result;
        }


        public List<String> GetAnnotationsIdsForBook(String bookId)
        {
            Func<DbAnnotation, bool> func = a =>
            {
                // Rows marked deleteLater stay in the table until the delete is sent, but they are
                // hidden from callers.
                if (bookId.Equals(a.book)) return (!DbObject.OperationTypes.deleteLater.ToString().Equals(a.operation));
                return false;
            };
            IEnumerable<DbAnnotation> query = from a in GetDb().Table<DbAnnotation>().ToList()
                                              where (func(a))
                                              select a;
            var result = new List<String>();
            foreach (var dbm in query)
            {
                result.Add(dbm.id);
            }

            return result;
        }


        public List<DbAnnotation> GetAnnnotationsWithOperation(DbObject.OperationTypes op)
        {
            IEnumerable<DbAnnotation> query = from a in GetDb().Table<DbAnnotation>().ToList()
                                              where (op.ToString().Equals(a.operation))
                                              select a;
            return query.ToList();
        }

        public void DeleteAnnotationsWithIds(List<string> ids)
        {
            // Returning early on null or no ids means no statement is run.
            if (ids == null || ids.Count() == 0) return;
            string query = "(";
            // Each id is wrapped in single quotes with inner quotes doubled, and null becomes ''.
            // Example: ids a and b'c give ('a','b''c') once the trailing comma is removed below.
            foreach (var id in ids) query = query + "\'" + (id ?? "").Replace("'", "''") + "\',";
            query = query.Remove(query.Length - 1);
            query += ")";
            var sql =  "DELETE FROM DbAnnotation WHERE id IN " + query;
            GetDb().Execute(sql);
        }







        /**** Comments ****/

        public List<Comment> GetRcCommentsByIds(List<String> aids)
        {
            // Newest first by updated; ids not in the table are just missing from the result.
            IEnumerable<DbComment> query = from a in GetDb().Table<DbComment>().ToList().OrderByDescending(a => a.updated)
                                           where (aids.Contains(a.id))
                                           select a;
            var result = new List<Comment>();
            foreach (var dbm in query)
            {
                result.Add(dbm.toRCComment());
            }
            return result;
        }


        /// <summary>
        /// Selects comments from database for specified clouds and users and limits amount of selected comments.
        /// </summary>
        /// <returns></returns>
        public List<string> GetFilteredCommentIds(List<string> cloudIds, List<string> authorIds, int limit)
        {
            List<string> result = new List<string>();

            List<string> bookIds = new List<string>();
            if (cloudIds != null && cloudIds.Count() > 0)
            {
                bookIds = CloudsHolder.Instance.GetBooksIdsOfClouds(cloudIds);
            }

            // Uses the same rules as for annotations, but only book comments qualify. subjectId
            // plays the part of the book, only visibleInClouds must be "[]" for the book test, and
            // authors match authorId exactly.
            Func<DbComment, bool> func = dba =>
            {
                if (DbObject.OperationTypes.deleteLater.ToString().Equals(dba.operation)) return false;
                if ("Book".Equals(dba.subjectType))
                {
                    if (cloudIds != null)
                    {
                        if (dba.visibleInClouds.Equals("[]") && bookIds.Contains(dba.subjectId)) return true;
                        foreach (var cloudId in cloudIds)
                        {
                            if (!(String.IsNullOrEmpty(dba.visibleInClouds)) && dba.visibleInClouds.IndexOf(cloudId) > 0) return true;
                        }
                    }
                    if (authorIds != null)
                    {
                        foreach (var userId in authorIds)
                        {
                            if (dba.authorId.Equals(userId)) return true;
                        }
                    }
                    if (cloudIds == null || cloudIds.Count == 0)
                    {
                        if (authorIds == null || authorIds.Count == 0) return true;
                    }
                }
                return false;
            };

            IEnumerable<DbComment> query = from a in GetDb().Table<DbComment>().ToList().OrderByDescending(ann => ann.updated).Where(func).Take(limit)
                                           select a;
            foreach (var dbm in query)
            {
                result.Add(dbm.id);
            }

            return result;
        }

        /// <summary>
        /// The default limit returns every match, newest first.
        /// </summary>
        public List<String> GetCommentsIdsForSubject(String subjId, int limit = int.MaxValue)
        {
            Func<DbComment, bool> func = a =>
            {
                if (subjId.Equals(a.subjectId)) return (!DbObject.OperationTypes.deleteLater.ToString().Equals(a.operation));
                return false;
            };
            IEnumerable<DbComment> query = from a in GetDb().Table<DbComment>().ToList().OrderByDescending(a => a.updated).Where(func).Take(limit)
                                           select a;
            var result = new List<String>();
            foreach (var dbm in query)
            {
                result.Add(dbm.id);
            }
            return result;
        }

        public List<DbComment> GetCommentsWithOperation(DbObject.OperationTypes op)
        {
            IEnumerable<DbComment> query = from a in GetDb().Table<DbComment>().ToList()
                                           where (op.ToString().Equals(a.operation))
                                           select a;
            return query.ToList();
        }


        /*** Bookmarks ***/
        public List<RCBookmark> GetBookmarks(string cloudId, string bookId, string version = null)
        {
            // Needs a matching book id, cloudId found in cloudIds past position 0, and a matching
            // version unless version is null; deleteLater rows are hidden. Any exception returns
            // what was collected so far, possibly an empty list.
            Func<DbBookmark, bool> func = a =>
            {
                if (bookId.Equals(a.bookId) && a.cloudIds.IndexOf(cloudId) > 0 && (version == null || version.Equals(a.version)))
                    return (!DbObject.OperationTypes.deleteLater.ToString().Equals(a.operation));
                return false;
            };
            var result = new List<RCBookmark>();
            try
            {
                IEnumerable<DbBookmark> query = from a in GetDb().Table<DbBookmark>().ToList()
                                                where (func(a))
                                                select a;
                foreach (var dbm in query)
                {
                    result.Add(dbm.toRCBookmark());
                }
            }
            catch (Exception){}
            return result;
        }

        public List<DbBookmark> GetBookmarksWithOperation(DbObject.OperationTypes op)
        {
            IEnumerable<DbBookmark> query = from a in GetDb().Table<DbBookmark>().ToList()
                                            where (op.ToString().Equals(a.operation))
                                            select a;
            return query.ToList();
        }


        /*** Tags ***/
        public List<RCTag> GetTags(string bookId)
        {
            Func<DbTag, bool> func = a =>
            {
                // A null or empty bookId returns every tag not marked deleteLater; otherwise
                // bookIds must contain bookId past position 0.
                if (String.IsNullOrEmpty(bookId)) return (!DbObject.OperationTypes.deleteLater.ToString().Equals(a.operation));
                return a.bookIds.IndexOf(bookId) > 0 && !DbObject.OperationTypes.deleteLater.ToString().Equals(a.operation);
            };
            IEnumerable<DbTag> query = from a in GetDb().Table<DbTag>().ToList()
                                       where (func(a))
                                       select a;
            var result = new List<RCTag>();
            foreach (var dbm in query)
            {
                result.Add(dbm.toRCTag());
            }
            return result;
        }

        public List<DbTag> GetTagsWithOperation(DbObject.OperationTypes op)
        {
            IEnumerable<DbTag> query = from a in GetDb().Table<DbTag>().ToList()
                                       where (op.ToString().Equals(a.operation))
                                       select a;
            return query.ToList();
        }
    }
}
