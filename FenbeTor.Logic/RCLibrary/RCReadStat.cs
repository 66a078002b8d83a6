/*
 * One reading-session record of user, book, page and open and close times, sent in lists by
 * URLRequest.AddReadStat. The pageStart and pageEnd fields stay out of Newtonsoft JSON.
 */
using Newtonsoft.Json;
using System;

namespace FenbeTor.Logic.RCLibrary
{
    [Serializable]
    public class ReadStat
    {
        public string userID;
        public string bookID;
        public int page;

        [JsonIgnore]
        public int pageStart;
        [JsonIgnore]
        public int pageEnd;

        public string timeOpened;
        public string timeClosed;
    }
}
