/*
 * Keeps a local cache of stars, one RCStar per subject with the ids of the users who starred it,
 * and toggles the current user's star on the server. Subject ids go through Utility.UUIDToMongoId
 * before comparison. AddOrDeleteStar sends an add or delete request depending on IsStarredByMe,
 * updates the cache only when the response reports ok, then fires SendUpdateStars; SyncWithDataMgr
 * replaces the cache wholesale. The current user is found by the email stored in CacheHolder under
 * DalreNorLogin.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace FenbeTor.Logic.RCLibrary
{
    public class StarMgr
    {
        /// <summary>
        /// Cached stars, matched by subject, with userIds holding the starrers.
        /// </summary>
        private List<RCStar> s_list = new List<RCStar>();

        private static volatile StarMgr instance;
        private static object syncRoot = new System.Object();

        public delegate void VoidDelegate();
        /// <summary>
        /// Invoked after each successful toggle and each non-empty sync.
        /// </summary>
        public static VoidDelegate SendUpdateStars;

        private StarMgr() { }

        public static StarMgr Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null) instance = new StarMgr();
                    }
                }
                return instance;
            }
        }

        public RCStar FindBySubjectId(string subjId)
        {
            if (string.IsNullOrEmpty(subjId)) { return null; }
            subjId = Utility.UUIDToMongoId(subjId);
            foreach (RCStar star in s_list)
            {
                // The first star whose subject equals the converted id is returned.
                if ((star.subject.CompareTo(subjId) == 0)) { return (star); }
            }
            return (null);
        }

        public string FindStarNum(string subjId)
        {
            if (string.IsNullOrEmpty(subjId)) { return "0"; }
            subjId = Utility.UUIDToMongoId(subjId);
            RCStar star = FindBySubjectId(subjId);
            // The count is the number of user ids, returned as text; "0" for an empty id, an
            // unknown subject or a null list.
            if (star != null && star.userIds != null) { return (star.userIds.Count.ToString()); }
            return ("0");
        }

        public bool IsStarredByMe(string subjId)
        {
            if (string.IsNullOrEmpty(subjId)) { return false; }
            subjId = Utility.UUIDToMongoId(subjId);
            RCStar star = FindBySubjectId(subjId);
            RCUser user;
            if (star != null && star.userIds != null)
            {
                // The current user is resolved by email from the cache, and their id is then
                // looked for among the starrers.
                user = DataMgr.Instance.GetUserResult().FindByEmail(CacheHolder.Instance.GetValue("DalreNorLogin"));
                foreach (string s in star.userIds)
                {
                    if (s.CompareTo(user.id) == 0) { return (true); }
                }
            }
            return (false);
        }

        public void AddOrDeleteStar(string subjId)
        {
            bool bAdd = false;
            string response = null;

            // Offline toggles are dropped without any request or callback.
            if (!StateWatcher.isOnline)
            {
                return;
            }

            subjId = Utility.UUIDToMongoId(subjId);
            // Not yet starred by this user means add, otherwise delete.
            if (!IsStarredByMe(subjId))
            {
                response = new URLRequest().AddStar(subjId, null, null);
                bAdd = true;
            }
            else
            {
                response = new URLRequest().DeleteStar(subjId, null, null);
            }
            string errMsg;
            // The cache changes only when the response contains status ok.
            if (ReqParser.IsResponceOk(response, out errMsg))
            {
                RCUser user = DataMgr.Instance.GetUserResult().FindByEmail(CacheHolder.Instance.GetValue("DalreNorLogin"));
                if (bAdd)
                {
                    RCStar star = FindBySubjectId(subjId);
                    // The first star for a subject creates its cache entry.
                    if (star == null)
                    {
                        star = new RCStar();
                        star.subject = subjId;
                        star.userIds = new List<string>();
                        s_list.Add(star);
                    }
                    // Keeps the same user id from being added twice.
                    if (!IsStarredByMe(subjId))
                    {
                        star.userIds.Add(user.id);
                    }
                }
                else
                {
                    RCStar star = FindBySubjectId(subjId);
                    if (star != null && IsStarredByMe(subjId))
                    {
                        // Removes only the first occurrence of the user's id.
                        int index = -1;
                        for (int i = 0; i < star.userIds.Count; i++)
                        {
                            if (star.userIds[i].CompareTo(user.id) == 0) { index = i; break; }
                        }
                        if (index > -1)
                        {
                            star.userIds.RemoveAt(index);
                        }
                    }
                }
                if (SendUpdateStars != null) { SendUpdateStars(); }
            }
        }

        public void SyncWithDataMgr(List<RCStar> lstars)
        {
            // Null or empty input keeps the current cache, so this never clears it; a non-empty
            // list is stored by reference, not copied.
            if (lstars != null && lstars.Count > 0)
            {
                s_list = lstars;
                if (SendUpdateStars != null) { SendUpdateStars(); }
            }
        }
    }
}
