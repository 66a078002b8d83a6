/*
 * Coordinates stopping and starting background services through Messenger callbacks, and runs a
 * follow-up action once every service has confirmed it stopped. The only registered service name
 * is PollMgr's type name. StopAllRunningServices records the task and follow-up, then sends a stop
 * request to each service; OnServiceResponse collects the acknowledgements and, once all have
 * arrived, triggers either the all-stopped report or logout. lock_serviceNames guards all of this
 * shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenbeTor.Logic.RCLibrary
{
    public class ServicesMgr
    {

        private string currentTaskName;
        private string currentOperationAfterStopped;
        /// <summary>
        /// Names of services to control, and the subset that has acknowledged the current stop-all.
        /// </summary>
        private List<string> serviceNames = new List<string>();
        private List<string> stoppedNames = new List<string>();
        private object lock_serviceNames = new Object();

        public ServicesMgr()
        {
            lock (lock_serviceNames)
            {
                // Registers the poll manager by its runtime type name, the same string used as
                // serviceName in requests and responses.
                serviceNames.Add(PollMgr.Instance.GetType().Name);
            }
            // Replaces any earlier handler, so the most recently constructed ServicesMgr receives
            // all service responses.
            Messenger.SendServiceResponse = OnServiceResponse;
        }

        public void StopAllRunningServices(string operationAfterStopped)
        {
            try
            {
                lock (lock_serviceNames)
                {
                    currentTaskName = "StopAllRunningServices";
                    currentOperationAfterStopped = string.Copy(operationAfterStopped);
                    stoppedNames.Clear();
                    // Requests go out while the lock is held; a service answering synchronously on
                    // this thread can still enter OnServiceResponse because C# locks are
                    // re-entrant, and ToList gives a snapshot to iterate.
                    foreach (string serviceName in serviceNames.ToList())
                    {
                        if (Messenger.SendServiceRequest != null) Messenger.SendServiceRequest(serviceName, "stop", null);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void StopRunningService(string serviceName, string operationAfterStopped)
        {
            lock (lock_serviceNames)
            {
                currentTaskName = "StopRunningService";
                currentOperationAfterStopped = string.Copy(operationAfterStopped);
            }
        }

        public void StartAllRunningServices(string operationAfterStarted = null)
        {
            try
            {
                lock (lock_serviceNames)
                {
                    currentTaskName = "StartAllRunningServices";
                    // Start requests are sent without tracking acknowledgements; responses are
                    // acted on only during a stop-all.
                    foreach (string serviceName in serviceNames.ToList())
                    {
                        if (Messenger.SendServiceRequest != null) Messenger.SendServiceRequest(serviceName, "start", null);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void StartRunningService(string serviceName, string operationAfterStarted)
        {
            lock (lock_serviceNames)
            {
                currentTaskName = "StartRunningService";
            }
        }

        private Dictionary<string, object> OnServiceResponse(string serviceName, string operation)
        {
            try
            {
                lock (lock_serviceNames)
                {
                    if ("StopAllRunningServices".Equals(currentTaskName))
                    {
                        // Each service counts once, and names not registered are ignored.
                        if (serviceNames.Contains(serviceName) && !stoppedNames.Contains(serviceName)) { stoppedNames.Add(serviceName); }
                        // With the single registered service, its first stop acknowledgement
                        // completes the set; a follow-up runs only for "reportAllServicesStopped"
                        // or "logout".
                        if (stoppedNames.Count == serviceNames.Count && "reportAllServicesStopped".Equals(currentOperationAfterStopped)
                            && Messenger.ReportAllServicesStopped != null)
                        { Messenger.ReportAllServicesStopped(); }
                        else if (stoppedNames.Count == serviceNames.Count && "logout".Equals(currentOperationAfterStopped)
                            && Messenger.DoLogout != null)
                        {
                            Messenger.DoLogout();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // No data is returned to the responder.
            return null;
        }
    }
}
