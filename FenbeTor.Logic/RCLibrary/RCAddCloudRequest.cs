/*
 * Plain data holder for a cloud to create or edit, which URLRequest.AddCloud and EditCloud pass
 * unchanged to URLRequest14. Its four id lists start empty, not null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;

namespace FenbeTor.Logic.RCLibrary
{
    [Serializable]
    public class AddCloudRequest
    {
        public string name;
        public string description;
        public bool addBookAdminOnly;
        public bool customBookSortOrder;
        public List<string> members = new List<string>();
        public List<string> books = new List<string>();
        public List<string> admins = new List<string>();
        public List<string> archivedFor = new List<string>();
    }
}
