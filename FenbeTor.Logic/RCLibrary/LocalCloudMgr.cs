/*
 * Keeps the signed-in user's local clouds and books in memory and persists both lists to
 * localclouds.dat in the user's settings directory. clouds[0] holds the Local Books cloud, created
 * on demand; clouds[1], when present, holds the My Interactive Logins cloud, rebuilt from the
 * purchases cloud, so Open drops any saved copy of it. Each method that adds, edits or deletes a
 * book ends in Save, which writes both lists as one serialized Tuple; Open reads that Tuple back
 * through LocalCloudsBinder, which limits the types the file may name. Both cloud getters return
 * null for users with an admin or public role.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace FenbeTor.Logic.RCLibrary
{
    public class LocalCloudMgr
    {
        private static object syncRoot = new object();
        /// <summary>
        /// volatile pairs with the double-checked lock in Instance, so a thread that reads a
        /// non-null instance outside the lock sees it fully built.
        /// </summary>
        private static volatile LocalCloudMgr instance;
        //=======================================
        private List<RCCloud> clouds = new List<RCCloud>();
        private List<RCBook> books = new List<RCBook>();
        //=======================================
        private LocalCloudMgr()
        {
            // Open needs a logged-in user; if the manager is built before login, the lists stay
            // empty until Open is called again.
            Open();
        }
        //=======================================
        public static LocalCloudMgr Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new LocalCloudMgr();
                    }
                }
                return instance;
            }
        }
        //========================================
        public RCCloud GetLocalCloud()
        {
            // Users with an admin or public role get no local cloud.
            if (URLRequest.loginResult != null && (URLRequest.loginResult.hasAdminRole() || URLRequest.loginResult.hasPublicRole()))
                return null;
            // Creating the local cloud here keeps clouds[0] valid for the return below; it is not
            // saved until the next Save.
            if (clouds == null || clouds.Count == 0)
                CreateLocalCloud();
            return clouds[0];
        }
        //========================================
        public RCCloud GetMyIntLoginCloud()
        {
            if (URLRequest.loginResult != null && (URLRequest.loginResult.hasAdminRole() || URLRequest.loginResult.hasPublicRole()))
                return null;
            // loginResult is used here without a null check, so a user must be logged in. Lookup
            // order: the virtual cloud id from the login result, then a server cloud named My
            // Interactive Logins, then a locally built cloud.
            string vCloudId = URLRequest.loginResult.GetMyIntLoginsVirtualCloud();
            if (!String.IsNullOrEmpty(vCloudId))
            {
                RCCloud cloud = DataMgr.Instance.GetCloudResult().FindById(vCloudId);
                if (cloud != null)
                    return cloud;
            }
            if (DataMgr.Instance.GetCloudResult() != null)
            {
                RCCloud cld = DataMgr.Instance.GetCloudResult().FindByName("My Interactive Logins", false);
                if (cld != null)
                    return cld;
            }
            // Ensures clouds[0] exists so the interactive-logins cloud can take index 1.
            GetLocalCloud();
            // With only the local cloud present, CreateMyIntLoginCloud builds one and adds it when
            // it has books, and the next check then rescans it; otherwise the existing clouds[1]
            // is rebuilt from current purchases. The result is null when no purchased book
            // qualifies.
            if (clouds.Count == 1)
                CreateMyIntLoginCloud();
            if (clouds.Count > 1)
                RescanMyIntLoginCloud(clouds[1]);
            return clouds.Count > 1 ? clouds[1] : null;
        }
        //========================================
        public List<RCBook> GetBooks()
        {
            return books;
        }
        public int GetNumberOfClouds()
        {
            return clouds.Count;
        }
        public int GetNumberOfBooks()
        {
            return books.Count;
        }
        public RCBook FindById(string uid)
        {
            if (books == null || books.Count == 0)
                return null;
            foreach (RCBook b in books)
            {
                // Linear search over books; the first book whose id compares equal to uid is
                // returned.
                if (b != null && b.id.CompareTo(uid) == 0)
                    return b;
            }
            return null;
        }
        public string GetBookSavedPathById(string uid)
        {
            RCBook book = FindById(uid);
            if (book == null)
                return null;
            // downloadURI is tried as a full path first, then its file name under the Books folder
            // in the app data directory. Example: downloadURI C:\x\a.pdf missing on disk leads to
            // a check for Books\a.pdf there; null if neither exists.
            if (File.Exists(book.downloadURI))
                return book.downloadURI;
            string fName = System.IO.Path.GetFileName(book.downloadURI);
            fName = Utility.GetAppDataDalreNorDir() + "\\Books\\" + fName;
            if (File.Exists(fName))
                return fName;
            return null;

        }
        //========================================
        public void AddBookToLocalCloud(string title, string url, string cover)
        {
            if (clouds == null || clouds.Count == 0)
                CreateLocalCloud();
            RCCloud cloud = clouds[0];
            RCBook book = new RCBook();
            // The id comes from a fresh GUID passed through Utility.UUIDToMongoId.
            book.id = Utility.UUIDToMongoId(System.Guid.NewGuid().ToString());
            book.title = title;
            book.imageThumbnailURI = cover;
            book.downloadURI = url;
            book.epubURI = "DisableComments";
            // URLRequest.loginResult must be set, as its user id is read without a null check.
            book.owner = URLRequest.loginResult.GetUserId();
            
            // books holds the book and clouds[0].books only its id; FindById searches books, so
            // both lists must stay in step.
            books.Add(book);
            cloud.books.Add(book.id);
            Save();
        }
        //========================================
        public void EditLocalBook(string bookId, string title, string url)
        {
            RCBook b = FindById(bookId);
            if (b == null)
                return;
            b.title = title;
            b.downloadURI = url;
            Save();
        }
        //========================================
        public void DeleteBookFromLocalCloud(string bookId)
        {
            if (clouds == null || clouds.Count == 0)
                return;
            RCBook b = FindById(bookId);
            // A saved copy is deleted only when downloadURI is not itself an existing file; a book
            // pointing at an existing file keeps that file.
            if (b != null && !File.Exists(b.downloadURI))
            {
                string fn = GetBookSavedPathById(bookId);
                if (!String.IsNullOrEmpty(fn))
                    Utility.DeleteLockedFile(fn);
            }
            // List.Remove does nothing for an absent id or a null b, so an unknown id still runs
            // the annotations cleanup, the save and the update notice.
            clouds[0].books.Remove(bookId);
            books.Remove(b);
            AnnotationsHolder.Instance.DeleteLocalAnnotations(bookId);
            Save();
            // Invoked without a null check, so a subscriber must be attached.
            Messenger.SendUpdateClouds();
        }
        //========================================
        public void Clear()
        {
            // Only the in-memory lists are emptied; the file keeps its content until the next Save
            // overwrites it.
            clouds = new List<RCCloud>();
            books = new List<RCBook>();
        }
        //========================================
        public bool IsBookOwner(string userId, string bookId)
        {
            if (URLRequest.loginResult != null && URLRequest.loginResult.hasAdminRole())
                return true;
            RCBook book = FindById(bookId);
            if (book == null)
                return false;
            // Admins own every book, and a book with no owner counts as owned by any user.
            if (book.owner == null || book.owner.CompareTo(userId) == 0)
                return true;
            return false;
        }
        public bool HasCloudWithNameIgnoreCase(string name)
        {
            foreach (RCCloud c in clouds)
            {
                // Only the clouds held here are checked, not the server's clouds.
                if (string.Equals(c.name, name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
        //**************************************
        private void CreateLocalCloud()
        {
            RCCloud cloud = new RCCloud();
            cloud.id = Utility.UUIDToMongoId(System.Guid.NewGuid().ToString());
            // Any member may add books to the local cloud, unlike the interactive-logins cloud
            // below.
            cloud.addBookAdminOnly = false;
            cloud.books = new List<string>();
            cloud.name = "Local Books";
            cloud.admins = new List<string>();
            cloud.members = new List<string>();
            cloud.type = "local";
            if (URLRequest.loginResult != null)
                cloud.members.Add(URLRequest.loginResult.GetUserId());
            clouds.Add(cloud);
        }
        private void CreateMyIntLoginCloud()
        {
            // When the server already provides a cloud with this name, no local copy is built.
            if (DataMgr.Instance.GetCloudResult() != null && DataMgr.Instance.GetCloudResult().FindByName("My Interactive Logins", false) != null)
                return;
            RCCloud cloud = new RCCloud();
            cloud.id = Utility.UUIDToMongoId(System.Guid.NewGuid().ToString());
            cloud.addBookAdminOnly = true;
            cloud.books = new List<string>();
            cloud.name = "My Interactive Logins";
            cloud.admins = new List<string>();
            cloud.members = new List<string>();
            cloud.type = "local";
            if (URLRequest.loginResult != null)
                cloud.members.Add(URLRequest.loginResult.GetUserId());
            // RescanMyIntLoginCloud adds this cloud to clouds only if it ends up with books.
            RescanMyIntLoginCloud(cloud);

        }
        //============================================
        private void RescanMyIntLoginCloud(RCCloud milc)
        {
            if (DataMgr.Instance.GetCloudResult() != null && DataMgr.Instance.GetCloudResult().FindByName("My Interactive Logins", false) != null)
                return;
            // Index 1 is cleared first, and the rebuilt cloud is appended back there only when it
            // is not empty.
            if (clouds.Count > 1)
                clouds.RemoveAt(1);
            milc.books = new List<string>();
            RCCloud cloud = CloudsHolder.Instance.GetMyPurchasesCloud();
            RCBookResult br = DataMgr.Instance.GetBookResult();
            if (cloud != null && cloud.books != null && br != null && br.book != null)
            {
                foreach (string bookId in cloud.books)
                {
                    RCBook book = br.FindById(bookId);
                    // A purchase qualifies when its book, found in DataMgr's book result, has an
                    // isbn containing RC_INTLOGIN. Example: purchases A, B and C with only B's
                    // isbn matching give milc.books = [B].
                    if (book != null && book.isbn != null && book.isbn.Contains("RC_INTLOGIN"))
                        milc.books.Add(bookId);
                }
            }
            if (milc.books.Count > 0)
                clouds.Add(milc);
        }
        //***************************************
        public void Open()
        {

            if (URLRequest.loginResult == null || URLRequest.loginResult.GetUserId() == null)
                return;
            // A file named by user id in the app data directory is moved to localclouds.dat in the
            // user's settings directory; a failed move is ignored and the new location is read
            // anyway.
            string oldFileName = System.IO.Path.Combine(Utility.GetAppDataDalreNorDir(), "localclouds_" + URLRequest.loginResult.GetUserId());
            string fileName = URLRequest.loginResult.GetUserSettingsDir() + "\\localclouds.dat";
            if (File.Exists(oldFileName))
            {
                try
                {
                    System.IO.File.Move(oldFileName, fileName);
                }
                catch (Exception e) { }
            }
            string path = fileName;
            if (!System.IO.File.Exists(path))
                return;
            FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            formatter.Binder = new LocalCloudsBinder();
            // The cast expects exactly the Tuple that Save writes; the binder has already rejected
            // unlisted types with SerializationException.
            Tuple<List<RCCloud>, List<RCBook>> d = (Tuple<List<RCCloud>, List<RCBook>>)formatter.Deserialize(fs);
            // здесь выполняются действия, связанные со загрузкой данных
            clouds = d.Item1;
            books = d.Item2;
            // The saved interactive-logins cloud is dropped so GetMyIntLoginCloud rebuilds it from
            // current purchases.
            if (clouds.Count > 1)
                clouds.RemoveAt(1);
            fs.Close();
        }
        //***************************************
        private void Save()
        {
            if (URLRequest.loginResult == null || URLRequest.loginResult.GetUserId() == null)
                return;
            Tuple<List<RCCloud>, List<RCBook>> d = new Tuple<List<RCCloud>, List<RCBook>>(clouds, books);
            // FileMode.Create truncates, so each Save replaces the whole state; the saved lists
            // may include clouds[1], which Open drops on load.
            FileStream fs = new FileStream(URLRequest.loginResult.GetUserSettingsDir() + "\\localclouds.dat",
               FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            formatter.Serialize(fs, d);
            fs.Close();
        }
        //***************************************
        private sealed class LocalCloudsBinder : System.Runtime.Serialization.SerializationBinder
        {
            /// <summary>
            /// mscorlib types allowed by exact name, besides the generic collection, Tuple and
            /// Nullable families checked below.
            /// </summary>
            private static readonly string[] allowedSystemTypes = new string[] {
                "System.Object", "System.String", "System.Boolean", "System.Byte", "System.Char",
                "System.Int16", "System.Int32", "System.Int64", "System.UInt32", "System.UInt64",
                "System.Single", "System.Double", "System.Decimal", "System.DateTime", "System.TimeSpan", "System.Guid" };

            public override Type BindToType(string assemblyName, string typeName)
            {
                // Types from this assembly are allowed by assembly name alone, mscorlib types only
                // in the listed families, and any other assembly is refused.
                string ownAssembly = typeof(LocalCloudMgr).Assembly.GetName().Name;
                string asmName = new System.Reflection.AssemblyName(assemblyName).Name;
                bool allowed = false;
                if (string.Equals(asmName, ownAssembly, StringComparison.OrdinalIgnoreCase))
                    allowed = true;
                else if (string.Equals(asmName, "mscorlib", StringComparison.OrdinalIgnoreCase))
                    allowed = typeName.StartsWith("System.Collections.Generic.", StringComparison.Ordinal)
                        || typeName.StartsWith("System.Tuple`", StringComparison.Ordinal)
                        || typeName.StartsWith("System.Nullable`1", StringComparison.Ordinal)
                        || Array.IndexOf(allowedSystemTypes, typeName) > -1;
                if (!allowed)
                    throw new System.Runtime.Serialization.SerializationException("Unexpected type in local clouds file: " + typeName);
                // Once the check passes, the type is resolved by its assembly-qualified name.
                return Type.GetType(typeName + ", " + assemblyName);
            }
        }
    }
}
