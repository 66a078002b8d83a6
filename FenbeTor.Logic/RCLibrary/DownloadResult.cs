/*
 * Carries the outcome of a download: Ok or Error, a message, the object that raised it and an
 * optional dictionary of extra details.
 */
using System;
using System.Collections.Generic;

namespace FenbeTor.Logic.RCLibrary
{
    public struct DownloadResult
    {
        public enum Status
        {
            Ok = 0,
            Error = 1
        }

        public Status status;
        public string message;
        public object sender;
        public Dictionary<String, Object> info;

        /// <summary>
        /// info is null when omitted.
        /// </summary>
        public DownloadResult(object sender, Status s, string msg, Dictionary<String, Object> inf = null)
        {
            this.sender = sender;
            this.status = s;
            this.message = msg;
            this.info = inf;
        }
    };
}
