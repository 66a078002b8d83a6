using System;
using System.Collections.Generic;

namespace FenbeTor.Logic.RCLibrary
{
    [Serializable]
    public class RCStar
    {
        public IList<string>   userIds;
        public string          created = "";
        public string          updated = "";
        public string          id = "";
        public string          subject = "";
    }
    
    [Serializable] 
    public class RCStarResult
    {
        public List<RCStar> stars = new List<RCStar>();
        public RCStar FindById(string uid)
        {
            if (stars == null || stars.Count == 0)
            {
                return null;
            }
            foreach (RCStar a in stars)
            {
                if (a.id.CompareTo(uid) == 0)
                    return a;
            }
            return null;
        }
    }

    
}
