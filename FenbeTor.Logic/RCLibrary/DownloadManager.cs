/*
 * Runs image downloads for book covers, user pictures and branding on BackgroundWorker threads
 * taken from a fixed pool of 20 slots. The cover pass walks a copy of DataMgr's book list. For
 * each book it fetches either a thumbnail chosen through RcsMgr candidates or a plain thumbnail
 * URI saved in the shared covers directory, and removes superseded thumbnail variants. Each
 * download goes to a ".tmp" path first and is then moved into place, and IsWithinDirectory rejects
 * target paths that resolve outside their folder. Results are reported through the static
 * SendMessage callback as a category plus a book id or file path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace FenbeTor.Logic.RCLibrary {
    public class DownloadManager
    {
        public delegate void MessageDelegate(string category, string message);

        private static object syncRoot = new Object();
        private static volatile DownloadManager instance;

        /// <summary>
        /// A slot can be reused when it is null or its worker is no longer busy. When all 20 are
        /// busy, new requests are dropped, not queued.
        /// </summary>
        private BackgroundWorker[] workers = new BackgroundWorker[20];
        /// <summary>
        /// Invoked from worker threads with the categories "Cover downloaded",
        /// "BrandingDownloadedBig" or "BrandingDownloadedSmall".
        /// </summary>
        public static MessageDelegate SendMessage;
        /// <summary>
        /// Set while a cover pass runs. It is cleared by the completion handler, or right away when
        /// no slot was free.
        /// </summary>
        private bool isDoingWorkCovers = false;

        public DownloadManager()
        {
        }

        public static DownloadManager Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new DownloadManager();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// bookId selects one book, and an empty string, as DataMgr passes, covers every book. A
        /// request that arrives while a cover pass is running is dropped, even for a different
        /// book.
        /// </summary>
        public void StartDownloadCoverAsync(string bookId) {

            if (isDoingWorkCovers)
            {
                return;
            }
            isDoingWorkCovers = true;

            int freeWorker = -1;
            for(int i=0; i<workers.Length; ++i) 
            {
                if (workers[i] == null || !workers[i].IsBusy)
                {
                    freeWorker = i;
                    break;
                }
            }
            
            if (freeWorker == -1)
            {
                isDoingWorkCovers = false;
                return;
            }

            // A fresh worker replaces the finished one in the slot. The completion handler is
            // attached before the start, so the busy flag is reset when the pass ends.
            workers[freeWorker] = new BackgroundWorker();
            workers[freeWorker].DoWork += worker_DoWorkCover;
            workers[freeWorker].RunWorkerCompleted += worker_RunWorkerCompletedCovers;
            workers[freeWorker].RunWorkerAsync(bookId);
        }

        /// <summary>
        /// There is no busy flag and no completion handler here, so several user-picture workers
        /// can run at the same time.
        /// </summary>
        public void StartDownloadUserPicAsync(List<string> emails)
        {
            int freeWorker = -1;
            for (int i = 0; i < workers.Length; ++i)
            {
                if (workers[i] == null || !workers[i].IsBusy)
                {
                    freeWorker = i;
                    break;
                }
            }

            if (freeWorker == -1)
            {
                return;
            }

            workers[freeWorker] = new BackgroundWorker();
            workers[freeWorker].DoWork += worker_DoWorkUserPic;
            workers[freeWorker].RunWorkerAsync(emails);
        }

        /// <summary>
        /// Like the picture request, this does not check for a branding pass already running. A
        /// request is dropped only when all slots are busy.
        /// </summary>
        public void StartDownloadBrandingImgsAsync()
        {
            int freeWorker = -1;
            for (int i = 0; i < workers.Length; ++i)
            {
                if (workers[i] == null || !workers[i].IsBusy)
                {
                    freeWorker = i;
                    break;
                }
            }

            if (freeWorker == -1)
            {
                return;
            }

            workers[freeWorker] = new BackgroundWorker();
            workers[freeWorker].DoWork += worker_DoWorkBrandingImg;
            workers[freeWorker].RunWorkerCompleted += worker_RunWorkerCompletedBrandingImg;
            workers[freeWorker].RunWorkerAsync();
        }

        private void worker_DoWorkCover(object sender, DoWorkEventArgs e)
        {
            string bookId = (string) e.Argument;

            URLRequest urlRequest = new URLRequest();

            RCBookResult bookResult = DataMgr.Instance.GetBookResult();
            if ((bookResult != null) && (bookResult.book != null))
            {
                // Enumerates a copy, so a change to DataMgr's list during the pass does not break
                // the loop.
                List<RCBook> books = new List<RCBook>(bookResult.book);

                foreach (RCBook book in books)
                {
                    // Null entries are skipped. An empty bookId matches every book.
                    if (book != null && (String.IsNullOrEmpty(bookId) || (book.id.Equals(bookId))))
                    {
                        String coverFilePath = book.getDownloadedCoverFilePath();

                        // For an available resource-managed book, the RcsMgr thumbnail is tried
                        // when there is no cover yet or an update is reported. On success, stale
                        // variants are deleted and the book is done. Otherwise it falls through to
                        // the paths below.
                        if (book.isRcsBook() && RcsMgr.getAvailStatus(book))
                        {
                            Boolean hasUpdates = RcsMgr.getUpdateStatus(book, new RcsMgr.ResourceType(RcsMgr.ResourceType.Thumbnail));
                            if ((string.IsNullOrEmpty(coverFilePath) || hasUpdates)
                                    && DownloadManager.DownloadRcsThumbnailUri(book))
                            {
                                String currentFilePath = RcsMgr.getCurrentFilePath(book, new RcsMgr.ResourceType(RcsMgr.ResourceType.Thumbnail));
                                List<RCBook.DownloadVariant> filesToDelete = RcsMgr.getDeleteCandidates(book, new RcsMgr.ResourceType(RcsMgr.ResourceType.Thumbnail));
                                foreach (var variant in filesToDelete)
                                {
                                    // Note that we *don't* attempt to delete the current one.
                                    if (variant.filePath != null && !variant.filePath.Equals(currentFilePath)) {
                                      Utility.DeleteLockedFile(variant.filePath);
                                    }
                                }
                                continue;
                            }
                        }

                        // Plain path: used only when no cover file exists and the book has a
                        // thumbnail URI. The file is saved as "<book id>.png" in the shared covers
                        // directory.
                        if (String.IsNullOrEmpty(coverFilePath) && !String.IsNullOrEmpty(book.imageThumbnailURI)) {
                            string coversDir = Utility.GetSharedCoversDir() + "\\";
                            string savePath = coversDir + book.id + ".png";
                            if (IsWithinDirectory(coversDir, savePath)
                                    && URLRequest.DownloadFileSimple(book.imageThumbnailURI, savePath + ".tmp")) { //ok
                                try
                                {
                                    // Downloading to ".tmp" and then moving keeps a partial file
                                    // from ever sitting under the final name. If the move throws,
                                    // for example because the target already exists, the temporary
                                    // file is deleted instead.
                                    System.IO.File.Move(savePath + ".tmp", savePath);
                                }
                                catch (Exception)
                                {
                                    Utility.DeleteLockedFile(savePath + ".tmp");
                                }

                                // Sent after any successful download, even when the move above
                                // failed.
                                if (SendMessage != null)
                                {
                                    SendMessage("Cover downloaded", book.id);
                                }
                                continue;
                            }
                        }

                        // Final attempt for books not finished above, including those whose plain
                        // download failed or was skipped. It fetches the RcsMgr thumbnail when
                        // there is no cover yet or an update is reported. Exceptions are swallowed
                        // so that one book cannot end the pass.
                        try
                        {
                            if ((string.IsNullOrEmpty(coverFilePath) || RcsMgr.getUpdateStatus(book, new RcsMgr.ResourceType(RcsMgr.ResourceType.Thumbnail)))
                                    && DownloadManager.DownloadRcsThumbnailUri(book))
                            {
                                String currentFilePath = RcsMgr.getCurrentFilePath(book, new RcsMgr.ResourceType(RcsMgr.ResourceType.Thumbnail));
                                List<RCBook.DownloadVariant> filesToDelete = RcsMgr.getDeleteCandidates(book, new RcsMgr.ResourceType(RcsMgr.ResourceType.Thumbnail));
                                foreach (var variant in filesToDelete)
                                {
                                    // Note that we *don't* attempt to delete the current one.
                                    if (variant.filePath != null && !variant.filePath.Equals(currentFilePath))
                                    {
                                        Utility.DeleteLockedFile(variant.filePath);
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tries each thumbnail download candidate from RcsMgr in order and stops at the first
        /// success, returning true. It returns false when the book has no resource info, there are
        /// no candidates, or every candidate is skipped or fails.
        /// </summary>
        public static bool DownloadRcsThumbnailUri(RCBook book)
        {
            if (book.getRcs() == null)
            {
                return false;
            }

            RcsMgr.ResourcesIndexes resIndexes = RcsMgr.getResourcesIndexes(book);
            ServerEnvironment server = ServerEnvironment.get();
            List<RCBook.DownloadVariant> candidates = RcsMgr.getDownloadCandidates(book, new RcsMgr.ResourceType(RcsMgr.ResourceType.Thumbnail), server, resIndexes);
            if (candidates.Count() == 0)
            {
                return false;
            }

            foreach (var candidate in candidates)
            {
                String uriString = candidate.url;
                String filePath = candidate.filePath;

                if (uriString == null || filePath == null) // Note: We *don't* perform URLRequest validation here.
                {
                    continue;
                }

                // The file name is the last URL segment, so ".../thumbs/abc.png" is saved as
                // "abc.png" in the thumbnail resource directory. A segment that resolves
                // elsewhere, such as "..", fails the check below.
                string fileName = uriString.Split('/').Last();
                string resourceDir = RcsMgr.getResourceDirectory(RcsMgr.ResourceType.Thumbnail);
                string savePath = System.IO.Path.Combine(resourceDir, fileName);

                if (!IsWithinDirectory(resourceDir, savePath))
                {
                    continue;
                }

                if (URLRequest.DownloadFileSimple(uriString, savePath + ".tmp"))
                { //ok
                    try
                    {
                        System.IO.File.Move(savePath + ".tmp", savePath);
                    }
                    catch (Exception)
                    {
                        Utility.DeleteLockedFile(savePath + ".tmp");
                    }

                    if (SendMessage != null)
                    {
                        SendMessage("Cover downloaded", book.id);
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Resolves both paths to absolute form and checks, ignoring case, that the target starts
        /// with the root plus a trailing separator. The separator stops a sibling such as "covers2"
        /// from matching the root "covers". An empty baseDir means the current directory, and any
        /// path error returns false.
        /// </summary>
        private static bool IsWithinDirectory(string baseDir, string path)
        {
            try
            {
                string root = System.IO.Path.GetFullPath(String.IsNullOrEmpty(baseDir) ? "." : baseDir);
                if (!root.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(System.IO.Path.AltDirectorySeparatorChar.ToString()) && !root.EndsWith("\\"))
                {
                    root += System.IO.Path.DirectorySeparatorChar;
                }
                string fullPath = System.IO.Path.GetFullPath(path);
                return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void worker_DoWorkUserPic(object sender, DoWorkEventArgs e)
        {
            List<string> emails = (List<string>)e.Argument;
            URLRequest urlRequest = new URLRequest();
            // Pictures are fetched one after another on this single worker.
            foreach(string email in emails) {
                urlRequest.DownloadUserPic(email, true);
            }
        }

        private void worker_RunWorkerCompletedCovers(object sender, RunWorkerCompletedEventArgs e)
        {
            // Only cover workers get this handler. It runs after DoWork ends, even if DoWork
            // threw, and lets StartDownloadCoverAsync start again.
            isDoingWorkCovers = false;
        }

        /// <summary>
        /// Handles the big image and then the small image in the same way. A non-empty value from
        /// the (false) call is reported as is. Otherwise the (true) value is used as a URL: its
        /// file name is downloaded into the user's branding directory if not already present, and
        /// the local path is reported once the file exists. With no SendMessage listener set, the
        /// first branch is skipped and the download branch runs instead.
        /// </summary>
        private void worker_DoWorkBrandingImg(object sender, DoWorkEventArgs e)
        {
            URLRequest urlRequest = new URLRequest();

            if ((URLRequest.validationResult != null) && (URLRequest.validationResult.branding != null))
            {
                string savedUrl = URLRequest.validationResult.branding.GetDownloadedImgBig(true);
                string finalUrl = URLRequest.validationResult.branding.GetDownloadedImgBig(false);

                if (!String.IsNullOrEmpty(finalUrl) && (SendMessage != null))
                {
                    SendMessage("BrandingDownloadedBig", finalUrl);
                }
                else if (!String.IsNullOrEmpty(savedUrl)) {
                    string fileName = System.IO.Path.GetFileName(savedUrl);
                    string savePath = System.IO.Path.Combine(URLRequest.validationResult.GetUserBrandingDir(), fileName);

                    // An existing file is reused and not downloaded again.
                    if (!System.IO.File.Exists(savePath))
                    {
                        if (URLRequest.DownloadFileSimple(savedUrl, savePath + ".tmp"))
                        { //ok
                            
                            try
                            {
                                System.IO.File.Move(savePath + ".tmp", savePath);
                            }
                            catch (Exception)
                            {
                                Utility.DeleteLockedFile(savePath + ".tmp");
                            }
                        }
                    }
                    
                    if (SendMessage != null && System.IO.File.Exists(savePath))
                    {
                        SendMessage("BrandingDownloadedBig", savePath);
                    }
                }


                savedUrl = URLRequest.validationResult.branding.GetDownloadedImgSmall(true);
                finalUrl = URLRequest.validationResult.branding.GetDownloadedImgSmall(false);

                if (!String.IsNullOrEmpty(finalUrl) && (SendMessage != null))
                {
                    SendMessage("BrandingDownloadedSmall", finalUrl);
                }
                else if (!String.IsNullOrEmpty(savedUrl))
                {
                    string fileName = System.IO.Path.GetFileName(savedUrl);
                    string savePath = System.IO.Path.Combine(URLRequest.validationResult.GetUserBrandingDir(), fileName);

                    if (!System.IO.File.Exists(savePath))
                    {
                        if (URLRequest.DownloadFileSimple(savedUrl, savePath + ".tmp"))
                        { //ok
                            
                            try
                            {
                                System.IO.File.Move(savePath + ".tmp", savePath);
                            }
                            catch (Exception)
                            {
                                Utility.DeleteLockedFile(savePath + ".tmp");
                            }
                        }
                    }

                    if (SendMessage != null && System.IO.File.Exists(savePath))
                    {
                        SendMessage("BrandingDownloadedSmall", savePath);
                    }
                }
            }
        }
        /// <summary>
        /// Branding workers have no state to reset on completion, unlike cover workers.
        /// </summary>
        private void worker_RunWorkerCompletedBrandingImg(object sender, RunWorkerCompletedEventArgs e)
        {
        }
    }
}
