/*
 * Serializable container for a full server load, with one list for each kind of data and a flag
 * telling whether that list is complete. RCResult<T> wraps a single value in a result field.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using Ionic.Zip;

namespace FenbeTor.Logic.RCLibrary
{
    [Serializable]
    public class RCGetAllResult
    {
        public List<RCCloud> clouds = new List<RCCloud>();
        public List<RCBook> books = new List<RCBook>();
        public List<RCUser> users = new List<RCUser>();
        public List<AppState> appStates = new List<AppState>();
        public List<RCStar> stars = new List<RCStar>();

        /// <summary>
        /// Each flag defaults to false and tells whether the matching list holds every item rather
        /// than a part.
        /// </summary>
        public bool cloudsIsFullList = false;
        public bool booksIsFullList = false;
        public bool usersIsFullList = false;
        public bool annotationsIsFullList = false;
        public bool commentsIsFullList = false;
        public bool bookmarksIsFullList = false;
        public bool tagsIsFullList = false;
        public bool appStatesIsFullList = false;

        public long serverMillisec = -1;
    }

    /// <summary>
    /// Generic wrapper for a response whose payload sits under one result field.
    /// </summary>
    [Serializable]
    public class RCResult<T>
    {
        public T result;
    }
}
