/*
 * Keeps local data in step with the server by polling it in the background. Three one-shot timers
 * drive the work: a one-second heartbeat, a delta timer and a config timer, and each one is
 * re-armed by hand. Messenger service requests addressed to this class name start and stop it, but
 * "stop" only sets a flag, which the timer handlers and the worker act on later before sending a
 * "stop" response. Each delta tick runs a BackgroundWorker that uploads deferred offline changes
 * and then fetches either a full GetAll or the deltas since a server-time watermark. Its
 * completion handler passes the responses to DataMgr, advances the watermark, checks web component
 * updates and re-arms the delta timer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.IO;
using Newtonsoft.Json;
using System.ComponentModel;


namespace FenbeTor.Logic.RCLibrary
{
    /// <summary>
    /// PollMgr is a singleton class which handles polling for deltas and config at regular intervals
    /// </summary>
    public class PollMgr : RunningService
    {
        /// <summary>
        /// syncRoot guards only the creation of the singleton in Instance and Reset.
        /// </summary>
        private static object syncRoot = new Object();
        /// <summary>
        /// syncVars guards serviceStarted and requestedStop, which are written from the messaging
        /// thread and read on timer and worker threads.
        /// </summary>
        private static object syncVars = new Object();
        /// <summary>
        /// Server-time watermark for delta requests. A value below 1 makes the worker do a full
        /// GetAll instead of a delta fetch, and start and stop both reset it to 0.
        /// </summary>
        private long serverMillisec=0;
        /// <summary>
        /// The response strings below are written by bWorker_DoWork on the worker thread, then read
        /// and cleared by bWorker_Completed. DoWork also empties them first, so a previous run's
        /// data is never processed twice.
        /// </summary>
        private string deltas = "";
        private string deltausers = "";
        private string actions = "";
        private string get_all = "";
        /// <summary>
        /// Set by a "stop" request and cleared by StartPolling; the heartbeat, the delta tick and
        /// the worker completion each check it.
        /// </summary>
        private bool requestedStop = false;
        private bool serviceStarted = false;
        private static volatile PollMgr instance;
        /// <summary>
        /// When true, the next heartbeat tick starts a delta poll at once instead of waiting for
        /// the delta interval.
        /// </summary>
        private bool forcePoll = false;

        private System.Timers.Timer timerDeltaPoll = null;
        private System.Timers.Timer timerConfigPoll = null;
        private System.Timers.Timer timerForcePoll = null;

        /// <summary>
        /// Both defaults are in seconds and are multiplied by 1000 when assigned to a timer
        /// Interval.
        /// </summary>
        private const int DEFAULT_DELTA_POLLING_INTERVAL = 300;  // Poll for delta every x seconds
        private const int DEFAULT_CONFIG_POLLING_INTERVAL = 300;  // Poll for config every x seconds
        /// <summary>
        /// There is a single worker, and onTimerDeltaPoll does not start it while busy, so at most
        /// one poll runs at a time.
        /// </summary>
        private BackgroundWorker bWorker = new BackgroundWorker();
        private string errLoadFromServer = "We encountered an error contacting the server. Please click Ok and try again";

        /// <summary>
        /// The constructor is private so the instance comes only from Instance or Reset; Unregister
        /// detaches exactly these three handlers.
        /// </summary>
        private PollMgr()
        {
            Messenger.SendServiceRequest += OnServiceRequest;
            bWorker.DoWork += bWorker_DoWork;
            bWorker.RunWorkerCompleted += bWorker_Completed;
        }

        /// <summary>
        /// Used by Reset so that a replaced instance stops answering service requests and its
        /// timers stop firing.
        /// </summary>
        private void Unregister()
        {
            Messenger.SendServiceRequest -= OnServiceRequest;
            bWorker.DoWork -= bWorker_DoWork;
            bWorker.RunWorkerCompleted -= bWorker_Completed;
            stopTimers();
        }

        /// <summary>
        /// Builds a fresh instance with a zero watermark and no timers. The old one is unregistered
        /// first so that two instances never handle the same messages, and the new one polls
        /// nothing until it receives "start".
        /// </summary>
        public static void Reset()
        {
            if(instance!=null)
                instance.Unregister();
            lock (syncRoot)
            {
                instance = new PollMgr();
            }
        }
        
        /// <summary>
        /// Double-checked locking: the outer check avoids taking the lock on every access, and the
        /// inner one stops two threads from both creating an instance. The volatile field makes the
        /// assigned reference visible to other threads.
        /// </summary>
        public static PollMgr Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new PollMgr();
                    }
                }
                return instance;
            }
        }

        private void setServiceStarted(bool r)
        {
            lock (syncVars)
            {
                serviceStarted = r;
            }
        }
        private bool getServiceStarted()
        {
            bool result;
            lock (syncVars)
            {
                result = serviceStarted;
            }
            return result;
        }

        private void setRequestedStop(bool r)
        {
            lock (syncVars)
            {
                requestedStop = r;
            }
        }
        private bool getRequestedStop()
        {
            bool result;
            lock (syncVars)
            {
                result = requestedStop;
            }
            return result;
        }

        /// <summary>
        /// The service name is matched against the runtime type name, so requests for other
        /// services return at once. "start" begins polling immediately, while "stop" only sets the
        /// flag and takes effect on a later tick. Any other operation is ignored.
        /// </summary>
        public void OnServiceRequest(string serviceName, string operation, Dictionary<string, Object> info)
        {
            if (!serviceName.Equals(this.GetType().Name))
                return;
            if ("start".Equals(operation))
            {
                this.StartPolling();
                return;
            }
            if ("stop".Equals(operation))
            {
                setRequestedStop(true);
                return;
            }
        }

        /// <summary>
        /// Does nothing while already started. Zeroing the watermark makes the first worker run a
        /// full GetAll, and forcePoll lets the heartbeat start that run about one second later
        /// rather than after a whole delta interval. Any earlier stop request is cleared at the
        /// end.
        /// </summary>
        private void StartPolling()
        {
            if (getServiceStarted())
                return;
            stopTimers();
            serverMillisec = 0;  // force a call to GetAll
            forcePoll = true;
            scheduleTimerConfigPoll();
            scheduleTimerForcePoll();
            scheduleTimerDeltaPoll();
            setServiceStarted(true);
            setRequestedStop(false);
        }

        /// <summary>
        /// Reached from the heartbeat once a stop is pending. It also resets the watermark, so the
        /// next start loads everything again.
        /// </summary>
        private void StopPolling()
        {
            stopTimers();
            setServiceStarted(false);
            serverMillisec = 0;
            if (Messenger.SendServiceResponse != null)
                Messenger.SendServiceResponse(this.GetType().Name, "stop");
        }

        /// <summary>
        /// Only raises the flag; the poll itself runs on the next heartbeat tick, and only while
        /// online.
        /// </summary>
        public void ForceDeltaPolling()
        {
            forcePoll = true;
        }

        /// <summary>
        /// Timers are only stopped, not disposed, and the schedule methods reuse them.
        /// </summary>
        private void stopTimers()
        {
            if (timerDeltaPoll != null) timerDeltaPoll.Stop();
            if (timerConfigPoll != null) timerConfigPoll.Stop();
            if (timerForcePoll != null) timerForcePoll.Stop();
        }

        /// <summary>
        /// The interval is read from config on every scheduling, so a changed value applies to the
        /// next cycle. It is parsed as a double and truncated: "90.7" becomes 90 s, which is 90000
        /// ms. A missing or non-positive value falls back to 300 s.
        /// </summary>
        private void scheduleTimerDeltaPoll()
        {
            int pollInterval = DEFAULT_DELTA_POLLING_INTERVAL;
            object configParam = ConfigMgr.Instance.getParam("deltaPollingIntervalSec");
            if (configParam != null && double.Parse(configParam.ToString()) > 0)
                pollInterval = (int)double.Parse(configParam.ToString());

            // The timer is created once and its handler is attached only at creation, so
            // re-scheduling never adds duplicate handlers. AutoReset false makes it one-shot, and
            // bWorker_Completed re-arms it, so each interval counts from the end of the previous
            // poll.
            if (timerDeltaPoll == null)
            {
                timerDeltaPoll = new System.Timers.Timer();
                timerDeltaPoll.Elapsed += new System.Timers.ElapsedEventHandler(onTimerDeltaPoll);
                timerDeltaPoll.AutoReset = false;
            }
            timerDeltaPoll.Interval = pollInterval * 1000;
            timerDeltaPoll.Start();

        }
        /// <summary>
        /// Uses the same parsing as the delta timer but reads srvConfigPollingIntervalSec; each
        /// config tick re-arms this timer itself.
        /// </summary>
        private void scheduleTimerConfigPoll()
        {
            int pollInterval = DEFAULT_CONFIG_POLLING_INTERVAL;
            object configParam = ConfigMgr.Instance.getParam("srvConfigPollingIntervalSec");
            if (configParam != null && double.Parse(configParam.ToString()) > 0)
                pollInterval = (int)double.Parse(configParam.ToString());
            if (timerConfigPoll == null)
            {
                timerConfigPoll = new System.Timers.Timer();
                timerConfigPoll.Elapsed += new System.Timers.ElapsedEventHandler(onTimerConfigPoll);
                timerConfigPoll.AutoReset = false;

            }
            timerConfigPoll.Interval = pollInterval * 1000;
            timerConfigPoll.Start();
        }

        /// <summary>
        /// This one-second one-shot timer is re-armed at the end of each heartbeat tick, forming a
        /// heartbeat that also notices stop requests.
        /// </summary>
        private void scheduleTimerForcePoll()
        {
            if (timerForcePoll == null)
            {
                timerForcePoll = new System.Timers.Timer();
                timerForcePoll.Elapsed += new System.Timers.ElapsedEventHandler(onTimerForcePoll);
                timerForcePoll.AutoReset = false;
            }
            timerForcePoll.Interval = 1000;
            timerForcePoll.Start();
        }

        /// <summary>
        /// A pending stop is handled here by returning without re-arming, which ends the heartbeat
        /// chain. A forced poll stops the pending delta timer and runs onTimerDeltaPoll
        /// asynchronously through the delegate's BeginInvoke, so the heartbeat is not blocked.
        /// While offline, forcePoll stays set and the forced poll waits until a tick finds the
        /// connection back.
        /// </summary>
        private void onTimerForcePoll(object sender, System.EventArgs e)
        {
            if (!getServiceStarted() || getRequestedStop())
            {
                StopPolling();
                return;
            }
            if ((forcePoll) && (timerDeltaPoll != null) && StateWatcher.isOnline)
            {
                forcePoll = false;
                timerDeltaPoll.Stop();
                var deltaPollDelegate = new System.Timers.ElapsedEventHandler(this.onTimerDeltaPoll);
                deltaPollDelegate.BeginInvoke(this,null,
                new AsyncCallback(timerDeltaPoll_FinishedCallback),
                deltaPollDelegate);
            }
            scheduleTimerForcePoll();

        }
        /// <summary>
        /// Re-arms itself before the online check, so offline ticks keep the chain alive. After a
        /// stop it is not re-armed until StartPolling runs again.
        /// </summary>
        private void onTimerConfigPoll(object sender, System.EventArgs e)
        {
            if (!getServiceStarted() || getRequestedStop())
                return;
            scheduleTimerConfigPoll();
            if (!StateWatcher.isOnline)
                return;
            ConfigMgr.Instance.requestConfigFromApi();
        }

        /// <summary>
        /// AsyncState carries the delegate started in onTimerForcePoll, and EndInvoke completes
        /// that asynchronous call.
        /// </summary>
        private void timerDeltaPoll_FinishedCallback(IAsyncResult result)
        {            
            System.Timers.ElapsedEventHandler eventHandler = result.AsyncState as System.Timers.ElapsedEventHandler;
            if (eventHandler != null)
                eventHandler.EndInvoke(result);
        }

        /// <summary>
        /// Runs either from the delta timer or through the heartbeat's forced path. On a stop it
        /// reports and marks the service stopped without re-arming. Offline, it re-arms the same
        /// timer with its current interval. If the worker is busy the tick is dropped, because the
        /// running worker's completion re-arms the timer anyway.
        /// </summary>
        private void onTimerDeltaPoll(object sender, System.EventArgs e)
        {
            if (getRequestedStop())
            {
                if (Messenger.SendServiceResponse != null)
                    Messenger.SendServiceResponse(this.GetType().Name, "stop");
                setServiceStarted(false);
                return;
            }
            if (!StateWatcher.isOnline)
            {
                timerDeltaPoll.Start();
                return;
            }
            if (!bWorker.IsBusy)
                bWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on a worker thread and only fills the response fields; all processing is left to
        /// bWorker_Completed. When it returns early, every field is empty, so the completion
        /// handler goes to its GetAll branch with an empty string.
        /// </summary>
        private void bWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            actions = "";
            deltas = "";
            deltausers = "";
            get_all = "";

            if (!StateWatcher.isOnline)
            {
                return;
            }
            // if no login information, return, do nothing
            if (URLRequest.loginResult == null)
            {
                return;
            }
            // An admin role with no selected user has no per-user data, so nothing is fetched.
            if (URLRequest.loginResult.hasAdminRole() && String.IsNullOrEmpty(URLRequest.userForResellerAdmin))
            {
                // it's reseller or library admin which doesn't have current user id
                return; 
            }

            if (getRequestedStop())
                return;

            // Full-load branch. Config, the statistics parameters, the proxy test and the offline
            // uploads all run before GetAll. A failed GetAll is logged and shown to the user only
            // when no stop is pending, the session has not expired and the client is online.
            if (serverMillisec < 1)
            {
                DownloadManager.Instance.StartDownloadBrandingImgsAsync();
                // The same request object serves GetAll and GetActions below.
                URLRequest uri = new URLRequest();

                // call config API
                ConfigMgr.Instance.requestConfigFromApi();

                StatisticsMgr.SetFromConfigurableParams(ConfigMgr.Instance.getParam("readStat"));

                Logic.RCLibrary.StateWatcher.TestProxyUrl();

                // 2nd Ensure all the comments that were modified offline are uploaded.
                ProcessOfflineModifiedComments();

                if (getRequestedStop())
                    return;

                get_all = uri.GetAll();
                string errMsg;
                if (!ReqParser.IsResponseSuccessful(get_all, out errMsg))
                {
                    if (!getRequestedStop())
                    {
                        LogWriter.Instance.WriteToLog("Couldn't parse getAll. Data: " + get_all);
                        if ((Messenger.DisplayServiceNotification != null) && !StateWatcher.sessionExpired && StateWatcher.isOnline)
                        {
                            Messenger.DisplayServiceNotification("ERROR", errLoadFromServer, null);
                        }
                    }
                    return;
                }
                if (getRequestedStop())
                    return;                                
                // A failed actions call is only logged, with no notification, and get_all still
                // holds the successful full response.
                actions = uri.GetActions();
                if (!ReqParser.IsResponseSuccessful(actions, out errMsg))
                {
                    LogWriter.Instance.WriteToLog("Couldn't parse actions. Data: " + actions);
                    return;
                }
            }
            else
            {
                // Delta branch, used once a watermark exists.
                DownloadManager.Instance.StartDownloadBrandingImgsAsync();
                // 2nd Ensure all the comments that were modified offline are uploaded.
                ProcessOfflineModifiedComments();

                if (getRequestedStop())
                    return;
                string errMsg = "";
                URLRequest uri = new URLRequest();
                // Requests only the changes since the current watermark.
                deltas = uri.GetDeltaAll(serverMillisec, null, null);
                if (!ReqParser.IsResponseSuccessful(deltas, out errMsg))
                {
                    LogWriter.Instance.WriteToLog("Couldn't parse deltas. Data: " + deltas);
                    if ((Messenger.DisplayServiceNotification != null) && !StateWatcher.sessionExpired && StateWatcher.isOnline)
                    {
                        Messenger.DisplayServiceNotification("ERROR", errLoadFromServer, null);
                    }
                    return;
                }
                if (getRequestedStop())
                    return;
                actions = uri.GetActions();
                // Users are fetched again only when the delta text contains a non-empty "cloud"
                // array, detected by substring. For example, "cloud":[] does not match, so no
                // users call is made.
                if (!string.IsNullOrEmpty(deltas) && deltas.Contains("\"cloud\":[{\""))
                {
                    deltausers = uri.GetUsers(null, null, null);
                    if (!ReqParser.IsResponseSuccessful(deltausers, out errMsg))
                    {
                        LogWriter.Instance.WriteToLog("Couldn't parse users. Data: " + deltausers);
                        if ((Messenger.DisplayServiceNotification != null) && !StateWatcher.sessionExpired && StateWatcher.isOnline)
                        {
                            Messenger.DisplayServiceNotification("ERROR", errLoadFromServer, null);
                        }
                        return;
                    }
                    
                }
            }
        }


        /// <summary>
        /// On a pending stop it reports, marks the service stopped and clears the fields without
        /// re-arming the delta timer, which ends the delta chain.
        /// </summary>
        private void bWorker_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            
            if (getRequestedStop())
            {
                if (Messenger.SendServiceResponse != null)
                    Messenger.SendServiceResponse(this.GetType().Name, "stop");
                setServiceStarted(false);
                this.actions = "";
                this.deltas = "";
                deltausers = "";
                get_all = "";
                return;
            }

            // Actions are processed before the deltas or the full load.
            if (!String.IsNullOrEmpty(actions))
                DataMgr.Instance.ProcessActions(actions);

            // A non-empty deltas value means the delta branch ran.
            if (!String.IsNullOrEmpty(this.deltas))
            {
                // The watermark advances only on a positive return. A return of 0 keeps the old
                // watermark, so the next poll asks for the same window again.
                long r = DataMgr.Instance.ProcessDeltaResponse(this.deltas, this.deltausers);
                this.deltas = deltausers = "";
                // update time watermark only if the response was successsfully parsed
                if (r > 0)
                    this.serverMillisec = r;
            }
            else
            {
                // Full-load branch. The watermark is set only when DataMgr holds cloud, book and
                // user results; otherwise it stays below 1 and the next poll repeats the full
                // load.
                long r = DataMgr.Instance.ProcessGetAllResponse(get_all);
                bool success = true;
                if (DataMgr.Instance.GetCloudResult() == null || DataMgr.Instance.GetBookResult() == null
                    || DataMgr.Instance.GetUserResult() == null)
                    success = false;
                if (success)
                    this.serverMillisec = r;
            }
            // Web components are checked after each poll. The fields are then cleared and the
            // delta timer re-armed, so the next interval counts from this point.
            ProcessWebComponentUpdate();
            this.actions = "";
            this.deltas = "";
            deltausers = "";
            get_all = "";
            scheduleTimerDeltaPoll();
        }


        /// <summary>
        /// Process for comments that status are UPDATE_LATER or ADD_LATER
        /// </summary>
        private void ProcessOfflineModifiedComments()
        {
            // Pending comment adds, updates and deletes are uploaded in that order. Each one's
            // operation string is compared with the enum names, and any other value is skipped.
            List<DbComment> comments2Add = DbMgr.Instance.GetCommentsWithOperation( DbObject.OperationTypes.addLater);
            List<DbComment> comments2Update = DbMgr.Instance.GetCommentsWithOperation(DbObject.OperationTypes.updateLater);
            List<DbComment> comments2Delete = DbMgr.Instance.GetCommentsWithOperation(DbObject.OperationTypes.deleteLater);

            List<DbComment> commtsModif = new List<DbComment>();
            commtsModif.AddRange(comments2Add);
            commtsModif.AddRange(comments2Update);
            commtsModif.AddRange(comments2Delete);

            foreach (DbComment comt in commtsModif)
            {
                string result = "";
                string data;
                if (DbObject.OperationTypes.addLater.ToString().Equals(comt.operation))
                {
                    result = new URLRequest().AddComment(comt.toRCComment(), null, null);
                }
                else if (DbObject.OperationTypes.updateLater.ToString().Equals(comt.operation))
                {
                    result = new URLRequest().UpdateComment(comt.toRCComment(), null, null);
                }
                else if (DbObject.OperationTypes.deleteLater.ToString().Equals(comt.operation))
                {
                    result = new URLRequest().DeleteComment(comt.toRCComment(), null, null);
                }
                else
                {
                    continue;
                }

                // The local record is dropped when the server answers OK or when the reply
                // contains "error", so a rejected change is not retried. A null result keeps it
                // for the next poll.
                if(result != null)
                {
                    if (ReqParser.IsResponceOk(result, out data) || result.Contains("\"error\""))
                    {
                        CommentMgr.Instance.RemoveCommentById(comt.id);
                    }
                }
            }

            // Once local comments are also gone through, then go ahead with annotations...
            List<RCAnnotation> defAdds, defUpdates, defDeletes;
            // Deferred annotation changes come as three lists from AnnotationsHolder and are sent
            // after the comments.
            AnnotationsHolder.Instance.GetDeferredLists(out defAdds, out defUpdates, out defDeletes);

            // Let's try the annotation add changes:
            foreach (RCAnnotation annot in defAdds)
            {
                string result = new URLRequest().AddAnnotation(annot, null, null);
                if (result != null)
                {
                    string data;
                    if (ReqParser.IsResponceOk(result, out data) || result.Contains("\"error\""))
                    {
                        // For adds, the server's id taken from the reply is passed on, together
                        // with whether the reply was an error.
                        string serverId = Utility.GetIdFromResponse(result);
                        AnnotationsHolder.Instance.ClearOperationStatus(annot.id, result.Contains("\"error\""), serverId);
                    }
                }
            }

            // Let's try the annotation update changes:
            foreach (RCAnnotation annot in defUpdates)
            {
                string result = new URLRequest().UpdateAnnotation(annot, null, null);
                if (result != null)
                {
                    string data;
                    if (ReqParser.IsResponceOk(result, out data) || result.Contains("\"error\""))
                    {
                        // Updates pass no id; only the error state is reported.
                        AnnotationsHolder.Instance.ClearOperationStatus(annot.id, result.Contains("\"error\""), null);
                    }
                }
            }

            // Let's try the annotation delete changes:
            foreach (RCAnnotation annot in defDeletes)
            {
                string result = new URLRequest().DeleteAnnotation(annot, null, null);
                if (result != null)
                {
                    string data;
                    // A delete is also treated as done when the server says it was already
                    // deleted.
                    if (ReqParser.IsResponceOk(result, out data) || result.Contains("\"error\"") || result.Contains("Already deleted"))
                    {
                        // NOTE: the deleted flag is set to true even if there was an error in the deletion.
                        AnnotationsHolder.Instance.ClearOperationStatus(annot.id, true, null);
                    }
                }
            }

            // Bookmarks that were deferred while offline are uploaded here as well.
            List<DbBookmark> bookmarks2Add = DbMgr.Instance.GetBookmarksWithOperation(DbObject.OperationTypes.addLater);
            // Bookmarks follow the same add, update and delete pattern as the comments; a delete
            // sends only the bookmark id.
            List<DbBookmark> bookmarks2Update = DbMgr.Instance.GetBookmarksWithOperation(DbObject.OperationTypes.updateLater);
            List<DbBookmark> bookmarks2Delete = DbMgr.Instance.GetBookmarksWithOperation(DbObject.OperationTypes.deleteLater);

            List<DbBookmark> bookmarksModif = new List<DbBookmark>();
            bookmarksModif.AddRange(bookmarks2Add);
            bookmarksModif.AddRange(bookmarks2Update);
            bookmarksModif.AddRange(bookmarks2Delete);

            foreach (DbBookmark bm in bookmarksModif)
            {
                string result = "";
                if (DbObject.OperationTypes.addLater.ToString().Equals(bm.operation))
                {
                    result = new URLRequest().AddBookmark(bm.toRCBookmark(), null, null);
                }
                else if (DbObject.OperationTypes.updateLater.ToString().Equals(bm.operation))
                {
                    result = new URLRequest().UpdateBookmark(bm.toRCBookmark(), null, null);
                }
                else if (DbObject.OperationTypes.deleteLater.ToString().Equals(bm.operation))
                {
                    result = new URLRequest().DeleteBookmark(bm.id, null, null);
                }
                else
                {
                    continue;
                }

                if(result != null)
                {
                    string data;
                    if (ReqParser.IsResponceOk(result, out data) || result.Contains("\"error\""))
                    {
                        BookmarkMgr.Instance.RemoveBookmarkById(bm.id);
                    }
                }
            }


        }

        /**
         * Checks for a web component update
         * returns true if an update is found false otherwise
         * 
         * This must be called upon a poll. (between getAll/config)
         **/
        public bool ProcessWebComponentUpdate(bool useConfirmation = false)
        {
            // Any exception is logged and reported as false, so a bad webComponents config cannot
            // break the poll completion.
            try
            {
                return this.ProcessWebComponentUpdateImpl(useConfirmation);
            }
            catch(Exception e)
            {
                LogWriter.Instance.WriteToLog("Exception in ProcessWebComponentUpdate: " + e.Message);
            }
            return false;
        }
        /// <summary>
        /// Both paths are made absolute, and the base gets a trailing separator so that a sibling
        /// folder such as "app2" does not match the base "app". With base C:\data, "..\x_1.html"
        /// resolves to C:\x_1.html and fails. An empty base means the current directory, and the
        /// comparison ignores case.
        /// </summary>
        private static bool IsPathInsideFolder(string baseDir, string path)
        {
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
                fullBase += Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The webComponents config is a JSON list of objects with "component", "version" and
        /// "urls". The file name is the lowercased component, an underscore, the version and
        /// ".html": "Reader" with "2.1" gives "reader_2.1.html". It returns true when any needed
        /// update was accepted, before its download finishes.
        /// </summary>
        private bool ProcessWebComponentUpdateImpl(bool useConfirmation = false)
        {
            bool foundUpdate = false;
            object webComponentsConfig = ConfigMgr.Instance.getParam("webComponents");
            if (webComponentsConfig == null)
            {
                return foundUpdate;
            }
            List<Dictionary<string, object>> config;
            config = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(webComponentsConfig.ToString());

            // here we're iterating over each component in the list
            foreach (Dictionary<string, object> component in config)
            {
                // A version that is not a string becomes null here, giving a name such as
                // "reader_.html".
                string version = component["version"] as string; // expected is string
                string fname = component["component"].ToString().ToLower() + "_" + version + ".html"; //make lower case for consistent filenames

                // Rejects any name whose combined path escapes the app data folder, for example
                // one containing "..".
                if (!IsPathInsideFolder(Utility.GetAppDataDalreNorDir(), Path.Combine(Utility.GetAppDataDalreNorDir(), fname)))
                {
                    LogWriter.Instance.WriteToLog("Skipping web component with invalid file name: " + fname);
                    continue;
                }

                // A component is fetched only when its exact file is missing and no greater
                // version is already on disk.
                if (!File.Exists(Path.Combine(Utility.GetAppDataDalreNorDir(), fname))
                    && !Utility.isGreaterBundleVersionAlreadyOnDisk(component["component"].ToString().ToLower(), version))
                {
                    // With confirmation, answering No skips the component; the dialog blocks the
                    // calling thread until answered.
                    if (useConfirmation && System.Windows.Forms.MessageBox.Show("Update for the component '"
                                                                + component["component"].ToString()
                                                                + "' found. Would you like to download it?",
                                                                    "Update found",
                                                                    System.Windows.Forms.MessageBoxButtons.YesNo,
                                                                    System.Windows.Forms.MessageBoxIcon.Question,
                                                                    System.Windows.Forms.MessageBoxDefaultButton.Button1)
                            == System.Windows.Forms.DialogResult.No)
                    {
                        // if they say no then on to the next component
                        continue;
                    }

                    // foundUpdate is set before the url check, so it is true even when the url
                    // list is empty.
                    foundUpdate = true;
                    List<string> urls = JsonConvert.DeserializeObject<List<string>>(component["urls"].ToString());

                    // ensure we do have at least one valid url to get
                    if (urls.Count > 0)
                    {
                        // Each download runs on its own thread and uses only the first url. The
                        // file goes to ".tmp" and is renamed afterwards, so a partial file never
                        // carries the final name; if the rename fails, the temporary file is
                        // deleted.
                        System.Threading.Thread thread = new System.Threading.Thread(() =>
                        {
                            // get most recent url we have.
                            string url = urls[0];
                            // get the resolved path
                            string resolvedPath = Path.Combine(Utility.GetAppDataDalreNorDir(), fname);

                            // attempt to download the file, if download
                            // is successful we are going to change the file name
                            bool downloaded = URLRequest.DownloadFileSimple(url, resolvedPath + ".tmp");
                            if (downloaded)
                            {
                                try
                                {
                                    File.Move(resolvedPath + ".tmp", resolvedPath);
                                    if (!useConfirmation && (bool)ConfigMgr.Instance.getParam("wcEnableUpgradeMsg"))
                                    {
                                        System.Windows.Forms.MessageBox.Show("Component '"
                                               + component["component"].ToString()
                                               + "' has been updated.");
                                    }
                                }
                                catch (Exception)
                                {
                                    Utility.DeleteLockedFile(resolvedPath + ".tmp");
                                }
                            }
                        });
                        // The thread is not joined, so the method returns before the download
                        // completes.
                        thread.Start();
                    }
                }
            }
            return foundUpdate;
        }
    }
}
