/*
 * Keeps stored annotations in step with the server. Add, update and delete each work on a
 * DbAnnotation record and send the request on a BackgroundWorker. The worker's completion handler
 * sets the record's operation status from the reply: none on success, addLater, updateLater or
 * deleteLater on an empty reply, and removal on an error reply. GetDeferredLists collects pending
 * records for replay, and ClearOperationStatus settles each one afterwards. GetFilteredAnnotations
 * selects ids by book, author and cloud, and the static Config methods read pass-through flags
 * from the annotations config entry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace FenbeTor.Logic.RCLibrary
{
    public sealed class AnnotationsHolder
    {
        private static volatile AnnotationsHolder instance;
        private static object syncRoot = new Object();

        private AnnotationsHolder() { }

        public static AnnotationsHolder Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new AnnotationsHolder();
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// A book missing from the loaded result, or a local book, marks the record local so it
        /// never reaches the server. When no book result is loaded, the book isn't checked and the
        /// add is sent.
        /// </summary>
        public void AddAnnotation(Dictionary<string, object> a)
        {
            DbAnnotation dba = new DbAnnotation(a);
            RCBookResult r = DataMgr.Instance.GetBookResult();
            if (r != null)
            {
                RCBook b = r.FindById(a["book"] as string);
                if (b == null || b.isLocalBook())
                {
                    DbMgr.Instance.SetOperation(dba, DbObject.OperationTypes.local);
                    return;
                }
            }
            // The operation name and the record travel in the worker argument; the same two
            // handlers serve add, update and delete.
            BackgroundWorker bWorker = new BackgroundWorker();
            bWorker.DoWork += new DoWorkEventHandler(bWorker_DoWorkRequest);
            bWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bWorker_CompletedRequest);
            bWorker.RunWorkerAsync(new Dictionary<string,object>{{"operation","add"},{"dba",dba}});
        }
        /// <summary>
        /// Runs on a worker thread, and an unknown operation leaves ret empty. The reply is
        /// returned together with the operation and the record so the completion handler can choose
        /// the record's status.
        /// </summary>
        void bWorker_DoWorkRequest(object sender, DoWorkEventArgs e)
        {
            Dictionary<string, object> sd = e.Argument as Dictionary<string, object>;
            DbAnnotation dba = sd["dba"] as DbAnnotation;
            string operation = sd["operation"] as string;
            string ret = "";
            if ("add".Equals(operation))
                ret = (new URLRequest()).AddAnnotation(dba.toRCAnnotation(), null, null);
            else if ("update".Equals(operation))
                ret = (new URLRequest()).UpdateAnnotation(dba.toRCAnnotation(), null, null);
            else if ("delete".Equals(operation))
                ret = (new URLRequest()).DeleteAnnotation(dba.toRCAnnotation(), null, null);
            e.Result = new Dictionary<string, object> { { "operation", operation }, { "ret", ret }, { "dba", dba } };
        }

        /// <summary>
        /// A reply containing "error" removes the local record whatever the operation, an add
        /// included. A null or empty reply counts as not sent and sets the matching later status;
        /// for example, an update with no reply becomes updateLater, which GetDeferredLists picks
        /// up.
        /// </summary>
        void bWorker_CompletedRequest(object sender, RunWorkerCompletedEventArgs e)
        {
            var rd = e.Result as Dictionary<string, object>;
            string ret = rd["ret"] as string;
            string operation = rd["operation"] as string;
            DbAnnotation dba = rd["dba"] as DbAnnotation;
            if (ret != null && ret.Contains("\"error\""))
            {
                DbMgr.Instance.DeleteObjectById<DbAnnotation>(dba.id);
                return;
            }
            // A successful add sets the record's id to the one parsed from the reply and clears
            // the status. A reply without an id clears the status and leaves the id as it was.
            if ("add".Equals(operation))
            {
                DbObject.OperationTypes newOpType = DbObject.OperationTypes.none;
                if (string.IsNullOrEmpty(ret))
                    newOpType = DbObject.OperationTypes.addLater;
                else if (!string.IsNullOrEmpty(Utility.GetIdFromResponse(ret)))
                    DbMgr.Instance.SetId(dba, Utility.GetIdFromResponse(ret));
                DbMgr.Instance.SetOperation(dba, newOpType);
            }
            else if ("update".Equals(operation))
            {
                DbObject.OperationTypes newOpType = DbObject.OperationTypes.none;
                if (string.IsNullOrEmpty(ret))
                    newOpType = DbObject.OperationTypes.updateLater;
                DbMgr.Instance.SetOperation(dba, newOpType);
            }
            else if ("delete".Equals(operation))
            {
                // A delete that got a reply removes the local record; without a reply the record
                // is kept as deleteLater so it can be deleted on the server later.
                if (string.IsNullOrEmpty(ret))
                    DbMgr.Instance.SetOperation(dba, DbObject.OperationTypes.deleteLater);
                else
                    DbMgr.Instance.DeleteObjectById<DbAnnotation>(dba.id);
            }
        }

        /// <summary>
        /// Unknown ids are ignored. Local and addLater records exist only here, so the new values
        /// are just saved and the status stays; a pending addLater is then replayed with the
        /// updated values.
        /// </summary>
        public void UpdateAnnotation(Dictionary<string, object> ad)
        {
            DbAnnotation dba = (DbMgr.Instance.FindObject(typeof(DbAnnotation), (string)ad["id"])) as DbAnnotation;
            if (dba == null)
                return;
            dba.SetValuesFromDict(ad);
            if (DbObject.OperationTypes.local.ToString().Equals(dba.operation) || DbObject.OperationTypes.addLater.ToString().Equals(dba.operation))
            {
                DbMgr.Instance.SaveObject(dba);
                return;
            }
            BackgroundWorker bWorker = new BackgroundWorker();
            bWorker.DoWork += new DoWorkEventHandler(bWorker_DoWorkRequest);
            bWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bWorker_CompletedRequest);
            bWorker.RunWorkerAsync(new Dictionary<string, object> { { "operation", "update" }, { "dba", dba } });
        }

        /// <summary>
        /// Local and addLater records were never sent, so they are removed here only. Others are
        /// deleted on the server first and removed locally when a reply arrives.
        /// </summary>
        public void DeleteAnnotation(string aId)
        {
            DbAnnotation dba = DbMgr.Instance.FindObject(typeof(DbAnnotation), aId) as DbAnnotation;
            if (dba == null)
                return;
            if (DbObject.OperationTypes.local.ToString().Equals(dba.operation) || DbObject.OperationTypes.addLater.ToString().Equals(dba.operation))
            {
                DbMgr.Instance.DeleteObjectById<DbAnnotation>(aId);
                return;
            }
            BackgroundWorker bWorker = new BackgroundWorker();
            bWorker.DoWork += new DoWorkEventHandler(bWorker_DoWorkRequest);
            bWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bWorker_CompletedRequest);
            bWorker.RunWorkerAsync(new Dictionary<string, object> { { "operation", "delete" }, { "dba", dba } });
        }

        
        /// <summary>
        /// Three rules, in order. A visibleInClouds entry equal to cloud_id matches. With no clouds
        /// but named users, it matches if any user belongs to the cloud and the book does too. With
        /// neither list set, it matches if the book is in the cloud or LocalCloudMgr finds the book
        /// id. For example, clouds [] and users [u1], with u1 and the book both in c, gives true
        /// for c. Clouds listed without a match give false.
        /// </summary>
        public bool AnnotationBelongsToCloud(RCAnnotation a, string cloud_id)
        {
            if (a == null)
            {
                return false;
            }
            foreach (string vis in a.visibleInClouds)
            {
                if (vis.CompareTo(cloud_id) == 0)
                {
                    return true;
                }
            }
            if (a.visibleInClouds.Count == 0 && a.visibleToUsers.Count > 0)
            {
                foreach (string v in a.visibleToUsers)
                {
                    if (DataMgr.Instance.UserBelongsToCloud(v, cloud_id) && DataMgr.Instance.BookBelongsToCloud(a.book, cloud_id))
                        return true;
                }
            }
            if(a.visibleInClouds.Count == 0 && a.visibleToUsers.Count == 0)
            {
                if (DataMgr.Instance.BookBelongsToCloud(a.book, cloud_id) || LocalCloudMgr.Instance.FindById(a.book) != null)
                    return true;
            }
            return false;
        }
 
        public List<RCAnnotation> GetAnnotationsByIds(List<string> aids)
        {
            return DbMgr.Instance.GetRcAnnotationsByIds(aids);
        }
        /// <summary>
        /// Returns the first record found for the id, or null when none is stored.
        /// </summary>
        public RCAnnotation GetAnnotationById(string id)
        {
            List<string> foundid = new List<string>();
            foundid.Add(id);
            List<RCAnnotation> res = GetAnnotationsByIds(foundid);
            if (res.Count() > 0)
                return res[0];
            else
                return null;
        }

        /// <summary>
        /// The out lists are always new and are empty when nothing has that status; each one comes
        /// from its own query.
        /// </summary>
        public void GetDeferredLists(out List<RCAnnotation> _addLater, out List<RCAnnotation> _updateLater, out List<RCAnnotation> _deleteLater)
        {
            _addLater = new List<RCAnnotation>();
            _updateLater = new List<RCAnnotation>();
            _deleteLater = new List<RCAnnotation>();
            foreach (DbAnnotation a in DbMgr.Instance.GetAnnnotationsWithOperation(DbObject.OperationTypes.addLater))
            {
                _addLater.Add(a.toRCAnnotation());
            }
            foreach (DbAnnotation a in DbMgr.Instance.GetAnnnotationsWithOperation(DbObject.OperationTypes.updateLater))
            {
                _updateLater.Add(a.toRCAnnotation());
            }
            foreach (DbAnnotation a in DbMgr.Instance.GetAnnnotationsWithOperation(DbObject.OperationTypes.deleteLater))
            {
                _deleteLater.Add(a.toRCAnnotation());
            }
        }

        /// <summary>
        /// forceRemove deletes the record outright. Otherwise an optional new id replaces the
        /// current one and the status returns to none. Unknown ids are ignored.
        /// </summary>
        public void ClearOperationStatus(string id, bool forceRemove, string newId = null)
        {
            DbAnnotation dba = DbMgr.Instance.FindObject(typeof(DbAnnotation), id) as DbAnnotation;
            if (dba != null)
            {
                if (forceRemove)
                    DbMgr.Instance.DeleteObjectById<DbAnnotation>(id);
                else
                {
                    if (!string.IsNullOrEmpty(newId))
                        DbMgr.Instance.SetId(dba, newId);
                    DbMgr.Instance.SetOperation(dba, DbObject.OperationTypes.none);
                }
            }
        }
        /// <summary>
        /// A bookId takes all of that book's annotations, and the query ignores limit; otherwise
        /// DbMgr pre-filters by cloud and author with the limit. The results are sorted newest
        /// first by GetDate(true) and filtered again here, so the ids come back in that order.
        /// </summary>
        public List<string> GetFilteredAnnotations(List<string> cloudIds, List<string> authorIds, 
            string bookId, bool useAndRule = true, int limit = int.MaxValue)
        {
            List<string> ret = new List<string>();
            List<RCAnnotation> foundAnns = new List<RCAnnotation>();
            if (!string.IsNullOrEmpty(bookId))
            {
                List<string> noteIds = DbMgr.Instance.GetAnnotationsIdsForBook(bookId);
                foundAnns = DbMgr.Instance.GetRcAnnotationsByIds(noteIds);
                
            }
            else
            {
                List<string> noteIds = DbMgr.Instance.GetFilteredAnnotationIds(cloudIds, authorIds, limit);
                foundAnns = DbMgr.Instance.GetRcAnnotationsByIds(noteIds);
            }
            foundAnns = foundAnns.OrderByDescending(o=>o.GetDate(true)).ToList();
            int counter = limit;
            foreach (RCAnnotation an in foundAnns)
            {
                if (bookId != null && !an.book.Equals(bookId))
                    continue;
                if (useAndRule)
                {
                    if (authorIds != null && authorIds.Count() > 0)
                    {
                        // An author passes if some filter entry contains the author as a
                        // substring, so filter u12 matches author u1. Publisher annotations pass
                        // the author test regardless.
                        var sel_auths = authorIds.Where(c => c.Contains(an.author));
                        bool authfound = sel_auths != null && sel_auths.Count() > 0;
                        if ( !authfound && an.IsPublisher())
                            authfound = true;
                        if (!authfound)
                            continue;
                    }
                    // The annotation must match at least one listed cloud; the loop stops at the
                    // first match.
                    if (cloudIds != null && cloudIds.Count() > 0)
                    {
                        bool required_cloud_found =  false;
                        foreach (string clid in cloudIds)
                        {
                            if (AnnotationBelongsToCloud(an, clid))
                            {
                                required_cloud_found = true;
                                break;
                            }
                        }
                        if (!required_cloud_found)
                           continue;
                    }
                }
                else
                {//use OR rule
                    bool authorConditionMet = false;
                    bool cloudConditionMet = false;
                    bool bookConditionMet = false;
                    // With no filters at all, every condition starts true and each annotation
                    // passes. Otherwise an annotation passes if it matches an author or any one
                    // cloud.
                    if ((authorIds == null && cloudIds == null) ||
                        ((authorIds == null || authorIds.Count == 0) && (cloudIds == null || cloudIds.Count == 0) && bookId == null))
                    {//--> for V2 documented filtering logic...
                        authorConditionMet = cloudConditionMet = bookConditionMet = true;
                    }
                    if (authorIds != null && authorIds.Count() > 0)
                    {
                        var sel_auths = authorIds.Where(c => c.Contains(an.author));
                        if (sel_auths != null && sel_auths.Count() > 0)
                        {
                            authorConditionMet = true;
                        }
                        if (!authorConditionMet && an.IsPublisher())
                        {
                            authorConditionMet = true;
                        }
                    }
                    if (cloudIds != null && cloudIds.Count() > 0)
                    {
                        foreach (string clid in cloudIds)
                        {
                            if (AnnotationBelongsToCloud(an, clid))
                            {
                                cloudConditionMet = true;
                                break;
                            }
                        }
                    }
                    if (!authorConditionMet && !cloudConditionMet && !bookConditionMet)
                        continue;
                }
                // counter starts at limit and drops by one per added id. With limit 2, the first
                // two pass and the third finds counter 0 and ends the loop. A limit of 0 or less
                // never breaks.
                if (limit <= 0 || counter != 0)//--> 0 or negative number is equal to no limit...
                {
                    counter--;
                    ret.Add(an.id);
                }
                else
                    break;
            }
            return ret;
        }
        /// <summary>
        /// Removes only the local records for the book; nothing is sent to the server.
        /// </summary>
        public void DeleteLocalAnnotations(string bookId)
        {
            var bookAnnot = DbMgr.Instance.GetAnnotationsIdsForBook(bookId);
            DbMgr.Instance.DeleteAnnotationsWithIds(bookAnnot);
        }

        /// <summary>
        /// V1 flags are off unless the annotations config holds the key with a JSON boolean true. A
        /// missing config or key, or a value such as the string "true" (which the bool? cast turns
        /// into null), leaves them false.
        /// </summary>
        public static bool ConfigPassV1ToActivityList()
        {
            object annot_conf = ConfigMgr.Instance.getParam("annotations");
            if (annot_conf == null)
                return false;
            var aconf = JsonConvert.DeserializeObject<Dictionary<string, object>>(annot_conf.ToString());
            if (aconf.ContainsKey("passV1ToActivity"))
            {
                var val = aconf["passV1ToActivity"] as bool?;
                if (val == true)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// V2 flags are the reverse: on unless the key holds a JSON boolean false, so a missing
        /// config keeps them on.
        /// </summary>
        public static bool ConfigPassV2ToActivityList()//by default V2 annotations should be passed...
        {
            object annot_conf = ConfigMgr.Instance.getParam("annotations");
            if (annot_conf == null)
                return true;
            var aconf = JsonConvert.DeserializeObject<Dictionary<string, object>>(annot_conf.ToString());
            if (aconf.ContainsKey("passV2ToActivity"))
            {
                var val = aconf["passV2ToActivity"] as bool?;
                if (val == false)
                    return false;
            }
            return true;
        }
        public static bool ConfigPasspassV1ToWC()
        {
            object annot_conf = ConfigMgr.Instance.getParam("annotations");
            if (annot_conf == null)
                return false;
            var aconf = JsonConvert.DeserializeObject<Dictionary<string, object>>(annot_conf.ToString());
            if (aconf.ContainsKey("passV1ToWC"))
            {
                var val = aconf["passV1ToWC"] as bool?;
                if (val == true)
                    return true;
            }
            return false;
        }
        public static bool ConfigPasspassV2ToWC()
        {
            object annot_conf = ConfigMgr.Instance.getParam("annotations");
            if (annot_conf == null)
                return true;
            var aconf = JsonConvert.DeserializeObject<Dictionary<string, object>>(annot_conf.ToString());
            if (aconf.ContainsKey("passV2ToWC"))
            {
                var val = aconf["passV2ToWC"] as bool?;
                if (val == false)
                    return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Serializable wrapper that carries a comment list as one value.
    /// </summary>
    [Serializable]
    public struct CommentsCache
    {
        public List<Comment> clist;
        public CommentsCache(List<Comment> clist) { this.clist = clist; }
    };
}
