/*
 * Coordinates the content browser page through a lazily created singleton: it moves the app frame
 * to one reused CloudsBrowser, handles JSON messages from the page's JavaScript, and sends
 * commands back as Base64-wrapped script strings. OpenContent has to run first, because it stores
 * the window, frame, previous page and dispatcher that later navigation and dialogs use. Two
 * dictionaries are saved per user: each is serialized to bytes, encrypted, then serialized again
 * to a file, and loading reverses those steps. A BOOK_OPEN message goes through
 * ControllerAction.ReadBook to a download dialog, an error dialog or an OPEN_BOOK call into the
 * page.
 */
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Logic.RCLibrary.controllers;
using DalreNor;
using CaldaDor.resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows;
using System.Windows.Threading;

namespace CaldaDor
{
    public class CloudsBrowserController: ICallback
    {
        /// <summary>
        /// volatile makes the double-checked lock in Instance see a fully constructed object from
        /// other threads.
        /// </summary>
        private static volatile CloudsBrowserController instance;
        private static object syncRoot = new Object();

        /// <summary>
        /// These four fields are set by OpenContent and are null until it runs, and GoToPrevPage
        /// and the dialog paths rely on them.
        /// </summary>
        private Window mainWindow;
        System.Windows.Controls.Frame mainFrame;
        System.Windows.Controls.Page prevPage;
        private Dispatcher dispatcher;

        private CloudsBrowser cloudsBrowser;
        /// <summary>
        /// Taken from the latest HandleMessageFromContent call; CheckBookBeforeOpening and
        /// onDownloadFinished send their replies through it.
        /// </summary>
        JSInterface.Bridge jsBridge;

        /// <summary>
        /// Recorded by GetOpenBook and handed to CaldaDorMgr when the page later reports READY.
        /// </summary>
        String currentCloudId, currentBookId;

        /// <summary>
        /// Saved by SaveCacheData; LoadCacheData replaces it only when the whole read succeeds.
        /// </summary>
        Dictionary<object, object> cache_data = new Dictionary<object, object>();
        /// <summary>
        /// Saved by SaveContentData and reloaded by LoadContentData on each OpenContent; a failed
        /// read keeps the current contents.
        /// </summary>
        Dictionary<object, object> content_data = new Dictionary<object, object>();

        private CloudsBrowserController() { }

        public static CloudsBrowserController Instance
        {
            get
            {
                // The outer check skips the lock once the instance exists, and the inner check
                // keeps two threads that both passed the outer check from creating two instances.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new CloudsBrowserController();
                    }
                }

                return instance;
            }
        }

        public CloudsBrowser OpenContent(Window mainWindow, System.Windows.Controls.Frame frame, System.Windows.Controls.Page prevPage, Dispatcher dispatcher)
        {
            this.mainWindow = mainWindow;
            this.mainFrame = frame;
            this.prevPage = prevPage;
            this.dispatcher = dispatcher;

            // Content data is read from disk again on every open and replaces the in-memory
            // dictionary only if the read succeeds.
            LoadContentData();

            // The page is created once and reused, so its browser survives leaving the page and
            // coming back.
            if (cloudsBrowser == null)
                cloudsBrowser = new CloudsBrowser();

            frame.Navigate(cloudsBrowser);
            return cloudsBrowser;
        }

        /// <summary>
        /// Uses the same https host as GetGenericContentUrl, but adds a file name from Utility, the
        /// entry assembly version and fixed query flags.
        /// </summary>
        public static String GetLatestContentUrl()
        {
            string version = Assembly.GetEntryAssembly().GetName().Version.ToString();
            string url = "https://" + StateWatcher.getApiHostName() + "/rcreader/resources/" + Utility.GetLatestWCFileName("content") + "?version=" + version + "&platform=windows&disableAutoFetch=true&debug=true";
            return url;
        }

        public static String GetGenericContentUrl()
        {
            string url = "https://" + StateWatcher.getApiHostName() + "/rcreader/resources/content.html";
            return url;
        }

        public void GoToPrevPage()
        {
            // State is saved and sent to the server on the calling thread, before any UI change.
            SaveCacheData();
            AppStateMgr.Instance.SaveToCache();

            AppStateMgr.Instance.SendToServerOnBookClosing();
            dispatcher.Invoke(() =>
            {
                // The browser grid is hidden first. A 0.3-second timer then shows the cursor and
                // navigates back, stops after its first tick and swallows any error.
                cloudsBrowser.HideBrowserGrid();

                DispatcherTimer timer = new DispatcherTimer();
                timer.Interval = TimeSpan.FromSeconds(.3);
                timer.Tick += (s, e2) =>
                {
                    try
                    {
                        CefTouchShowCursor.ShowCursor();
                        mainFrame.Navigate(prevPage);
                    } catch (Exception) { }
                    timer.Stop();
                };
                timer.Start();
            });
        }

        public void SaveCacheData()
        {
            try
            {
                // Stored in two stages: the dictionary is serialized to bytes, those bytes are
                // encrypted, and the encrypted array is serialized into the file.
                var formatter = new BinaryFormatter();
                var ms = new System.IO.MemoryStream();
                formatter.Serialize(ms, cache_data);
                byte[] payload = ms.ToArray();

                payload = FenbeTor.Logic.RCLibrary.Cipher.Encrypt(payload, "CACHE_ENCRYPTION_KEY");
                // The file sits in the logged-in user's settings folder, so this needs
                // loginResult. If loginResult is null the exception is logged and nothing is
                // written.
                var filePath = Path.Combine(FenbeTor.Logic.RCLibrary.URLRequest.loginResult.GetUserSettingsDir(), "rc2.cache");
                // FileMode.Create overwrites any existing file, so each save replaces the previous
                // one.
                var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                var formatter2 = new BinaryFormatter();
                formatter2.Serialize(fs, payload);
                fs.Close();
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog("CaldaDorMgr.SaveViewState: " + e.Message);
            }
        }

        void LoadCacheData()
        {
            try
            {
                // Any failure here is ignored, such as a missing file, no login, failed decryption
                // or a failed cast, and cache_data then keeps its earlier contents.
                var filePath = Path.Combine(FenbeTor.Logic.RCLibrary.URLRequest.loginResult.GetUserSettingsDir(), "rc2.cache");
                var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                var formatter2 = new BinaryFormatter();
                // The same binder resolves types for both reads: the outer byte array and the
                // decrypted inner dictionary.
                formatter2.Binder = new CaldaDorMgr.ContentDataBinder();
                byte[] payload = (byte[])formatter2.Deserialize(fs);
                fs.Close();

                payload = FenbeTor.Logic.RCLibrary.Cipher.Decrypt(payload);
                var formatter = new BinaryFormatter();
                formatter.Binder = new CaldaDorMgr.ContentDataBinder();
                System.IO.MemoryStream ms = new System.IO.MemoryStream(payload);
                cache_data = (Dictionary<object, object>)formatter.Deserialize(ms);
            }
            catch (Exception) { }
        }

        public void SaveContentData()
        {
            try
            {
                var formatter = new BinaryFormatter();
                var ms = new System.IO.MemoryStream();
                formatter.Serialize(ms, content_data);
                byte[] payload = ms.ToArray();

                payload = FenbeTor.Logic.RCLibrary.Cipher.Encrypt(payload, "CACHE_ENCRYPTION_KEY");
                var filePath = Path.Combine(FenbeTor.Logic.RCLibrary.URLRequest.loginResult.GetUserSettingsDir(), "content_wc.cache");
                var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                var formatter2 = new BinaryFormatter();
                formatter2.Serialize(fs, payload);
                fs.Close();
            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog("CaldaDorMgr.SaveContentData: " + e.Message);
            }
        }

        private void LoadContentData()
        {
            try
            {
                // Mirrors LoadCacheData for the content_wc.cache file; content_data is assigned
                // only after every step succeeds.
                var filePath = Path.Combine(FenbeTor.Logic.RCLibrary.URLRequest.loginResult.GetUserSettingsDir(), "content_wc.cache");
                var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                var formatter2 = new BinaryFormatter();
                formatter2.Binder = new CaldaDorMgr.ContentDataBinder();
                byte[] payload = (byte[])formatter2.Deserialize(fs);
                fs.Close();

                payload = FenbeTor.Logic.RCLibrary.Cipher.Decrypt(payload);
                var formatter = new BinaryFormatter();
                formatter.Binder = new CaldaDorMgr.ContentDataBinder();
                System.IO.MemoryStream ms = new System.IO.MemoryStream(payload);
                content_data = (Dictionary<object, object>)formatter.Deserialize(ms);
            }
            catch (Exception) { }
        }

        public void HandleMessageFromContent(string decodedMsg, JSInterface.Bridge jsBridge)
        {
            this.jsBridge = jsBridge;
            try
            {
                // Messages are JSON objects with a "type" string, and those without one are
                // dropped. A parse error, a missing key or a bad cast in any branch ends handling
                // silently through the outer catch.
                Dictionary<object, object> jsonObj = new ReqParser().JsonStringToDictionary(decodedMsg);

                string type = (string)Utility.GetValueDict(jsonObj, "type");
                if (string.IsNullOrEmpty(type)) return;

                if (type.Equals("RCWEBAPP_READY"))
                {
                    // The login and user objects are read from the payload. User data sets the
                    // login state, and autoLogin chooses which login activity is sent. Content is
                    // then pushed to the page and the services start.
                    Dictionary<string, object> payload = new ReqParser().Rc2PayloadToDictionary(jsonObj);
                    Dictionary<string, object> d_login = new ReqParser().JObjectToDictionary(payload["login"]);
                    Dictionary<String, object> user = new ReqParser().JObjectToDictionary(payload["user"]);

                    ControllerLogin.SetLoginDataFromRcWebApp(user);
                    ControllerLogin.OnLoginFinished();

                    // If "autoLogin" is missing or not a bool, this throws and handling stops,
                    // after the login data has already been set.
                    if((bool)d_login["autoLogin"])
                    {
                        ControllerLogin.SendActivityAutoLogin();
                    }
                    else
                    {
                        ControllerLogin.SendActivityManualLogin();
                    }

                    ControllerWc.UpdateContent(jsBridge, true);

                    StartServices();
                }
                else if (type.Equals("READY"))
                {
                    // Links the book last opened through GetOpenBook to CaldaDorMgr; both ids are
                    // null if no book has been opened yet.
                    CaldaDorMgr.Instance.SetCurrentBook(currentBookId, currentCloudId);
                    ControllerWc.UpdateReaderInBackground(jsBridge);
                }
                else if (type.Equals("RELOAD"))
                {
                }
                else if (type.Equals("BOOK_OPEN"))
                {
                    Dictionary<string, object> payload = new ReqParser().Rc2PayloadToDictionary(jsonObj);
                    // A value that is not a string becomes null through "as", but a missing key
                    // throws and is swallowed.
                    if (payload != null) CheckBookBeforeOpening(payload["bookId"] as string, payload["cloudId"] as string);
                }
                else
                {
                    // Any other type is forwarded along with the whole parsed message.
                    ControllerWc.OnBridgeMessage(type, jsonObj);
                }
            }
            catch (Exception) { }
        }

        public void HandleTestMsg(String type, Dictionary<object, object> payload = null)
        {
            if(type.Equals("logout"))
            {
                new ServicesMgr().StopAllRunningServices("logout");
            }
            else if(type.Equals("readBook"))
            {
                // Raises the read-book event with fixed ids, only if it has a subscriber.
                if (Messenger.SendReadBook != null) Messenger.SendReadBook("56b2cc6aed506211f3037fb4", "5b9bfcd4ca0e21ae22e65b89", null);
            }
        }

        public void StartServices()
        {
            // Login data is read again first. If there is no login result or the email is empty,
            // all services stop as a logout. Otherwise every service starts and the app is marked
            // as logged in.
            URLRequest.OpenLoginData();
            if (URLRequest.loginResult == null || String.IsNullOrEmpty(URLRequest.loginResult.GetEmail()))
            {
                new ServicesMgr().StopAllRunningServices("logout");
            }
            else
            {
                new ServicesMgr().StartAllRunningServices();
                ServiceNotificationMgr.Instance.StartService();
                BookmarkMgr.Instance.StartService();
                ActivityMgr.Instance.StartService();
                AppStateMgr.Instance.StartService();
                CaldaDorMgr.Instance.SetLoggedIn();
            }
        }

        private void CheckBookBeforeOpening(string bookId, string cloudId)
        {
            // A null result means nothing is shown and nothing is sent to the page.
            ActionResult r = ControllerAction.ReadBook(cloudId, bookId);
            if (r == null)
            {
                return;
            }

            String action = r.action;
            Dictionary<String, Object> data = r.data;
            // Opens a modal progress dialog on the UI thread and passes in this controller.
            // dispatcher.Invoke blocks the caller until the dialog closes, and onDownloadFinished
            // sends OPEN_BOOK when it is called.
            if (action.Equals("DownloadBook"))
            {
                dispatcher.Invoke(() => {
                    Dictionary<string, object> payload = new Dictionary<string, object>();
                    payload.Add("bookId", bookId);
                    payload.Add("cloudId", cloudId);
                    payload.Add("annotId", null);
                    payload.Add("operation", "downloadBook");
                    new ProgressWindow(payload, mainWindow, dispatcher, this).ShowDialog();
                });
            }
            else if(action.Equals("ErrorMsg"))
            {
                dispatcher.Invoke(() => {
                    new InfoMsgWindow(Resources.STR_ERROR, data["msg"] as String, Resources.STR_OK, null, null).ShowDialog();
                });
            }
            else if (action.Equals("OpenBook"))
            {
                // The open command goes straight to the page on the calling thread, using the
                // bridge saved from the latest message.
                jsBridge.FromNative(GetOpenBook(bookId, cloudId));
            }
        }

        public void onDownloadFinished(string cloudId, string bookId, string annotId)
        {
            jsBridge.FromNative(GetOpenBook(bookId, cloudId));
        }

        public void onDownloadCancel(string bookId)
        {

        }

        public void onDownloadError(string msg)
        {
            dispatcher.Invoke(() => {
                new InfoMsgWindow(Resources.STR_ATTENTION, msg, Resources.STR_OK, null, null).ShowDialog();
            });
        }

        private String GetOpenBook(string bookId, string cloudId)
        {
            // Records the ids for the later READY message before building the call.
            currentBookId = bookId;
            currentCloudId = cloudId;

            Dictionary<object, object> d = new Dictionary<object, object>();
            d.Add("bookId", bookId);
            d.Add("cloudId", cloudId);

            string payload_s = new ReqParser().ObjectToJsonString(d);
            string browserCallStr = MakeJsCall("OPEN_BOOK", payload_s);
            return browserCallStr;
        }

        private String MakeJsCall(string type, string payload)
        {
            string s = payload;
            // The payload is inserted as it is, so it must already be valid JSON. Example:
            // OPEN_BOOK with {"bookId":"b1","cloudId":"c1"} gives {"type" : "OPEN_BOOK", "payload"
            // : {"bookId":"b1","cloudId":"c1"} }. That text is Base64-encoded and wrapped in a
            // window.RC_API_BRIDGE.fromNative("...") call.
            s = "{\"type\" : \"" + type + "\", \"payload\" : " + s + " }";
            s = Utility.Base64Encode(s);
            string browserCallStr = "window.RC_API_BRIDGE.fromNative(\"" + s + "\")";
            return browserCallStr;
        }
    }
}
