using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Logic;
using FenbeTor.Presentation;
using Forms = System.Windows.Forms;
using System.Web;

namespace FenbeTor.Views.Dialogs
{
    public partial class EditBookDlg : Window
    {
        /// <summary>
        /// cloudId and bookId are set by the caller before the dialog is shown. Modes 2 and 6 read
        /// bookId in Window_Loaded, and mode 2 adds cloudId to the request. Modes 3 and 4 write the
        /// chosen cloud back into cloudId.
        /// </summary>
        public string cloudId = "";
        public string bookId = "";

        /// <summary>
        /// Dialog mode. 1 adds a book to the checked clouds, 2 edits book bookId, 3 and 4 pick one
        /// cloud, 5 adds a local book and 6 edits one. The enum constructors cast EditBookAction
        /// and AddMediaType into this same number space.
        /// </summary>
        private int actionN = 1;
        private string mtitle;
        private string mdescr;
        private string murl;
        private string mthumbnail;

        // tooltip
        private Timer m_toolTipClosingTimer;
        private List<DalreNor.CloudItem> clList = new List<DalreNor.CloudItem>();

        private ToolTip m_toolTip = new ToolTip();

        public EditBookDlg(int actionN = 1)
        {
            InitializeComponent();
            Owner = MainWindow._self;

            this.actionN = actionN;

            // Created disarmed, with both due time and period infinite; only DisplayTooltip arms
            // it. The callback runs on a thread-pool thread, which is why it goes through the
            // Dispatcher.
            m_toolTipClosingTimer = new Timer(new TimerCallback(ToolTipClosingCallBack), null, Timeout.Infinite, Timeout.Infinite);
            // These are static events, so without the unhooking in Closed every dialog ever opened
            // would stay reachable and keep getting progress, error and logout calls.
            FileUploader2.SendUploadPercent += ReceivedUploadPercent;
            FileUploader2.SendUploadError += ReceivedUploadError;
            Messenger.DoLogout += DoLogout;
            Closed += (s, e) =>
            {
                FileUploader2.SendUploadPercent -= ReceivedUploadPercent;
                FileUploader2.SendUploadError -= ReceivedUploadError;
                Messenger.DoLogout -= DoLogout;
            };
        }

        public EditBookDlg(EditBookAction action) : this((int)action)
        {
        }

        public EditBookDlg(AddMediaType mediaType) : this((int)mediaType)
        {
        }

        /// <summary>
        /// Must be called before the dialog is shown, because the values are only copied into the
        /// controls in Window_Loaded, and only in modes 1, 3, 4 and 5. A null argument leaves that
        /// field as it is.
        /// </summary>
        public void SetupMediaInfo(string title, string descr, string url, string thumbnail)
        {
            mtitle = title;
            mdescr = descr;
            murl = url;
            mthumbnail = thumbnail;
        }

        private void title_TouchUp(object sender, System.Windows.Input.TouchEventArgs e)
        {
            Utility.ShowTouchKeyboard();
            this.Top = MainWindow._self.Top;
        }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Utility.CloseTouchKeyboard();

                if (actionN == 1 || actionN == 2)
                {
                    AddBookRequest req = new AddBookRequest();

                    // Only checked clouds are sent. In mode 2 the list is empty, since clList is
                    // filled only for modes 1, 3 and 4, so cloudIds ends up holding just cloudId,
                    // added on the worker.
                    foreach (DalreNor.CloudItem cloud in cloudsListBox.Items)
                    {
                        if (cloud.isChecked)
                        {
                            req.cloudIds.Add(cloud.id);
                        }
                    }

                    req.title = title.Text;
                    req.description = description.Text;
                    req.authorName = author.Text;
                    req.downloadURI = url.Text;
                    req.imageThumbnailURI = thumbnail.Text;
                    // IsChecked is bool?, so an indeterminate (null) state counts as false here.
                    req.options["disableComments"] = DisableComments.IsChecked == true ? true : false;
                    req.type = NotABook.IsChecked == true ? "Media" : "EBook";

                    // Mode 1 with no checked cloud returns silently and shows no message. Mode 2
                    // is let through because its cloud is added later.
                    if (req.cloudIds.Count == 0 && actionN == 1)
                    {
                        return;
                    }

                    if (!MakeChecks(req.title, req.downloadURI))
                    {
                        return;
                    }

                    // The path is read on the UI thread before queuing, because WPF controls throw
                    // when read from another thread. url.Text is a path only when the file exists;
                    // otherwise it is sent as a link.
                    string fpathToUpload = null;
                    if (File.Exists(url.Text))
                    {
                        fpathToUpload = url.Text;
                    }

                    loadingIndicator.Visibility = Visibility.Visible;
                    // Upload and request run on a thread-pool thread, so this handler returns at
                    // once. Every UI change after this point is marshalled back through the
                    // dispatcher.
                    ThreadPool.QueueUserWorkItem(delegate (object a)
                    {
                        if (fpathToUpload != null)
                        {
                            // Built before the upload so that success and failure are logged with
                            // the same file name and byte size.
                            Dictionary<string, object> data = new Dictionary<string, object>()
                            {
                                { "URL", Path.GetFileName(fpathToUpload) },
                                { "File Size", new FileInfo(fpathToUpload).Length }
                            };

                            // Blocks this worker until the upload finishes. A null or empty id
                            // means failure: the indicators are hidden, nothing is sent to the
                            // server and the dialog stays open.
                            string uploadId = UploadBook(fpathToUpload);
                            if (string.IsNullOrEmpty(uploadId))
                            {
                                FenbeTorApplication.dispatcher.Invoke(new Action(() =>
                                {
                                    loadingIndicator.Visibility = System.Windows.Visibility.Collapsed;
                                    percent.Visibility = System.Windows.Visibility.Collapsed;
                                    ActivityLogMgr.Instance.AddActivity("BookUpload", data, "Failure");
                                }));

                                return;
                            }

                            ActivityLogMgr.Instance.AddActivity("BookUpload", data, "Success");

                            // Once uploaded, the local path is not sent; the book is referred to
                            // by bookbytesUploadId instead.
                            req.downloadURI = "";
                            req.bookbytesUploadId = uploadId;
                        }

                        FenbeTorApplication.dispatcher.Invoke(new Action(() =>
                        {
                            percent.Visibility = System.Windows.Visibility.Collapsed;
                        }));

                        string errMsg = "";
                        string r = "";
                        if (actionN == 1)
                        {
                            r = new URLRequest().AddBook(req);
                        }
                        if (actionN == 2)
                        {
                            req.cloudIds.Add(cloudId);
                            r = new URLRequest().EditBook(req, bookId);
                        }

                        // The response is checked on the UI thread because failure opens a modal
                        // window and success sets DialogResult. errMsg is filled there through the
                        // out parameter.
                        FenbeTorApplication.dispatcher.Invoke(new Action(() =>
                        {
                            if (!ReqParser.IsResponceOk(r, out errMsg))
                            {
                                loadingIndicator.Visibility = System.Windows.Visibility.Collapsed;
                                percent.Visibility = System.Windows.Visibility.Collapsed;
                                new DalreNor.InfoMsgWindow(FenbeTor.Resources.Resources.STR_ERROR, FenbeTor.Resources.Resources.STR_FAIL_OPERATION + " " + errMsg, FenbeTor.Resources.Resources.STR_OK).ShowDialog();
                                return;
                            }

                            PollMgr.Instance.ForceDeltaPolling();

                            loadingIndicator.Visibility = System.Windows.Visibility.Collapsed;
                            percent.Visibility = System.Windows.Visibility.Collapsed;

                            // Mode 1 is not closed here. The tooltip arms the timer, and
                            // ToolTipClosingCallBack sets DialogResult one second later.
                            if (actionN == 1)
                            {
                                DisplayTooltip(this);
                            }
                            else
                            {
                                DialogResult = true;
                            }
                        }));
                    });

                    return;
                }

                // Modes 3 and 4 take the first checked cloud in the list's sorted order. If none
                // is checked, the dialog stays open with no message.
                if (actionN == 3 || actionN == 4)
                {
                    foreach (DalreNor.CloudItem cloud in cloudsListBox.Items)
                    {
                        if (cloud.isChecked)
                        {
                            cloudId = cloud.id;
                            DialogResult = true;
                            break;
                        }
                    }
                }

                if (actionN == 5)
                {
                    if (!MakeChecks(title.Text, url.Text))
                    {
                        return;
                    }

                    LocalCloudMgr.Instance.AddBookToLocalCloud(title.Text, url.Text, thumbnail.Text);
                    Close();
                    Messenger.SendUpdateClouds();
                }

                if (actionN == 6)
                {
                    if (!MakeChecks(title.Text, url.Text))
                    {
                        return;
                    }

                    LocalCloudMgr.Instance.EditLocalBook(bookId, title.Text, url.Text);
                    Close();
                    Messenger.SendUpdateClouds();
                }
            }
            catch (Exception ex)
            {
                // Covers only the work done on the UI thread; exceptions inside the queued worker
                // are not caught here.
                loadingIndicator.Visibility = System.Windows.Visibility.Collapsed;
                percent.Visibility = System.Windows.Visibility.Collapsed;
                LogWriter.Instance.WriteToLog("Exception in EditBookDialog.OkButtonClick: " + ex.Message);
            }
        }

        /// <summary>
        /// Shows one modal error for the first empty field, title before link, and returns false.
        /// Null and "" both fail; whitespace passes.
        /// </summary>
        private bool MakeChecks(string title, string downloadUri)
        {
            if (String.IsNullOrEmpty(title))
            {
                new DalreNor.InfoMsgWindow(FenbeTor.Resources.Resources.STR_ERROR, FenbeTor.Resources.Resources.STR_FILL_TITLE, FenbeTor.Resources.Resources.STR_OK).ShowDialog();
                return false;
            }

            if (String.IsNullOrEmpty(downloadUri))
            {
                new DalreNor.InfoMsgWindow(FenbeTor.Resources.Resources.STR_ERROR, FenbeTor.Resources.Resources.STR_FILL_URL, FenbeTor.Resources.Resources.STR_OK).ShowDialog();
                return false;
            }

            return true;
        }

        private void CancelButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Utility.CloseTouchKeyboard();
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog("Exception in EditBookDialog.CancelButtonClick: " + ex.Message);
            }

            // Set outside the try, so the dialog closes even when closing the touch keyboard
            // throws.
            this.DialogResult = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            strTitle.Text = FenbeTor.Resources.Resources.STR_TITLE + "*";
            strClouds.Text = FenbeTor.Resources.Resources.STR_CLOUDS + "*";

            if (actionN == 3)
            {
                textFields.Visibility = NotABook.Visibility = DisableComments.Visibility = System.Windows.Visibility.Collapsed;
                action.Text = "delete cloud";
            }

            if (actionN == 4)
            {
                textFields.Visibility = NotABook.Visibility = DisableComments.Visibility = System.Windows.Visibility.Collapsed;
                action.Text = "edit cloud";
                SaveBtn.Content = "ok";
            }

            if (actionN == 1 || actionN == 3 || actionN == 4)
            {
                foreach (DalreNor.CloudItem cl in DalreNor.CloudItems._self)
                {
                    // Exact, case-sensitive name matches keep these three clouds out of the
                    // choice. isChecked is written on the shared CloudItems._self items: only
                    // CloudsHolder.cloudId starts checked, which clears choices left by an earlier
                    // dialog.
                    if (!cl.name.Equals("My Purchases") && !cl.name.Equals("Local Books") && !cl.name.Equals("My Interactive Logins"))
                    {
                        if (cl.id.CompareTo(CloudsHolder.cloudId) == 0)
                        {
                            cl.isChecked = true;
                        }
                        else
                        {
                            cl.isChecked = false;
                        }

                        clList.Add(cl);
                    }
                }

                if (mtitle != null)
                {
                    title.Text = mtitle;
                }

                if (mdescr != null)
                {
                    description.Text = mdescr;
                }

                // A preset link marks the item as not a book, so it is saved with type "Media".
                if (murl != null)
                {
                    url.Text = murl;
                    NotABook.IsChecked = true;
                }

                if (mthumbnail != null)
                {
                    thumbnail.Text = mthumbnail;
                }
            }

            if (actionN == 2)
            {
                action.Text = "Edit Book";

                // If the book result or the book is missing, the method returns here with empty
                // fields, and the list's ItemsSource and sorting below are never set.
                var res = DataMgr.Instance.GetBookResult();
                if (res == null)
                {
                    return;
                }

                var book = res.FindById(bookId);
                if (book == null)
                {
                    return;
                }

                title.Text = book.title;
                description.Text = book.description;
                author.Text = book.authorName;
                url.Text = book.downloadURI;
                thumbnail.Text = book.imageThumbnailURI;

                cloudsPanel.Visibility = Visibility.Collapsed;

                if (book.IsNonBook())
                {
                    NotABook.IsChecked = true;
                }

                if (book.IsCommentingDisabled())
                {
                    DisableComments.IsChecked = true;
                }
            }

            if (actionN == 5)
            {
                cloudsPanel.Visibility = NotABook.Visibility = DisableComments.Visibility = System.Windows.Visibility.Collapsed;
                // Zero row heights hide the thumbnail, author and description rows while keeping
                // the grid layout.
                thumbnailGrid.Height = gridAuthor.Height = gridDescr.Height = new GridLength(0);
                urlTextBlock.Text = FenbeTor.Resources.Resources.STR_PATH + " *";

                if (mtitle != null)
                {
                    title.Text = mtitle;
                }

                if (mdescr != null)
                {
                    description.Text = mdescr;
                }

                if (murl != null)
                {
                    url.Text = murl;
                }

                if (mthumbnail != null)
                {
                    thumbnail.Text = mthumbnail;
                }
            }

            if (actionN == 6)
            {
                action.Text = FenbeTor.Resources.Resources.STR_EDIT_BOOK;
                urlTextBlock.Text = FenbeTor.Resources.Resources.STR_PATH + " *";

                cloudsPanel.Visibility = NotABook.Visibility = DisableComments.Visibility = System.Windows.Visibility.Collapsed;
                thumbnailGrid.Height = gridAuthor.Height = gridDescr.Height = new GridLength(0);

                var book = LocalCloudMgr.Instance.FindById(bookId);
                if (book != null)
                {
                    title.Text = book.title;
                    url.Text = book.downloadURI;
                }
            }

            cloudsListBox.ItemsSource = clList;
            // foreach over cloudsListBox.Items walks this sorted view, so sorting decides which
            // checked cloud modes 3 and 4 pick.
            cloudsListBox.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("name", System.ComponentModel.ListSortDirection.Ascending));

            // Modes 3 and 4 with nothing to pick close straight away, leaving DialogResult unset.
            if (cloudsListBox.Items.Count == 0)
            {
                if (actionN == 3 || actionN == 4)
                {
                    Close();
                }
            }
        }

        private void uploadButton_Click(object sender, RoutedEventArgs e)
        {
            string filter = "Book Files|*.pdf;*.epub|PDF Files (*.pdf)|*.pdf|EPUB Files (*.epub)|*.epub";
            var open = new Forms.OpenFileDialog();
            open.Filter = filter;

            if (open.ShowDialog() == Forms.DialogResult.OK)
            {
                url.Text = open.FileName;
            }
        }

        /// <summary>
        /// Blocks until the upload ends, so call it off the UI thread. Returns result.userUploadId
        /// from the JSON reply. It returns null on any exception, a missing key or a non-string
        /// value.
        /// </summary>
        string UploadBook(string filePath)
        {
            string uploadId = null;
            try
            {
                var result = new URLRequest().UploadFile(filePath, "Book", "");
                var dict = ReqParser.JsonStringToDictionary2(result);
                if (dict != null && dict.ContainsKey("result"))
                {
                    var dictResult = dict["result"] as Dictionary<string, object>;
                    if (dictResult != null && dictResult.ContainsKey("userUploadId"))
                    {
                        return dictResult["userUploadId"] as string;
                    }
                }
            }
            catch (Exception)
            {
            }

            return uploadId;
        }

        private void url_TextChanged(object sender, TextChangedEventArgs e)
        {
            var parser = new ReqParser();
            // YouTube is checked before Vimeo. Every text change rewrites the thumbnail, replacing
            // one the user typed. Other links leave it alone.
            if (parser.IsYouTubeUrl(url.Text))
            {
                thumbnail.Text = DataMgr.GetStringForConfigurableParam(ConfigurableParams.Misc_YouTube_ThumbnailURL, parser.GetYouTubeVideoId(url.Text), false);
                return;
            }

            if (parser.IsVimeoUrl(url.Text))
            {
                string thumb;
                parser.GetVimeoDescriptionAndThumbnail(url.Text, out thumb);
                thumbnail.Text = thumb;
            }
        }

        /// <summary>
        /// Raised from the uploader's thread. Invoke blocks that thread until the UI has updated.
        /// </summary>
        void ReceivedUploadPercent(string prc)
        {
            FenbeTorApplication.dispatcher.Invoke(new Action(() =>
            {
                percent.Visibility = System.Windows.Visibility.Visible;
                percent.Text = prc + "%";
            }));
        }

        void ReceivedUploadError(string msg)
        {
            FenbeTorApplication.dispatcher.Invoke(new Action(() =>
            {
                ActivityLogMgr.Instance.AddActivity("BookUpload", "err=" + msg, "Failure");

                new DalreNor.InfoMsgWindow(FenbeTor.Resources.Resources.STR_ERROR, msg, FenbeTor.Resources.Resources.STR_OK).ShowDialog();
            }));
        }

        /// <summary>
        /// Raised from any thread. Exceptions are swallowed so that, in a multicast delegate, the
        /// remaining logout handlers still run.
        /// </summary>
        void DoLogout()
        {
            try
            {
                FenbeTorApplication.dispatcher.Invoke(new Action(() =>
                {
                    Close();
                }));
            }
            catch (Exception)
            {
            }
        }

        public void DisplayTooltip(UIElement placementTarget)
        {
            m_toolTip.Content = "Cloud Tile Created";
            m_toolTip.Placement = System.Windows.Controls.Primitives.PlacementMode.Center;
            m_toolTip.PlacementTarget = placementTarget;
            m_toolTip.IsOpen = true;
            // One-shot: fires once after 1000 ms, with no period.
            m_toolTipClosingTimer.Change(1000, Timeout.Infinite);
        }

        private void ToolTipClosingCallBack(object p_useless)
        {
            this.Dispatcher.Invoke(
                new Action(
                    delegate
                    {
                        // Skipped when the window is no longer shown, so nothing is set on a
                        // dialog the user closed during that second.
                        if (IsVisible)
                            DialogResult = true;
                    }
                )
            );
        }
    }
}
