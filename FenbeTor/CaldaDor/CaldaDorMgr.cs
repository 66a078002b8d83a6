/*
 * Runs the reader and content web views, shares the current book's data with them, and stores what
 * they send back. It is a single shared instance: OpenBook, SetCurrentBook or OpenContentBook
 * records the current book or cloud and the WPF dispatcher and frame, and all later calls depend
 * on that. For the current book it keeps a file URL, the minor and long-id strings and, for PDFs,
 * a loaded PdfDocument. The Get...StateUpdate methods serialize app data to JSON and wrap it with
 * MakeJsCall into a window.RC_API_BRIDGE.fromNative script. The On... callbacks take payloads from
 * the page and store them through AppStateMgr, CommentMgr or the per-user content_data dictionary,
 * which SaveContentData and LoadContentData keep in an encrypted cache file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using FenbeTor.Logic.RCLibrary;
using PdfiumViewer;
using CefSharp;
using System.Windows.Media.Animation;
using System.Drawing;

namespace CaldaDor
{
    /// <summary>
    /// Its constructor is private, so every caller gets the same object through Instance, and all
    /// fields below are shared between those callers.
    /// </summary>
    public class CaldaDorMgr
    {
        public delegate void VoidDelegate();

        /// <summary>
        /// Marked volatile so that a thread reading instance outside the lock in Instance sees a
        /// fully built object.
        /// </summary>
        private static volatile CaldaDorMgr instance;
        private static object syncRoot = new Object();

        public static VoidDelegate SendCloseBrowser;

        /// <summary>
        /// Most state getters read currentBook.id without a null check, so a book must be set
        /// through OpenBook or SetCurrentBook before they are called.
        /// </summary>
        private RCBook currentBook;
        private string cloudId;
        /// <summary>
        /// Always an https bookbytes URL built by SetBookData; its extension is the local book
        /// path's extension, and GetReaderStateUpdate tests it.
        /// </summary>
        private string fileUrl;
        /// <summary>
        /// Text of rcsData[2] for the current book; GetReaderStateUpdate treats a value of "0" as
        /// absent.
        /// </summary>
        private string minor;
        private string longId;

        /// <summary>
        /// Either "reader" or "content", set by the open methods or by GetLatestWCFileName, and
        /// used to pick the bundle file name.
        /// </summary>
        private string wc_name;

        /// <summary>
        /// One view is created lazily and reused by the preload window and by every later book or
        /// content opening.
        /// </summary>
        private WebReaderView webReaderView;

        /// <summary>
        /// Non-null only while the current book is a PDF that loaded; it enables page rendering and
        /// the renderServerUrl field.
        /// </summary>
        private PdfDocument pdfDocument;
        private PdfiumStream pdfStream;

        /// <summary>
        /// mainFrame and prevPage are what GoToPrevPage navigates back with; dispatcher is needed
        /// by GoToPrevPage and BrowserSetFocus.
        /// </summary>
        private Frame mainFrame;
        private Page prevPage;
        private Dispatcher dispatcher;

        /// <summary>
        /// Guards OnLogout so DoLogout runs once until SetLoggedIn clears it again.
        /// </summary>
        private bool isLoggedOut = false;

        /// <summary>
        /// Keyed by user id; each value is a Dictionary&lt;string, object&gt; of content state for
        /// that user, filled by OnUpdateContentState.
        /// </summary>
        private Dictionary<object, object> content_data = new Dictionary<object, object>();

        private CaldaDorMgr()
        {
        }

        /// <summary>
        /// Uses double-checked locking: the outer test avoids taking the lock once the instance
        /// exists, and the inner test stops two threads that both saw null from creating two
        /// objects.
        /// </summary>
        public static CaldaDorMgr Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new CaldaDorMgr();
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// Stores the dispatcher, makes sure the shared view exists, and shows it inside a
        /// PreloadReaderWnd; any exception from creating or showing that window is swallowed.
        /// </summary>
        public void PreloadReader(Dispatcher dispatcher, Window owner)
        {
            wc_name = "reader";
            this.dispatcher = dispatcher;
            if (webReaderView == null)
                webReaderView = new WebReaderView(null);

            try
            {
                PreloadReaderWnd preloadWnd = new PreloadReaderWnd(dispatcher, owner, webReaderView);
                preloadWnd.Show();
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Looks the id up in the server book list first, then in the local cloud. If GetBookResult
        /// returns null, or neither source has the id, the current book, cloud and derived data are
        /// left unchanged.
        /// </summary>
        public void SetCurrentBook(string bookId, string cloudId)
        {
            RCBookResult bookResult = DataMgr.Instance.GetBookResult();
            if (bookResult != null)
            {
                RCBook book = bookResult.FindById(bookId);
                if (book == null)
                {
                    book = LocalCloudMgr.Instance.FindById(bookId);
                }

                if (book != null)
                {
                    currentBook = book;
                    this.cloudId = cloudId;
                    SetBookData(book);
                }
            }
        }

        /// <summary>
        /// Sets all state the other methods rely on, derives the book's data, and then shows the
        /// shared view in the frame. It does nothing while the reader is still preloading, or when
        /// book is null.
        /// </summary>
        public void OpenBook(RCBook book, string cloudId, Frame frame, Page prevPage, Dispatcher dispatcher)
        {
            if (StateWatcher.isReaderPreloading)
                return;

            if (book == null)
                return;
            currentBook = book;
            this.cloudId = cloudId;
            mainFrame = frame;
            this.prevPage = prevPage;
            this.dispatcher = dispatcher;

            wc_name = "reader";

            // SetBookData must run after currentBook is assigned, because its last step reads
            // currentBook.id.
            SetBookData(book);

            if (webReaderView == null)
                webReaderView = new WebReaderView(null);

            frame.Navigate(webReaderView);
        }

        /// <summary>
        /// Derives the file URL, minor and long id from the book's RCS data, and reloads the PDF
        /// document when the book path ends in .pdf (any letter case).
        /// </summary>
        void SetBookData(RCBook book)
        {
            string fileUrl = "https://" + StateWatcher.getApiHostName() + "/rcreader/bookbytes/" + CloudsHolder.Instance.GetBookPath(book.id);
            List<object> rcsData = CloudsHolder.Instance.GetBookRcsData(book.id);
            this.fileUrl = fileUrl;
            // rcsData must hold at least four entries, with an int at index 2; index 3 is read as
            // a string, and a non-string gives null.
            minor = string.Format("{0}", (int)rcsData[2]);
            longId = rcsData[3] as string;

            // The previous book's PDF stream is closed before a new one may be opened, and
            // pdfDocument is cleared, so a non-PDF book never keeps the old document.
            if (pdfStream != null)
                pdfStream.Close();
            pdfDocument = null;
            string bookExt = Path.GetExtension(CloudsHolder.Instance.GetBookPath(book.id));
            if (".pdf".Equals(bookExt, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    pdfStream = new PdfiumStream(CloudsHolder.Instance.GetBookPath(book.id));
                    pdfDocument = PdfDocument.Load(pdfStream);

                    // A local PDF with no downloaded cover gets one: page 0 rendered at 226x333
                    // and saved as <book id>.png in the shared covers folder. If rendering fails,
                    // GetPdfDocumentImage returns null, Save then throws, and the catch absorbs
                    // it, so no cover is written.
                    if (book.isLocalBook())
                    {
                        if (string.IsNullOrEmpty(book.getDownloadedCoverFilePath()))
                        {
                            System.Drawing.Image img = GetPdfDocumentImage(0, 226, 333);
                            img.Save(Utility.GetSharedCoversDir() + "\\" + book.id + ".png");
                        }
                    }
                }
                catch (Exception e)
                {
                }
            }
            else
                pdfDocument = null;
            // Records this book as the last one opened in this cloud, whether or not the PDF steps
            // succeeded.
            CacheHolder.Instance.SetLastBookUrl(cloudId, currentBook.id);
        }

        /// <summary>
        /// Returns the page size reported by the PDF, or an empty SizeF (0 by 0) when no PDF is
        /// loaded or the lookup throws.
        /// </summary>
        public System.Drawing.SizeF GetPdfDocumentPageOriginalSize(int page)
        {
            if (pdfDocument != null)
            {
                try
                {
                    var size = pdfDocument.GetPageSize(page);
                    return size;
                }
                catch (Exception e)
                {
                }
            }
            return new System.Drawing.SizeF();
        }

        /// <summary>
        /// Renders at 96 dpi in both directions and not for printing, and returns null when no PDF
        /// is loaded or rendering throws, so callers must check for null.
        /// </summary>
        public System.Drawing.Image GetPdfDocumentImage(int page, int width, int height)
        {
            if (pdfDocument != null)
            {
                try
                {
                    int resolution = 96;
                    bool forPrinting = false;
                    var image = pdfDocument.Render2(page, width, height, resolution, resolution, forPrinting);
                    return image;
                }
                catch (Exception e)
                {
                }
            }
            return null;
        }

        public string GetIsbn()
        {
            return currentBook.isbn;
        }

        public string GetLongId()
        {
            return longId;
        }

        public string GetMinor()
        {
            return minor;
        }

        /// <summary>
        /// Unlike the stored fileUrl, this is the local book path, read again from CloudsHolder on
        /// each call.
        /// </summary>
        public string GetBookPath()
        {
            return CloudsHolder.Instance.GetBookPath(currentBook.id);
        }

        /// <summary>
        /// Content mode has no book: it sets frame, page, dispatcher and cloud, switches the
        /// component name to "content", and reloads content_data from disk before showing the
        /// shared view.
        /// </summary>
        public void OpenContentBook(string cloudId, Frame frame, Page prevPage, Dispatcher dispatcher)
        {
            if (StateWatcher.isReaderPreloading)
                return;

            this.cloudId = cloudId;
            mainFrame = frame;
            this.prevPage = prevPage;
            this.dispatcher = dispatcher;

            wc_name = "content";

            LoadContentData();

            if (webReaderView == null)
                webReaderView = new WebReaderView(null);

            frame.Navigate(webReaderView);
        }

        /// <summary>
        /// Saves the app state and sends it to the server first, then on the UI thread hides the
        /// browser grid. It shows the cursor and navigates back to the stored page only 300 ms
        /// later. Needs dispatcher, mainFrame and prevPage from an earlier open call.
        /// </summary>
        public void GoToPrevPage()
        {
            AppStateMgr.Instance.SaveToCache();
            AppStateMgr.Instance.SendToServerOnBookClosing();
            dispatcher.Invoke(new Action(() =>
            {
                webReaderView.HideBrowserGrid();

                // The timer stops itself inside its first tick, so the navigation back happens
                // once; a navigation exception is swallowed but the timer is still stopped.
                DispatcherTimer timer = new DispatcherTimer();
                timer.Interval = new TimeSpan(0, 0, 0, 0, 300);
                timer.Tick += (object s, EventArgs e2) =>
                {
                    try
                    {
                        CefTouchShowCursor.ShowCursor();
                        mainFrame.Navigate(prevPage);
                    }
                    catch (Exception err)
                    {
                    }
                    timer.Stop();
                };
                timer.Start();
            }));
        }

        /// <summary>
        /// Invoke runs the focus change on the UI thread and blocks until it is done. Focus is set
        /// only while the application window is active.
        /// </summary>
        public void BrowserSetFocus(CefSharp.WinForms.ChromiumWebBrowser b)
        {
            dispatcher.Invoke(new Action(() =>
            {
                if (Utility.IsApplicationActivated())
                    ((System.Windows.Forms.Control)b).Focus();
            }));
        }

        /// <summary>
        /// Saves the reader's view-state payload under the current book id, tagged as coming from
        /// the Reader component.
        /// </summary>
        public void OnUpdateViewState(Dictionary<string, object> dict_payload)
        {
            AppStateMgr.Instance.Add(new Dictionary<string, string>
            {
                {"webComponent", "Reader" },
                {"realm", "ViewState" },
                {"bookId", currentBook.id }
            }, dict_payload , currentBook.id);
        }

        /// <summary>
        /// Merges the payload into the current user's entry in content_data: existing keys are
        /// overwritten, other keys are kept. The merged dictionary is then also added to
        /// AppStateMgr under "content".
        /// </summary>
        public void OnUpdateContentState(Dictionary<string, object> dict_payload)
        {
            if (content_data == null)
                content_data = new Dictionary<object, object>();

            // Makes sure an entry for the user exists, so the lookup below normally finds a
            // dictionary; the null check still covers an entry stored as null.
            if (!content_data.ContainsKey(URLRequest.loginResult.GetUserId()))
                content_data.Add(URLRequest.loginResult.GetUserId(), new Dictionary<string, object>());

            Dictionary<string, object> dict = (Dictionary<string, object>)Utility.GetValueDict(content_data, URLRequest.loginResult.GetUserId());
            if (dict == null)
                dict = new Dictionary<string, object>();

            foreach (string key in dict_payload.Keys)
            {
                dict[key] = Utility.GetValueDictStr(dict_payload, key);
            }

            // Writes the dictionary back, because a new one was created when the stored value was
            // null.
            content_data[URLRequest.loginResult.GetUserId()] = dict;

            AppStateMgr.Instance.Add(new Dictionary<string, string>
            {
                {"webComponent", "Content" },
                {"realm", "ViewState" }
            }, dict, "content");
        }

        /// <summary>
        /// Same merge as for content state, but the base is the stored "userPref" state, and the
        /// result is saved back under the same key, so keys not in the payload persist.
        /// </summary>
        public void OnUpdateUserPrefState(Dictionary<string, object> dict_payload)
        {
            Dictionary<string, object> dict = AppStateMgr.Instance.GetStateForBook("userPref");
            if (dict == null)
                dict = new Dictionary<string, object>();

            foreach (string key in dict_payload.Keys)
            {
                dict[key] = Utility.GetValueDictStr(dict_payload, key);
            }

            AppStateMgr.Instance.Add(new Dictionary<string, string>
            {
                {"realm", "UserPrefState" }
            }, dict, "userPref");
        }

        /// <summary>
        /// Forwards a comment created in the web view, tied to the current book.
        /// </summary>
        public void OnAddComment(Dictionary<string, object> dict_payload)
        {
            CommentMgr.Instance.AddCommentFromRC2(currentBook.id, dict_payload, false);
        }

        public void SetLoggedIn()
        {
            isLoggedOut = false;
        }

        /// <summary>
        /// Asks the view to log out only once; later calls do nothing until SetLoggedIn resets the
        /// flag. With no view created yet, nothing happens and the flag is not set.
        /// </summary>
        public void OnLogout()
        {
            if (webReaderView != null)
            {
                if (isLoggedOut == false)
                {
                    isLoggedOut = true;
                    webReaderView.DoLogout();
                }
            }
        }

        /// <summary>
        /// Writes content_data in two layers: the dictionary is serialized to bytes and encrypted
        /// with Cipher, then the byte array itself is serialized into content_wc.cache in the
        /// user's settings folder. LoadContentData undoes the same layers in reverse order.
        /// </summary>
        public void SaveContentData()
        {
            try
            {
                BinaryFormatter formatter = new BinaryFormatter();
                MemoryStream ms = new MemoryStream();
                formatter.Serialize(ms, content_data);
                byte[] cacheBytes = ms.ToArray();
                cacheBytes = Cipher.Encrypt(cacheBytes, "CONTENT_CACHE_KEY_PLACEHOLDER");
                string path = Path.Combine(URLRequest.loginResult.GetUserSettingsDir(), "content_wc.cache");
                FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                BinaryFormatter formatter2 = new BinaryFormatter();
                // FileMode.Create truncates an existing cache, so each save replaces the whole
                // file. Any failure is only logged.
                formatter2.Serialize(fs, cacheBytes);
                fs.Close();
            }
            catch (Exception err)
            {
                LogWriter.Instance.WriteToLog("CaldaDorMgr.SaveContentData: " + err.Message);
            }
        }

        /// <summary>
        /// Reads the outer byte array, decrypts it, and deserializes the inner dictionary, with
        /// ContentDataBinder limiting the types on both passes. A missing file or any exception
        /// leaves content_data as it was.
        /// </summary>
        void LoadContentData()
        {
            try
            {
                string path = Path.Combine(URLRequest.loginResult.GetUserSettingsDir(), "content_wc.cache");
                if (!File.Exists(path))
                    return;
                FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Binder = new ContentDataBinder();
                byte[] deserializeInput = (byte[])formatter.Deserialize(fs);
                fs.Close();
                deserializeInput = Cipher.Decrypt(deserializeInput, "");
                BinaryFormatter formatter2 = new BinaryFormatter();
                formatter2.Binder = new ContentDataBinder();
                MemoryStream ms = new MemoryStream(deserializeInput);
                content_data = (Dictionary<object, object>)formatter2.Deserialize(ms);
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Used by both deserialization passes: each type named in the stream is resolved and
        /// checked before the formatter may create it.
        /// </summary>
        internal sealed class ContentDataBinder : SerializationBinder
        {
            /// <summary>
            /// A name that cannot be resolved, or a type that is not allowed, raises
            /// SerializationException, which ends the whole load.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type == null || !IsAllowed(type))
                    throw new SerializationException("Unexpected type in content cache: " + typeName);
                return type;
            }

            /// <summary>
            /// Allows primitives, string, decimal, DateTime, object, arrays of any of these
            /// (checked through the element type), and generic collection types from the core
            /// library. For example Dictionary&lt;object, object&gt; passes, and a type from
            /// another namespace fails.
            /// </summary>
            private static bool IsAllowed(Type type)
            {
                if (type.IsArray)
                    return IsAllowed(type.GetElementType());
                if (type.IsPrimitive || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(object))
                    return true;
                return type.Assembly == typeof(object).Assembly && type.Namespace == "System.Collections.Generic";
            }
        }

        /// <summary>
        /// Builds the bundle URL from the current component's file name, the entry assembly
        /// version, the platform and the cloud id. Calling it with no argument keeps the current
        /// wc_name.
        /// </summary>
        public string GetLatestWCUrl()
        {
            string readerVersion = Assembly.GetEntryAssembly().GetName().Version.ToString();

            string url = "https://" + StateWatcher.getApiHostName() + "/rcreader/resources/" + GetLatestWCFileName() + "?version=" + readerVersion + "&platform=windows&cloudId=" + cloudId + "&disableAutoFetch=true&debug=true";

            return url;
        }

        /// <summary>
        /// A non-empty argument changes wc_name for all later calls, not just this one.
        /// </summary>
        public string GetLatestWCFileName(string wcname = "")
        {
            if (!string.IsNullOrEmpty(wcname))
                wc_name = wcname;
            return Utility.GetLatestWCFileName(wc_name);
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked for. For a count of 256,
        /// reads of 100 and then 156 end the loop. A read of 0 means the stream ended early and
        /// raises EndOfStreamException.
        /// </summary>
        public static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] data = new byte[count];
            int totalRead = 0;

            while (totalRead < count)
            {
                int read = stream.Read(data, totalRead, count - totalRead);
                if (read == 0)
                {
                    throw new EndOfStreamException();
                }

                totalRead += read;
            }

            return data;
        }

        /// <summary>
        /// Pairs each embedded bundle with a fallback version by index, tries to read the real
        /// version from the bundle's first 256 bytes, and copies the bundle to &lt;app data
        /// dir&gt;\&lt;bundle&gt;_&lt;version&gt;.html only when that file does not exist yet.
        /// </summary>
        public static void CopyBundlesFromAssets()
        {
            string[] bundles = new string[] { "reader", "content" };
            string[] versions = new string[] { "3.1.18", "3.0.13" };

            for (int i = 0; i < bundles.Count(); ++i)
            {
                string bundle = bundles[i];
                string version = versions[i];
                Stream bundle_stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("CaldaDor.resources." + bundle + ".html");
                try
                {
                    // If the resource is shorter than 256 bytes, or no "\r\n" follows the marker,
                    // an exception is thrown and caught, and the fallback version is kept.
                    byte[] bytes = ReadExactly(bundle_stream, 256);
                    string pre_str = System.Text.Encoding.Default.GetString(bytes);
                    int pos = pre_str.IndexOf("@version: ");
                    if (pos > 0)
                    {
                        // Skips the 10 characters of "@version: " and keeps the text up to the
                        // line break. For example, "@version: 1.2.3\r\n" gives "1.2.3", which is
                        // used if Utility.IsVersionCorrect accepts it.
                        pre_str = pre_str.Substring(pos + 10);
                        pos = pre_str.IndexOf("\r\n");
                        pre_str = pre_str.Substring(0, pos);
                        if (Utility.IsVersionCorrect(pre_str))
                            version = pre_str;
                    }
                }
                catch (Exception e)
                {
                }
                string path = Utility.GetAppDataDalreNorDir() + "\\" + bundle + "_" + version + ".html";
                if (!File.Exists(path))
                {
                    using (Stream file = File.Create(path))
                    {
                        // The header read moved the stream forward, so it is rewound before
                        // copying to write the whole bundle.
                        bundle_stream.Seek(0, SeekOrigin.Begin);
                        bundle_stream.CopyTo(file);
                    }
                }
            }
        }

        /// <summary>
        /// Wraps the message as {"type": ..., "payload": ...} and Base64-encodes it, so the result
        /// can sit inside a double-quoted JS string without escaping. The payload must already be
        /// JSON text, because it is inserted as is.
        /// </summary>
        private string MakeJsCall(string type, string payload)
        {
            string payload2 = payload;
            payload2 = "{\"type\" : \"" + type + "\", \"payload\" : " + payload2 + " }";
            payload2 = Utility.Base64Encode(payload2);
            string js = "window.RC_API_BRIDGE.fromNative(\"" + payload2 + "\")";
            return js;
        }

        /// <summary>
        /// bool.ToString gives "True" or "False", so lowercasing produces a JSON boolean, for
        /// example {"online":true}.
        /// </summary>
        public string GetNetworkStateUpdate(bool isOnline)
        {
            string payload = "{\"online\":" + (isOnline.ToString().ToLower()) + "}";
            string jsScript = MakeJsCall("NETWORK_STATE_UPDATE", payload);
            return jsScript;
        }

        /// <summary>
        /// The clipboard text is escaped with JavaScriptStringEncode, so quotes and line breaks in
        /// it keep the JSON string valid. WinForms Clipboard must be called from an STA thread.
        /// </summary>
        public string GetClipboardText()
        {
            string payload = "{\"text\":\"" + System.Web.HttpUtility.JavaScriptStringEncode(System.Windows.Forms.Clipboard.GetText()) + "\"}";
            string jsScript = MakeJsCall("CLIPBOARD_STATE_UPDATE", payload);
            return jsScript;
        }

        /// <summary>
        /// Builds the reader's start-up state for the current book, including its stored view
        /// state, and serializes it to JSON.
        /// </summary>
        public string GetReaderStateUpdate()
        {
            Dictionary<string, object> dict_payload = new Dictionary<string, object>();
            dict_payload["bookId"] = currentBook.id;
            dict_payload["title"] = currentBook.title;
            dict_payload["cloudId"] = cloudId;
            dict_payload["isbn"] = currentBook.isbn;
            if (currentBook.options != null)
                dict_payload["options"] = currentBook.options;
            string fileExt = Path.GetExtension(fileUrl);
            dict_payload["fileUrl"] = fileUrl;
            // For books whose file is not .epub or .pdf, the bookbytes URL is replaced with the
            // book's k_downloadUri property when that is non-empty.
            bool replaceWithLocalFile = (fileExt != null && (fileExt.Equals(".epub", StringComparison.OrdinalIgnoreCase) || fileExt.Equals(".pdf", StringComparison.OrdinalIgnoreCase)));
            if (!replaceWithLocalFile)
            {
                Dictionary<string, object> dict_book = currentBook.rcGetProperties();
                string downloadUri = Utility.GetValueDictStr(dict_book, "k_downloadUri") as string;
                if (!string.IsNullOrEmpty(downloadUri))
                    dict_payload["fileUrl"] = downloadUri;
            }
            // renderServerUrl is present only while a PDF document is loaded, which ties it to the
            // outcome of SetBookData.
            if (pdfDocument != null)
                dict_payload["renderServerUrl"] = "https://" + StateWatcher.getApiHostName() + "/rcreader/render/";
            // minor and longId are sent only for EPUB files with a minor other than "0".
            if (minor != null && !minor.Equals("0"))
            {
                if (fileExt != null && fileExt.Equals(".epub", StringComparison.OrdinalIgnoreCase))
                {
                    dict_payload["minor"] = minor;
                    dict_payload["longId"] = longId;
                }
            }
            dict_payload["fileSize"] = currentBook.fileSize;
            dict_payload["rcsData"] = currentBook.rcsData;

            Dictionary<string, object> dict_viewState = AppStateMgr.Instance.GetStateForBook(currentBook.id);
            if (dict_viewState != null)
            {
                dict_payload["viewState"] = dict_viewState;
            }
            else
                dict_payload["viewState"] = new Dictionary<string, object>();

            // Open location from external url
            if (!string.IsNullOrEmpty(StateWatcher.pageFromExternalUrl) && !StateWatcher.pageFromExternalUrl.Equals("-1"))
            {
                Dictionary<string, object> viewState = dict_payload["viewState"] as Dictionary<string, object>;
                viewState["location"] = StateWatcher.pageFromExternalUrl;
                // Resetting the external page to "-1" makes it a one-time jump: later state
                // updates fall back to the stored location.
                StateWatcher.pageFromExternalUrl = "-1";
                dict_payload["viewState"] = viewState;
            }

            string payload = new ReqParser().ObjectToJsonString(dict_payload);

            string jsScript = MakeJsCall("READER_STATE_UPDATE", payload);
            return jsScript;
        }

        /// <summary>
        /// When nobody is logged in, an empty login result stands in, so every field still gets the
        /// value returned for an empty login instead of throwing.
        /// </summary>
        public string GetUserStateUpdate()
        {
            Dictionary<string, string> dict_payload = new Dictionary<string, string>();
            RCLoginResult loginRes = URLRequest.loginResult;
            if (loginRes == null || loginRes.login == null)
            {
                loginRes = new RCLoginResult();
                loginRes.login = new RCLogin();
            }
            dict_payload["_id"] = loginRes.GetUserId();
            dict_payload["id"] = loginRes.GetUserId();
            dict_payload["email"] = loginRes.GetEmail();
            dict_payload["firstName"] = loginRes.login.firstName;
            dict_payload["lastName"] = loginRes.login.lastName;
            dict_payload["role"] = loginRes.login.role;
            dict_payload["institution"] = loginRes.login.institution;
            dict_payload["thumbnailURI"] = loginRes.login.thumbnailURI;
            dict_payload["access_token"] = CacheHolder.Instance.GetValue("AccessToken");
            dict_payload["refresh_token"] = CacheHolder.Instance.GetValue("RefreshToken");
            // module_permissions is serialized on its own first, because this dictionary holds
            // only strings.
            dict_payload["module_permissions"] = new ReqParser().ArrayToJsonString(loginRes.login.availableAppModules);
            dict_payload["clientId"] = "windows";
            dict_payload["clientBrandName"] = StateWatcher.GetBrandData("app_name");
            dict_payload["clientSmallBrand"] = StateWatcher.GetBrandData("small_brand");
            dict_payload["clientVersion"] = Assembly.GetEntryAssembly().GetName().Version.ToString();


            string payload = new ReqParser().DictionaryToJsonString(dict_payload);

            string jsScript = MakeJsCall("USER_STATE_UPDATE", payload);
            return jsScript;
        }

        /// <summary>
        /// Gathers the book's annotations in the current cloud and keeps only those written by a
        /// member of that cloud or by a publisher. Annotations with no version are dropped unless
        /// the V1 setting allows them, and version "2" is dropped unless the V2 setting allows it;
        /// any other version passes.
        /// </summary>
        public string GetBookAnnotationsStateUpdate()
        {
            List<RCAnnotation> annotations = new List<RCAnnotation>();
            List<string> cloudids = new List<string>();
            cloudids.Add(cloudId);
            List<string> ids  = AnnotationsHolder.Instance.GetFilteredAnnotations(cloudids, null, currentBook.id, true, int.MaxValue);
            bool configPassPassV1ToWC = AnnotationsHolder.ConfigPasspassV1ToWC();
            bool configPassPassV2ToWC = AnnotationsHolder.ConfigPasspassV2ToWC();
            if (ids != null)
            {
                List<RCAnnotation> res = AnnotationsHolder.Instance.GetAnnotationsByIds(ids);
                
                foreach (RCAnnotation annot in res)
                {
                    if (!annot.IsAuthorMemberOfCloud(cloudId) && !annot.IsPublisher())
                    {
                        continue;
                    }

                    if (!configPassPassV1ToWC && String.IsNullOrEmpty(annot.version))
                    {
                        continue;
                    }

                    if (!configPassPassV2ToWC && "2".Equals(annot.version))
                    {
                        continue;
                    }

                    annotations.Add(annot);
                }
            }

            string payload1 = new ReqParser().ObjectToJsonString(annotations);

            // The book id is placed straight into the JSON text, and the annotation list is
            // inserted as already-serialized JSON.
            string payload2 = "{\"bookId\":\"" + currentBook.id + "\", \"annotations\": " + payload1 + "}";
            string jsScript = MakeJsCall("BOOK_ANNOTATIONS_STATE_UPDATE", payload2);
            return jsScript;
        }

        public string GetCommentsStateUpdate()
        {
            List<Comment> comments = CommentMgr.Instance.GetCommentsForCloudBook(cloudId, currentBook.id);
            // Returning "" instead of a script means a caller gets no call to run when there are
            // no comments; the bookmarks and known-users methods below behave the same way.
            if (comments == null)
                return "";

            string payload = new ReqParser().ObjectToJsonString(comments);

            string jsScript = MakeJsCall("COMMENTS_STATE_UPDATE", payload);
            return jsScript;
        }

        public string GetBookmarksStateUpdate()
        {
            List<RCBookmark> bookmarks = BookmarkMgr.Instance.GetBookmarks(cloudId, currentBook.id, "2");
            if (bookmarks == null)
                return "";

            string payload = new ReqParser().ObjectToJsonString(bookmarks);

            string jsScript = MakeJsCall("BOOKMARKS_STATE_UPDATE", payload);
            return jsScript;
        }

        public string GetKnownUsersStateUpdate()
        {
            RCUserResult userResult = DataMgr.Instance.GetUserResult();
            if (userResult == null)
                return "";

            string payload = userResult.GetJsonString();

            string jsScript = MakeJsCall("KNOWN_USERS_STATE_UPDATE", payload);
            return jsScript;
        }

        /// <summary>
        /// Lists the local cloud, then the login cloud, then every server cloud. The "My Purchases"
        /// cloud is sent as a clone without the login cloud's books, so those ids are not listed
        /// twice.
        /// </summary>
        public string GetCloudStateUpdate()
        {
            List<RCCloud> clouds = new List<RCCloud>();
            RCCloud localCloud = LocalCloudMgr.Instance.GetLocalCloud();
            if (localCloud != null)
                clouds.Add(localCloud);
            RCCloud myLoginCloud = LocalCloudMgr.Instance.GetMyIntLoginCloud();
            if (myLoginCloud != null)
                clouds.Add(myLoginCloud);
            RCCloudResult cloudResult = DataMgr.Instance.GetCloudResult();
            if (cloudResult != null && cloudResult.cloud != null)
            {
                foreach (RCCloud cloud in cloudResult.cloud)
                {
                    if (cloud.name.Equals("My Purchases") && myLoginCloud != null)
                    {
                        RCCloud modifiedCloud = cloud.Clone() as RCCloud;
                        // The book list is copied before removal so the stored cloud keeps its
                        // books. For example, purchases [a, b, c] with login cloud [b] are sent as
                        // [a, c]; List.Remove drops only the first match.
                        modifiedCloud.books = new List<string>(cloud.books);
                        foreach (string id in myLoginCloud.books)
                        {
                            modifiedCloud.books.Remove(id);
                        }
                        clouds.Add(modifiedCloud);
                    }
                    else
                        clouds.Add(cloud);
                }
            }

            string payload = new ReqParser().ObjectToJsonString(clouds);

            string jsScript = MakeJsCall("CLOUD_STATE_UPDATE", payload);
            return jsScript;
        }

        /// <summary>
        /// Passes null instead of a book id, unlike the per-book tag lookup in GetBooksStateUpdate.
        /// </summary>
        public string GetTagStateUpdate()
        {
            List<RCTag> tags = ActivityMgr.Instance.GetTagsForBook(null);

            string payload = new ReqParser().ObjectToJsonString(tags);

            string jsScript = MakeJsCall("TAG_STATE_UPDATE", payload);
            return jsScript;
        }

        /// <summary>
        /// A missing config is sent as an empty JSON object, so the page always receives an object.
        /// </summary>
        public string GetConfigStateUpdate()
        {
            Dictionary<string, object> config = ConfigMgr.Instance.GetConfigObject();
            if (config == null)
                config = new Dictionary<string, object>();

            string payload = new ReqParser().ObjectToJsonString(config);

            string jsScript = MakeJsCall("APP_CONFIG_STATE_UPDATE", payload);
            return jsScript;
        }

        public string GetUserPrefStateUpdate()
        {
            Dictionary<string, object> dict_state = AppStateMgr.Instance.GetStateForBook("userPref");

            string payload = new ReqParser().ObjectToJsonString(dict_state);

            string jsScript = MakeJsCall("USERPREF_STATE_UPDATE", payload);
            return jsScript;
        }

        /// <summary>
        /// Sends the same version, platform and flags that GetLatestWCUrl puts in its query string,
        /// here as typed JSON values.
        /// </summary>
        public string GetRcWebAppStateUpdate()
        {
            string readerVersion = Assembly.GetEntryAssembly().GetName().Version.ToString();

            Dictionary<string, object> dict_payload = new Dictionary<string, object>();
            dict_payload.Add("version", readerVersion);
            dict_payload.Add("platform", "windows");
            dict_payload.Add("disableAutoFetch", true);
            dict_payload.Add("debug", true);
            string payload = new ReqParser().ObjectToJsonString(dict_payload);

            string jsScript = MakeJsCall("RCWEBAPP_STATE_UPDATE", payload);
            return jsScript;
        }

        public string MakeLogoutJsCall()
        {
            string jsScript = MakeJsCall("LOGOUT", "{}");
            return jsScript;
        }

        /// <summary>
        /// Matches by substring, so any URL that contains one of the school URLs counts. A null
        /// list means no URL is treated as a school URL.
        /// </summary>
        bool IsUrlSchool(string url, List<string> schoolUrls)
        {
            if (schoolUrls == null)
                return false;

            foreach (string schoolUrl in schoolUrls)
            {
                if (url.Contains(schoolUrl))
                    return true;
            }
            return false;
        }

        public string GetBooksStateUpdate(bool fromCloudsBrowser = false)
        {
            List<Dictionary<string, object>> books = new List<Dictionary<string, object>>();
            List<RCBook> all_books = new List<RCBook>();

            RCBookResult res = DataMgr.Instance.GetBookResult();
            if (res != null)
            {
                res.book.ForEach(item =>
                {
                    all_books.Add(item);
                });
            }

            List<RCBook> localBooks = LocalCloudMgr.Instance.GetBooks();
            if (localBooks != null)
            {
                localBooks.ForEach(item =>
                {
                    all_books.Add(item);
                });
            }

            List<string> school_urls = RcsMgr.GetSchoolUrls();
            foreach (RCBook book in all_books)
            {
                try
                {
                    string coverUrl = book.getCoverUrl();

                    Dictionary<string, object> dict_book = book.rcGetProperties();
                    List<string> thumbUrls = new List<string>();
                    List<string> bytesUrls = new List<string>();
                    string downloadUri = Utility.GetValueDictStr(dict_book, "k_downloadUri") as string;
                    string minor = "";
                    string longId = "";
                    // For RCS books, the cover and download URL become the first candidate that is
                    // not a school URL, while every candidate still goes into the url lists. If
                    // all candidates are school URLs, the book's own cover and k_downloadUri are
                    // kept.
                    if (book.isRcsBook())
                    {
                        List<object> bookRcsData = CloudsHolder.Instance.GetBookRcsData(book.id);
                        // minor and longId stay empty unless the RCS data has a long id at index
                        // 3.
                        if (bookRcsData[3] != null)
                        {
                            minor = string.Format("{0}", bookRcsData[2]);
                            longId = bookRcsData[3] as string;
                        }
                        List<RCBook.DownloadVariant> thumbVariants = RcsMgr.getDownloadCandidates(book, new RcsMgr.ResourceType(RcsMgr.ResourceType.Thumbnail));
                        bool isFirstThumb = false;
                        foreach (RCBook.DownloadVariant thumbVariant in thumbVariants)
                        {
                            if (!IsUrlSchool(thumbVariant.url, school_urls) && !isFirstThumb)
                            {
                                isFirstThumb = true;
                                coverUrl = thumbVariant.url;
                            }
                            thumbUrls.Add(thumbVariant.url);
                        }

                        List<RCBook.DownloadVariant> bytesVariants = RcsMgr.getDownloadCandidates(book, new RcsMgr.ResourceType(RcsMgr.ResourceType.Bookbytes));
                        bool isFirstBytes = false;
                        foreach (RCBook.DownloadVariant bytesVariant in bytesVariants)
                        {
                            if (!IsUrlSchool(bytesVariant.url, school_urls) && !isFirstBytes)
                            {
                                isFirstBytes = true;
                                downloadUri = bytesVariant.url;
                            }
                            bytesUrls.Add(bytesVariant.url);
                        }
                    }
                    if (fromCloudsBrowser)
                    {
                        coverUrl = "https://rcreader/thumbnail/" + Path.GetFileName(book.getDownloadedCoverFilePath());
                    }
                    Dictionary<string, object> bookInfo = new Dictionary<string, object>();
                    bookInfo["id"] = book.id;
                    bookInfo["title"] = book.title;
                    bookInfo["isbn"] = book.isbn;
                    bookInfo["downloadURI"] = downloadUri;
                    bookInfo["description"] = book.description;
                    bookInfo["authorName"] = book.authorName;
                    bookInfo["imageThumbnailURI"] = coverUrl;
                    bookInfo["minor"] = minor;
                    bookInfo["longId"] = longId;
                    bookInfo["owner"] = book.owner;
                    bookInfo["tags"] = ActivityMgr.Instance.GetTagsForBook(book.id);
                    bookInfo["createdDateTime"] = book.created;
                    bookInfo["updatedDateTime"] = book.updated;
                    bookInfo["type"] = book.type;
                    bookInfo["thumbnailUrls"] = thumbUrls;
                    bookInfo["bookbytesUrls"] = bytesUrls;
                    bookInfo["options"] = book.options;
                    bookInfo["rcsData"] = book.rcsData;
                    bookInfo["publisher"] = !string.IsNullOrEmpty(book.publisher) ? book.publisher : "";
                    books.Add(bookInfo);
                }
                catch (Exception e)
                {
                    // A failure on one book is logged and that book is left out, so the rest of
                    // the list is still sent.
                    LogWriter.Instance.WriteToLog("Exception in GetBooksStateUpdate: " + e.Message);
                }
            }

            string payload = new ReqParser().ObjectToJsonString(books);

            string jsScript = MakeJsCall("BOOKS_STATE_UPDATE", payload);
            return jsScript;
        }

        /// <summary>
        /// Sends the edited fields to the server through EditBook. A failed response shows a
        /// message box with the parsed error, and nothing is changed locally either way.
        /// </summary>
        public void OnUpdateBook(Dictionary<string, object> payload)
        {
            AddBookRequest bookReq = new AddBookRequest();
            string bookId = Utility.GetValueDictStr(payload, "id") as string;
            bookReq.authorName = Utility.GetValueDictStr(payload, "authorName") as string;
            bookReq.description = Utility.GetValueDictStr(payload, "description") as string;
            bookReq.title = Utility.GetValueDictStr(payload, "title") as string;
            bookReq.downloadURI = Utility.GetValueDictStr(payload, "downloadURI") as string;
            bookReq.imageThumbnailURI = Utility.GetValueDictStr(payload, "imageThumbnailURI") as string;
            string result = new URLRequest().EditBook(bookReq, bookId, null, null);
            
            string err = "";
            if (!ReqParser.IsResponceOk(result, out err))
            {
                MessageBox.Show("Couldn't perform operation: " + err);
                return;
            }
        }

        public void OnUpdateCloud(Dictionary<string, object> payload)
        {
        }

        /// <summary>
        /// Sends all of content_data, keyed by user id; a null dictionary is replaced first so the
        /// payload is at least an empty object.
        /// </summary>
        public string GetContentStateUpdate()
        {
            if (content_data == null)
                content_data = new Dictionary<object, object>();

            string payload = new ReqParser().ObjectToJsonString(content_data);

            string jsScript = MakeJsCall("CONTENT_STATE_UPDATE", payload);
            return jsScript;
        }
    }
}
