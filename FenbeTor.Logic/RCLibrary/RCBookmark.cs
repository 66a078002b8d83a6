/*
 * Holds one bookmark on a book and a simple container of bookmarks. CopyFromDictionary fills a
 * bookmark from a parsed server dictionary. The toAdd, toUpdate and toDelete flags are kept next
 * to the server fields.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

namespace FenbeTor.Logic.RCLibrary
{

    [Serializable]
    public class RCBookmark
    {
        /// <summary>
        /// Casts pageNum to int, which drops the fraction toward zero, so 3.9 gives 3.
        /// </summary>
        public int getPageNumStart0()
        {
            return (int)this.pageNum;
        }
        /// <summary>
        /// MemberwiseClone is shallow, so the copy shares the same cloudIds list.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
        /// <summary>
        /// Reads fields through Utility.GetValueDictStr and swallows any exception, leaving a
        /// partial fill. created, updated, pageNum and deleted are not read here.
        /// </summary>
        public void CopyFromDictionary(Dictionary<string, object> a)
        {
            try
            {
                id = (string)Utility.GetValueDictStr(a, "id");
                authorId = (string)Utility.GetValueDictStr(a, "authorId");
                bookId = (string)Utility.GetValueDictStr(a, "bookId");
                location = (string)Utility.GetValueDictStr(a, "location");
                text = (string)Utility.GetValueDictStr(a, "text");
                version = (string)Utility.GetValueDictStr(a, "version");
                // Unlike Comment, an absent or non-array value gives null rather than an empty
                // list.
                cloudIds = Utility.GetValueDictStr(a, "cloudIds") is JArray ? ((JArray)a["cloudIds"]).ToObject<List<string>>() : null;

                version = (string)Utility.GetValueDictStr(a, "version");

                // Client timestamps are taken only when the value is already a DateTime. Otherwise
                // they are set to null.
                clientCreated = Utility.GetValueDictStr(a, "clientCreated") is DateTime ? Utility.DateToServerStr((DateTime)a["clientCreated"]) : null;
                clientUpdated = Utility.GetValueDictStr(a, "clientUpdated") is DateTime ? Utility.DateToServerStr((DateTime)a["clientUpdated"]) : null;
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
        /// <summary>
        /// The list starts empty, so callers can add to it without a null check.
        /// </summary>
        public List<RCBookmark> bookmark = new List<RCBookmark>();
        
    }
}
