using System;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

namespace FenbeTor.Logic.RCLibrary
{

    [Serializable]
    public class RCTag
    {
        public string id;
        public string owner;
        public string name;
        public string type;
        public string version;

        public string created;
        public string updated;
        public bool deleted;
        public List<string> bookIds;
    }

    [Serializable]
    public class RCTagResult
    {
        public RCTagResult()
        {

        }
        public List<RCTag> tag = new List<RCTag>();
        public List<RCTag> GetTagsForBook(string bookId)
        {
            List<RCTag> ret = new List<RCTag>();
            if (tag != null)
            {
                foreach (RCTag t in tag )
                {
                    if (t.bookIds.Contains(bookId))
                    {
                        ret.Add(t);
                    }
                }
            }
            return ret;
        }
    }
}
