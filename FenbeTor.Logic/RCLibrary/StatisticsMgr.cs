/*
 * Records which page range of which book is open and for how long, and uploads the finished
 * intervals. Add closes the current interval, stamping it with the same timestamp that opens the
 * next one, then calls Save(false). Save hands a snapshot of the closed intervals to a thread-pool
 * Send. Send expands each interval into one record per page and, on success, removes exactly those
 * intervals from the list. lock_list guards opened, closed, lastSaved and sending, and sending
 * keeps at most one upload in flight. The settings are static, shared by the single instance and
 * changed by SetFromConfigurableParams.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading;

namespace FenbeTor.Logic.RCLibrary
{
    /// <summary>
    /// Reading statistics: which pages of which book were open and for how long; sent to the server (add/statistics).
    /// Config "readStat": {enabled: bool, flushIntervalSec: number}.
    /// </summary>
    public class StatisticsMgr
    {
        /// <summary>
        /// volatile plus the double-checked lock below ensures other threads never see a partly
        /// published instance.
        /// </summary>
        private static volatile StatisticsMgr instance;
        private static object syncRoot = new Object();

        /// <summary>
        /// Defaults used until SetFromConfigurableParams applies a config: collection on, and a
        /// flush at most every 300 seconds.
        /// </summary>
        private static bool enabled = true;
        private static int flushIntervalSec = 300;

        private ReadStat opened;
        private List<ReadStat> closed = new List<ReadStat>();
        private DateTime lastSaved = DateTime.UtcNow;
        private object lock_list = new object();
        private bool sending;

        private StatisticsMgr() { }

        public static StatisticsMgr Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new StatisticsMgr();
                    }
                }

                return instance;
            }
        }

        public static void SetFromConfigurableParams(object readStatPrm)
        {
            if (readStatPrm == null)
                return;
            try
            {
                // The parameter's ToString must yield JSON text. Json.NET turns JSON true/false
                // into bool, so a quoted "true" is not a bool and is ignored. Integers arrive as
                // long and are converted.
                Dictionary<string, object> prm = JsonConvert.DeserializeObject<Dictionary<string, object>>(readStatPrm.ToString());
                if (prm.ContainsKey("enabled") && prm["enabled"] is bool)
                    enabled = (bool)prm["enabled"];
                if (prm.ContainsKey("flushIntervalSec") && prm["flushIntervalSec"] != null)
                    flushIntervalSec = Convert.ToInt32(prm["flushIntervalSec"]);
            }
            catch (Exception e)
            {
                // Malformed JSON leaves the previous settings in force.
                LogWriter.Instance.WriteToLog("Exception in StatisticsMgr.SetFromConfigurableParams: " + e.Message);
            }
        }

        /// <summary>
        /// Pages pageStart..pageEnd of the book (null = the current book) are open from now on;
        /// the pages open until now are closed.
        /// </summary>
        public void Add(int pageStart, int pageEnd, string bookId)
        {
            if (!enabled)
                return;

            // Only null selects the current book; an empty id is not replaced and is rejected
            // below.
            if (bookId == null)
                bookId = CloudsHolder.bookId;
            if (string.IsNullOrEmpty(bookId))
                return;

            // One timestamp taken before the lock serves as both the close time of the old
            // interval and the open time of the new one, so consecutive intervals adjoin without
            // gaps.
            string now = Utility.DateToServerStr(DateTime.UtcNow);
            lock (lock_list)
            {
                CloseOpened(now);
                opened = new ReadStat();
                opened.userID = URLRequest.loginResult.GetUserId();
                opened.bookID = bookId;
                opened.pageStart = pageStart;
                // A reversed range collapses to one page: Add(12, 10, id) records pages 12..12.
                opened.pageEnd = pageEnd < pageStart ? pageStart : pageEnd;
                opened.timeOpened = now;
            }

            // Non-forced, so this only uploads once flushIntervalSec has passed since the last
            // upload.
            Save(false);
        }

        /// <summary>
        /// Sends the collected statistics: always when force (the book is being closed), otherwise once the flush interval has passed.
        /// </summary>
        public void Save(bool force)
        {
            List<ReadStat> toSend = new List<ReadStat>();
            lock (lock_list)
            {
                if (force)
                {
                    // Closing first makes the page being read now count; afterwards opened stays
                    // null until the next Add.
                    CloseOpened(Utility.DateToServerStr(DateTime.UtcNow));
                }
                else if ((DateTime.UtcNow - lastSaved).TotalSeconds < flushIntervalSec)
                {
                    // Example: with 300 s configured and the last upload 120 s ago, the call
                    // returns without changing anything.
                    return;
                }

                if (!enabled)
                {
                    // While disabled, closed intervals are discarded instead of piling up for a
                    // later upload.
                    closed.Clear();
                    return;
                }

                // Nothing is sent while offline, while another upload is running, or when the list
                // is empty. lastSaved is not advanced in these cases, so the next Save past the
                // interval tries again.
                if (sending || closed.Count == 0 || !StateWatcher.isOnline)
                    return;

                sending = true;
                lastSaved = DateTime.UtcNow;
                // A copy is taken under the lock so Send works on a fixed set while Add keeps
                // appending to closed.
                toSend.AddRange(closed);
            }

            ThreadPool.QueueUserWorkItem(o => Send(toSend));
        }

        private void Send(List<ReadStat> stats)
        {
            bool ok = false;
            try
            {
                List<ReadStat> pages = new List<ReadStat>();
                foreach (ReadStat s in stats)
                {
                    // Example: an interval for pages 4..6 becomes three records with page 4, 5 and
                    // 6, each carrying the interval's start, end and times.
                    for (int page = s.pageStart; page <= s.pageEnd; page++)
                    {
                        pages.Add(new ReadStat()
                        {
                            userID = s.userID,
                            bookID = s.bookID,
                            page = page,
                            pageStart = s.pageStart,
                            pageEnd = s.pageEnd,
                            timeOpened = s.timeOpened,
                            timeClosed = s.timeClosed
                        });
                    }
                }

                string reqError;
                ok = ReqParser.IsResponceOk(new URLRequest().AddReadStat(pages), out reqError);
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog("Exception in StatisticsMgr.Send: " + e.Message);
            }

            lock (lock_list)
            {
                // Only the snapshot's entries are removed (by reference), so intervals closed
                // during the upload stay for the next one; on failure all are kept and sent again
                // later.
                if (ok)
                {
                    foreach (ReadStat s in stats)
                        closed.Remove(s);
                }
                // Reset in both cases, otherwise every later Save would return early.
                sending = false;
            }
        }

        private void CloseOpened(string now)
        {
            // No-op when no interval is open, e.g. a forced Save right after another.
            if (opened == null)
                return;
            opened.timeClosed = now;
            closed.Add(opened);
            opened = null;
        }
    }
}
