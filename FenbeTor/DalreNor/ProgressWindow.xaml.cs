using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using FenbeTor.Logic.RCLibrary;

namespace DalreNor
{
    /// <summary>
    /// Runs an operation with progress. "downloadBook": downloads a book's file (or its RCS bookbytes / RCS update)
    /// to where CloudsHolder.GetBookPath finds it, shows the progress here and on the book's tile, then tells the callback.
    /// </summary>
    public partial class ProgressWindow : Window
    {
        /// <summary>
        /// Keys read are operation, bookId, cloudId, annotId, downloadRcsUpdate and
        /// onSuccessfulDownloadDeleteFile; a missing key reads as null.
        /// </summary>
        private Dictionary<string, object> parameters;
        private Dispatcher dispatcher;
        private ICallback callback;

        private FileDownloader3 downloader;
        /// <summary>
        /// finished makes the callback fire only once; cancelled is set when the window closes
        /// before finishing, and it stops the candidate loop.
        /// </summary>
        private bool cancelled = false;
        private bool finished = false;
        private string bookId;
        private string cloudId;
        private string annotId;

        public ProgressWindow(Dictionary<string, object> parameters, Window owner, Dispatcher dispatcher, ICallback callback)
        {
            InitializeComponent();
            Owner = owner;
            this.parameters = parameters;
            this.dispatcher = dispatcher;
            this.callback = callback;

            bookId = GetParam("bookId") as string;
            cloudId = GetParam("cloudId") as string;
            annotId = GetParam("annotId") as string;
            Title = FenbeTor.Resources.Resources.STR_DOWNLOADING2;
            cancelBtn.Content = FenbeTor.Resources.Resources.STR_CANCEL;
        }

        private object GetParam(string key)
        {
            object val;
            if (parameters != null && parameters.TryGetValue(key, out val))
                return val;
            return null;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Any other operation closes at once, and Window_Closing then reports it as a cancel.
            if ("downloadBook".Equals(GetParam("operation") as string))
            {
                StartDownloadBook();
            }
            else
            {
                Close();
            }
        }

        private void StartDownloadBook()
        {
            RCBookResult bookResult = DataMgr.Instance.GetBookResult();
            RCBook book = bookResult != null ? bookResult.FindById(bookId) : null;
            if (book == null)
            {
                Finish(FenbeTor.Resources.Resources.STR_BOOK_CANT_BE_OPENED);
                return;
            }

            // Only a boxed true bool counts; a missing or non-bool value means a plain download.
            bool rcsUpdate = GetParam("downloadRcsUpdate") is bool && (bool)GetParam("downloadRcsUpdate");
            titleText.Text = rcsUpdate ? FenbeTor.Resources.Resources.STR_UPDATE_CONTENT_AVAILABLE + " " + book.title
                                       : FenbeTor.Resources.Resources.STR_DOWNLOADING.Replace("[title]", book.title);

            List<RCBook.DownloadVariant> candidates = new List<RCBook.DownloadVariant>();
            // RCS books can offer several bookbytes candidates. Other books get one, from
            // downloadURI, into the shared books directory with unknown size (-1).
            if (book.isRcsBook())
            {
                candidates = RcsMgr.getDownloadCandidates(book, new RcsMgr.ResourceType(RcsMgr.ResourceType.Bookbytes),
                                                          ServerEnvironment.get(), RcsMgr.getResourcesIndexes(book));
            }
            else if (!string.IsNullOrEmpty(book.downloadURI))
            {
                string fileName = book.GetFileName();
                if (fileName == null)
                {
                    string type = Utility.GetValueDictStr(book.rcGetProperties(), "k_bookbytesType") as string;
                    // Example: id "42" with type "PDF" gives "42.pdf"; no type gives "42.epub".
                    fileName = book.id + "." + (string.IsNullOrEmpty(type) ? "epub" : type.ToLower());
                }
                candidates.Add(new RCBook.DownloadVariant(book.downloadURI, Path.Combine(Utility.GetSharedBooksDir(), fileName), -1));
            }

            // No candidates is reported with the not-purchased error.
            if (candidates.Count == 0)
            {
                Finish(book.GetErrorDescr(RCBook.ErrorDescrKeys.ErrNotPurchasedBook));
                return;
            }

            // The tile shows downloading at 0% before the worker starts.
            CloudItems._self.SetDownloadingStatus(bookId, true);
            CloudItems._self.SetDownlPrc(bookId, 0.0);
            // SendProgress is static. OnProgress filters it by sender, and the handler is removed
            // once the loop ends.
            FileDownloader3.SendProgress += OnProgress;

            ThreadPool.QueueUserWorkItem(delegate (object a)
            {
                string error = null;
                // Candidates are tried in order until one succeeds or the user cancels; error
                // keeps the last failure.
                foreach (RCBook.DownloadVariant candidate in candidates)
                {
                    if (candidate.url == null || candidate.filePath == null)
                        continue;
                    dispatcher.Invoke(new Action(() =>
                    {
                        urlText.Text = FenbeTor.Resources.Resources.STR_DOWNLOADING_FROM + " " + candidate.url;
                    }));
                    // Unknown or non-positive sizes are passed as 0.
                    error = Download(candidate.url, candidate.filePath, candidate.fileSize > 0 ? candidate.fileSize : 0);
                    if (error == null || cancelled)
                        break;
                }
                FileDownloader3.SendProgress -= OnProgress;

                if (error == null && !cancelled)
                {
                    string oldFile = GetParam("onSuccessfulDownloadDeleteFile") as string;
                    string newFile = CloudsHolder.Instance.GetBookPath(bookId);
                    // The old file is deleted only after a successful download, and only if it is
                    // not the new book path.
                    if (!string.IsNullOrEmpty(oldFile) && !oldFile.Equals(newFile))
                    {
                        Utility.DeleteLockedFile(oldFile);
                    }
                }
                // Finish closes the window, so it must run on the UI thread.
                dispatcher.Invoke(new Action(() => Finish(error)));
            });
        }

        // downloads into path.tmp and moves it to path; returns null on success or the error text
        private string Download(string url, string path, long size)
        {
            // Downloading into .tmp keeps a partial file from replacing a good one at path.
            string tmpPath = path + ".tmp";
            DownloadResult? result = null;
            // result is read only after StartDownload returns, and the handler is removed in
            // finally, so the finished event must arrive before then. Otherwise result stays null
            // and STR_UNKNOWN_ERROR is returned.
            FileDownloader3.InfoDelegate onFinished = delegate (DownloadResult dr)
            {
                // SendDownloadFinished is static; only results sent for this window count.
                if (dr.sender == (object)this)
                    result = dr;
            };
            FileDownloader3.SendDownloadFinished += onFinished;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                downloader = new FileDownloader3();
                downloader.StartDownload(this, url, tmpPath, size);
            }
            catch (Exception ex)
            {
                result = new DownloadResult(this, DownloadResult.Status.Error, ex.Message, null);
            }
            finally
            {
                FileDownloader3.SendDownloadFinished -= onFinished;
            }

            if (cancelled || result == null || result.Value.status != DownloadResult.Status.Ok)
            {
                Utility.DeleteLockedFile(tmpPath);
                return result == null ? FenbeTor.Resources.Resources.STR_UNKNOWN_ERROR : result.Value.message;
            }
            try
            {
                // File.Move fails when the target exists, so the old file is removed first.
                if (File.Exists(path))
                    Utility.DeleteLockedFile(path);
                File.Move(tmpPath, path);
            }
            catch (Exception ex)
            {
                Utility.DeleteLockedFile(tmpPath);
                return ex.Message;
            }
            return null;
        }

        private void OnProgress(int progressPercentage, object sender)
        {
            if (sender != (object)this)
                return;
            // BeginInvoke, so UI updates don't block the download thread.
            dispatcher.BeginInvoke(new Action(() =>
            {
                progressBar.Value = progressPercentage;
                prcText.Text = progressPercentage + "%";
                CloudItems._self.SetDownlPrc(bookId, progressPercentage);
            }));
        }

        private void Finish(string error)
        {
            // finished is set before Close, so Window_Closing does not also report a cancel; the
            // tile gets 101, the same value the cancel path in Window_Closing uses.
            if (finished)
                return;
            finished = true;
            CloudItems._self.SetDownlPrc(bookId, 101.0);
            Close();

            if (cancelled)
            {
                callback.onDownloadCancel(bookId);
            }
            else if (error != null)
            {
                callback.onDownloadError(error);
            }
            else
            {
                callback.onDownloadFinished(cloudId, bookId, annotId);
            }
        }

        /// <summary>
        /// The cancel itself is handled in Window_Closing.
        /// </summary>
        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // While a download runs, closing is vetoed and the downloader stopped; the worker then
            // calls Finish, which closes the window and reports the cancel. If no download has
            // started, the cancel is reported here.
            if (!finished)
            {
                cancelled = true;
                if (downloader != null)
                {
                    downloader.Stop();
                    e.Cancel = true;
                    return;
                }
                finished = true;
                CloudItems._self.SetDownlPrc(bookId, 101.0);
                callback.onDownloadCancel(bookId);
            }
        }

    }
}
