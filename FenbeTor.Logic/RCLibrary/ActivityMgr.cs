/*
 * Keeps the user's tags in the local database in step with the server through one lazily created
 * shared instance. Public edits and incoming payloads become DbTag rows. RunRequest sends the add,
 * update or delete call on a BackgroundWorker; on completion the reply goes to
 * DbMgr.ApplyServerResult and Messenger.SendUpdateTags is raised. StartService first replays rows
 * marked addLater, updateLater and deleteLater, in that order. StopService only sets a flag, so
 * replies that arrive later are dropped instead of applied. Tags still marked addLater are saved
 * or removed locally, with no request.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace FenbeTor.Logic.RCLibrary
{
    /// <summary>
    /// Tags of the user's activity (DbTag in the local DB, add/update/delete tag on the server).
    /// Tag changes made while offline are kept with addLater/updateLater/deleteLater and sent when the service starts.
    /// </summary>
    public class ActivityMgr
    {
        /// <summary>
        /// Double-checked lazy singleton: volatile plus the second null check under the lock lets
        /// the unlocked first check skip locking once the instance exists.
        /// </summary>
        private static volatile ActivityMgr instance;
        private static object syncRoot = new Object();

        /// <summary>
        /// Cleared by StartService and set by StopService. Both completion handlers test it and
        /// skip applying replies while it is true; work already running is not cancelled.
        /// </summary>
        private bool serviceStopped;

        private ActivityMgr() { }

        public static ActivityMgr Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new ActivityMgr();
                    }
                }

                return instance;
            }
        }

        public void StartService()
        {
            // Cleared before the worker starts so that its own completion handler still applies
            // the replayed results.
            serviceStopped = false;

            // The replay runs off the calling thread; bWorker_CompletedOffline then applies what
            // came back.
            BackgroundWorker bWorker = new BackgroundWorker();
            bWorker.DoWork += new DoWorkEventHandler(bWorker_DoWorkOffline);
            bWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bWorker_CompletedOffline);
            bWorker.RunWorkerAsync();
        }

        public void StopService()
        {
            serviceStopped = true;
        }

        public List<RCTag> GetTagsForBook(string bookId)
        {
            return DbMgr.Instance.GetTags(bookId);
        }

        /// <summary>
        /// Example: a payload with no id and no "deleted" gets a new GUID id, updated and created
        /// set to now, and goes to AddTag as a new row. A payload with the id of a stored row
        /// without "created" keeps that row's created value and goes to UpdateTag.
        /// </summary>
        public void OnUpdateTagWC(Dictionary<string, object> payload)
        {
            if (payload == null)
                return;

            string id = Utility.GetValueDictToString(payload, "id");
            // The lookup decides between add and update below and supplies the existing created
            // value.
            var dbTag = string.IsNullOrEmpty(id) ? null : DbMgr.Instance.FindObject(typeof(DbTag), id) as DbTag;
            // The flag counts only when it is stored as a bool true; a string "true" falls through
            // to add/update. A delete for an unknown id does nothing.
            if (payload.ContainsKey("deleted") && payload["deleted"] is bool && (bool)payload["deleted"])
            {
                if (dbTag != null)
                    DeleteTag(id);
                return;
            }

            // The id is generated only after the delete branch, so a delete payload without an id
            // is a no-op.
            if (string.IsNullOrEmpty(id))
                payload["id"] = Guid.NewGuid().ToString();
            if (!payload.ContainsKey("updated"))
                payload["updated"] = DateTime.UtcNow;
            if (!payload.ContainsKey("created"))
                payload["created"] = dbTag != null ? (object)dbTag.created : DateTime.UtcNow;

            if (dbTag == null)
            {
                AddTag(new DbTag(payload));
            }
            else
            {
                dbTag.SetValuesFromDict(payload);
                UpdateTag(dbTag);
            }
        }

        public void AddTag(RCTag tag)
        {
            // Builds a fresh dictionary stamped created = updated = now, then takes the private
            // path that fills in the owner and sends "add".
            AddTag(new DbTag(TagToDict(tag, DateTime.UtcNow)));
        }

        public void UpdateTag(RCTag tag)
        {
            // Unknown ids are ignored. The original creation time is kept by parsing the row's
            // stored created value back to a DateTime.
            var dbTag = DbMgr.Instance.FindObject(typeof(DbTag), tag.id) as DbTag;
            if (dbTag == null)
                return;
            dbTag.SetValuesFromDict(TagToDict(tag, Utility.ServerStrToDate(dbTag.created)));
            UpdateTag(dbTag);
        }

        public void DeleteTag(string id)
        {
            var dbTag = DbMgr.Instance.FindObject(typeof(DbTag), id) as DbTag;
            if (dbTag == null)
                return;

            // A tag still waiting for its first upload has no server copy, so it is only removed
            // locally and listeners are told; other tags send "delete".
            if (DbObject.OperationTypes.addLater.ToString().Equals(dbTag.operation))
            {
                DbMgr.Instance.DeleteObjectById<DbTag>(id);
                SendUpdateTags();
                return;
            }

            RunRequest("delete", dbTag);
        }

        private void AddTag(DbTag dbTag)
        {
            // An empty owner is filled with the logged-in user's id.
            if (string.IsNullOrEmpty(dbTag.owner))
                dbTag.owner = URLRequest.loginResult.GetUserId();
            RunRequest("add", dbTag);
        }

        private void UpdateTag(DbTag dbTag)
        {
            // A not-yet-uploaded tag is only saved with its new values; the replay in StartService
            // later sends it as an "add".
            if (DbObject.OperationTypes.addLater.ToString().Equals(dbTag.operation))
            {
                DbMgr.Instance.SaveObject(dbTag);
                SendUpdateTags();
                return;
            }

            RunRequest("update", dbTag);
        }

        private Dictionary<string, object> TagToDict(RCTag tag, DateTime created)
        {
            // An empty id gets a new GUID, and null bookIds become an empty list so the request
            // gets a list.
            return new Dictionary<string, object>
            {
                { "id", string.IsNullOrEmpty(tag.id) ? Guid.NewGuid().ToString() : tag.id },
                { "created", created },
                { "updated", DateTime.UtcNow },
                { "owner", tag.owner },
                { "name", tag.name },
                { "type", tag.type },
                { "version", tag.version },
                { "bookIds", tag.bookIds ?? new List<string>() }
            };
        }

        private void RunRequest(string operation, DbTag dbTag)
        {
            BackgroundWorker bWorker = new BackgroundWorker();
            bWorker.DoWork += new DoWorkEventHandler(bWorker_DoWorkRequest);
            bWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bWorker_CompletedRequest);
            // The operation and row travel to the worker in a dictionary under "operation" and
            // "dbo". bWorker_DoWorkRequest reads these keys, so the names must match.
            bWorker.RunWorkerAsync(new Dictionary<string, object> { { "operation", operation }, { "dbo", dbTag } });
        }

        private string SendRequest(string operation, DbTag dbTag)
        {
            if ("add".Equals(operation))
                return new URLRequest().AddTag(dbTag.toRCTag());
            if ("update".Equals(operation))
                return new URLRequest().UpdateTag(dbTag.toRCTag());
            if ("delete".Equals(operation))
                return new URLRequest().DeleteTag(dbTag.id);
            // An unknown operation makes no request and returns "".
            return "";
        }

        private void bWorker_DoWorkRequest(object sender, DoWorkEventArgs e)
        {
            Dictionary<string, object> pms = e.Argument as Dictionary<string, object>;
            var dbTag = pms["dbo"] as DbTag;
            var operation = pms["operation"] as string;

            // Runs on the worker thread; an exception here arrives as e.Error, and the completion
            // handler then leaves the row alone.
            string ret = SendRequest(operation, dbTag);

            e.Result = new Dictionary<string, object> { { "operation", operation }, { "ret", ret }, { "dbo", dbTag } };
        }

        private void bWorker_CompletedRequest(object sender, RunWorkerCompletedEventArgs e)
        {
            // On a failed request or a stopped service the local row stays as it was and no update
            // notice is sent.
            if (serviceStopped || e.Error != null)
                return;

            var eResult = e.Result as Dictionary<string, object>;
            DbMgr.Instance.ApplyServerResult<DbTag>(eResult["operation"] as string, eResult["ret"] as string, eResult["dbo"] as DbTag);
            SendUpdateTags();
        }

        private void bWorker_DoWorkOffline(object sender, DoWorkEventArgs e)
        {
            var results = new List<object[]>();
            foreach (DbObject.OperationTypes op in new[] { DbObject.OperationTypes.addLater, DbObject.OperationTypes.updateLater, DbObject.OperationTypes.deleteLater })
            {
                // Maps the pending mark to the request name: addLater to "add", updateLater to
                // "update", anything else to "delete".
                string operation = op == DbObject.OperationTypes.addLater ? "add" : op == DbObject.OperationTypes.updateLater ? "update" : "delete";
                foreach (DbTag dbTag in DbMgr.Instance.GetTagsWithOperation(op))
                {
                    string ret = SendRequest(operation, dbTag);
                    // An empty reply is not passed to ApplyServerResult, so that row keeps its
                    // pending mark.
                    if (!string.IsNullOrEmpty(ret))
                        results.Add(new object[] { operation, ret, dbTag });
                }
            }
            e.Result = results;
        }

        private void bWorker_CompletedOffline(object sender, RunWorkerCompletedEventArgs e)
        {
            // When the worker threw, this returns before results is read, so results is non-null
            // below.
            if (serviceStopped || e.Error != null)
                return;

            var results = e.Result as List<object[]>;
            foreach (object[] r in results)
                DbMgr.Instance.ApplyServerResult<DbTag>(r[0] as string, r[1] as string, r[2] as DbTag);
            // Listeners are told only when at least one reply was applied.
            if (results.Count > 0)
                SendUpdateTags();
        }

        private void SendUpdateTags()
        {
            // The null check means nothing happens when no listener is attached.
            if (Messenger.SendUpdateTags != null)
                Messenger.SendUpdateTags();
        }
    }
}
