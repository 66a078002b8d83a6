/*
 * Carries out user-level actions for the reader client: opening a book, logging out, handling
 * links passed in from outside, and a few helpers. ReadBook asks ControllerAction which action to
 * take, then shows a dialog, starts a download window or hands the book to CaldaDorMgr.
 * ReadBook_old makes the same kind of decision itself from the book's property dictionary.
 * Download windows are given this object, and onDownloadFinished re-enters ReadBook with the same
 * ids. LogOut stops services, blanks stored credentials and in-memory lists, deletes cache files
 * and returns to the login view.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Web;
using System.Windows.Input;
using System.Windows.Threading;

using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using CaldaDor;

using FenbeTor.Resources;
using FenbeTor.Views;
using FenbeTor.Views.Dialogs;
using FenbeTor.Logic.RCLibrary.controllers;
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Presentation;

using Newtonsoft.Json;
using System.Web.Configuration;


namespace DalreNor
{
    /// <summary>
    /// Implements ICallback so instances can be handed to ProgressWindow; the class holds no
    /// instance state, so a fresh instance, as onDownloadFinished creates, behaves like any other.
    /// </summary>
    class ActionPerformer : ICallback
    {
        // find a window by its class name
        [DllImport("User32.Dll", EntryPoint = "FindWindow")]
        public static extern IntPtr FindWindow(String lpClassName, String lpWindowName);

        // the next top-level window of a class after a given one
        [DllImport("user32.dll", EntryPoint = "FindWindowEx")]
        public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, String lpszClass, String lpszWindow);

        // used to send WM_CLOSE
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        public static extern int SendMessage(IntPtr hwnd, int msg, IntPtr wParam, [MarshalAs(UnmanagedType.LPStr)] string lParam);




        //*********************************************************************************
        //
        //                           TOP LEVEL FUNCTIONS:  ReadBook, LogOut
        //
        //*********************************************************************************
        public void ReadBook(string cloudId, string bookId, string annotId=null)
        {
            // The controller makes every decision here; a null result means nothing is to be done,
            // and the book's CloudItems entry gets the same 101.0 value used on cancel and before
            // opening.
            ActionResult actres = ControllerAction.ReadBook(cloudId, bookId, annotId);
            if (actres == null)
            {
                CloudItems._self.SetDownlPrc(bookId, 101.0);
                return;
            }


            // Each action reads its own keys from data: AddMedia uses cloudId, AddLocal prm,
            // ErrorMsg msg, GotoWebBrowserView bookId, UpdateIsAvailable bookId and
            // onSuccessfulDownloadDeleteFile, OpenBook book. An action string matching no branch
            // does nothing.
            string action = actres.action;
            Dictionary<string, object> data = actres.data;

            if (action.Equals("AddMedia"))
            {
                AddMedia(data["cloudId"] as string);
            }
            else
            if (action.Equals("AddLocal"))
            {
                // prm is cast directly to int, so it must arrive boxed as an int.
                new EditBookDlg((int)data["prm"]).ShowDialog();
            }
            else
            if (action.Equals("ErrorMsg"))
            {
                new InfoMsgWindow(Resources.STR_ERROR, ((data["msg"] as string)), Resources.STR_OK).ShowDialog();
            }
            else
            if (action.Equals("GotoWebBrowserView"))
            {
                FenbeTorApplication._self.GotoWebBrowserView(new Dictionary<string, string> { { "bookId", data["bookId"] as string } });
            }
            else
            if (action.Equals("UpdateIsAvailable"))
            {
                InfoMsgWindow dlg = new InfoMsgWindow(Resources.STR_UPDATE_CONTENT_AVAILABLE,
                                                            Resources.STR_UPDATE_CONTINUE, 
                                                            Resources.STR_UPDATE, 
                                                            Resources.STR_CONTINUE);
                dlg.ShowDialog();
                // DialogResult is a nullable bool, so only an explicit true starts the update
                // download; false or null open the book as it is.
                if (dlg.DialogResult == true)
                {
                    Dictionary<string, object> parameters = new Dictionary<string, object> { { "bookId", bookId } };
                    parameters["cloudId"] = cloudId;
                    parameters["bookId"] = bookId;
                    parameters["downloadRcsUpdate"] = true;
                    // The controller's path goes under onSuccessfulDownloadDeleteFile with the
                    // downloadRcsUpdate flag, and this object is passed to the window as its
                    // callback.
                    parameters["onSuccessfulDownloadDeleteFile"] = data["onSuccessfulDownloadDeleteFile"] as string;
                    parameters["operation"] = "downloadBook";
                    (new ProgressWindow(parameters, MainWindow._self, FenbeTorApplication.dispatcher, this)).ShowDialog();
                }
                else
                {
                    CaldaDor.CaldaDorMgr.Instance.OpenBook(CloudsHolder.Instance.GetBookById(data["bookId"] as string), cloudId, MainWindow._self.frame, MainWindow._self.GetCurrentPage(), FenbeTorApplication.dispatcher);
                }
            }
            else
            if (action.Equals("DownloadBook"))
            {
                // Unlike the update download above, this request carries annotId along with the
                // book and cloud ids.
                new ProgressWindow(new Dictionary<string, object> { { "bookId", bookId }, { "cloudId", cloudId }, { "annotId", annotId }, { "operation", "downloadBook" } }, MainWindow._self, FenbeTorApplication.dispatcher, this).ShowDialog();
            }
            else
            if (action.Equals("OpenBook"))
            {
                // The entry is set to 101.0 before opening, the same value used on cancel and on a
                // null controller result.
                CloudItems._self.SetDownlPrc(bookId, 101.0);
                CaldaDor.CaldaDorMgr.Instance.OpenBook(data["book"] as RCBook, cloudId, MainWindow._self.frame, MainWindow._self.GetCurrentPage(), FenbeTorApplication.dispatcher);
            }
        }




        /// <summary>
        /// Makes the open decision locally instead of through ControllerAction: it looks the book
        /// up, checks purchase, DRM type, expiry, updates and online state, then reports an error,
        /// downloads or opens. Every step sits inside the try, so no exception leaves the method;
        /// it is logged and the cursor reset.
        /// </summary>
        public void ReadBook_old(string cloudId, string bookId, string annotId=null)
        {
            try
            {
                string downloadURI = "";
                string drmType = "";
                // These shared fields are written first, so they name the requested book even when
                // a later step returns early or throws.
                CloudsHolder.cloudId = cloudId;
                CloudsHolder.bookId = bookId;
                StateWatcher.openedBookId = bookId;

                // add_media and add_local are reserved ids handled before any lookup; add_media
                // uses cloudId as the target.
                if (bookId.CompareTo("add_media") == 0)
                {
                    AddMedia(cloudId);
                    return;
                }

                if (bookId.CompareTo("add_local") == 0)
                {
                    new EditBookDlg(EditBookAction.ADD_TO_MY_LOCAL_CLOUD).ShowDialog();
                    return;
                }



                RCBookResult bookResult = DataMgr.Instance.GetBookResult();
                if (bookResult != null)
                {
                    // The DataMgr book result is searched first, then the local cloud; a local
                    // book's path is taken only if its file exists, otherwise downloadURI stays
                    // empty.
                    RCBook book = bookResult.FindById(bookId);
                    if (book == null)
                    {
                        book = LocalCloudMgr.Instance.FindById(bookId);
                        if (book != null && File.Exists(book.downloadURI))
                        {
                            downloadURI = book.downloadURI;
                        }
                    }
                    if (book == null)
                    {
                        ActivityLogMgr.Instance.AddActivityBookOpen(bookId, cloudId, "Not found", "Book Id is unknown", "Failure");
                        new InfoMsgWindow(Resources.STR_ERROR, Resources.STR_BOOK_CANT_BE_OPENED, Resources.STR_OK).ShowDialog();
                        return;
                    }

                    Dictionary<string, object> dict = book.rcGetProperties();

                    bool isLocked = Convert.ToBoolean(Utility.GetValueDictStr(dict, "k_isLocked"));
                    drmType = Utility.GetValueDictStr(dict, "k_drmType") as string;
                    // k_downloadedFilePath is only a fallback; a verified local file path found
                    // above takes precedence.
                    if (string.IsNullOrEmpty(downloadURI))
                    {
                        downloadURI = Utility.GetValueDictStr(dict, "k_downloadedFilePath") as string;
                    }

                    // Non-book items never open in the reader: without a downloadURI they count as
                    // not purchased, offline they fail without an activity entry, and otherwise
                    // they open as an LTI launch or in the web view; every path returns here.
                    if (book != null && book.IsNonBook())
                    {
                        if (book.downloadURI==null)
                        {
                            ActivityLogMgr.Instance.AddActivityBookOpen(bookId, cloudId, "Not available", book.GetErrorDescr(RCBook.ErrorDescrKeys.ErrNotPurchasedContent), "Failure");
                            new InfoMsgWindow(Resources.STR_ERROR, book.GetErrorDescr(RCBook.ErrorDescrKeys.ErrNotPurchasedContent), Resources.STR_OK).ShowDialog();
                        }
                        else
                        {
                            if (!StateWatcher.isOnline)
                            {
                                new InfoMsgWindow(Resources.STR_ERROR, Resources.STR_NOT_CONNECTED, Resources.STR_OK).ShowDialog();
                                return;          
                            }

                            ActivityLogMgr.Instance.AddActivityBookOpen(bookId, cloudId, null, null, "Success");
                            if (book.intLoginData != null && book.intLoginData.ltiWinLaunch)
                            {
                                new URLRequest().GetLtiLaunchData(book.id);
                                // The launch URL puts bookId and the cached AccessToken in the
                                // query and is opened with Process.Start, which hands it to the
                                // system's default handler.
                                String url = string.Format(StateWatcher.getServerUrl(true, false) + "lti_launch?bookId={0}&auth={1}", bookId, CacheHolder.Instance.GetValue("AccessToken"));
                                Process.Start(url);
                            }
                            else
                            {
                                FenbeTorApplication._self.GotoWebBrowserView(new Dictionary<string, string> { { "bookId", book.id } });
                            }
                        }
                        return;
                    }
                    else
                    {
                        // A locked book is reported as not purchased unless its DRM type is RCS
                        // and it has expired, which shows the licence-expired text and logs
                        // Expired. For example a locked ACS book gives Not available and never
                        // reaches the ACS check below.
                        if (isLocked)
                        {
                            RCBook.ErrorDescrKeys errorKey = RCBook.ErrorDescrKeys.ErrNotPurchasedBook;
                            if ("RCS".Equals(drmType) && book.isExpired())
                            {
                                errorKey = RCBook.ErrorDescrKeys.ErrLicenceExpiredShort;
                            }
                            ActivityLogMgr.Instance.AddActivityBookOpen(bookId, cloudId, (errorKey == RCBook.ErrorDescrKeys.ErrLicenceExpiredShort ? "Expired" : "Not available"), book.GetErrorDescr(errorKey), "Failure");
                            new InfoMsgWindow(Resources.STR_ERROR, book.GetErrorDescr(errorKey), Resources.STR_OK).ShowDialog();
                            return;
                        }
                        
                        // Declining the update does not return: the flow goes on to the ACS check
                        // and then opens or downloads as usual.
                        if (Convert.ToBoolean(Utility.GetValueDictStr(dict, "k_isUpdateAvailable")))
                        {
                            InfoMsgWindow dlg = new InfoMsgWindow(  Resources.STR_UPDATE_CONTENT_AVAILABLE,
                                                                    Resources.STR_UPDATE_CONTINUE,
                                                                    Resources.STR_UPDATE,
                                                                    Resources.STR_CONTINUE);
                            dlg.ShowDialog();
                            if (dlg.DialogResult == true)
                            {
                                Dictionary<string, object> parameters = new Dictionary<string, object> { { "bookId", bookId } };
                                parameters["cloudId"] = cloudId;
                                parameters["bookId"] = bookId;
                                parameters["downloadRcsUpdate"] = true;
                                parameters["onSuccessfulDownloadDeleteFile"] = Utility.GetValueDictStr(dict, "k_downloadedFilePath") as string;
                                parameters["operation"] = "downloadBook";
                                (new ProgressWindow(parameters, MainWindow._self, FenbeTorApplication.dispatcher, this)).ShowDialog();
                                return;
                            }
                        }

                        // Unlocked ACS books are refused even when a file path is known.
                        if ("ACS".Equals(drmType))
                        {
                            string errorDescr = book.GetErrorDescr(RCBook.ErrorDescrKeys.ErrNotSupported);
                            ActivityLogMgr.Instance.AddActivityBookOpen(bookId, cloudId, "Not supported", errorDescr, "Failure");
                            new InfoMsgWindow(Resources.STR_ERROR, errorDescr, Resources.STR_OK).ShowDialog();
                            return;
                        }
                    } 
                }

                // downloadURI is empty here when no file was found or when DataMgr had no book
                // result at all; in that second case every call ends in a download.
                if (string.IsNullOrEmpty(downloadURI))
                {
                    new ProgressWindow(new Dictionary<string, object> { { "bookId", bookId }, { "cloudId", cloudId }, { "annotId", annotId }, { "operation", "downloadBook" } }, MainWindow._self, FenbeTorApplication.dispatcher, this).ShowDialog();
                    return;
                }

                string path = CloudsHolder.Instance.GetBookPath(bookId);
                CloudItems._self.SetDownlPrc(bookId, 101.0);

                Mouse.OverrideCursor = Cursors.Wait;
                Mouse.OverrideCursor = null;
                // The book is looked up again the same way; bookResult cannot be null here,
                // because that case always left downloadURI empty and returned above.
                if (bookResult != null)
                {
                    RCBook book = bookResult.FindById(bookId);
                    if (book == null)
                    {
                        book = LocalCloudMgr.Instance.FindById(bookId);
                    }

                    // A known annotation with a page location sets
                    // StateWatcher.pageFromExternalUrl, the same field OnOpenExternalUrl fills
                    // from a link's page value.
                    if (!string.IsNullOrEmpty(annotId))
                    {
                        RCAnnotation annot = AnnotationsHolder.Instance.GetAnnotationById(annotId);
                        if (annot != null)
                        {
                            string location = annot.GetPageLocation();
                            if (!string.IsNullOrEmpty(location))
                            {
                                StateWatcher.pageFromExternalUrl = location;
                            }
                        }
                    }

                    ActivityLogMgr.Instance.AddActivityBookOpen(bookId, cloudId, null, null, "Success");
                    CaldaDor.CaldaDorMgr.Instance.OpenBook(book, cloudId, MainWindow._self.frame, MainWindow._self.GetCurrentPage(), FenbeTorApplication.dispatcher);
                }
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                LogWriter.Instance.WriteToLog("Exception in ActionPerformer.ReadBook: " + ex.Message);
            }
        }


        /// <summary>
        /// Runs the whole read flow again on a new instance, so the downloaded book passes the same
        /// checks before opening.
        /// </summary>
        public void onDownloadFinished(string cloudId, string bookId, string annotId)
        {
            new ActionPerformer().ReadBook(cloudId, bookId, annotId);
        }

        /// <summary>
        /// A cancelled download resets the entry to the same 101.0 value used before opening.
        /// </summary>
        public void onDownloadCancel(string bookId)
        {
            CloudItems._self.SetDownlPrc(bookId, 101.0);
        }

        public void onDownloadError(string msg)
        {
            new InfoMsgWindow(Resources.STR_ATTENTION, msg, Resources.STR_OK).ShowDialog();
        }


        /// <summary>
        /// Each stage has its own try, so a failure while stopping services does not stop
        /// credentials from being blanked, and neither stops file deletion, the activity entry or
        /// the return to the login view.
        /// </summary>
        public void LogOut()
        {
            // The email is read before loginResult is cleared below, because the logout activity
            // entry and the login view both still use it.
            string email = "";

            if(URLRequest.loginResult != null)
            {
                email = URLRequest.loginResult.GetEmail();
            }

            string password;

            try
            {
                StateWatcher.activityFullyLoaded = false;
                StateWatcher.activationWarningGiven = false;

                ServiceNotificationMgr.Instance.StopService();
                BookmarkMgr.Instance.StopService();
                ActivityMgr.Instance.StopService();
                AppStateMgr.Instance.StopService();

                DbMgr.Instance.OnLogout();

                CloudItems._self.Clear();
                ActivityItems._self.Clear();

                BookCoverMgr.Instance.ClearAll();

            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog("Exception in ActionPerformer.Logout (1): " + ex.Message);
            }


            // The password is captured just before the next stage blanks it, for the same logout
            // activity entry.
            password = URLRequest.dalreNorPassword;

            try
            {
                // empty login data
                CacheHolder.Instance.SetValue("DalreNorLogin", "", "Settings");
                CacheHolder.Instance.SetValue("DalreNorPassword", "", "Settings");
                CacheHolder.Instance.SetValue("QuarorenLogin", "", "Settings");
                CacheHolder.Instance.SetValue("QuarorenPassword", "", "Settings");
                CacheHolder.Instance.SetValue("AccessToken", "", "Settings");
                CacheHolder.Instance.SetValue("RefreshToken", "", "Settings");

                // The six stored settings are blanked first, and only then is the in-memory cache
                // cleared.
                CacheHolder.Instance.ClearValues();

                URLRequest.loginResult = null;
                URLRequest.ClearLoginData();
                URLRequest.dalreNorPassword = "";
                URLRequest.userForResellerAdmin = "";

                LocalCloudMgr.Instance.Clear();
                DataMgr.Instance.Clear();

                CaldaDorMgr.Instance.OnLogout();
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog("Exception in ActionPerformer.Logout (2): " + ex.Message);
            }


            // false keeps the user settings directory, so only login data, read stats and
            // top-level cache files are removed.
            DeleteCacheFiles(false);

            try
            {
                // The entry uses the captured email and password because the session has already
                // been torn down; any failure here is ignored.
                ActivityLogMgr.Instance.AddActivity("Logout", "", "Success", true, email, password);
            }
            catch (Exception ex)
            {
            }


            FenbeTorApplication._self.GotoLoginView(email);
        }


        /// <summary>
        /// Removes logindata, readstats and every *.cache file directly in the app data folder,
        /// without searching subfolders; with true it first deletes the user's settings folder
        /// recursively. That deletion has its own catch, so its failure still lets the file
        /// deletions run, while a failure in the file stage is logged.
        /// </summary>
        public void DeleteCacheFiles(bool deleteUserSettingsDir = false)
        {
            try
            {
                if (deleteUserSettingsDir == true && URLRequest.loginResult.login != null)
                {
                    try
                    {
                        string path = URLRequest.loginResult.GetUserSettingsDir(); 
                        DirectoryInfo di = new DirectoryInfo(path);
                        di.Delete(true);
                    }
                    catch (Exception ex) { }
                }

                Utility.DeleteLockedFile(Utility.GetAppDataDalreNorDir() + "\\logindata");
                Utility.DeleteLockedFile(Utility.GetAppDataDalreNorDir() + "\\readstats");

                string[] cache_files = Directory.GetFiles(Utility.GetAppDataDalreNorDir(), "*.cache", SearchOption.TopDirectoryOnly);
                foreach (string cache_file in cache_files)
                {
                    Utility.DeleteLockedFile(cache_file);
                }

            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog("Exception in ActionPerformer.DeleteCacheFiles: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the device description as one-line JSON; deviceId is left empty, activated is
        /// always false, appVersion is the entry assembly's version and ramSize is total physical
        /// memory in bytes.
        /// </summary>
        public string CollectDeviceInfo()
        {
            DeviceInfo deviceInfo = default(DeviceInfo);
            deviceInfo.osName = "Windows";
            deviceInfo.osVersion = Utility.GetOSFriendlyName();
            deviceInfo.deviceId = "";
            deviceInfo.localIpAddr = Utility.GetLocalIPAddress();
            deviceInfo.appVersion = (System.Reflection.Assembly.GetEntryAssembly().GetName().Version).ToString();

            string proxy = CacheHolder.Instance.GetValue("Proxy");


            // Empty, auto or none mean no proxy; any other stored value sets proxyUsed. The
            // comparisons are case-sensitive, so Auto counts as a proxy.
            if (string.IsNullOrEmpty(proxy) || proxy.CompareTo("auto") == 0 || proxy.CompareTo("none") == 0)
            {
                deviceInfo.proxyUsed = false;
            }
            else
            {
                deviceInfo.proxyUsed = true;
            }

            deviceInfo.activated = false;

            Microsoft.VisualBasic.Devices.ComputerInfo ci = new Microsoft.VisualBasic.Devices.ComputerInfo();
            deviceInfo.ramSize = ci.TotalPhysicalMemory.ToString();
            // WPF reports the primary screen in device-independent units, so a 1920 by 1080 screen
            // at 150% scaling gives 1280x720.
            deviceInfo.displayResolution = System.Windows.SystemParameters.PrimaryScreenWidth + "x" + System.Windows.SystemParameters.PrimaryScreenHeight;

            return Newtonsoft.Json.JsonConvert.SerializeObject(deviceInfo, Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Sends WM_CLOSE to every top-level window of the CefBrowserWindow class. The successor is
        /// looked up while the current handle is still valid, and SendMessage waits until the
        /// window has processed the message.
        /// </summary>
        public void CloseCefWindows()
        {
            IntPtr hwnd, next = FindWindow("CefBrowserWindow", null);

            for (; ; )
            {
                hwnd = next;
                if (hwnd == IntPtr.Zero) break;
                // each window gets the close message once: one that does not close at once is not asked again and again
                next = FindWindowEx(IntPtr.Zero, hwnd, "CefBrowserWindow", null);

                SendMessage(hwnd, 0x0010, IntPtr.Zero, "");
            }
        }

        /// <summary>
        /// Opens the content book for the given cloud in the main window's frame; both read flows
        /// route add-media requests here.
        /// </summary>
        public void AddMedia(string cloudId)
        {
            CaldaDorMgr.Instance.OpenContentBook(cloudId, MainWindow._self.frame, MainWindow._self.GetCurrentPage(), FenbeTorApplication.dispatcher);
        }


        /// <summary>
        /// Handles a link passed in from outside. A link naming another user by u or uid logs the
        /// current user out instead of opening anything, and one missing cid or bid is ignored
        /// silently. Otherwise the book must be in the current book result, the cloud may be
        /// swapped for My Purchases, and an optional page p is stored before ReadBook runs.
        /// </summary>
        public void OnOpenExternalUrl(string s)
        {
            string cloudId;
            string bookId;
            string page;


            Dictionary<string, string> param = Utility.ParseExternalUrlParam(s);

            bool notSameUser = false;
            string email;
            param.TryGetValue("u", out email);
            if (!string.IsNullOrEmpty(email) && !email.Equals(URLRequest.loginResult.GetEmail()))
                notSameUser = true;

            string uid;
            param.TryGetValue("uid", out uid);
            if (!string.IsNullOrEmpty(uid) && !uid.Equals(URLRequest.loginResult.GetUserId()))
                notSameUser = true;

            if (notSameUser)
            {
                new InfoMsgWindow(Resources.STR_LOGOUT, Resources.STR_USER_WILL_LOG_OUT, Resources.STR_OK).ShowDialog();
                LogOut();
                return;
            }

            param.TryGetValue("cid", out cloudId);
            if (string.IsNullOrEmpty(cloudId))
            {
                return;
            }

            param.TryGetValue("bid", out bookId);
            if (string.IsNullOrEmpty(bookId))
            {
                return;
            }

            RCBookResult bookResult = DataMgr.Instance.GetBookResult();
            if (bookResult != null)
            {
                RCBook book = bookResult.FindById(bookId);
                if (book == null)
                {
                    ActivityLogMgr.Instance.AddActivityBookOpen(bookId, cloudId, "Not available", "Linked book is not available for the currently logged in user", "Failure");
                    new InfoMsgWindow(Resources.STR_ERROR, Resources.STR_LINKED_BOOK_UNAVAILABLE, Resources.STR_OK).ShowDialog();
                    return;
                }
            }

            // A cloud id with no known name is swapped for My Purchases when that cloud lists the
            // book: cid c9 with no name and My Purchases containing b7 opens b7 under My
            // Purchases' id; otherwise cid is kept.
            if (string.IsNullOrEmpty(CloudsHolder.Instance.GetCloudNameById(cloudId)))
            {
                RCCloud myPurchases = CloudsHolder.Instance.GetMyPurchasesCloud();
                if (myPurchases != null && myPurchases.books != null && myPurchases.books.Count > 0 && myPurchases.books.Contains(bookId))
                {
                    cloudId = myPurchases.id;
                }
            }

            if (param.TryGetValue("p", out page))
            {
                if (!string.IsNullOrEmpty(page))
                {
                    StateWatcher.pageFromExternalUrl = page;
                }
            }

            // annotId is passed as null; a page from the link travels only through
            // StateWatcher.pageFromExternalUrl.
            this.ReadBook(cloudId, bookId, null);
        }

        /// <summary>
        /// Maps three fixed English cloud names to localized strings by exact, case-sensitive
        /// match; any other name comes back unchanged, and name must not be null.
        /// </summary>
        public static string GetLocalizedCloudName(string name)
        {
            if (name.Equals("My Purchases"))
            {
                return Resources.STR_MY_PURCHASES;
            }
            if (name.Equals("My Interactive Logins"))
            {
                return Resources.STR_MY_INTLOGINS;
            }
            if (name.Equals("Local Books"))
            {
                return Resources.STR_LOCAL_BOOKS;
            }

            return name;
        }

    }
}
