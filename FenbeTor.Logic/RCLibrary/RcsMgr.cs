/*
 * Works out a book's licence state and local resource files from its content-system data.
 * getResources filters resources by type name and sorts them newest index first.
 * getResourcesIndexes records, per type, the newest index and the newest one whose file exists.
 * Most public methods pick a resource by those indexes through getResource. Paths come from
 * getFilePath: the URL's last segment in a per-type app-data folder. Each call rechecks the disk
 * unless a ResourcesIndexes is passed in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace FenbeTor.Logic.RCLibrary
{
    /// <summary>
    /// RCS content system: licence state and resources (book bytes, thumbnail) of a book, worked out from book.rcsData.
    /// A resource file is kept as resourceDir\&lt;last part of its URL&gt; (a GUID file name in a folder without '-'),
    /// with .pdf or .epub from its mimeType when that part has no extension (the reader tells the book type by it).
    /// </summary>
    public static class RcsMgr
    {
        /// <summary>
        /// Values returned by getAvailStatusInt.
        /// </summary>
        public const int AvailStatusNone = 0;
        public const int AvailStatusAvailable = 1;
        public const int AvailStatusExpired = 2;

        public class ResourceType
        {
            public const int Bookbytes = 0;
            public const int Thumbnail = 1;

            public int type;

            public ResourceType(int type)
            {
                this.type = type;
            }

            public static string GetName(int type)
            {
                // Any code other than Thumbnail maps to "Bookbytes". The name is matched against
                // Resource.type and is also part of the folder name.
                return type == Thumbnail ? "Thumbnail" : "Bookbytes";
            }
        }

        public class ResourcesIndexes
        {
            // per resource type: the newest version on disk (the newest version when none is on disk)
            public Dictionary<int, int> current = new Dictionary<int, int>();
            // per resource type: the newest version the server offers
            public Dictionary<int, int> newest = new Dictionary<int, int>();
        }

        /// <summary>
        /// Reads the schoolUrls config parameter as a JSON array of strings. It returns an empty
        /// list when the parameter is missing, null or not valid JSON.
        /// </summary>
        public static List<string> GetSchoolUrls()
        {
            try
            {
                object param = ConfigMgr.Instance.getParam("schoolUrls");
                if (param != null)
                {
                    List<string> urls = JsonConvert.DeserializeObject<List<string>>(param.ToString());
                    if (urls != null)
                        return urls;
                }
            }
            catch (Exception) { }

            return new List<string>();
        }

        public static string getResourceDirectory(int resourceType)
        {
            // Example: Thumbnail gives an "RcsThumbnail" folder in the app data folder. It is
            // created when missing, so callers can write into it at once.
            string dir = Path.Combine(Utility.GetAppDataDalreNorDir(), "Rcs" + ResourceType.GetName(resourceType));
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            return dir;
        }

        public static ResourcesIndexes getResourcesIndexes(RCBook book)
        {
            ResourcesIndexes indexes = new ResourcesIndexes();
            foreach (int type in new int[] { ResourceType.Bookbytes, ResourceType.Thumbnail })
            {
                List<RCSBookData.Resource> resources = getResources(book, type);
                // A type with no resources gets no entry in either dictionary, and later lookups
                // treat it as having no resource.
                if (resources.Count == 0)
                    continue;

                // Both start at the newest index; current moves to the first index, newest first,
                // whose file exists. Example: indexes 5, 4, 3 with only 4 on disk give newest 5
                // and current 4.
                indexes.newest[type] = resources[0].index;
                indexes.current[type] = resources[0].index;
                foreach (RCSBookData.Resource res in resources)
                {
                    // Only the first URL of each resource decides whether that version is on disk.
                    string path = getFilePath(type, res);
                    if (path != null && File.Exists(path))
                    {
                        indexes.current[type] = res.index;
                        break;
                    }
                }
            }
            return indexes;
        }

        /// <summary>
        /// Candidates are built for the newest version only, one per URL that env can resolve. The
        /// size is -1 when the resource gives zero or less.
        /// </summary>
        public static List<RCBook.DownloadVariant> getDownloadCandidates(RCBook book, ResourceType resourceType, ServerEnvironment env = null, ResourcesIndexes idx = null)
        {
            List<RCBook.DownloadVariant> candidates = new List<RCBook.DownloadVariant>();
            if (env == null)
                env = ServerEnvironment.get();
            if (idx == null)
                idx = getResourcesIndexes(book);

            RCSBookData.Resource res = getResource(book, resourceType.type, idx.newest);
            if (res == null || res.urls == null)
                return candidates;

            foreach (string url in res.urls)
            {
                string fullUrl = env.ResolveUrl(url);
                if (string.IsNullOrEmpty(fullUrl))
                    continue;
                // The local path comes from the resolved URL's last segment.
                candidates.Add(new RCBook.DownloadVariant(fullUrl, getFilePath(resourceType.type, fullUrl, res.mimeType),
                    res.fileSize > 0 ? res.fileSize : -1));
            }
            return candidates;
        }

        /// <summary>
        /// Lists the existing files of every version of the type, each path once, so that all of
        /// them can be removed. It uses the raw URLs, not resolved ones.
        /// </summary>
        public static List<RCBook.DownloadVariant> getDeleteCandidates(RCBook book, ResourceType resourceType)
        {
            List<RCBook.DownloadVariant> candidates = new List<RCBook.DownloadVariant>();
            foreach (RCSBookData.Resource res in getResources(book, resourceType.type))
            {
                if (res.urls == null)
                    continue;
                foreach (string url in res.urls)
                {
                    string path = getFilePath(resourceType.type, url, res.mimeType);
                    if (path != null && File.Exists(path) && !candidates.Any(c => c.filePath.Equals(path)))
                        candidates.Add(new RCBook.DownloadVariant(url, path));
                }
            }
            return candidates;
        }

        public static string getCurrentFilePath(RCBook book, ResourceType resourceType)
        {
            ResourcesIndexes idx = getResourcesIndexes(book);
            // When no version is on disk, current equals newest, so the returned path may not
            // exist yet.
            RCSBookData.Resource res = getResource(book, resourceType.type, idx.current);
            if (res == null)
                return null;
            return getFilePath(resourceType.type, res);
        }

        public static string getMimeType(RCBook book, ResourceType resourceType)
        {
            RCSBookData.Resource res = getResource(book, resourceType.type, getResourcesIndexes(book).current);
            return res == null ? null : res.mimeType;
        }

        public static bool getUpdateStatus(RCBook book, ResourceType resourceType)
        {
            ResourcesIndexes idx = getResourcesIndexes(book);
            int current, newest;
            // False when the type has no resources.
            if (!idx.current.TryGetValue(resourceType.type, out current) || !idx.newest.TryGetValue(resourceType.type, out newest))
                return false;
            // Example: current 4 and newest 5 give true; when the newest file is present both are
            // equal and the result is false.
            return current < newest;
        }

        public static bool getDownloadStatus(RCBook book, ResourceType resourceType)
        {
            string path = getCurrentFilePath(book, resourceType);
            // True only when the current version's file exists.
            return path != null && File.Exists(path);
        }

        public static bool getAvailStatus(RCBook book)
        {
            return getAvailStatusInt(book) == AvailStatusAvailable;
        }

        public static int getAvailStatusInt(RCBook book)
        {
            RCSBookData rcs = book == null ? null : book.getRcs();
            // Missing data or either empty token gives None; the expiry is not looked at then.
            if (rcs == null || string.IsNullOrEmpty(rcs.getLicenceToken()) || string.IsNullOrEmpty(rcs.getProductToken()))
                return AvailStatusNone;

            if (!string.IsNullOrEmpty(rcs.licenceExpires))
            {
                DateTime expires;
                // A string that does not parse counts as expired, as does an end time at or before
                // now (UTC).
                if (!DateTime.TryParse(rcs.licenceExpires, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out expires))
                    return AvailStatusExpired;
                if (expires <= DateTime.UtcNow)
                    return AvailStatusExpired;
            }
            // An empty licenceExpires means no end, so the book counts as available.
            return AvailStatusAvailable;
        }

        public static string getExpireDate(RCBook book)
        {
            RCSBookData rcs = book == null ? null : book.getRcs();
            // Returns the raw server string, unparsed.
            return rcs == null ? null : rcs.licenceExpires;
        }

        public static int getCurrentMinor(RCBook book, ResourceType resourceType, ResourcesIndexes idx)
        {
            // Passing idx avoids another disk check; the result is 0 when no resource matches.
            RCSBookData.Resource res = getResource(book, resourceType.type, (idx ?? getResourcesIndexes(book)).current);
            return res == null ? 0 : res.minor;
        }

        public static string getCurrentLongId(RCBook book, ResourceType resourceType, ResourcesIndexes idx)
        {
            RCSBookData.Resource res = getResource(book, resourceType.type, (idx ?? getResourcesIndexes(book)).current);
            // Returns "" when no resource matches.
            return res == null ? "" : res.longId;
        }

        // resources of the type, newest first
        private static List<RCSBookData.Resource> getResources(RCBook book, int type)
        {
            RCSBookData rcs = book == null ? null : book.getRcs();
            if (rcs == null || rcs.resources == null)
                return new List<RCSBookData.Resource>();

            string name = ResourceType.GetName(type);
            // Null entries are skipped and the type name is compared without case.
            // OrderByDescending is stable, so equal indexes keep their listed order.
            return rcs.resources
                .Where(r => r != null && name.Equals(r.type, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(r => r.index)
                .ToList();
        }

        private static RCSBookData.Resource getResource(RCBook book, int type, Dictionary<int, int> indexes)
        {
            int index;
            // A type missing from the dictionary gives null.
            if (!indexes.TryGetValue(type, out index))
                return null;
            // When indexes repeat, the first match is used.
            return getResources(book, type).FirstOrDefault(r => r.index == index);
        }

        private static string getFilePath(int type, RCSBookData.Resource res)
        {
            // The path is taken from the first URL only; no URLs means no path.
            if (res.urls == null || res.urls.Count == 0)
                return null;
            return getFilePath(type, res.urls[0], res.mimeType);
        }

        private static string getFilePath(int type, string url, string mimeType)
        {
            if (string.IsNullOrEmpty(url))
                return null;
            // Example: a URL ending in "/abc" with mimeType "application/pdf" gives "abc.pdf". A
            // trailing '/' leaves an empty name and returns null.
            string fileName = url.Split('/').Last();
            if (string.IsNullOrEmpty(fileName))
                return null;
            string mime = (mimeType ?? "").ToLower();
            if (!Path.HasExtension(fileName))
                fileName += mime.Contains("pdf") ? ".pdf" : mime.Contains("epub") ? ".epub" : "";
            // getResourceDirectory also creates the folder when it is missing.
            return Path.Combine(getResourceDirectory(type), fileName);
        }
    }
}
