/*
 * Serializable cloud record with ids of its books, members and admins and some flags. It can tell
 * whether it may be hidden when empty and can make a shallow copy of itself.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using Ionic.Zip;

namespace FenbeTor.Logic.RCLibrary
{
    [Serializable]
    public class RCCloud
    {
        public string id;
        public string name;
        public string description;
        public string created;
        public string updated;
        public string type;

        public IList<string> books;
        public IList<string> members;
        public IList<string> admins;

        public IList<string> archivedFor;

        public bool deleted = false;
        public bool addBookAdminOnly = false;

        public bool customBookSortOrder = false; //false by default

        /// <summary>
        /// True only for type School or Persistent with a books list that exists and is empty; a
        /// null books list gives false.
        /// </summary>
        public bool CanBeHiddenIfEmpty()
        {
            if(type != null)
            {
                if(type.Equals("School") || type.Equals("Persistent"))
                {
                    if(books != null && books.Count == 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// MemberwiseClone copies field by field, so the copy shares the same books, members,
        /// admins and archivedFor lists with the original.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
