using System;
using System.Collections.Generic;

namespace FenbeTor.Logic.RCLibrary
{
    [Serializable]
    public class RCNotification  
    {
        public string          created = "";
        public string          updated = "";
        public string          id = "";
        public string          user = "";
        public string          type = "";
        public bool            unread = false;
        public string          message = "";
        public string          jumpTo = "";
    }
    [Serializable]
    public class RCNotificationResult
    {
        public List<RCNotification> notifications = new List<RCNotification>();
        public RCNotification FindById(string uid)
        {
            if (notifications == null || notifications.Count == 0)
            {
                return null;
            }
            foreach (RCNotification a in notifications)
            {
                if (a.id.CompareTo(uid) == 0)
                    return a;
            }
            return null;
        }
        public int GetUnreadNum()
        {
            int num = 0;
            if (notifications != null && notifications.Count > 0)
            {
                foreach (RCNotification a in notifications)
                {
                    if (a.unread)
                    {
                        num++;
                    }
                }
            }
            return num;
        }
        public void SetAllRead()
        {
            if (notifications != null && notifications.Count > 0)
            {
                foreach (RCNotification a in notifications)
                {
                    a.unread = false;
                }
            }
        }
    }
}
