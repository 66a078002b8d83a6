/*
 * Plain data holder for a book to add or edit, which URLRequest.AddBook and EditBook pass
 * unchanged to their URLRequest14 counterparts. Its list and dictionary start empty, not null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;

namespace FenbeTor.Logic.RCLibrary
{
    [Serializable]
    public class AddBookRequest
    {
        public string title;
        public string description;
        public string downloadURI;
        public string authorName;
        public string imageThumbnailURI;
        public string type;
        public string bookbytesUploadId;
        public List<string> cloudIds = new List<string>();
        public Dictionary<string, object> options = new Dictionary<string, object>();
    }
}
