using System;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

namespace FenbeTor.Logic.RCLibrary
{

    [Serializable]
    public class RCBookmark
    {
        public int getPageNumStart0()
        {
            return (int)this.pageNum;
        }
        public object Clone()
        {
            return MemberwiseClone();
        }
        public void CopyFromDictionary(Dictionary<string, object> a)
        {
            try
            {
                id = (string)a["id"];
                authorId = (string)a["authorId"];
                bookId = (string)a["bookId"];
                location = (string)a["location"];
                text = (string)a["text"];
                version = (string)a["version"];
                cloudIds = ((JArray)a["cloudIds"]).ToObject<List<string>>();

                version = (string)a["version"];

                clientCreated = Utility.DateToServerStr((DateTime)a["clientCreated"]);
                clientUpdated = Utility.DateToServerStr((DateTime)a["clientUpdated"]);
            }
            catch (Exception ex)
            {

            }
        }
        public string id;
        public string bookId;
        public string authorId;
        public string location;
        public string text;
        public string created;
        public string updated;
        public string version;
        public string clientCreated;
        public string clientUpdated;
        public double pageNum;
        public List<string> cloudIds;
        public bool deleted;

        // Local property
        public bool toAdd;
        public bool toUpdate;
        public bool toDelete;
        public bool isPermanentLocal;
        
    }

    [Serializable]
    public class RCBookmarkResult
    {
        public RCBookmarkResult()
        {

        }
        public List<RCBookmark> bookmark = new List<RCBookmark>();
        
    }
}
