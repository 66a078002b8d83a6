using System;
using System.Collections.Generic;

namespace FenbeTor.Logic.RCLibrary
{
    /// <summary>
    /// RCS (content system) data of a book, as the server sends it in book.rcsData:
    /// the licence and product tokens, the licence end and the downloadable resources.
    /// </summary>
    [Serializable]
    public class RCSBookData
    {
        public string licenceToken;
        public string productToken;
        // server date string of the licence end; empty when the licence does not expire
        public string licenceExpires;
        /// <summary>
        /// May be null; RcsMgr treats null as no resources and skips null entries.
        /// </summary>
        public List<Resource> resources;

        /// <summary>
        /// RcsMgr counts a null or empty licence or product token as no licence.
        /// </summary>
        public string getLicenceToken()
        {
            return licenceToken;
        }

        public string getProductToken()
        {
            return productToken;
        }

        [Serializable]
        public class Resource
        {
            // "Bookbytes" or "Thumbnail"
            public string type;
            // version of the resource: the highest one is the newest
            public int index;
            // format of the encrypted bytes (see RcsEncryptor)
            public int minor;
            // hex: wrapped key + IV (see LongIdDecryptor)
            public string longId;
            /// <summary>
            /// May be null. Only the substrings "pdf" and "epub" in it choose the extension of the
            /// local file.
            /// </summary>
            public string mimeType;
            /// <summary>
            /// getDownloadCandidates passes 0 or less on as -1.
            /// </summary>
            public long fileSize;
            // download URLs; the last part of the URL is the local file name (a GUID)
            public List<string> urls;
        }
    }
}
