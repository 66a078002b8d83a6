/*
 * Keeps a per-user list of application state entries, one per book, and syncs it with a server and
 * a local JSON cache file. Add records local changes and marks them to be sent. A one-shot timer
 * snapshots the unsent entries into state_tmp; a BackgroundWorker posts them, and its completion
 * handler marks them sent, saves the cache and restarts the timer. ProcessServerResponse merges
 * server entries into the list and can ask the reader to refresh. Every read or write of state and
 * state_tmp happens under lock_list, because the timer, the worker and the closing-thread sender
 * all touch them from different threads.
 */
using Ionic.Zip;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Timers;

namespace FenbeTor.Logic.RCLibrary
{
    public class AppStateMgr
    {
        /// <summary>
        /// Volatile so that the unlocked null check in Instance never sees a half-built object from
        /// another thread.
        /// </summary>
        private static volatile AppStateMgr instance;
        private static object syncRoot = new Object();
        /// <summary>
        /// Master switch: when false, StartService, StopService, Add and ProcessServerResponse
        /// return at once.
        /// </summary>
        public static bool enableAppStates = true;

        /// <summary>
        /// Set by the worker or by the closing-thread sender, and read in bWorker_Completed to
        /// decide whether the snapshot can be marked as sent.
        /// </summary>
        private bool wasAdded = false;
        private bool serviceStarted = false;
        private System.Timers.Timer dTimer = new System.Timers.Timer();
        private BackgroundWorker bWorker = new BackgroundWorker();
        private List<AppState> state = new List<AppState>();
        /// <summary>
        /// Snapshot of the entries in flight, filled by dTimer_Tick and cleared by
        /// DeletePostedData.
        /// </summary>
        private List<AppState> state_tmp = new List<AppState>();
        private DateTime lastTime = DateTime.Now.ToUniversalTime();
        private object lock_list = new object();

        public static AppStateMgr Instance
        {
            // Double-checked locking: the lock is taken only while the instance is still null, and
            // the second check stops two threads that both passed the first one from each creating
            // an instance.
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new AppStateMgr();
                    }
                }

                return instance;
            }
        }

        public void StartService()
        {
            if (!enableAppStates) return;

            if (serviceStarted)
                return;

            serviceStarted = true;
            // Needs a logged-in user for the cache path; any failure there is swallowed and the
            // list stays as it is.
            LoadFromCache();

            object param = ConfigMgr.Instance.getParam("appStates");

            // The config value is in seconds, so the default of 30 gives a 30000 ms interval.
            // AutoReset is false, so each tick fires once and is restarted by hand.
            dTimer.Interval = GetFromConfig("flushIntervalSec", 30) * 1000;
            dTimer.AutoReset = false;
            dTimer.Start();
        }

        public void StopService()
        {
            if (!enableAppStates) return;

            serviceStarted = false;
            dTimer.Stop();
            lock (lock_list)
            {
                // Both lists are replaced inside the lock, so no thread sees them half-cleared.
                // Nothing is saved here.
                state = new List<AppState>();
                state_tmp = new List<AppState>();
            }
        }

        private AppStateMgr()
        {
            // Saves the cache when the application reports that it is closing.
            Messenger.SendAppClosing += SaveToCache;
            dTimer.Elapsed += dTimer_Tick;
            bWorker.DoWork += new DoWorkEventHandler(bWorker_DoWork);
            bWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bWorker_Completed);
        }

        /// <summary>
        /// Every early exit restarts the timer only while the service runs, so a stopped service
        /// lets the one-shot timer lapse.
        /// </summary>
        private void dTimer_Tick(object sender, EventArgs e)
        {
            if (!serviceStarted) return;

            if (IsDisableSync())
                return;

            bool isUnsent = false;
            lock (lock_list)
            {
                if (state.Count() > 0)
                {
                    state_tmp.Clear();
                    foreach (AppState state_i in state)
                    {
                        if (state_i.toSend)
                        {
                            // Copies the fields into a new object, so later edits to the entry's
                            // date or toSend don't alter the snapshot. The tags and state
                            // dictionaries are still shared by reference, which DeletePostedData
                            // relies on when it matches entries.
                            state_tmp.Add(new AppState { bookId = state_i.bookId, date = state_i.date, tags = state_i.tags, state = state_i.state, version = state_i.version });
                            isUnsent = true;
                        }
                    }
                }
            }

            if (!isUnsent)
            {
                if (serviceStarted) dTimer.Start();
                return;
            }

            // Posts only while online and when no earlier post is still running. Otherwise the
            // timer is restarted and the same entries are tried on the next tick.
            if (!bWorker.IsBusy && StateWatcher.isOnline && isUnsent)
                bWorker.RunWorkerAsync();
            else
            {
                if (serviceStarted) dTimer.Start();
            }
        }

        private void bWorker_DoWork(object sender, DoWorkEventArgs e)
        {
 
            wasAdded = false;

            // The service was stopped after this work was queued, so the lists are dropped and
            // nothing is sent.
            if (!serviceStarted)
            {
                lock (lock_list)
                {
                    state = new List<AppState>();
                    state_tmp = new List<AppState>();
                }
                return;
            }

            List<AppStateUpdateRequest> state_requests = new List<AppStateUpdateRequest>();
            // Requests are built under the lock, but the network call below runs outside it, so
            // Add and other callers are not blocked while the post waits.
            lock (lock_list)
            {
                if (state_tmp.Count == 0)
                    return;

                foreach (AppState state_i in state_tmp)
               {
                    state_requests.Add(new AppStateUpdateRequest(state_i));
               }
            }
            

            string str = "";
            
            str = new URLRequest().AddAppState(state_requests);
            string reqError;
            // The flag carries the result to bWorker_Completed.
            wasAdded = ReqParser.IsResponceOk(str, out reqError);
        }

        private void bWorker_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!serviceStarted) return;

            if(wasAdded)
            {
                // Marks the posted entries as sent only when the server accepted them. On failure
                // they keep toSend and go out again on the next tick.
                DeletePostedData();
                SendDebugInfo();
            }

           // Runs whether the post worked or not, so the toSend flags on disk match the list in
           // memory.
           SaveToCache();

            if (serviceStarted) dTimer.Start();
        }

        public static void  SetFromConfigurableParams(object readStatPrm)
        {
        }
        /// <summary>
        /// Updates the entry for bookId, or appends a new one. It does nothing when no user is
        /// logged in. While the book held in CloudsHolder.bookId is found in LocalCloudMgr, entries
        /// get toSend false and so are never uploaded.
        /// </summary>
        public void Add(Dictionary<string, string> tags, Dictionary<string, object> state_in, string bookId = null)
        {
            if (!enableAppStates) return;

            if (URLRequest.loginResult == null || URLRequest.loginResult.GetUserId() == null)
                return;

            bool isActiveBook = LocalCloudMgr.Instance.FindById(CloudsHolder.bookId) != null;

            // A null state is stored as an empty dictionary, so later copies and comparisons don't
            // have to deal with null.
            if (state_in == null)
                state_in = new Dictionary<string, object>();

            lock (lock_list)
            {
                if (state.Count() > 0)
                {
                    foreach (AppState state_i in state)
                    {
                        try
                        {

                            // An entry with a null bookId never matches, so a call with a null
                            // bookId always appends a new entry.
                            if (state_i.bookId != null && state_i.bookId.Equals(bookId))
                            {
                                if (new ReqParser().AreDictionariesEqual(state_i.state, state_in) &&
                                new ReqParser().AreDictionariesEqual(state_i.tags, tags))
                                    continue;

                                state_i.date = Utility.DateToServerStr(DateTime.Now);
                                state_i.tags = tags;
                                // The state is copied, so later edits by the caller to its own
                                // dictionary don't change the stored entry. Tags are kept by
                                // reference.
                                state_i.state = new Dictionary<string, object>(state_in);
                                state_i.toSend = isActiveBook ? false : true;

                                return;
                            }

                        }
                        catch (Exception e) { }
                    }
                }

                AppState one_state = new AppState();
                one_state.date = Utility.DateToServerStr(DateTime.Now);
                one_state.bookId = bookId;
                one_state.state = new Dictionary<string, object>(state_in);
                one_state.tags = tags;
                one_state.toSend = isActiveBook ? false : true;
                state.Add(one_state);
                SendDebugInfo("Added: " + one_state.descr());
            }
        }

        /// <summary>
        /// Replaces the list with the contents of appstate.dat in the user's settings directory. A
        /// missing file, no logged-in user or bad JSON leaves the list as it was.
        /// </summary>
        private void LoadFromCache()
        {
            FileStream stream = null;
            try
            {
                string cachePath = URLRequest.loginResult.GetUserSettingsDir() + "\\appstate.dat";
                if (!File.Exists(cachePath))
                    return;

                stream = new FileStream(cachePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                StreamReader reader = new StreamReader(stream);

                lock (lock_list)
                {
                    string str = reader.ReadToEnd();
                    state = JsonConvert.DeserializeObject<List<AppState>>(str);
                }

                stream.Close();
                SendDebugInfo("Loaded from cache");
                SendDebugInfo();
            }
            catch (Exception exc)
            {
                return;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
        }

        /// <summary>
        /// Overwrites appstate.dat with the whole list as JSON. FileMode.Create truncates an
        /// existing file. Any error, including no logged-in user, is swallowed.
        /// </summary>
        public void SaveToCache()
        {
            FileStream stream = null;
            try
            {
                string cachePath = URLRequest.loginResult.GetUserSettingsDir() + "\\appstate.dat";
                stream = new FileStream(cachePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                StreamWriter writer = new StreamWriter(stream);

                lock (lock_list)
                {
                    string str = new ReqParser().ObjectToJsonString(state);
                    writer.Write(str);
                    writer.Flush();
                }

                stream.Close();
            }
            catch (Exception exc)
            {
                return;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
                }
        }

        /// <summary>
        /// Matches each posted snapshot to its live entry by bookId, by date string and by the
        /// state dictionary's reference. If Add replaced an entry's dictionary or date while the
        /// post was running, the entry no longer matches and keeps toSend, so the newer value is
        /// sent later.
        /// </summary>
        private void DeletePostedData()
        {
            lock (lock_list)
            {
                foreach (AppState state_tmp_i in state_tmp)
                {
                    foreach (AppState state_i in state)
                    {
                        if (string.Equals(state_tmp_i.bookId, state_i.bookId) &&
                            state_tmp_i.date.Equals(state_i.date) && state_tmp_i.state == state_i.state)
                        {
                            state_i.toSend = false;
                        }
                    }
                }

                state_tmp.Clear();
            }

        }

        /// <summary>
        /// Takes the server's states, normalises them, merges them with the local list so that at
        /// most one entry per book remains, drops deleted entries and saves the cache.
        /// serverMillisec is server time in Unix milliseconds; zero or less skips the clock check.
        /// </summary>
        public void ProcessServerResponse(List<AppState> newAppStates, long serverMillisec, bool allowUpdateReader)
        {
            if (newAppStates == null || !enableAppStates) return;

            bool forceReaderSync = false;

            bool outOfAllowed = false;

            if(serverMillisec >0)
            {
                // Example: with both limits at 300, local time may differ from server time by up
                // to 300000 ms either way. Beyond that, outOfAllowed is set.
                int maxAhead = GetFromConfig("maxAheadOfSrvSec", 300);
                int maxBehind = GetFromConfig("maxBehindSrvSec", 300);
                if (maxAhead > 0 && maxBehind > 0)
                {
                    {
                        TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                        double currMillisec = t.TotalMilliseconds;
                        if (currMillisec > serverMillisec + maxAhead * 1000 ||
                             currMillisec < serverMillisec - maxBehind * 1000)
                            outOfAllowed = true;
                    }
                }
            }

           

            // While sync is disabled, or the clock is out of range, only entries flagged as
            // deleted are taken from the server.
            if (IsDisableSync())
                outOfAllowed = true;
            
            List<AppState> newServerStateList = new List<AppState>();
            foreach (AppState state_i in newAppStates)
            {
                if (state_i.tags == null)
                    state_i.tags = new Dictionary<string, string>();

                // The book key comes from the tags. The webComponent and realm checks run
                // afterwards, so "content" or "userPref" overrides a bookId tag.
                if (state_i.tags.ContainsKey("bookId"))
                    state_i.bookId = state_i.tags["bookId"];

                if (state_i.tags.ContainsKey("webComponent") && state_i.tags["webComponent"].Equals("Content"))
                    state_i.bookId = "content";

                if (state_i.tags.ContainsKey("realm") && state_i.tags["realm"].Equals("UserPrefState"))
                    state_i.bookId = "userPref";
                        
                if (state_i.bookId != null && (state_i.deleted || !outOfAllowed))
                {
                    if (state_i.state == null) state_i.state = new Dictionary<string, object>();
                    if (state_i.date == null) state_i.date = Utility.DateToServerStr(DateTime.Now);
                    // Fills in defaults so later date parsing and version use don't see null or
                    // empty values.
                    if (string.IsNullOrEmpty(state_i.version)) state_i.version = "3";

                    newServerStateList.Add(state_i);

                    // For the book that is open now, a server entry dated after the first local
                    // entry for that book asks the reader to refresh once the merge is done.
                    if (!string.IsNullOrEmpty(CloudsHolder.bookId) && state_i.bookId.Equals(CloudsHolder.bookId))
                    {
                        IEnumerable<AppState> old_states;
                        lock (lock_list)
                            old_states = state.Where(c => c.bookId != null && c.bookId.Equals(CloudsHolder.bookId)).ToList();
                        if(old_states != null && old_states.Count() > 0)
                        {
                            AppState old_state = old_states.ToList()[0];
                            if (Utility.ServerStrToDate(state_i.date) > Utility.ServerStrToDate(old_state.date))
                                forceReaderSync = true;
                        }
                    }
                }
            }

            SendDebugInfo("new data: " +  new ReqParser().ObjectToJsonString(newServerStateList));

            lock (lock_list)
            {
                // Server entries come first, so when the comparer treats two entries as equal the
                // server's one is kept. Union hashes on bookId and date, so tag equality is only
                // tested between entries whose bookId and date hashes match.
                IEnumerable<AppState> state_u = newServerStateList.Union(state, new AppStateComparer());

                Dictionary<string, AppState> bookPlusState = new Dictionary<string, AppState>();
                
                
                // For each merged entry, looks for a later-dated entry with the same bookId. The
                // dictionary is keyed by bookId, so at most one entry per book survives, namely
                // the one assigned in the last iteration for that bookId.
                foreach (AppState state_i in state_u.ToList())
                {
                    AppState latest = state_i;
                    DateTime latestDate = Utility.ServerStrToDate(state_i.date);
                    foreach (AppState state_u_i in state_u.ToList())
                    {
                        if (state_u_i.bookId != null && 
                            state_u_i.bookId.Equals(state_i.bookId) && 
                            Utility.ServerStrToDate(state_u_i.date) > latestDate) latest = state_u_i;
                    }
                    if (latest.bookId != null)
                        bookPlusState[latest.bookId] = latest;

                }

                state = new List<AppState>(bookPlusState.Values);

                // Deleted entries are removed only after the merge, so a winning deleted server
                // entry takes that book's local state out of the list.
                List<AppState> markAsDeleted = new List<AppState>();
                foreach (AppState state_i in state)
                {
                    if (state_i.deleted)
                        markAsDeleted.Add(state_i);
                }

                foreach (AppState state_i in markAsDeleted)
                {
                    state.Remove(state_i);
                }

            }
            

            SaveToCache();
            // The reader refresh also needs the caller's permission, a subscriber on the messenger
            // and CanUpdateBookState.
            if (forceReaderSync && Messenger.SendUpdateReaderState != null &&
                allowUpdateReader && CanUpdateBookState()) Messenger.SendUpdateReaderState();

            SendDebugInfo("Processed server response");
            SendDebugInfo();
        }

        /// <summary>
        /// Returns a copy of the state of the first entry for bookId, so callers can change it
        /// freely. Returns null when no entry matches.
        /// </summary>
        public Dictionary<string, object> GetStateForBook(string bookId)
        {
            lock (lock_list)
            {
                if (state.Count() > 0)
                {
                    foreach (AppState state_i in state)
                    {
                        if (state_i.bookId != null && state_i.bookId.Equals(bookId))
                            return new Dictionary<string, object>(state_i.state);
                    }
                }
            }

            return null;
        }

        public void SendToServerOnBookClosing()
        {
            if (IsDisableSync())
                return;

            // Runs on its own thread, so closing a book does not wait for the network. The lock is
            // held while entries are collected and again while results are applied.
            Thread sendState = new Thread(()=>
            {
                lock (lock_list)
                {
                    if (state.Count() > 0)
                    {
                        List<AppStateUpdateRequest> state_requests = new List<AppStateUpdateRequest>();
                        foreach (AppState state_i in state)
                        {
                            if (state_i.toSend)
                            {
                                state_requests.Add(new AppStateUpdateRequest(state_i));
                            }
                        }

                        if (state_requests.Count > 0)
                        {
                            SendDebugInfo("sent to server " + new ReqParser().ObjectToJsonString(state_requests));

                            string str = "";
                            Monitor.Exit(lock_list);     // the request waits for the network outside the list lock
                            str = new URLRequest().AddAppState(state_requests);
                            Monitor.Enter(lock_list);
                            string reqError;
                            wasAdded = ReqParser.IsResponceOk(str, out reqError);
                            if (wasAdded)
                            {
                                // Clears toSend on each entry whose state dictionary is the state
                                // held by one of the sent requests.
                                foreach (AppState state_i in state)
                                   if (state_requests.Exists(r => r.state == state_i.state)) state_i.toSend = false;

                            }

                        }
                    }
                }
            });

            sendState.Start();
        }

        /// <summary>
        /// Reads an integer from the "appStates" JSON config. Json.NET gives whole numbers as long
        /// and fractions as double, so both are accepted: 30 gives 30, and 12.7 is cut to 12. A
        /// missing config, a missing or non-numeric key, or a parse error gives defaultVal.
        /// </summary>
        private int GetFromConfig(string key, int defaultVal)
        {
            try
            {
                object param = ConfigMgr.Instance.getParam("appStates");
                if (param == null) return defaultVal;
                Dictionary<string, object> asPrm = JsonConvert.DeserializeObject<Dictionary<string, object>>(param.ToString());
                if (asPrm.ContainsKey(key))
                {
                    double? tmp = asPrm[key] as double? ?? asPrm[key] as long?;
                    if (tmp != null)
                    {
                        return (int)tmp;
                    }
                }
            }
            catch (Exception e) { }

            return defaultVal;
        }

        /// <summary>
        /// True only when "disableSync" in the "appStates" config is the JSON boolean true.
        /// Anything else, including an error, gives false.
        /// </summary>
        public bool IsDisableSync()
        {
            try
            {
                object param = ConfigMgr.Instance.getParam("appStates");
                if (param == null) return false;
                Dictionary<string, object> asPrm = JsonConvert.DeserializeObject<Dictionary<string, object>>(param.ToString());
                if (asPrm.ContainsKey("disableSync"))
                {
                    bool? tmp = asPrm["disableSync"] as bool?;
                    if (tmp != null && tmp == true)
                    {
                        return true;
                    }
                }
            }
            catch (Exception e) { }

            return false;
        }

        /// <summary>
        /// Returns false when the "viewStates" config is absent, and the negation of
        /// "disableReaderStateUpdateOnGetAllForBook" when that key holds a boolean. Otherwise, and
        /// on any error, it returns true.
        /// </summary>
        public bool CanUpdateBookState()
        {
            try
            {
                object param = ConfigMgr.Instance.getParam("viewStates");
                if (param == null) return false;
                Dictionary<string, object> asPrm = JsonConvert.DeserializeObject<Dictionary<string, object>>(param.ToString());
                if (asPrm.ContainsKey("disableReaderStateUpdateOnGetAllForBook"))
                {
                    bool? tmp = asPrm["disableReaderStateUpdateOnGetAllForBook"] as bool?;
                    if (tmp != null)
                    {
                        return tmp == false;
                    }
                }
            }
            catch (Exception e) { }

            return true;
        }
        private void SendDebugInfo(string str = null)
        {
        }
    }

    public class AppStateComparer : IEqualityComparer<AppState>
    {
        /// <summary>
        /// Equality uses only the tags. An exception from IsTagsSame, such as on null tags, makes
        /// the result false.
        /// </summary>
        public bool Equals(AppState x, AppState y)
        {
            return IsTagsSame(x.tags, y.tags);
        }

        public int GetHashCode(AppState obj)
        {
            if (obj.bookId == null)
                return obj.date.GetHashCode();

            // Integer addition wraps around in C#'s default unchecked context, so large hash
            // values are safe to add.
            return obj.bookId.GetHashCode() + obj.date.GetHashCode();
        }

        /// <summary>
        /// Every key of tags1 must exist in tags2 with an equal value, and the key counts must
        /// match. Example: {a:1} against {a:1, b:2} passes the loop, then 1 ≠ 2 returns false.
        /// </summary>
        private bool IsTagsSame(Dictionary<string, string> tags1, Dictionary<string, string> tags2)
        {
            try
            {
                foreach (string tag1 in new List<string>(tags1.Keys))
                {
                    if (!tags2.ContainsKey(tag1))
                        return false;

                    if (!tags1[tag1].Equals(tags2[tag1]))
                        return false;
                }
                if (tags1.Keys.Count != tags2.Keys.Count) return false;
                return true;
            }
            catch (Exception e)
            { }
            return false;
        }
    }
}
