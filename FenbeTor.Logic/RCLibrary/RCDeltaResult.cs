/*
 * Serializable container for an incremental server response. It holds cloud, book and app-state
 * lists under both singular and plural names, plus stars and notifications.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using Ionic.Zip;

namespace FenbeTor.Logic.RCLibrary
{
    [Serializable]
    public class RCDeltaResult
    {
        public List<RCCloud> cloud = new List<RCCloud>();
        public List<RCBook> book = new List<RCBook>();
        public List<RCStar> star = new List<RCStar>();
        public List<RCNotification> notification = new List<RCNotification>();
        public List<AppState> appState = new List<AppState>();

        public List<RCCloud> clouds = new List<RCCloud>();
        public List<RCBook> books = new List<RCBook>();
        public List<AppState> appStates = new List<AppState>();

        /// <summary>
        /// Defaults to -1 until a value is filled in.
        /// </summary>
        public long serverMillisec = -1;
    }
}
