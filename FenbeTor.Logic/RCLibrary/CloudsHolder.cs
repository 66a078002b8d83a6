/*
 * Keeps one shared object that answers questions about books, clouds and users. It looks them up
 * in DataMgr's current results and, for books, falls back to LocalCloudMgr. It also maintains a
 * JSON relations list stored through CacheHolder, where each entry links a cloud and book pair to
 * a file path and reader state (page, fit mode, scale, color scheme, margin, last opened time).
 * SaveRelations writes entries; GetBookPath, GetLastOpenedState and GetLastOpenedBookId read them;
 * RemoveBookFromRelationsFile and GetBookPath delete them, and every change rewrites the whole
 * list. Static cloudId, bookId and bookPath hold the displayed book, so SaveRelations can be
 * called without arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.IO;
using Ionic.Zip;
using System.Globalization;

namespace FenbeTor.Logic.RCLibrary
{
    public class CloudsHolder
    {
        /// <summary>
        /// Volatile, so the unlocked null check in Instance reads the latest reference published by
        /// another thread.
        /// </summary>
        private static volatile CloudsHolder instance;
        /// <summary>
        /// Used only to guard creation of the singleton in Instance.
        /// </summary>
        private static object syncRoot = new Object();
        private static string _cloudId;
        /// <summary>
        /// Serializes RemoveBookFromLibrary calls; the other methods that rewrite the relations
        /// list do not take this lock.
        /// </summary>
        private object removeBookLock = new Object();
        private Dictionary<string, string> usernames = new Dictionary<string, string>();

        public delegate void UpdateBookInfoDelegate(string id, string title, string author);
        /// <summary>
        /// Static hook that callers may assign to receive a book's id, title and author.
        /// </summary>
        public static UpdateBookInfoDelegate SendUpdateBookInfo;
        public static string bookId; // current bookId to display
        /// <summary>
        /// Path of the displayed book; with cloudId and bookId it forms the default entry that
        /// SaveRelations writes when no cloud id is passed.
        /// </summary>
        public static string bookPath;
        public static int pageCount = 0;

        /// <summary>
        /// Private so that Instance is the only way to obtain the object.
        /// </summary>
        private CloudsHolder() { }

        /// <summary>
        /// Double-checked locking: the outer check skips the lock once the object exists, and the
        /// inner check stops two threads that both saw null from each creating an instance.
        /// </summary>
        public static CloudsHolder Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new CloudsHolder();
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Static, so it is shared by all callers; SaveRelations may reset it to empty.
        /// </summary>
        public static string cloudId
        {
            get { return _cloudId; }
            set { _cloudId = value; }
        }

        /// <summary>
        /// Resolves a book file in this order: a saved path from LocalCloudMgr; the current
        /// bookbytes path of an available RCS book; a file named after the id with .pdf, then
        /// .epub, in the shared books dir; and finally the relations list. Returns null when
        /// nothing matches or any step throws; the exception is logged.
        /// </summary>
        public string GetBookPath(string bookId)
        {
            try
            {
                string path = RCLibrary.LocalCloudMgr.Instance.GetBookSavedPathById(bookId);
                if (!String.IsNullOrEmpty(path))
                    return path;

                RCBookResult bookResult = DataMgr.Instance.GetBookResult();
                if (bookResult != null)
                {
                    RCBook b = bookResult.FindById(bookId);
                    // Only RCS books that report themselves available use the bookbytes path; all
                    // others continue to the file-name search.
                    if (b != null && b.isRcsBook() && b.getBookAvailStatus())
                    {
                        String bookbytesFullPath = b.getCurrentBookbytesFilePath();
                        if (!String.IsNullOrEmpty(bookbytesFullPath))
                        {
                            return bookbytesFullPath;
                        }
                    }
                    // Any book known to DataMgr gets this search, including an RCS book with an
                    // empty bookbytes path; a .pdf wins over an .epub with the same id.
                    if (b != null)
                    {
                        // search through files - maybe a book has just been supplied
                        String pdf = bookId + ".pdf";
                        String epub = bookId + ".epub";
                        if (File.Exists(Path.Combine(Utility.GetSharedBooksDir(), pdf)))
                            return Path.Combine(Utility.GetSharedBooksDir(), pdf);
                        if (File.Exists(Path.Combine(Utility.GetSharedBooksDir(), epub)))
                            return Path.Combine(Utility.GetSharedBooksDir(), epub);
                    }
                }

                string str = CacheHolder.Instance.GetCloudsRelations();
                if (string.IsNullOrEmpty(str))
                    return null;

                // Relations are consulted only for books in DataMgr's current book result; any
                // other id gets null even if an entry exists.
                if (!IsOwned(bookId))
                    return null;

                List<Rel> relations = new List<Rel>();
                relations = JsonConvert.DeserializeObject<List<Rel>>(str);

                Rel rel = null;
                // Matches on bookId alone, ignoring cloudId, so when several clouds hold entries
                // for one book the earliest in the list wins.
                var result = from r in relations
                             where r.bookId.CompareTo(bookId) == 0
                             select r;
                if (result.Count() > 0)
                    rel = result.First();

                if (rel != null)
                {
                    // checking existence of file/folder
                    if (File.Exists(rel.bookPath))
                    {
                        // An entry saved without a title is passed back through SaveRelations with
                        // its own values, which adds the title from DataMgr; the path is still
                        // returned from the entry already in memory.
                        if(rel.bookTitle == null)
                            SaveRelations(rel.cloudId, rel.bookId, rel.bookPath, rel.lastPage, rel.fitMode, rel.scale, rel.lastOpenedTime, rel.colorSchemeName, rel.margin);
                        return rel.bookPath;
                    }
                    else
                    {
                        // remove info about book
                        relations.Remove(rel);
                        string data = JsonConvert.SerializeObject(relations, Formatting.Indented);
                        CacheHolder.Instance.SetCloudsRelations(data);
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog("Exception in CloudsHolder.GetBookPathImpl: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Removes the first entry whose bookId matches, in any cloud, and rewrites the list even
        /// when nothing matched.
        /// </summary>
        public void RemoveBookFromRelationsFile(string bookId)
        {
            try
            {
                string str = CacheHolder.Instance.GetCloudsRelations();
                if (string.IsNullOrEmpty(str))
                    return;

                List<Rel> relations = new List<Rel>();
                relations = JsonConvert.DeserializeObject<List<Rel>>(str);

                foreach (Rel r in relations)
                {
                    if (r.bookId.CompareTo(bookId) == 0)
                    {
                        // Removing from the list while enumerating it invalidates the enumerator,
                        // so the loop must break right after the removal.
                        relations.Remove(r);
                        break;
                    }
                }

                string data = JsonConvert.SerializeObject(relations, Formatting.Indented);
                CacheHolder.Instance.SetCloudsRelations(data);
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog("Exception while removing a book from relations file: " + ex.Message);
            }
        }

        /// <summary>
        /// Like GetBookTitle and GetBookIsbn, it looks in DataMgr's book result first and then
        /// checks LocalCloudMgr when DataMgr has no result or no such book.
        /// </summary>
        public string GetBookUri(string bookId)
        {
            RCBookResult bookResult = DataMgr.Instance.GetBookResult();
            if (bookResult != null)
            {
                RCBook b = bookResult.FindById(bookId);
                if (b != null)
                    return b.downloadURI;
            }
            // get URI for local book
            RCBook lb = LocalCloudMgr.Instance.FindById(bookId);
            if (lb != null)
                return lb.downloadURI;
            return null;
        }

        public string GetBookTitle(string bookId)
        {
            RCBookResult bookResult = DataMgr.Instance.GetBookResult();
            if (bookResult != null)
            {
                RCBook b = bookResult.FindById(bookId);
                if (b != null)
                    return b.title;
            }
            // get title for local book
            RCBook lb = LocalCloudMgr.Instance.FindById(bookId);
            if (lb != null)
                return lb.title;
            return null;
        }

        public string GetBookIsbn(string bookId)
        {
            RCBookResult bookResult = DataMgr.Instance.GetBookResult();
            if (bookResult != null)
            {
                RCBook b = bookResult.FindById(bookId);
                if (b != null)
                    return b.isbn;
            }
            // get isbn for local book
            RCBook lb = LocalCloudMgr.Instance.FindById(bookId);
            if (lb != null)
                return lb.isbn;
            return null;
        }

        public List<string> GetBookAesKeyAndIvAsBase64(string bookId)
        {
            return new List<string> { "", "" };
        }

        /// <summary>
        /// Always returns four items to be read by position: a leading string, the ISBN, the
        /// current minor and the current long id of the book's Bookbytes resource.
        /// </summary>
        public List<object> GetBookRcsData(string bookId)
        {
            List<object> lstReturns = new List<object>();
            bool is_rcs_book_valid = false;
            RCBookResult bookResult = DataMgr.Instance.GetBookResult();
            if (bookResult != null)
            {
                RCBook b = bookResult.FindById(bookId);
                if (b != null && b.isRcsBook() && b.getBookAvailStatus())
                {
                    // Indexes are computed once and shared by both resource lookups below.
                    RcsMgr.ResourcesIndexes resourcesIndexes = RcsMgr.getResourcesIndexes(b);
                
                    lstReturns.Add("");
                    lstReturns.Add(b.isbn);
                    lstReturns.Add(RcsMgr.getCurrentMinor(b, new RcsMgr.ResourceType(RcsMgr.ResourceType.Bookbytes), resourcesIndexes));
                    lstReturns.Add(RcsMgr.getCurrentLongId(b, new RcsMgr.ResourceType(RcsMgr.ResourceType.Bookbytes), resourcesIndexes));
                    is_rcs_book_valid = true;
                }
            }
            // Books that are not available RCS books get the same four slots with placeholder
            // values, and the third slot holds the integer 0, so positional reads keep their
            // types.
            if (!is_rcs_book_valid)
            {
                lstReturns.Add("");
                lstReturns.Add("");
                lstReturns.Add(0);
                lstReturns.Add("");
            }
            return lstReturns;
        }

        /// <summary>
        /// Needs both bookId and cloudId to match. It returns the fields joined by '~'; for
        /// example, an entry with defaults and no color scheme or margin yields "0~none~1~~",
        /// because null concatenates as empty. Returns null when no entry matches, the list is
        /// empty, or parsing fails.
        /// </summary>
        public string GetLastOpenedState(string bookId, string cloudId)
        {
            try
            {
                string str = CacheHolder.Instance.GetCloudsRelations();
                if (string.IsNullOrEmpty(str))
                    return null;

                List<Rel> relations = new List<Rel>();
                relations = JsonConvert.DeserializeObject<List<Rel>>(str);

                foreach (Rel r in relations)
                {
                    if (r.bookId.Equals(bookId) && r.cloudId.Equals(cloudId))
                        return r.lastPage + "~" + r.fitMode + "~" + r.scale + "~" + r.colorSchemeName + "~" + r.margin;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog("Exception in CloudsHolder::GetLastOpenedState - " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Turns the user id into an email, asks URLRequest to download that user's picture, and
        /// returns the local path only if a file exists there.
        /// </summary>
        public string GetPhoto(string userId)
        {
            URLRequest urlRequest = new URLRequest(); 
            String userPicPath = urlRequest.DownloadUserPic(GetUserEmailById(userId), false);
            if (File.Exists(userPicPath))
            {
                return userPicPath;
            }
            return null;
        }

        /// <summary>
        /// Accepts either an email or a user id: text containing '@' is looked up by email,
        /// anything else by id. It returns "" for null or empty input and "Unknown" when no lookup
        /// succeeds.
        /// </summary>
        public string GetUserName(string email)
        {
            if (string.IsNullOrEmpty(email))
                return "";

            RCUserResult userResult = DataMgr.Instance.GetUserResult();
            if (userResult != null)
            {
                RCUser user = null;
                if (email.IndexOf("@") != -1)
                    user = userResult.FindByEmail(email);
                else
                    user = userResult.FindById(email); 
                if (user != null)
                    return user.getFriendlyName();
            }
            // Only an argument equal to the login email reaches this fallback, which builds a name
            // from the login's first and last names.
            if (email.Equals(URLRequest.loginResult.GetEmail()))
            {
                try
                {
                    RCUser u = new RCUser();
                    u.firstName = URLRequest.loginResult.login.firstName;
                    u.lastName = URLRequest.loginResult.login.lastName;
                    return u.getFriendlyName();
                }
                catch (Exception) { }
            }
            return "Unknown";
        }

        /// <summary>
        /// Normalizes the id with GetPureBookId before the DataMgr lookup, then works only with the
        /// book's own id. It returns quietly when the book result or the book is missing.
        /// </summary>
        public void RemoveBookFromLibrary(string bookId)
        {
            try
            {
                lock (removeBookLock)
                {
                    RCBookResult bookResult = DataMgr.Instance.GetBookResult();
                    if (bookResult == null)
                        return;
                    string pureBookId = Utility.GetPureBookId(bookId);
                    RCBook book = bookResult.FindById(pureBookId);
                    if (book == null)
                        return;

                    // The path is read before the relations entry is removed, because GetBookPath
                    // may need that entry to find the file.
                    string path = GetBookPath(book.id);
                    RemoveBookManifest(book.id);
                    RemoveBookFromRelationsFile(book.id);
                    // The delegate is null when nothing has subscribed, hence the check before the
                    // call.
                    if (Messenger.SendUpdateClouds != null)
                        Messenger.SendUpdateClouds();

                    if (!String.IsNullOrEmpty(path))
                    {
                        // Files of books that LocalCloudMgr also knows are kept; only other books
                        // have their file deleted.
                        if (RCLibrary.LocalCloudMgr.Instance.FindById(pureBookId) == null)
                            Utility.DeleteLockedFile(path);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog("Exception in CloudsHolder::RemoveBookFromLibrary - " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null when DataMgr has no cloud result or no cloud has that name; ignoreCase is
        /// passed straight to FindByName.
        /// </summary>
        public string GetCloudIdByName(string name, bool ignoreCase = false)
        {
            RCCloudResult cloudResult = DataMgr.Instance.GetCloudResult();
            if (cloudResult != null)
            {
                RCCloud c = cloudResult.FindByName(name, ignoreCase);
                if (c != null)
                    return c.id;
            }
            return null;
        }

        public string GetCloudNameById(string id)
        {
            RCCloudResult cloudResult = DataMgr.Instance.GetCloudResult();
            if (cloudResult != null)
            {
                RCCloud c = cloudResult.FindById(id);
                if (c != null)
                    return c.name;
            }
            return null;
        }
        
        /// <summary>
        /// Builds "(name-id;...)" from the ids that resolve. For example, ids [a, b] where only a
        /// is a cloud named X give "(X-a;)", and with no cloud result the text is "()".
        /// </summary>
        public string GetCloudsInfo(List<string> ids)
        {
            string info = "(";
            RCCloudResult cloudResult = DataMgr.Instance.GetCloudResult();
            if (cloudResult != null)
            {
                foreach (string s in ids)
                {
                    RCCloud c = cloudResult.FindById(s);
                    if (c != null)
                    {
                        info += c.name + "-" + c.id + ";";
                    }
                }
            }
            info += ")";
            return info;
        }

        /// <summary>
        /// Concatenates the book ids of every matching DataMgr cloud, the local cloud and the
        /// MyIntLogin cloud. A book found in several selected clouds appears once per cloud, and
        /// null or empty input gives an empty list.
        /// </summary>
        public List<string> GetBooksIdsOfClouds(List<string> cloudIds)
        {
            List<string> result = new List<string>();
            if (cloudIds == null || cloudIds.Count() == 0)
                return result;
            RCCloudResult cloudResult = DataMgr.Instance.GetCloudResult();
            if (cloudResult != null)
            {
                if (cloudResult.cloud != null)
                {
                    foreach (RCCloud c in cloudResult.cloud)
                    {
                        if (cloudIds.Contains(c.id))
                            result.AddRange(c.books);
                    }
                }
            }
            RCCloud lc = RCLibrary.LocalCloudMgr.Instance.GetLocalCloud();
            if (lc != null)
            {
                if (cloudIds.Contains(lc.id))
                    result.AddRange(lc.books);
            }
            RCCloud mc = RCLibrary.LocalCloudMgr.Instance.GetMyIntLoginCloud();
            if (mc != null)
            {
                if (cloudIds.Contains(mc.id))
                    result.AddRange(mc.books);
            }
            return result;
        }

        public void WriteBookInfoToLog(string bookId, string remark)
        {
            string path = GetBookPath(bookId);
            string uri = GetBookUri(bookId);
            // Stays "unknown" when no path resolves; the record uses CRLF line breaks.
            string length = "unknown";
            if (!String.IsNullOrEmpty(path))
                length = new FileInfo(path).Length.ToString();
            String info = String.Format("{0}:\r\ncloud id = {1}\r\nbook id = {2}\r\npath = {3}\r\nuri = {4}\r\nfile size = {5}",
                remark, "", bookId, path, uri, length);
            LogWriter.Instance.WriteToLog(info);
        }

        /// <summary>
        /// Returns an empty string rather than null when the user is not found, as GetUserEmailById
        /// does.
        /// </summary>
        public string GetUserIdByEmail(string email)
        {
            RCUserResult userResult = DataMgr.Instance.GetUserResult();
            if (userResult != null)
            {
                RCUser user = userResult.FindByEmail(email);
                if (user != null)
                    return user.id;
            }
            return "";
        }

        public string GetUserEmailById(string id)
        {
            RCUserResult userResult = DataMgr.Instance.GetUserResult();
            if (userResult != null)
            {
                RCUser user = userResult.FindById(id);
                if (user != null)
                    return user.email;
            }
            return "";
        }

        /// <summary>
        /// Finding the id may start a network login when none exists and the app is online, then
        /// load saved login data. With a login, the id comes from the login result; without one, it
        /// comes from a cloud named "My Purchases" (case-sensitive). Returns null if no id is found
        /// or DataMgr has no cloud result.
        /// </summary>
        public RCCloud GetMyPurchasesCloud()
        {
            string id = "";
            if (URLRequest.loginResult == null && StateWatcher.isOnline)
                new URLRequest().TryLogin();
            if (URLRequest.loginResult == null)
                URLRequest.OpenLoginData();
            if (URLRequest.loginResult != null)
                id = URLRequest.loginResult.GetMyPurchasesCloud();
            else
                id = GetCloudIdByName("My Purchases", false);
            if (String.IsNullOrEmpty(id))
                return null;
            RCCloudResult cloudResult = DataMgr.Instance.GetCloudResult();
            if (cloudResult != null)
                return cloudResult.FindById(id);

            return null;
        }

        /// <summary>
        /// Counts books in the purchases cloud that DataMgr knows and whose ISBN is null or lacks
        /// the "RC_INTLOGIN" marker. For example, books [a, b, c] where b's ISBN has the marker and
        /// c is unknown give 1.
        /// </summary>
        public int GetMyPurchasesCloudBookNumberWithoutIntLogin()
        {
            RCCloud c = GetMyPurchasesCloud();
            if (c == null)
                return 0;
            RCBookResult bookResult = DataMgr.Instance.GetBookResult();
            int count = 0;
            if (c.books != null && bookResult != null && bookResult.book != null)
            {
                foreach (string bookId in c.books)
                {
                    RCBook b = bookResult.FindById(bookId);
                    if (b != null)
                    {
                        if (b.isbn == null || (b.isbn != null && !b.isbn.Contains("RC_INTLOGIN")))
                            count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Compares ids exactly, with no GetPureBookId normalization, so another version of a
        /// purchased book does not match.
        /// </summary>
        public bool IsBookPurchased(string bookId)
        {
            RCCloud rc = GetMyPurchasesCloud();
            if (rc == null)
                return false;
            foreach (string id in rc.books)
            {
                if (id.Equals(bookId))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// One entry of the relations JSON; field names are the stored keys, so renaming one makes
        /// existing cached entries lose that value. The initializers also fill keys that are
        /// missing when an entry is deserialized.
        /// </summary>
        private class Rel
        {
            public string cloudId;
            public string bookId;
            public string bookPath;
            public string bookTitle;
            public string lastPage = "0";
            public string fitMode = "none";
            public string scale = "1";
            public string lastOpenedTime;
            public string colorSchemeName;
            public string margin;
        }

        /// <summary>
        /// Replaces the entry for a cloud and book pair and then adds link entries for other
        /// versions of the same book. Any exception is logged, and then nothing is saved.
        /// </summary>
        public void SaveRelations(string cid = null, string bid = null, string path = null,
            string page = null, string fit = null, string scale = null, string lastOpenedTime = null, string colorSchemeName = null, string margin = null)
        {
            try
            {
                // if ids are not transmitted, try to fetch them from member-vars
                if (cid == null)
                {
                    // When no cloud id is passed, all three statics must be set; otherwise they
                    // are all cleared and nothing is written.
                    if (String.IsNullOrEmpty(cloudId) || String.IsNullOrEmpty(bookId) || String.IsNullOrEmpty(bookPath))
                    {
                        string empty = "";
                        bookPath = empty;
                        bookId = empty;
                        cloudId = empty;
                        return;
                    }
                }

                Rel rel = new Rel();
                rel.cloudId = cloudId;
                rel.bookId = bookId;
                rel.bookPath = bookPath;
                // A non-null cid replaces all three values, even when bid or path is null.
                if (cid != null)
                {
                    rel.cloudId = cid;
                    rel.bookId = bid;
                    rel.bookPath = path;
                }
                // fit is the switch for all four view fields: passing page or scale without fit
                // leaves the defaults "0", "none" and "1".
                if (fit != null)
                {
                    rel.lastPage = page;
                    rel.fitMode = fit;
                    rel.scale = scale;
                    rel.lastOpenedTime = lastOpenedTime;
                }
                // Always assigned, so a call that omits them erases the color scheme and margin
                // stored before for that pair.
                rel.colorSchemeName = colorSchemeName;
                rel.margin = margin;

                List<Rel> relations = new List<Rel>();
                string s = CacheHolder.Instance.GetCloudsRelations();
                if (!string.IsNullOrEmpty(s))
                    relations = JsonConvert.DeserializeObject<List<Rel>>(s);

                // The old entry must match both ids; the break is required because the list
                // changes during enumeration.
                foreach (Rel r in relations)
                {
                    if (r.bookId.CompareTo(rel.bookId) == 0 && r.cloudId.CompareTo(rel.cloudId) == 0)
                    {
                        relations.Remove(r);
                        break;
                    }
                }

                // save book title
                RCBookResult bookResult = DataMgr.Instance.GetBookResult();
                // A title is added only when bid is passed, so saves that use the statics store no
                // title.
                if (bid != null && bookResult != null)
                {
                    RCBook b = bookResult.FindById(bid);
                    if (b != null)
                    {
                        rel.bookTitle = b.title;
                    }
                }

                // for each pureBookId save link
                // pureBookId - id without any version markers
                relations.Add(rel);
                // count starts at 0 on each call and increases with each link created, so link
                // names are distinct within one call but can repeat across calls.
                int count = 0;
                RCCloudResult cloudResult = DataMgr.Instance.GetCloudResult();
                if (cloudResult != null)
                {
                    if (cloudResult.cloud != null)
                    {
                        foreach (RCCloud c in cloudResult.cloud)
                        {
                            foreach (string b_id in c.books)
                            {
                                // Selects other versions of the same book: the same pure id but a
                                // different full id.
                                if (Utility.GetPureBookId(b_id).CompareTo(Utility.GetPureBookId(rel.bookId)) == 0 &&
                                    b_id.CompareTo(rel.bookId) != 0)
                                {
                                    var result = from r in relations
                                                 where r.bookId.CompareTo(b_id) == 0
                                                 select r;
                                    // The check also sees links added earlier in this loop, so a
                                    // version listed in several clouds gets one link, under the
                                    // first such cloud.
                                    if (result.Count() == 0)
                                    {
                                        Rel new_rel = new Rel();
                                        new_rel.cloudId = c.id;
                                        new_rel.bookId = b_id;
                                        new_rel.bookPath = Utility.ReplaceLastOccurrence(rel.bookPath, "\\", "\\link_" + count++ + "_");
                                        // File.Create creates an empty file, or truncates one
                                        // already there, and Dispose releases the handle at once;
                                        // the file makes GetBookPath's existence check pass for
                                        // the link entry.
                                        File.Create(new_rel.bookPath).Dispose();
                                        relations.Add(new_rel);
                                    }
                                }
                            }
                        }
                    }
                }

                // The whole list, including the new entry and links, replaces the stored text in
                // one write.
                string data = JsonConvert.SerializeObject(relations, Formatting.Indented);
                CacheHolder.Instance.SetCloudsRelations(data);
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog("Exception while saving clouds relations: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the bookId of the entry with the latest lastOpenedTime, parsed with
        /// Convert.ToDateTime under the current culture. Ties keep the earlier entry, and "" is
        /// returned when no entry qualifies. A parse failure ends the scan and returns the best
        /// entry found so far.
        /// </summary>
        public string GetLastOpenedBookId()
        {
            string bookId = "";
            try
            {
                List<Rel> relations = new List<Rel>();
                string s = CacheHolder.Instance.GetCloudsRelations();
                if (!string.IsNullOrEmpty(s))
                    relations = JsonConvert.DeserializeObject<List<Rel>>(s);

                // Starting floor: a timestamp at or before it is never chosen.
                DateTime lastOpenedDateTime = new DateTime(2000, 1, 1);

                foreach (Rel r in relations)
                {
                    if (r.lastOpenedTime != null)
                    {
                        DateTime currentOpenedDateTime = Convert.ToDateTime(r.lastOpenedTime);
                        if (currentOpenedDateTime > lastOpenedDateTime)
                        {
                            lastOpenedDateTime = currentOpenedDateTime;
                            bookId = r.bookId;
                        }
                    }
                }
            }
            catch (Exception) { }
            return bookId;
        }

        /// <summary>
        /// Here owning a book only means that DataMgr's current book result contains its id.
        /// </summary>
        private bool IsOwned(string bookId)
        {
            RCBookResult bookResult = DataMgr.Instance.GetBookResult();
            if (bookResult != null)
            {
                RCBook b = bookResult.FindById(bookId);
                if (b != null)
                    return true;
            }
            return false;
        }

        private void RemoveBookManifest(string bookId)
        {
        }


        /// <summary>
        /// Checks run in this order: no login gives false; a global admin role gives true for any
        /// userId; a null cloud gives false; the purchases cloud gives false. Otherwise it returns
        /// true only if userId is in the cloud's admins list.
        /// </summary>
        public bool IsAdmin(string userId, string cloudId)
        {
            // fetch global roles
            if (URLRequest.loginResult == null)
                return false;
            if (URLRequest.loginResult.hasAdminRole())
                return true;

            if (cloudId == null)
                return false;

            // This may start a login attempt; see GetMyPurchasesCloud.
            RCCloud mp = GetMyPurchasesCloud();
            if (mp != null && mp.id.CompareTo(cloudId) == 0)
                return false;

            // fetch roles from RCloud's object
            RCCloudResult cloudResult = DataMgr.Instance.GetCloudResult();
            if (cloudResult == null)
                return false;
            RCCloud cloud = cloudResult.FindById(cloudId);
            if (cloud == null || cloud.admins == null)
                return false;
            foreach (string single_userId in cloud.admins)
            {
                if (single_userId.Equals(userId))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A global admin role on the login gives true for any user; otherwise the book's owner
        /// must equal userId.
        /// </summary>
        public bool IsBookOwner(string userId, string bookId)
        {
            if (URLRequest.loginResult != null && URLRequest.loginResult.hasAdminRole())
                return true;

            RCBookResult bookResult = DataMgr.Instance.GetBookResult();
            if (bookResult == null)
                return false;
            RCBook book = bookResult.FindById(bookId);
            if (book == null)
                return false;
            if (book.owner != null && book.owner.CompareTo(userId) == 0)
                return true;
            return false;
        }

        /// <summary>
        /// A global admin may always add a book, and nobody may add one to the purchases cloud. A
        /// DataMgr cloud must have type "User" or "School" and addBookAdminOnly false; a "School"
        /// cloud with that flag false gives true. The local cloud is checked only when DataMgr does
        /// not know the id.
        /// </summary>
        public bool IsMemberAllowedToAddBook(string cloudId)
        {
            if (URLRequest.loginResult != null && URLRequest.loginResult.hasAdminRole())
                return true;
            RCCloud purchases = GetMyPurchasesCloud();
            if (purchases != null && purchases.id.CompareTo(cloudId) == 0)
                return false;
            RCCloudResult cloudResult = DataMgr.Instance.GetCloudResult();
            if (cloudResult != null)
            {
                RCCloud cloud = cloudResult.FindById(cloudId);
                if (cloud != null)
                {
					if (!cloud.type.Equals("User") &&
						!cloud.type.Equals("School"))
						return false;
                    return !cloud.addBookAdminOnly;
                }
            }
            RCCloud localCloud = LocalCloudMgr.Instance.GetLocalCloud();
            if (localCloud != null && localCloud.id.CompareTo(cloudId) == 0 && !localCloud.addBookAdminOnly)
                return true;
            return false;
        }

        /// <summary>
        /// Only the book result matters here: when present, cover downloads start asynchronously.
        /// </summary>
        public void SyncWithDataMgr(RCCloudResult cloudResult, RCBookResult bookResult, RCUserResult userResult)
        {
            if (bookResult != null)
                DownloadManager.Instance.StartDownloadCoverAsync("");
        }

        /// <summary>
        /// Merges the members of every DataMgr cloud that holds the book; the HashSet removes
        /// duplicates, and the list order is not defined.
        /// </summary>
        public List<string> GetAllUsersForBook(string bookId)
        {
            HashSet<string> allusers = new HashSet<string>();
            RCCloudResult cloudResult = DataMgr.Instance.GetCloudResult();
            if (cloudResult != null && cloudResult.cloud != null)
            {
                foreach (RCCloud c in cloudResult.cloud)
                {
                    if (c.books.Contains(bookId))
                    {
                        allusers.UnionWith(c.members);
                    }
                }
            }
            return allusers.ToList();
        }

        /// <summary>
        /// Encrypts a non-empty password and then replaces this book's entry; an empty userId
        /// removes the book's credentials instead of storing new ones. The whole dictionary is
        /// rewritten to the current user's intlogin file, and FileMode.Create truncates it first.
        /// </summary>
        public void SaveInteractiveLoginData(string bookId, string userId, string pwd)
        {
            if (!string.IsNullOrEmpty(pwd))
                pwd = Cipher.Encrypt(pwd);
            Dictionary<string, Tuple<string, string>> list = LoadInteractiveLoginData();
            if (list == null)
                list = new Dictionary<string, Tuple<string, string>>();
            list.Remove(bookId);
            if (!string.IsNullOrEmpty(userId))
                list.Add(bookId, new Tuple<string, string>(userId, pwd));

            // save 
            if (URLRequest.loginResult == null)
                return;
            if (URLRequest.loginResult.GetUserId() == null)
                return;
            FileStream fs = new FileStream(Utility.GetAppDataDalreNorDir() + "\\intlogin_" +
                URLRequest.loginResult.GetUserId(), FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            using (StreamWriter writer = new StreamWriter(fs))
                writer.Write(JsonConvert.SerializeObject(list));
        }

        /// <summary>
        /// Reads the current user's intlogin file, which maps book id to (userId, encrypted
        /// password). Returns null when no user id is logged in, the file is absent, or the JSON is
        /// malformed.
        /// </summary>
        private Dictionary<string, Tuple<string, string>> LoadInteractiveLoginData()
        {
            if (URLRequest.loginResult == null)
                return null;
            if (URLRequest.loginResult.GetUserId() == null)
                return null;
            string path = Utility.GetAppDataDalreNorDir() + "\\intlogin_" +
                URLRequest.loginResult.GetUserId();
            if (!File.Exists(path))
                return null;
            FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            string json;
            using (StreamReader reader = new StreamReader(fs))
                json = reader.ReadToEnd();
            Dictionary<string, Tuple<string, string>> list;
            try
            {
                list = JsonConvert.DeserializeObject<Dictionary<string, Tuple<string, string>>>(json);
            }
            catch (JsonException)
            {
                list = null;
            }
            return list;
        }

        /// <summary>
        /// Stored credentials come first, with the password decrypted. If none are stored, the
        /// book's own Base64-encoded login data is used, but only for a book with an ISBN and only
        /// when DataMgr has a book result. Both outputs stay null when neither source applies.
        /// </summary>
        public void GetInteractiveLoginData(string bookId, out string userId, out string pwd)
        {
            userId = null;
            pwd = null;
            Dictionary<string, Tuple<string, string>> dict = LoadInteractiveLoginData();
            Tuple<string, string> result;
            if (dict != null && dict.TryGetValue(bookId, out result))
            {
                userId = result.Item1;
                pwd = Cipher.Decrypt(result.Item2);
            }
            if (userId == null)
            {
                if (DataMgr.Instance.GetBookResult() == null)
                    return;
                RCBook book = GetBookById(bookId);
                if (book != null && book.isbn != null && book.userIntLoginData != null)
                {
                    userId = Utility.Base64Decode(book.userIntLoginData.userName);
                    pwd = Utility.Base64Decode(book.userIntLoginData.password);
                }
            }
        }
        /// <summary>
        /// Unlike GetBookTitle, it falls back to LocalCloudMgr only when DataMgr has no book result
        /// at all, not when the result merely lacks the id.
        /// </summary>
        public RCBook GetBookById(string bookId)
        {
            RCBookResult bookResult = DataMgr.Instance.GetBookResult();
            if (bookResult != null)
                return bookResult.FindById(bookId);
            return RCLibrary.LocalCloudMgr.Instance.FindById(bookId);
        }

        /// <summary>
        /// Builds a summary such as "title=T; isbn=I; nonDRM; fileSize=1,234,567; id=X", using the
        /// invariant-culture thousands separator. For an unknown book only "; id=X" is returned.
        /// </summary>
        public string GetBookInfoById(string bookId)
        {
            string str = "";
            RCBookResult bookResult = DataMgr.Instance.GetBookResult();
            if (bookResult != null)
            {
                RCBook b = bookResult.FindById(bookId);
                if (b != null)
                {
                    str += "title=" + b.title + "; isbn=" + b.isbn;
                    if (b.IsDrm())
                        str += "; DRM";
                    else
                        str += "; nonDRM";
                    string path = GetBookPath(bookId);
                    if (!String.IsNullOrEmpty(path))
                        str += "; fileSize=" + string.Format(CultureInfo.InvariantCulture, "{0:N0}", new FileInfo(path).Length);
                }
            }
            str += "; id=" + bookId;
            return str;
        }

        /// <summary>
        /// Reports the content system as ACS for DRM books, otherwise RCS for RCS books, otherwise
        /// None. File Size is added only when a path resolves, while ID is always added, even for
        /// unknown books.
        /// </summary>
        public Dictionary<string, object> GetBookInfoDictById(string bookId)
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            RCBookResult bookResult = DataMgr.Instance.GetBookResult();
            if (bookResult != null)
            {
                RCBook b = bookResult.FindById(bookId);
                if (b != null)
                {
                    string drm = "None";
                    if (b.IsDrm())
                        drm = "ACS";
                    else
                        if (b.isRcsBook())
                            drm = "RCS";
                    dict.Add("Title", b.title);
                    dict.Add("ISBN", b.isbn);
                    dict.Add("Content System", drm);
                    string path = GetBookPath(bookId);
                    if (!String.IsNullOrEmpty(path))
                        dict.Add("File Size", new FileInfo(path).Length);
                }
            }
            dict.Add("ID", bookId);
            return dict;
        }
    }
}
