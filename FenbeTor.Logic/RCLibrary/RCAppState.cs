/*
 * Per-book application state records. AppStateUpdateRequest is the shape URLRequest.AddAppState
 * sends, and AppState adds local bookkeeping such as bookId, deleted and toSend.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace FenbeTor.Logic.RCLibrary
{
    [Serializable]
    public class AppStateUpdateRequest
    {
        public Dictionary<string, string> tags;
        public Dictionary<string, object> state;
        public string date;
        public string version = "3";
        public AppStateUpdateRequest() { }
        /// <summary>
        /// Copies references only, so the new request shares the tags and state dictionaries with
        /// s. The bookId, deleted and toSend values are dropped.
        /// </summary>
        public AppStateUpdateRequest(AppState s) { tags = s.tags; state = s.state; date = s.date; version = s.version; }
    }

    [Serializable]
    public class AppState : AppStateUpdateRequest
    {
        public bool deleted;

        public string bookId;
        public bool toSend;

        /// <summary>
        /// Builds a one-line log text: the bookId, toSend and date in brackets, then state as JSON
        /// through ReqParser.
        /// </summary>
        public string descr()
        {
            return "[" + bookId + "][" + toSend.ToString() + "][" + date + "]: " + new ReqParser().ObjectToJsonString(state);
        }
    }
}
