/*
 * Builds user-activity records stamped with device, session, OS and app version. Each record is
 * posted to the activity log through URLRequest as a one-element JSON array on a thread-pool
 * thread, and the reply is not waited for or read. Both AddActivity overloads share one prevError
 * key on the singleton, so an AppCrash identical to the one just logged is dropped.
 * AddActivityBookOpen gathers a library book's title, cloud, file location and error details into
 * a dictionary and logs it through the dictionary overload as a BookOpen activity.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Reflection;
using System.Management;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Linq;

namespace FenbeTor.Logic.RCLibrary
{
    public class ActivityLogMgr
    {
        string email;
        string pwd;

        /// <summary>
        /// Holds type, description or serialized data, and result of the last call. It is compared
        /// only for AppCrash but overwritten by every call, so any other activity in between lets
        /// the same crash be logged again.
        /// </summary>
        private string prevError = "";

        private static volatile ActivityLogMgr instance;
        private static object syncRoot = new Object();
        private ActivityLogMgr() { }
        /// <summary>
        /// Double-checked lock: the unlocked null test keeps the usual path lock-free, and the
        /// second test inside the lock stops two threads that both saw null from each creating an
        /// instance; volatile makes the published reference visible to other threads.
        /// </summary>
        public static ActivityLogMgr Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new ActivityLogMgr();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Returns at once, and the send runs later on a pool thread, so a failure there never
        /// reaches the caller. Credentials are passed to the request as given, null when omitted.
        /// </summary>
        public void AddActivity(string atype, string adescr, string aresult, bool sendImmediately = false, string userName = null, string pwd = null)
        {
            if ("AppCrash".Equals(atype) && prevError.Equals(atype + adescr + aresult))
                return;
            prevError = atype + adescr + aresult;
            this.email = userName;
            this.pwd = pwd;
            string[] src = Utility.GetDeviceId();
            // The date keeps the server string format, but every Z becomes .000Z, so a value
            // ending ...:00Z is sent as ...:00.000Z. deviceId and deviceIdSource are the first two
            // entries of GetDeviceId.
            UserActivity ua = new UserActivity
            {
                date = Utility.DateToServerStr(DateTime.Now).Replace("Z", ".000Z"),
                deviceId = src[0],
                deviceIdSource = src[1],
                sessionId = StateWatcher.sessionId,
                osName = "Windows",
                osVersion = Utility.GetOSFriendlyName(),
                appVersion = Assembly.GetEntryAssembly().GetName().Version.ToString(),
                type = atype,
                description = adescr,
                result = aresult
            };
            List<UserActivity> act_list = new List<UserActivity>();
            act_list.Add(ua);
            ThreadPool.QueueUserWorkItem(delegate (object arg)
            {
                URLRequest req = new URLRequest();
                string ret = req.AddUserActivityLog(JsonConvert.SerializeObject(act_list, Newtonsoft.Json.Formatting.None),userName,pwd);
            }
            );
        }

        public void AddActivity(string atype, Dictionary<string, object> pdata, string aresult, bool sendImmediately = false, string userName = null, string pwd = null)
        {
            // The data is serialized here only to build the duplicate key; the record carries the
            // dictionary itself, which is serialized again with the list.
            string data = JsonConvert.SerializeObject(pdata, Newtonsoft.Json.Formatting.None);
            if ("AppCrash".Equals(atype) && prevError.Equals(atype + data + aresult))
                return;
            prevError = atype +  data + aresult;
            this.email = userName;
            this.pwd = pwd;
            string[] src = Utility.GetDeviceId();
            UserActivity ua = new UserActivity
            {
                date = Utility.DateToServerStr(DateTime.Now).Replace("Z", ".000Z"),
                deviceId = src[0],
                deviceIdSource = src[1],
                sessionId = StateWatcher.sessionId,
                osName = "Windows",
                osVersion = Utility.GetOSFriendlyName(),
                appVersion = Assembly.GetEntryAssembly().GetName().Version.ToString(),
                type = atype,
                data = pdata,
                result = aresult
            };
            List<UserActivity> act_list = new List<UserActivity>();
            act_list.Add(ua);
            ThreadPool.QueueUserWorkItem(delegate (object arg)
            {
                URLRequest req = new URLRequest();
                string ret = req.AddUserActivityLog(JsonConvert.SerializeObject(act_list, Newtonsoft.Json.Formatting.None), userName, pwd);
            }
            );
        }

        /// <summary>
        /// Does nothing when no book result is loaded, the id is unknown or the book is local, so
        /// only library books are logged.
        /// </summary>
        public void AddActivityBookOpen(string bookId, string cloudId, string errType, string errDescr, string aresult)
        {
            RCBookResult r = DataMgr.Instance.GetBookResult();
            if (r == null)
                return;
            RCBook b = r.FindById(bookId);
            if (b == null || b.isLocalBook())
                return;
            // A cloud id with no known name that equals the int-login cloud's id is replaced by
            // the id of the cloud named My Purchases, if one exists; otherwise the id is kept.
            if (string.IsNullOrEmpty(CloudsHolder.Instance.GetCloudNameById(cloudId)))
            {
                //We cant use it as cloud id in activity --> we should try to get it by name
                RCCloud cloud = LocalCloudMgr.Instance.GetMyIntLoginCloud();
                if (cloud != null && cloud.id.Equals(cloudId))
                {
                    string newId = CloudsHolder.Instance.GetCloudIdByName("My Purchases", false);
                    if (!string.IsNullOrEmpty(newId))
                        cloudId = newId;
                }
            }
            Dictionary<string, object> be_props = b.rcGetProperties();
            string credRCSType = Utility.GetValueDictStr(be_props, "k_drmType") as string;
            string fileurl = Utility.GetValueDictStr(be_props, "k_downloadedFilePath") as string;
            if (string.IsNullOrEmpty(fileurl) && b.isRcsBook())
                fileurl = b.getCurrentBookbytesFilePath();
            if (!string.IsNullOrEmpty(fileurl))
                fileurl = "file://" + fileurl;
            // Set before the remote fallbacks, so only a local path marks the book Downloaded.
            bool downloaded = !string.IsNullOrEmpty(fileurl);
            if (string.IsNullOrEmpty(fileurl))
                fileurl = Utility.GetValueDictStr(be_props, "k_downloadUri") as string;
            if (string.IsNullOrEmpty(fileurl) && b.isRcsBook())
            {
                RcsMgr.ResourcesIndexes index = RcsMgr.getResourcesIndexes(b);
                ServerEnvironment srvEnv = ServerEnvironment.get();
                List<RCBook.DownloadVariant> candidates = RcsMgr.getDownloadCandidates(b, new RcsMgr.ResourceType(RcsMgr.ResourceType.Bookbytes), srvEnv, index);
                if (candidates.Count() > 0)
                    fileurl = candidates[0].url;
            }
            // Title, Content System, ID and Cloud ID are always present. Other keys appear only
            // when their value is non-empty or their condition holds, and Int Login, true or
            // false, only for non-book items.
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["Title"] = b.title;
            d["Content System"] = "RCS".Equals(credRCSType) ? "RCS" : "None";
            d["ID"] = b.id;
            d["Cloud ID"] = cloudId;
            if (!string.IsNullOrEmpty(b.isbn))
                d["ISBN"] = b.isbn;
            if (!string.IsNullOrEmpty(b.type))
                d["Type"] = b.type;
            if (!string.IsNullOrEmpty(fileurl))
                d["URL"] = fileurl;
            if (downloaded)
                d["Downloaded"] = true;
            if (b.isRcsBook())
            {
                string expire = RcsMgr.getExpireDate(b);
                if (!string.IsNullOrEmpty(expire))
                    d["Expiry"] = expire;
            }
            if (!string.IsNullOrEmpty(b.publisher))
                d["Publisher"] = b.publisher;
            if (b.IsNonBook())
                d["Int Login"] = (b.intLoginData != null);
            if (b.intLoginData != null && b.intLoginData.lti)
                d["LTI"] = true;
            if (!string.IsNullOrEmpty(errType))
                d["Error Type"] = errType;
            if (!string.IsNullOrEmpty(errDescr))
                d["Error"] = errDescr;
            AddActivity("BookOpen", d, aresult);
        }
    }
}
