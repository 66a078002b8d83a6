/*
 * Finds saved page images under the current user's Pages folder and answers queries about them
 * grouped by cloud and book. ScanPagesFromDisk starts a BackgroundWorker that builds a fresh list
 * from every .png file below that folder. When the work completes, that list replaces pages_list
 * and subscribers to Messenger.SendUpdatePages are notified. The cloud and book IDs come from the
 * two folders above each file. Cloud names come from CloudsHolder or from a cloud.info file.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.ComponentModel;
using Newtonsoft.Json;
using Ionic.Zip;
using System.Linq;

namespace FenbeTor.Logic.RCLibrary
{
    public class PagesMgr
    {
        public static PagesMgr Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new PagesMgr();
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// Private, so the only instance is the one created by Instance under double-checked
        /// locking.
        /// </summary>
        private PagesMgr()
        {
            bWorker.DoWork += new DoWorkEventHandler(bWorker_DoWork);
            bWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bWorker_Completed);
        }

        private void bWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Builds into a new list so that pages_list, which the query methods read, is
                // changed only in bWorker_Completed.
                pages_list_tmp = new List<RCPage>();

                string userPagesDir = Utility.GetAppDataDalreNorDir() + "\\Pages\\" + URLRequest.loginResult.GetUserId();
                // When the user has no Pages folder, the empty list still replaces pages_list on
                // completion.
                if (!Directory.Exists(userPagesDir))
                    return;

                string[] allfiles = Directory.GetFiles(userPagesDir, "*", SearchOption.AllDirectories);
                foreach (string fPath in allfiles)
                {
                    // The match is ordinal and case-sensitive, so files ending in ".PNG" are
                    // skipped.
                    if (Path.GetExtension(fPath).Equals(".png"))
                    {
                        RCPage page = MakePageFromFilePath(fPath);
                        if (page != null)
                            pages_list_tmp.Add(page);
                    }
                }
            }
            catch (Exception ee)
            {
                Console.WriteLine(ee.Message);
            }
        }

        private void bWorker_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            pages_list.Clear();
            pages_list.AddRange(pages_list_tmp);
            if (Messenger.SendUpdatePages != null) Messenger.SendUpdatePages();
        }

        /// <summary>
        /// Example: …\Pages\&lt;user&gt;\c1\b7\p3.png gives name p3, bookId b7 and cloudId c1.
        /// Files in deeper folders take their own two parent folders as book and cloud. Returns
        /// null if any path step throws.
        /// </summary>
        private RCPage MakePageFromFilePath(string fPath)
        {
            try
            {
                RCPage page = new RCPage();
                page.name = Path.GetFileNameWithoutExtension(fPath);
                string bPath = Path.GetDirectoryName(fPath);
                page.bookId = new DirectoryInfo(bPath).Name;
                string cPath = Path.GetDirectoryName(bPath);
                page.cloudId = new DirectoryInfo(cPath).Name;
                page.filePath = fPath;

                return page;
            }
            catch (Exception ee)
            {

            }
            return null;
        }

        public void ScanPagesFromDisk()
        {
            // A call made while a scan is still running is ignored, not queued.
            if(!bWorker.IsBusy) bWorker.RunWorkerAsync();
        }

        public List<RCCloud> GetClouds()
        {
            List<RCCloud> result = new List<RCCloud>();
            Dictionary<string, RCCloud> clouds = new Dictionary<string, RCCloud>();

            foreach (RCPage page in pages_list)
            {
                RCCloud cloud;
                // A cloud whose name can't be resolved is never added, so each later page of that
                // cloud retries the lookup, and the cloud is left out of the result.
                if(!clouds.TryGetValue(page.cloudId, out cloud))
                {
                    cloud = new RCCloud();
                    cloud.id = page.cloudId;
                    cloud.name = CloudsHolder.Instance.GetCloudNameById(cloud.id);
                    if (string.IsNullOrEmpty(cloud.name))
                        cloud.name = GetCloudNameFromInfo(cloud.id);
                    if (!string.IsNullOrEmpty(cloud.name))
                    {
                        cloud.books = new List<string>();
                        cloud.books.Add(page.bookId);
                        clouds.Add(page.cloudId, cloud);
                    }
                }
                else
                {
                    // Keeps each book ID once per cloud, however many pages it has.
                    if (!cloud.books.Contains(page.bookId))
                        cloud.books.Add(page.bookId);
                }
            }

            result.AddRange(clouds.Values);

            return result;
        }

        public int GetNumberOfPagesForBook(string cloudId, string bookId)
        {
            try
            {
                // A page with a null cloudId or bookId makes Equals throw, and the method then
                // returns 0.
                return pages_list.Where(p => p.cloudId.Equals(cloudId) && p.bookId.Equals(bookId)).Count();
            }
            catch (Exception e)
            { }

            return 0;
        }

        public List<RCPage> GetPagesForCloudBook(string cloudId , string bookId)
        {
            List<RCPage> pages = new List<RCPage>();
            foreach (RCPage p in pages_list)
            {
                if (p.cloudId.Equals(cloudId) && p.bookId.Equals(bookId))
                {
                    pages.Add(p);
                }
            }
            return pages;
        }

        /// <summary>
        /// Reads "cloudName" from cloud.info in the cloud's folder. A missing file or bad JSON
        /// gives an empty string, and a file without that key gives null.
        /// </summary>
        private string GetCloudNameFromInfo(string cId)
        {
            string infoFile = Utility.GetAppDataDalreNorDir() + "\\Pages\\" + URLRequest.loginResult.GetUserId() + "\\" + cId + "\\" + "cloud.info";
            if (!File.Exists(infoFile))
                return "";

            try
            {
                Dictionary<string, string> cloudInfo = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(infoFile));
                string s;
                cloudInfo.TryGetValue("cloudName", out s);
                return s;
            }
            catch (Exception e) { }

            return "";
        }

        /// <summary>
        /// Reads "bookTitle" from book.info in the book's folder, with the same results as
        /// GetCloudNameFromInfo for a missing file, bad JSON or a missing key.
        /// </summary>
        public string GetBookTitleFromInfo(string cId, string bId)
        {
            string infoFile = Utility.GetAppDataDalreNorDir() + "\\Pages\\" + URLRequest.loginResult.GetUserId() + "\\" + cId + "\\" + bId + "\\" + "book.info";
            if (!File.Exists(infoFile))
                return "";

            try
            {
                Dictionary<string, string> bookInfo = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(infoFile));
                string s;
                bookInfo.TryGetValue("bookTitle", out s);
                return s;
            }
            catch (Exception e) { }

            return "";
        }

        private static volatile PagesMgr instance;
        private static object syncRoot = new Object();

        private List<RCPage> pages_list = new List<RCPage>();
        private List<RCPage> pages_list_tmp = new List<RCPage>();
        private BackgroundWorker bWorker = new BackgroundWorker();

    }
}
