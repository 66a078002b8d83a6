/*
 * Hosts the main window, which shows one page at a time in a single frame and keeps a stack of
 * visited view types so that back navigation can return to the previous view through the
 * application object. SetViewType pushes a view type only when it differs from the top of the
 * stack, then points the frame at a cached page or hands the frame to the cloud browser
 * controller. GoBack pops the stack and asks the application to re-enter the view now on top,
 * which leads back into SetViewType. Window placement is saved to user settings on closing and
 * applied again on load, and switching to full screen keeps the earlier bounds in the Last*
 * fields. Static delegates pass location, size and key events to subscribers, and a message pump
 * class and a splash window share the file.
 */
namespace FenbeTor.Views
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Security.Permissions;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Threading;
    using FenbeTor.Logic.RCLibrary;
    using FenbeTor.Presentation;
    using FenbeTor.Presentation.Interfaces;
    using FenbeTor.ViewModels;
    using DalreNor;
    public class EventPump
    {

        /// <summary>
        /// Runs a nested dispatcher loop until the queued ExitFrame call, at Background priority,
        /// gets its turn. All queued work of higher priority runs first. ExitFrame then sets
        /// Continue to false and PushFrame returns, so the caller blocks until then and must be on
        /// a thread that has a dispatcher.
        /// </summary>
        public static void DoEvents()
        {
            DispatcherFrame frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new DispatcherOperationCallback(ExitFrame), frame);
            Dispatcher.PushFrame(frame);
        }

        private static object ExitFrame(object frame)
        {
            ((DispatcherFrame)frame).Continue = false;
            return null;
        }

    }
    /// <summary>
    /// Interaction logic for SplashScreen.xaml
    /// </summary>
    public partial class SplashScreen : Window
    {
        public SplashScreen()
        {
            InitializeComponent();
        }

        private void img_Loaded(object sender, RoutedEventArgs e)
        {
            
        }

        /// <summary>
        /// The image is replaced only when the useOM setting is on. For the "ixnoren" brand the URI
        /// is swapped before EndInit, since a BitmapImage accepts UriSource only between BeginInit
        /// and EndInit. The sizes are 250x409, or 256x256 on a white background for that brand, and
        /// each one is set on the window and the image together.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (Properties.Settings.Default.useOM)
            {
                var bi3 = new System.Windows.Media.Imaging.BitmapImage();
                bi3.BeginInit();
                bi3.UriSource = new Uri("pack://application:,,,/Resources/Icons/app_icons/om_login_logo.png");
                if ("ixnoren".Equals(Properties.Settings.Default.brand))
                {
                    bi3.UriSource = new Uri("pack://application:,,,/Resources/Icons/app_icons/ixnoren_logo_512.png");
                }
                bi3.EndInit();
                img.Source = bi3;
                this.Width = img.Width = 250;
                this.Height = img.Height = 409;
                if ("ixnoren".Equals(Properties.Settings.Default.brand))
                {
                    this.Width = img.Width = 256;
                    this.Height = img.Height = 256;
                    this.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("White"));
                }
            }
        }
    }

    /// <summary>
    /// Immutable snapshot of the window title and frame background. SaveState takes it and
    /// RestoreState applies it.
    /// </summary>
    internal sealed class WindowStateHelper
    {
        public WindowStateHelper(string title, Brush background)
        {
            Title = title;
            BackgroundColor = background;
        }

        public string Title { get; private set; }

        public Brush BackgroundColor { get; private set; }
    }

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IMainWindow, INavigationProvider
    {
        /// <summary>
        /// urlmon feature switch. With PreserveSig the HRESULT comes back as an int instead of
        /// being thrown. The constructor passes feature 21 with process scope to turn off
        /// navigation sounds in hosted browser controls.
        /// </summary>
        [DllImport("urlmon.dll")]
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Error)]
        static extern Int32 CoInternetSetFeatureEnabled(
            Int32 FeatureEntry, [MarshalAs(UnmanagedType.U4)] Int32 dwFlags, bool fEnable);

        /// <summary>
        /// Bit-flag scopes for the feature call. The constructor passes only
        /// SET_FEATURE_ON_PROCESS.
        /// </summary>
        const int FEATURE_DISABLE_NAVIGATION_SOUNDS = 21;
        const int SET_FEATURE_ON_THREAD = 0x00000001;
        const int SET_FEATURE_ON_PROCESS = 0x00000002;
        const int SET_FEATURE_IN_REGISTRY = 0x00000004;
        const int SET_FEATURE_ON_THREAD_LOCALMACHINE = 0x00000008;
        const int SET_FEATURE_ON_THREAD_INTRANET = 0x00000010;
        const int SET_FEATURE_ON_THREAD_TRUSTED = 0x00000020;
        const int SET_FEATURE_ON_THREAD_INTERNET = 0x00000040;
        const int SET_FEATURE_ON_THREAD_RESTRICTED = 0x00000080;

        /// <summary>
        /// Bounds and state from before full screen was entered. SetWindowState writes them on
        /// entry and reads them back on exit, and LoadWindowPos also fills them at startup.
        /// </summary>
        private double LastTop;
        private double LastLeft;
        private double LastHeight;
        private double LastWidth;
        private WindowState LastState;

        public delegate void VoidDelegate();
        public static VoidDelegate SendLoadBookState;

        public delegate void LocationChangedDelegate(double x0, double y0);
        public delegate void KeyDownDelegate(object sender, KeyEventArgs e);
        public delegate void SizeChangedDelegate(Size size);
        /// <summary>
        /// Instance hook that Window_PreviewKeyDown forwards every previewed key to when it is set.
        /// </summary>
        public KeyDownDelegate SendKeyDown;
        /// <summary>
        /// Last client size reported by Window_SizeChanged. Both stay zero until the first size
        /// change.
        /// </summary>
        public double newSizeWidth = 0;
        public double newSizeHeight = 0;

        /// <summary>
        /// Static so subscribers can attach without a window reference. A null delegate means
        /// nobody listens, and the event is skipped.
        /// </summary>
        public static LocationChangedDelegate SendLocationChanged;
        public static SizeChangedDelegate SendSizeChanged;

        /// <summary>
        /// Set by the constructor to the most recently built window. SetViewType uses it to give
        /// its frame to the cloud browser controller.
        /// </summary>
        public static MainWindow _self;

        /// <summary>
        /// These pages are built once with the window and reused, so their state survives
        /// navigation. pagesPage is instead created on the first PAGES_PAGE request.
        /// </summary>
        private readonly LoginView loginView = new LoginView();
        private readonly HomePage2 homePage2 = new HomePage2();
        private readonly ActivityPage activityPage = new ActivityPage();
        private readonly PagesForBookPage pagesForBookPage = new PagesForBookPage();
        PagesPage pagesPage;

        private readonly FenbeTorApplication application;

        /// <summary>
        /// Created on first use by rcOpenBrowser and rcOpenBrowserTabbed, then reused, so values
        /// set on them carry over between openings.
        /// </summary>
        private BrowserViewCef browserViewCef = null;
        private BrowserViewTabbed browserViewTabbed = null;

        private CaldaDor.CloudsBrowser cloudsBrowser;

        private string bookAuthor;
        private string bookTitle;

        private readonly RelayCommand deinitCommand;
        /// <summary>
        /// Commands queued by DelayCommand. ProcessDelayedCommands runs them in insertion order and
        /// then empties the list.
        /// </summary>
        private readonly List<ICommand> delayedCommands = new List<ICommand>();

        private RelayCommand gotoStoreViewCommand;
        private RelayCommand errReportCommand;
        private RelayCommand gotoReaderViewCommand;

        private WindowStateHelper oldState;

        /// <summary>
        /// The top entry is the current view. A type is pushed only when it differs from the top,
        /// so there are never two equal entries next to each other from SetViewType.
        /// </summary>
        private Stack<ApplicationViewType> viewsHistory = new Stack<ApplicationViewType>();

        /// <summary>
        /// The feature call comes before InitializeComponent, so it takes effect before any content
        /// loads. _self and StateWatcher.mainWindow are set before Dialogs is built.
        /// </summary>
        public MainWindow(FenbeTorApplication application)
        {
            CoInternetSetFeatureEnabled(FEATURE_DISABLE_NAVIGATION_SOUNDS, SET_FEATURE_ON_PROCESS, true);            
            InitializeComponent();
            _self = this;
            StateWatcher.mainWindow = this;

            FlowDirection = CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;

            Dialogs = new Views.Dialogs.Dialogs(this, application);
            this.application = application;
            this.PreviewMouseDown += (sender, args) => { return; };
            this.SizeChanged += ClosePopupHandler;
            this.Deactivated += ClosePopupHandler;
            this.LocationChanged += ClosePopupHandler;

            deinitCommand = new RelayCommand( (param) => this.application.Deinit() );
            this.Drop += OnMainWindowDrop;

            // These gesture collections are static, so clearing them stops the keyboard back and
            // forward gestures from moving any frame's own journal anywhere in the process.
            NavigationCommands.BrowseBack.InputGestures.Clear();
            NavigationCommands.BrowseForward.InputGestures.Clear();
            // A new ActionPerformer is attached to a static messenger event, which keeps it alive
            // for as long as the subscription lasts.
            Messenger.SendReadBook += new ActionPerformer().ReadBook;
        }

        public IDialogs Dialogs { get; private set; }

        /// <summary>
        /// Both getters always return an empty string, and both setters discard the value.
        /// </summary>
        public string AccountUserName { get { return ""; } set { return; } }
        public string AccountUserId { get { return ""; } set { return; } }

        public bool IsActivated { set { return; } }

        /// <summary>
        /// Write-only. SetViewType reads the stored title when it builds the window title for
        /// BOOK_VIEW_EPUB, so it must be set before that call.
        /// </summary>
        public string BookTitle { set { bookTitle = value; } }
        public string BookAuthor { set { bookAuthor = value; } }

        /// <summary>
        /// Each command is created on first read and cached. This one opens HelpWnd modally, so
        /// Execute returns only after that window closes.
        /// </summary>
        public ICommand ErrReportCommand
        {
            get
            {
                if (errReportCommand == null)
                {
                    errReportCommand = new RelayCommand((param) =>
                    {
                        HelpWnd helpWnd = new HelpWnd();
                        helpWnd.ShowDialog();
                    });
                }
                return errReportCommand;
            }
        }

        public ICommand GotoStoreViewCommand
        {
            get
            {
                if (gotoStoreViewCommand == null)
                {
                    gotoStoreViewCommand = new RelayCommand((param) => application.GotoStoreView());
                }
                return gotoStoreViewCommand;
            }
        }

        public ICommand GotoReaderViewCommand
        {
            get
            {
                if (gotoReaderViewCommand == null)
                {
                    gotoReaderViewCommand = new RelayCommand((param) => application.GotoBookView());
                }
                return gotoReaderViewCommand;
            }
        }

        /// <summary>
        /// Always returns null, so any binding to it gets no command.
        /// </summary>
        internal ICommand AddBookCommand
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Write-only switch over AllowDrop. Drops are then handled by OnMainWindowDrop.
        /// </summary>
        public bool DragAndDropEnabled
        {
            set { this.AllowDrop = value; }
        }

        /// <summary>
        /// SaveState snapshots the title and background first, and the title is reset to the
        /// brand's app name on every call. Each case pushes its type only if the top differs, so
        /// two HOME_PAGE requests in a row leave a single HOME_PAGE entry.
        /// </summary>
        public void SetViewType(ApplicationViewType viewType, object parameter)
        {
            SaveState();
            string appName = StateWatcher.GetBrandData("app_name");
            this.Title = appName;
            switch (viewType)
            {
                case ApplicationViewType.LOGIN_VIEW:
                    // Login empties the history and pushes nothing, so the stack stays empty until
                    // the next view is set.
                    viewsHistory.Clear();
                    // In cloud-browser mode the controller takes over the frame and the method
                    // returns early, so loginStr is not set.
                    if (CacheHolder.Instance.GetUseCloudsBrowser())
                    {
                        this.cloudsBrowser = CaldaDor.CloudsBrowserController.Instance.OpenContent(MainWindow._self, MainWindow._self.frame, null, FenbeTorApplication.dispatcher);
                        return;
                    }
                    loginView.loginStr = parameter as string;                    
                    this.frame.Navigate(loginView);
                    break;
                case ApplicationViewType.HOME_PAGE:
                    if (viewsHistory.Count == 0 || viewsHistory.Peek() != viewType)
                    {
                        viewsHistory.Push(viewType);
                    }                    
                    if (CacheHolder.Instance.GetUseCloudsBrowser())
                    {
                        // The HOME_PAGE entry was just pushed, so GetCurrentPage returns the
                        // current cloudsBrowser field, or null the first time. That value is
                        // passed to OpenContent and then replaced by its result.
                        this.cloudsBrowser = CaldaDor.CloudsBrowserController.Instance.OpenContent(MainWindow._self, MainWindow._self.frame, GetCurrentPage(), FenbeTorApplication.dispatcher);
                        return;
                    }
                    this.frame.Navigate(homePage2);
                    break;
                case ApplicationViewType.ACTIVITY_PAGE:
                    if (viewsHistory.Count == 0 || viewsHistory.Peek() != viewType)
                    {
                        viewsHistory.Push(viewType);
                    }                    
                    this.frame.Navigate(activityPage);
                    break;
                case ApplicationViewType.PAGES_PAGE:
                    if (viewsHistory.Count == 0 || viewsHistory.Peek() != viewType)
                    {
                        viewsHistory.Push(viewType);
                    }                    
                    if (pagesPage == null)
                    {
                        pagesPage = new PagesPage();
                    }
                    this.frame.Navigate(pagesPage);
                    break;
                // No frame navigation happens here. Only the history and the title change, for
                // example "App - Title", and a null bookTitle gives "App - ".
                case ApplicationViewType.BOOK_VIEW_EPUB:
                    if (viewsHistory.Count == 0 || viewsHistory.Peek() != viewType)
                    {
                        viewsHistory.Push(viewType);
                    }
                    this.Title = string.Format("{0} - {1}", appName, bookTitle);
                    break;
                case ApplicationViewType.BROWSER_VIEW:
                    if (viewsHistory.Count == 0 || viewsHistory.Peek() != viewType)
                    {
                        viewsHistory.Push(viewType);
                    }
                    // A parameter that is not a string dictionary arrives as null, and
                    // rcOpenBrowser then throws. The catch pops the top entry whether or not this
                    // call pushed it.
                    try
                    {
                        Dictionary<string, string> dict = parameter as Dictionary<string, string>;
                        rcOpenBrowser(dict, false);
                    }
                    catch (Exception ex)
                    {
                        viewsHistory.Pop();
                    }
                    break;
                case ApplicationViewType.BROWSER_ADD_MEDIA_VIEW:
                    if (viewsHistory.Count == 0 || viewsHistory.Peek() != viewType)
                    {
                        viewsHistory.Push(viewType);
                    }
                    // The string parameter is wrapped as a "url" entry, and the browser opens in
                    // add-media mode.
                    rcOpenBrowser(new Dictionary<string, string>() { { "url", (string)parameter } }, true);

                    break;
                case FenbeTor.Presentation.ApplicationViewType.PAGES_FOR_BOOK_VIEW:
                    if (viewsHistory.Count == 0 || viewsHistory.Peek() != viewType)
                    {
                        viewsHistory.Push(viewType);
                    }
                    Dictionary<string,string> bookParams = parameter as Dictionary<string,string>;
                    // TryGetValue sets its out value to null when the key is missing, so the ""
                    // given to bookId is overwritten. Either id can therefore reach Init as null.
                    string cloudId, bookId = "";

                    bookParams.TryGetValue("cloudId", out cloudId);
                    bookParams.TryGetValue("bookId", out bookId);

                    pagesForBookPage.Init(cloudId,bookId);
                    this.frame.Navigate(pagesForBookPage);
                    break;
            }
        }



        /// <summary>
        /// Keys are checked in the order bookId, url, reference, interactiveTab, and the first
        /// match wins. additionalParams is set before the branches, even when the tabbed view ends
        /// up shown. If a bookId is not found in the library, or no key matches, mediaItemId and
        /// word keep the values from the previous opening, because the view is reused.
        /// </summary>
        private void rcOpenBrowser(Dictionary<string, string> param, bool isAddMediaMode)
        {
            
            if (browserViewCef == null)
            {
                browserViewCef = new BrowserViewCef();
  
            }
            browserViewCef.additionalParams = param;
            
            if (param.ContainsKey("bookId"))
            {
                string bookId = param["bookId"];
                var book = FenbeTor.Logic.RCLibrary.DataMgr.Instance.GetBookResult().FindById(bookId);
                if (book != null)
                {
                    // The tabbed view is used only when the login result allows it and the book's
                    // isbn holds the RC_INTLOGIN marker. Otherwise the single browser opens the
                    // book's download URI.
                    if (URLRequest.loginResult.hasTabbedBrowser() && book.isbn!=null && book.isbn.Contains("RC_INTLOGIN"))
                    {
                        rcOpenBrowserTabbed(param, isAddMediaMode);
                        return;
                    }
                    browserViewCef.mediaItemId = bookId;
                    browserViewCef.word = book.downloadURI;
                }
            }

            else if (param.ContainsKey("url"))
            {
                browserViewCef.mediaItemId = "";
                browserViewCef.word = param["url"];
                if (isAddMediaMode)
                {
                    // initialPage is set only in add-media mode. In normal mode it keeps any
                    // earlier value.
                    browserViewCef.initialPage = param["url"];
                }
            }

            else if (param.ContainsKey("reference"))
            {
                browserViewCef.mediaItemId = "";
                browserViewCef.word = param["reference"];
            }

            else if (param.ContainsKey("interactiveTab"))
            {
                rcOpenBrowserTabbed(param, isAddMediaMode);
                return;
            }

            browserViewCef.addMediaMode = isAddMediaMode;
            this.frame.Navigate(browserViewCef);

        }

        /// <summary>
        /// Hands the whole dictionary to the reused tabbed view and shows it in the frame.
        /// </summary>
        private void rcOpenBrowserTabbed(Dictionary<string, string> param, bool isAddMediaMode)
        {
            if (browserViewTabbed == null)
            {
                browserViewTabbed = new BrowserViewTabbed();
            }
            browserViewTabbed.SetParams(param);
            this.frame.Navigate(browserViewTabbed);
        }

        public string GetCurrentFrameTypeName()
        {
            // Throws a NullReferenceException when the frame has no content yet.
            return this.frame.Content.GetType().Name;
        }

        /// <summary>
        /// A single argument that starts with one of the two scheme prefixes (IndexOf equal to 0)
        /// is stored as the startup external URL and, if a subscriber exists, forwarded at once. In
        /// every case the full argument list then goes to the application, through a command that
        /// is executed synchronously.
        /// </summary>
        public void ProcessArguments(string[] arguments)
        {
            if (arguments.Count() == 1)
            {
                if (arguments[0].IndexOf("dalrenor://") == 0 ||
                    arguments[0].IndexOf("welvirio://") == 0)
                {
                    StateWatcher.startupExternalUrl = arguments[0];
                    if (Messenger.SendOpenExternalUrl != null)
                    {
                        Messenger.SendOpenExternalUrl(arguments[0]);
                    }
                }
            }
            RelayCommand command = new RelayCommand((param) => this.application.ProcessArguments(arguments));
            command.Execute(null);
        }

        /// <summary>
        /// Any open dialogs are closed first and a minimized window is restored. Setting Topmost to
        /// true and then false brings the window to the front without leaving it always on top.
        /// </summary>
        public void ActivateWindow()
        {
            ((Dialogs.Dialogs)application.View.Dialogs).CloseAllDialogs();

            if (WindowState == System.Windows.WindowState.Minimized)
            {
                WindowState = System.Windows.WindowState.Normal;
            }
            this.UpdateLayout();
            Activate();
            Show();
            Topmost = true;
            Topmost = false;


        }

        public void Shutdown()
        {
            Application.Current.Shutdown();
        }

        public bool WasSearchFromBook()
        {
            // Stack.ToArray lists entries from the top down. Browser entries at the top are
            // skipped, and the first other entry decides the result: top-down [BROWSER_VIEW,
            // BROWSER_VIEW, BOOK_VIEW_EPUB, HOME_PAGE] gives true, and [BROWSER_VIEW, HOME_PAGE,
            // BOOK_VIEW_EPUB] gives false.
            var views = viewsHistory.ToArray();
            for (int i = 0; i < views.Length; ++i)
            {
                if (views[i] != ApplicationViewType.BROWSER_VIEW && views[i] != ApplicationViewType.BROWSER_ADD_BOOK_VIEW)
                {
                    if (views[i] == ApplicationViewType.BOOK_VIEW_EPUB)
                        return true;
                    break;
                }
            }
            return false;
        }

        public void RollPagesHistoryBack()
        {
            // Drops the top entry without navigating. On an empty history Pop throws
            // InvalidOperationException.
            viewsHistory.Pop();
        }

        /// <summary>
        /// Pops the current view, then re-enters the one now on top, or HOME_PAGE when the stack is
        /// empty. The Goto* call comes back into SetViewType, which does not push again because the
        /// top already matches.
        /// </summary>
        public void GoBack()
        {
            ApplicationViewType pagesLastType;
            pagesLastType = viewsHistory.Pop();
            switch (viewsHistory.Count > 0 ? viewsHistory.Peek() : ApplicationViewType.HOME_PAGE)
            {               
                case ApplicationViewType.LOGIN_VIEW:
                    application.GotoLoginView(null);
                    break;
                case ApplicationViewType.HOME_PAGE:
                    application.GotoHomePage();
                    break;
                case ApplicationViewType.ACTIVITY_PAGE:
                    application.GotoActivityPage();
                    break;
                case ApplicationViewType.PAGES_PAGE:
                    application.GotoPagesPage();
                    break;
                case ApplicationViewType.STORE_VIEW:
                    application.GotoCloudsView();
                    break;
                case ApplicationViewType.BOOKS_VIEW:
                    application.GotoBooksView();
                    break;
                case ApplicationViewType.BOOK_VIEW_EPUB:
                    application.GotoBookView();
                    break;
                case ApplicationViewType.PAGES_FOR_BOOK_VIEW:
                    application.GotoPagesForBookView(PagesForBookPage.cloudId, PagesForBookPage.bookId);
                    break;
                // Back into the browser skips it. For bottom-to-top [HOME_PAGE, BROWSER_VIEW,
                // PAGES_PAGE], PAGES_PAGE is popped first, then BROWSER_VIEW. HOME_PAGE stops the
                // loop and a BROWSER_VIEW placeholder is pushed above it. The recursive GoBack
                // pops that placeholder and opens HOME_PAGE.
                case ApplicationViewType.BROWSER_VIEW:
                    viewsHistory.Pop();
                    while (viewsHistory.Count > 0)
                    {
                        var type = viewsHistory.Peek();
                        // Also removes entries equal to the view just left, so for [HOME_PAGE,
                        // PAGES_PAGE, BROWSER_VIEW, PAGES_PAGE] both PAGES_PAGE entries and the
                        // browser entry are dropped before home is reached.
                        if (type == ApplicationViewType.BROWSER_VIEW || type == pagesLastType)
                            viewsHistory.Pop();
                        else
                        {
                            viewsHistory.Push(ApplicationViewType.BROWSER_VIEW);
                            break;
                        }
                    }
                    if (viewsHistory.Count > 0)
                        GoBack();
                    else
                        application.GotoHomePage();
                    break;

                default:
                    application.GotoHomePage();
                    break;
            }
        }

        public Page GetCurrentPage()
        {
            // Peek throws InvalidOperationException on an empty history. Types without a page of
            // their own, such as the book and browser views, fall through to the home page, or to
            // the cloud browser in that mode.
            switch (viewsHistory.Peek())
            {
                case ApplicationViewType.LOGIN_VIEW:
                    return loginView;
                case ApplicationViewType.HOME_PAGE:
                    if (!CacheHolder.Instance.GetUseCloudsBrowser())
                        return homePage2;
                    return cloudsBrowser;
                case ApplicationViewType.ACTIVITY_PAGE:
                    return activityPage;

                case ApplicationViewType.PAGES_PAGE:
                    return pagesPage;

                case ApplicationViewType.PAGES_FOR_BOOK_VIEW:
                    return pagesForBookPage;
            }
            if (!CacheHolder.Instance.GetUseCloudsBrowser())
                return homePage2;
            return cloudsBrowser;
            
        }

        /// <summary>
        /// A book counts as in the library only when the library returns a non-empty path for it.
        /// </summary>
        public bool IsBookInLibrary(string bookId)
        {
            if (String.IsNullOrEmpty(FenbeTor.Logic.RCLibrary.CloudsHolder.Instance.GetBookPath(bookId)))
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Toggles between full screen and a normal window, using WindowStyle None as the marker.
        /// Full screen always covers the primary screen at 0,0, whichever monitor the window was
        /// on.
        /// </summary>
        public void SetWindowState()
        {
            
            // если на весь экран то windowStyleNone 
            if (WindowStyle != WindowStyle.None)
            {                
                this.LastTop = Top;
                this.LastLeft = this.Left;
                this.LastHeight = this.Height;
                this.LastWidth = this.Width;
                this.LastState = this.WindowState;

                this.Width = SystemParameters.PrimaryScreenWidth;
                this.Height = SystemParameters.PrimaryScreenHeight;
                this.Top = 0;
                this.Left = 0;

                // The state is set to Normal so that the window takes the bounds just set instead
                // of staying maximized.
                this.WindowState = WindowState.Normal;
                this.WindowStyle = WindowStyle.None;
                this.ResizeMode = ResizeMode.NoResize;
            }
            else
            {
                // On the way out the border and state come back before the saved bounds are
                // applied.
                this.WindowStyle = WindowStyle.SingleBorderWindow;
                this.WindowState = this.LastState;
                this.ResizeMode = System.Windows.ResizeMode.CanResizeWithGrip;
                this.Top = this.LastTop;
                this.Left = this.LastLeft;
                this.Width = this.LastWidth;
                this.Height = this.LastHeight;
            }
        }

        public bool IsFullScreen()
        {
            // Any window whose style is None counts as full screen, including a style restored
            // from settings.
            return this.WindowStyle == WindowStyle.None;
        }

        private void OnMainWindowDrop(object sender, DragEventArgs e)
        {
            e.Data.GetData("FileDrop");
            this.SyncContext(_ => 
                {
                });
            
        }

        /// <summary>
        /// Runs and then clears every command queued with DelayCommand.
        /// </summary>
        private void OnSearchStopped()
        {
            this.ProcessDelayedCommands();
        }

        /// <summary>
        /// Subscribers are told to stop work and that the app is closing, then the exit code is set
        /// and placement is saved. Only after that is the application deinitialised. Each messenger
        /// delegate is invoked only if it is set.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {

            if (Messenger.StopAllProcessesOnExit != null)
            {
                Messenger.StopAllProcessesOnExit();
            }
            if(Messenger.SendAppClosing != null)
            {
                Messenger.SendAppClosing();
            }
            Utility.SetExitCode(true);
            SaveWindowPos();
            this.deinitCommand.Execute(null);
        }

        /// <summary>
        /// A positive saved width is taken as a sign that placement was stored before. Otherwise,
        /// on a primary screen under 780 pixels high, the home page is switched into its screen
        /// mode. Any exception is swallowed, which leaves the XAML placement.
        /// </summary>
        private void LoadWindowPos()
        {
            try
            {
                if (FenbeTor.Properties.Settings.Default.WindowWidth > 0)
                {
                    // leaving a full screen saved at the last exit goes back to the window's first place and size
                    this.LastTop = this.Top;
                    this.LastLeft = this.Left;
                    this.LastHeight = this.Height;
                    this.LastWidth = this.Width;
                    this.LastState = this.WindowState;
                    this.Top = FenbeTor.Properties.Settings.Default.WindowTop;
                    this.Left = FenbeTor.Properties.Settings.Default.WindowLeft;
                    this.Height = FenbeTor.Properties.Settings.Default.WindowHeight;
                    this.Width = FenbeTor.Properties.Settings.Default.WindowWidth;
                    this.WindowState = FenbeTor.Properties.Settings.Default.WindowState;
                    this.WindowStyle = FenbeTor.Properties.Settings.Default.WindowStyle;
                    this.ResizeMode = FenbeTor.Properties.Settings.Default.ResizeMode;
                }
                else
                {
                    if (SystemParameters.PrimaryScreenHeight < 780)
                        HomePage2._self.SetScreenMode();
                }
            }
            catch (Exception ex)
            {}
        }

        /// <summary>
        /// Nothing is written while the window is minimized, so the last saved placement stays as
        /// it was. Style and resize mode are stored too, so a full-screen exit reopens in full
        /// screen.
        /// </summary>
        public void SaveWindowPos()
        {

            try
            {
                if (this.WindowState != System.Windows.WindowState.Minimized)
                {
                    FenbeTor.Properties.Settings.Default.WindowTop = this.Top;
                    FenbeTor.Properties.Settings.Default.WindowLeft = this.Left;
                    FenbeTor.Properties.Settings.Default.WindowHeight = this.Height;
                    FenbeTor.Properties.Settings.Default.WindowWidth = this.Width;
                    FenbeTor.Properties.Settings.Default.WindowState = this.WindowState;
                    FenbeTor.Properties.Settings.Default.WindowStyle = this.WindowStyle;
                    FenbeTor.Properties.Settings.Default.ResizeMode = this.ResizeMode;
                    FenbeTor.Properties.Settings.Default.Save();
                }
            }
            catch (Exception ex)
            { }
        }
        /// <summary>
        /// Queues the callback at Normal priority with a null state and returns without waiting.
        /// </summary>
        private void SyncContext(WaitCallback callback)
        {
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, callback, null);
        }

        private void DelayCommand(ICommand command)
        {
            this.delayedCommands.Add(command);
        }

        private void ProcessDelayedCommands()
        {
            this.delayedCommands.ForEach((command) => command.Execute(null));
            this.delayedCommands.Clear();
        }

        private void ClosePopupHandler(object sender, EventArgs args)
        {
        }

        /// <summary>
        /// Applies the snapshot once and then clears it, so a second call does nothing until
        /// SaveState runs again.
        /// </summary>
        private void RestoreState()
        {
            if (oldState != null)
            {
                this.Title = oldState.Title;
                this.frame.Background = oldState.BackgroundColor;
                this.oldState = null;
            }
        }

        private void SaveState()
        {
            // Each call overwrites the previous snapshot.
            this.oldState = new WindowStateHelper(this.Title, this.frame.Background);
        }

        private void Window_LocationChanged(object sender, EventArgs e)
        {
            try
            {
                // PointToScreen gives the client origin in screen device pixels. It throws when
                // the window has no presentation source, which the catch absorbs.
                Point Pos = this.PointToScreen(new Point(0, 0));
                if (SendLocationChanged != null)
                {
                    SendLocationChanged(Pos.X, Pos.Y);
                }
            }
            catch(Exception ex)
            {}
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (SendKeyDown != null)
            {
                SendKeyDown(sender, e);
            }
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The new size is stored before subscribers are told, so they can read the fields as
            // well.
            newSizeWidth = e.NewSize.Width;
            newSizeHeight = e.NewSize.Height;
            if (SendSizeChanged != null)
            {
                SendSizeChanged(new Size(newSizeWidth, newSizeHeight));
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Saved placement is applied once the window has loaded, replacing the size from the
            // XAML.
            LoadWindowPos();
        }
    }
}
