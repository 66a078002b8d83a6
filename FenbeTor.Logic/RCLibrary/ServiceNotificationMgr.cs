/*
 * Polls the server for service notifications from a background worker on a timer, and hands each
 * one to Messenger.DisplayServiceNotification. The first poll runs 3 seconds after StartService;
 * once a response parses, the interval becomes 24 hours, and until then polls repeat every 3
 * seconds. The timer is stopped for each fetch and restarted only when the worker completes, so
 * fetches do not overlap.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Timers;

namespace FenbeTor.Logic.RCLibrary
{
    public class ServiceNotificationMgr
    {
        /// <summary>
        /// Raw response of the latest fetch, written on the worker thread and read in the
        /// completion handler.
        /// </summary>
        private string sn;
        private bool serviceStarted;

        /// <summary>
        /// Lazily created singleton; volatile plus the double-checked lock below build one instance
        /// across threads.
        /// </summary>
        private static volatile ServiceNotificationMgr instance;
        private static object syncRoot = new Object();
        private Timer dTimer = new Timer();
        private BackgroundWorker bWorker = new BackgroundWorker();

        private ServiceNotificationMgr()
        {

            dTimer.Elapsed += new ElapsedEventHandler(dTimer_Tick);
            bWorker.DoWork += new DoWorkEventHandler(bWorker_DoWork);
            bWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bWorker_Completed);
        }

        public static ServiceNotificationMgr Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null) { instance = new ServiceNotificationMgr(); }
                    }
                }
                return instance;
            }
        }

        public void StartService()
        {
            // Repeated calls are ignored until StopService clears the flag.
            if (serviceStarted) { return; }
            serviceStarted = true;
            dTimer.Interval = 3000;
            dTimer.Enabled = true;
            dTimer.Start();
        }

        public void StopService()
        {
            dTimer.Stop();
            serviceStarted = false;
        }

        private void dTimer_Tick(object sender, EventArgs e)
        {
            // While offline the timer keeps running and checks again on the next tick.
            if (!StateWatcher.isOnline) { return; }
            dTimer.Stop();
            if (!bWorker.IsBusy)
                bWorker.RunWorkerAsync();
        }

        private void bWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (!StateWatcher.isOnline) { return; }
            if (URLRequest.loginResult == null) { return; }
            // Admin users poll only once a user for reseller admin has been set.
            if (URLRequest.loginResult.hasAdminRole() && string.IsNullOrEmpty(URLRequest.userForResellerAdmin)) { return; }
            sn = new URLRequest().GetServiceNotifications(null, null);
        }

        private void bWorker_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (sn != null)
                {
                    RCResult<System.Collections.Generic.List<RCServiceNotification>> r = JsonConvert.DeserializeObject<RCResult<System.Collections.Generic.List<RCServiceNotification>>>(sn);
                    if (r != null)
                    {
                        // 24 hours in milliseconds: 1000 × 60 × 60 × 24 = 86,400,000.
                        dTimer.Interval = 1000 * 60 * 60 * 24;
                        foreach (RCServiceNotification so in r.result)
                        {
                            if (Messenger.DisplayServiceNotification != null)
                            {
                                Messenger.DisplayServiceNotification(so.type, so.message, so.prms);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // Restarts the timer after every run, whether or not the fetch or parse succeeded.
            dTimer.Start();
        }
    }
}
