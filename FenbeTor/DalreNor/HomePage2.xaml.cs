/*
 * Shows the list of clouds and turns raw mouse and touch input into scroll, click, long-press and
 * hover notifications, which it passes to other listeners through static delegates. Press handlers
 * record the start point and time. Move handlers go through HandleMoveGesture, which locks a drag
 * into cloud (vertical) or book (horizontal) scrolling. Release handlers either report a right
 * click at once or arm a 500 ms timer whose tick reports a single click unless a double click or a
 * new touch cancels it first. The coordinate fields, the flags and dTimer.Tag carry state between
 * these handlers. Page_Loaded applies branding, view style and sorting and starts services, while
 * Messenger and DownloadManager callbacks marshal their work onto the application dispatcher.
 */
using System;
using System.Timers;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Properties;
using FenbeTor.Views;
using FenbeTor.Presentation;
using FenbeTor.Views.Dialogs;
using FenbeTor.Resources;
using CaldaDor;
using FenbeTor.Logic;

namespace DalreNor
{
    /// <summary>
    /// Interaction logic for HomePage.xaml
    /// </summary>
    public partial class HomePage2 : Page
    {
        /// <summary>
        /// Chooses the item template of cloudList; SetCloudViewStyleButton applies it and writes
        /// the matching string back to the CloudViewStyle setting.
        /// </summary>
        private CloudViewMode cloudViewMode;

        /// <summary>
        /// Assigned in Page_Loaded; btnLogoutClick reaches ClearClouds through it, so it refers to
        /// the most recently loaded page.
        /// </summary>
        public static HomePage2 _self = null;

        /// <summary>
        /// The static delegate fields below are how the page reports input outward; every place
        /// that raises one checks it for null first, so with no subscriber the gesture is consumed
        /// and nothing is reported.
        /// </summary>
        public delegate void ClickDelegate(Visual wnd, Point p, bool isLongPress);
        public delegate void ScrollBookListDelegate(Visual wnd, Point p, bool toEnd);
        public delegate void MouseMoveDelegate(Visual wnd, Point p);
        public delegate void SizeChangedDelegate(Size size);
        public static ScrollBookListDelegate SendScrollBookList;
        public static ClickDelegate SendClick;
        public static MouseMoveDelegate SendMouseMove;
        public static SizeChangedDelegate SendSizeChanged;

        /// <summary>
        /// Holds back a single click for 500 ms so a second press can cancel it; a non-null Tag
        /// marks a pending click, and every path that stops the timer also clears Tag.
        /// </summary>
        DispatcherTimer dTimer = new DispatcherTimer();
        /// <summary>
        /// Drag reference point; HandleMoveGesture moves it to the current position after each
        /// 5-unit scroll step, so after a drag it no longer holds the press point.
        /// </summary>
        private double mouseDownY = 0.0;
        private double mouseDownX = 0.0;
        /// <summary>
        /// Position of the last release; every click notification, including the delayed one from
        /// dTimer_Tick, reports this point.
        /// </summary>
        private double mouseUpY = 0.0;
        private double mouseUpX = 0.0;
        
        /// <summary>
        /// Reset to None on every press and release; once a drag has chosen clouds or books, it
        /// stays in that mode until release.
        /// </summary>
        private ScrollingMode scrollingMode;
        private bool isTouched = false; // flag to avoid two events (mouse and touch)
        /// <summary>
        /// Set when a drag step scrolls something; a release after any step is not treated as a
        /// click even if the pointer ends near the reference point.
        /// </summary>
        private bool wasMoving = false;
        /// <summary>
        /// When true, dTimer_Tick reports nothing; it is set when a double click or a new touch has
        /// already reported the pending click.
        /// </summary>
        private bool timerIgnoreClick = false;
        private DateTime timeMouseDown = DateTime.Now;

        /// <summary>
        /// System.Timers.Timer raises Elapsed off the UI thread, which is why ResizingDone marshals
        /// through the dispatcher; it is restarted on every size change, so it fires only 300 ms
        /// after the last one.
        /// </summary>
        Timer resizeTimer = new Timer(300) { Enabled = false };
        Size oldSize;
        Size currentSize;
        /// <summary>
        /// Minimum change in width or height before Window_SizeChanged reports a size immediately;
        /// Page_Loaded rescales it by the display scaling ratio.
        /// </summary>
        private int deltaSizeChanged = 50;

        /// <summary>
        /// Looked up once per instance from application resources; the "as" casts leave a field
        /// null if a key is missing or is not a Style.
        /// </summary>
        Style fullscreenStyle = Application.Current.Resources["Button_Fullscreen"] as Style;
        Style fullscreenOffStyle = Application.Current.Resources["Button_Fullscreen_Off"] as Style;
        Style cloudViewStyleHorizontal = Application.Current.Resources["Button_CloudViewStyleHorizontal"] as Style;
        Style cloudViewStyleWrap = Application.Current.Resources["Button_CloudViewStyleWrap"] as Style;


        /// <summary>
        /// Messenger, DownloadManager and resize-timer subscriptions are made here, once per
        /// instance, while the key and external-URL subscriptions are attached in Page_Loaded.
        /// </summary>
        public HomePage2()
        {
            InitializeComponent();
            Utility.ColorElement(cloudList, (Color) Application.Current.TryFindResource("RC_Grey_Bg"));
            
            // This interval is the double-click and double-tap window: a release starts the timer,
            // and a click is reported only if nothing cancels it in 500 ms.
            dTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
            dTimer.Tick += new EventHandler(dTimer_Tick);
            dTimer.Tag = null;

            Messenger.SendUpdateClouds += OnUpdateClouds;
            Messenger.DisplayServiceNotification += OnServiceNotification;
            Messenger.DoLogout += DoLogout;
            Messenger.SendReaderPreloadChanged += OnReaderPreloadChanged;

            DownloadManager.SendMessage += OnDownloadBrandingImg;
            this.resizeTimer.Elapsed += ResizingDone;
        }

        /// <summary>
        /// Scrolls exactly one line per wheel event whatever the size of Delta; a positive Delta
        /// (wheel turned away from the user) scrolls up. The action menu is hidden because it was
        /// placed at a fixed margin.
        /// </summary>
        private void cloudList_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            cloudActionsControl.Visibility = Visibility.Hidden;

            var scrollViewer = Utility.GetDescendantByType(cloudList, typeof(ScrollViewer)) as ScrollViewer;
            if (scrollViewer == null) return;
            if (e.Delta > 0)
                scrollViewer.LineUp();
            else
                scrollViewer.LineDown();
            e.Handled = true;
        }

        private void ManipulationBoundaryFeedbackHandler(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
        }

        /// <summary>
        /// Example: press at (100,200), move to (102,207). difX is 2 and difY is 7, so vertical
        /// dominates and the mode becomes clouds; Y grew by 7, more than 5, so the list scrolls up
        /// one line and mouseDownY becomes 207. A later move to (140,208) stays in cloud mode and
        /// does nothing, because only Y is checked there. A tie between difX and difY falls to the
        /// book branch.
        /// </summary>
        private void HandleMoveGesture(Point p)
        {
            double difX = Math.Abs(p.X - mouseDownX);
            double difY = Math.Abs(p.Y - mouseDownY);

            // Because && binds tighter than ||, this reads: already scrolling clouds, or (mostly
            // vertical and not already scrolling books).
            if (scrollingMode == ScrollingMode.ScrollingClouds || difY > difX && scrollingMode != ScrollingMode.ScrollingBooks)
            {
                scrollingMode = ScrollingMode.ScrollingClouds;
                var scrollViewer = Utility.GetDescendantByType(cloudList, typeof (ScrollViewer)) as ScrollViewer;
                if (scrollViewer == null) return;
                // Dragging down by more than 5 units scrolls up, so the content follows the
                // pointer; the reference is reset so each further 5 units gives one more line.
                if (p.Y - mouseDownY > 5)
                {
                    wasMoving = true;
                    scrollViewer.LineUp();
                    mouseDownY = p.Y;
                }
                else if (mouseDownY - p.Y > 5)
                {
                    wasMoving = true;
                    scrollViewer.LineDown();
                    mouseDownY = p.Y;
                }
            }
            else if (scrollingMode != ScrollingMode.ScrollingClouds)
            {
                // Cloud mode is chosen as soon as vertical motion dominates, but book mode is
                // chosen only once a horizontal step passes 5 units. Right drags send toEnd false
                // and left drags send toEnd true.
                if (p.X - mouseDownX > 5 && SendScrollBookList != null)
                {
                    wasMoving = true;
                    scrollingMode = ScrollingMode.ScrollingBooks;
                    SendScrollBookList(this, p, false);
                    mouseDownX = p.X;
                }
                else if (mouseDownX - p.X > 5 && SendScrollBookList != null)
                {
                    wasMoving = true;
                    scrollingMode = ScrollingMode.ScrollingBooks;
                    SendScrollBookList(this, p, true);
                    mouseDownX = p.X;
                }
            }
        }

        /// <summary>
        /// Touch input is also promoted to mouse events, so isTouched makes this skip presses while
        /// a touch is in progress. Presses over the search control are left to that control.
        /// </summary>
        private void mainGrid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (isTouched || cloudSearchControl.IsMouseOver)
                    return;
                wasMoving = false;
                System.Windows.Point ptCurMouse = e.GetPosition(this);
                timerIgnoreClick = false;
                // The second press of a double click cancels the pending single click and reports
                // one normal click at once, at the first click's release point, so a double click
                // yields a single notification.
                if (e.ClickCount == 2)
                {
                    dTimer.Tag = null;
                    dTimer.Stop();
                    timerIgnoreClick = true;
                    if (SendClick != null) SendClick(this, new Point(mouseUpX, mouseUpY), false);
                }

                // Each press starts a new gesture, with a fresh reference point and no scrolling
                // mode.
                mouseDownX = ptCurMouse.X;
                mouseDownY = ptCurMouse.Y;
                scrollingMode = ScrollingMode.None;
                timeMouseDown = DateTime.Now;
            }
            catch (Exception)
            {
                isTouched = false;
                timerIgnoreClick = false;
                wasMoving = false;
                dTimer.Tag = null;
                dTimer.Stop();
            }
        }

        private void mainGrid_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (isTouched || cloudSearchControl.IsMouseOver)
                return;
            // With the button held, movement is a drag; otherwise it is hover, forwarded only when
            // a listener exists, and only then is the cursor override cleared.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                System.Windows.Point p = e.GetPosition(this);
                HandleMoveGesture(p);
            }
            else
            {
                if (SendMouseMove != null)
                {
                    Mouse.OverrideCursor = null;
                    SendMouseMove(this, e.GetPosition(this));
                }
            }
        }

        private void mainGrid_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // The popup and the overlays are hidden before the isTouched check, so releases
            // promoted from touch close them too.
            bottomControl.HideSettingsPopup();
            if (cloudSearchControl.IsMouseOver)
                return;
            cloudSearchControl.Visibility = cloudActionsControl.Visibility = Visibility.Hidden;
            if (isTouched)
                return;
            scrollingMode = ScrollingMode.None;
            System.Windows.Point ptCurMouse = e.GetPosition(this);
            mouseUpX = ptCurMouse.X;
            mouseUpY = ptCurMouse.Y;
            double elapsedTime = DateTime.Now.Subtract(timeMouseDown).TotalSeconds;
            // A click means the pointer stayed within 3 units on both axes and no drag step ran.
            // Press at (100,100) and release at (102,98) is a click; release at (104,100) is not.
            if (Math.Abs(ptCurMouse.X - mouseDownX) < 3 && Math.Abs(ptCurMouse.Y - mouseDownY) < 3 && SendClick != null && !wasMoving)
            {
                // A right click is reported at once as a long press and cancels any pending left
                // click; a left click only arms the timer.
                if (e.ChangedButton == MouseButton.Right)
                {
                    dTimer.Tag = null;
                    dTimer.Stop();
                    SendClick(this, new Point(mouseUpX, mouseUpY), true);
                }
                else
                {
                    dTimer.Tag = new object();
                    dTimer.Start();
                }
            }
            // Cleared even when the release was not a click, so the next gesture starts without a
            // stale drag.
            wasMoving = false;
        }

        /// <summary>
        /// isTouched blocks the promoted mouse handlers until touch-up. If a tap released less than
        /// 500 ms ago is still pending, it is reported now with isLongPress true, so a quick second
        /// tap turns the first tap into a long-press notification.
        /// </summary>
        private void mainGrid_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            isTouched = true;
            wasMoving = false;
            System.Windows.Point ptCurMouse = e.TouchDevice.GetTouchPoint(this).Position;
            timerIgnoreClick = false;
            if (dTimer.Tag != null)
            {
                dTimer.Tag = null;
                dTimer.Stop();
                timerIgnoreClick = true;
                if (SendClick != null)
                    SendClick(this, new Point(mouseUpX, mouseUpY), true); // previous touch hasn't been completed
            }
            mouseDownX = ptCurMouse.X;
            mouseDownY = ptCurMouse.Y;
            scrollingMode = ScrollingMode.None;
            timeMouseDown = DateTime.Now;
            e.Handled = true;
        }

        /// <summary>
        /// Touch moves have no isTouched or search-control check; each one goes straight to
        /// HandleMoveGesture.
        /// </summary>
        private void mainGrid_PreviewTouchMove(object sender, TouchEventArgs e)
        {
            System.Windows.Point p = e.TouchDevice.GetTouchPoint(this).Position;
            HandleMoveGesture(p);
            e.Handled = true;
        }

        /// <summary>
        /// Uses the same 3-unit and no-drag test as a mouse release, but has no right-button case,
        /// so a tap always arms the click timer; isTouched is cleared last so mouse handling
        /// resumes afterwards.
        /// </summary>
        private void mainGrid_PreviewTouchUp(object sender, TouchEventArgs e)
        {
            System.Windows.Point ptCurMouse = e.TouchDevice.GetTouchPoint(this).Position;
            mouseUpX = ptCurMouse.X;
            mouseUpY = ptCurMouse.Y;
            scrollingMode = ScrollingMode.None;
            e.Handled = true;
            if (Math.Abs(ptCurMouse.X - mouseDownX) < 3 && Math.Abs(ptCurMouse.Y - mouseDownY) < 3 && SendClick != null && !wasMoving)
            {
                dTimer.Tag = new object();
                dTimer.Start();
            }
            wasMoving = false;
            isTouched = false;
        }

        /// <summary>
        /// Runs on a thread-pool thread and stops the timer so the notification is sent once.
        /// Invoke runs it on the UI thread and sends currentSize, the last size seen.
        /// </summary>
        private void ResizingDone(object sender, ElapsedEventArgs e)
        {
            resizeTimer.Stop();
            if (SendSizeChanged != null)
            {
                FenbeTorApplication.dispatcher.Invoke(new Action(() => { SendSizeChanged(currentSize); }));
            }
        }

        /// <summary>
        /// Example: oldSize starts at 0x0. A first event of 800x600 is sent at once and stored. A
        /// change to 830x600 differs by only 30, so it waits for ResizingDone 300 ms later.
        /// ResizingDone does not update oldSize, so a later 860x600 is still compared with 800x600
        /// (60 &gt; 50) and is sent at once.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            currentSize = e.NewSize;
            resizeTimer.Stop();
            resizeTimer.Start();
            if (SendSizeChanged != null)
            {
                if (Math.Abs(e.NewSize.Height - oldSize.Height) > deltaSizeChanged ||
                    Math.Abs(e.NewSize.Width - oldSize.Width) > deltaSizeChanged)
                {
                    oldSize = e.NewSize;
                    SendSizeChanged(e.NewSize);
                }
            }
        }

        /// <summary>
        /// Fires once per arming: it reports the click at the last release point unless flagged,
        /// then stops and clears Tag.
        /// </summary>
        void dTimer_Tick(object sender, EventArgs e)
        {
            if (!timerIgnoreClick)
            {
                timerIgnoreClick = false;
                if (SendClick != null) SendClick(this, new Point(mouseUpX, mouseUpY), false);
            }
            dTimer.Tag = null;
            dTimer.Stop();
        }

        /// <summary>
        /// Raised through MainWindow's SendKeyDown. Up and Down scroll one line and are marked
        /// handled; other keys are set back to unhandled so other handlers still see them.
        /// Exceptions are logged rather than passed on.
        /// </summary>
        private void CloudList_OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            try
            {
                if (!IsVisible)
                    return;
                var scrollViewer = Utility.GetDescendantByType(cloudList, typeof(ScrollViewer)) as ScrollViewer;
                if (scrollViewer == null) return;
                e.Handled = true;
                switch (e.Key)
                {
                    case System.Windows.Input.Key.Up:
                        scrollViewer.LineUp();
                        break;
                    case System.Windows.Input.Key.Down:
                        scrollViewer.LineDown();
                        break;
                    default:
                        e.Handled = false;
                        break;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog("Exception in HomePage2::CloudList_OnKeyDown - " + ex.Message);
            }
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            _self = this;

            FenbeTor.InterceptMouse.EnableHook();

            // Removing before adding keeps exactly one subscription if Loaded runs more than once;
            // removing a handler that is not attached has no effect.
            MainWindow._self.SendKeyDown -= CloudList_OnKeyDown;
            MainWindow._self.SendKeyDown += CloudList_OnKeyDown;
            Messenger.SendOpenExternalUrl += OnOpenExternalUrl;
            // The logo starts hidden. "omx" gets a background image and a visible logo. "ixnoren"
            // gets the primary colour and a new logo source but keeps the current visibility. A
            // downloaded branding image, when its path is non-empty, then replaces the logo and
            // shows it.
            omLogo.Visibility = Visibility.Hidden;
            String brandCode = StateWatcher.GetBrandData("brand_code");
            if ("omx".Equals(brandCode))
            {
                headerGrid.Background = new ImageBrush(new BitmapImage(new Uri("pack://application:,,,/Resources/Icons/app_icons/om_bg.png")));
                omLogo.Visibility = Visibility.Visible;
            }
            if ("ixnoren".Equals(brandCode))
            {
                headerGrid.Background = new SolidColorBrush(FenbeTor.App.GetBrandingColor("primary"));
                omLogo.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Icons/app_icons/ixnoren_logo_512.png"));

            }
            if (URLRequest.validationResult != null && URLRequest.validationResult.branding != null && !String.IsNullOrEmpty(URLRequest.validationResult.branding.GetDownloadedImgSmall(false)))
            {
                omLogo.Source = new BitmapImage(new Uri(URLRequest.validationResult.branding.GetDownloadedImgSmall(false)));
                omLogo.Visibility = Visibility.Visible;
            }

            var login = CacheHolder.Instance.GetValue("DalreNorLogin");
            var uName = CloudsHolder.Instance.GetUserName(login);
            userName.Text = uName;

            URLRequest.app2020 = FenbeTor.Properties.Settings.Default.app2020;

            // An empty setting means Horizontal, and any other value than "Horizontal" means Wrap.
            string sCloudView = FenbeTor.Properties.Settings.Default.CloudViewStyle;
            if (String.IsNullOrEmpty(sCloudView))
            {
                sCloudView = "Horizontal";
            }
            this.cloudViewMode = "Horizontal".Equals(sCloudView) ? CloudViewMode.Horizontal : CloudViewMode.Wrap;
            SetCloudViewStyleButton(this.cloudViewMode);

            // set up sorting of clouds
            if (cloudList.Items.SortDescriptions.Count == 0)
            {
                cloudList.Items.SortDescriptions.Add(new SortDescription("sortParam2", ListSortDirection.Ascending));
                cloudList.Items.SortDescriptions.Add(new SortDescription("name", ListSortDirection.Ascending));
            }
            cloudSearchControl.Visibility = cloudActionsControl.Visibility = Visibility.Hidden;

            SetFullScreenBtnStyle();
            // Login data is opened before HandleAlias and the email check both read loginResult.
            URLRequest.OpenLoginData();
            HandleAlias();
            // Services are started first; without a login that has an email, they are stopped
            // again with "logout", and the rest of the setup, including the manager services and
            // reader preload, is skipped.
            new ServicesMgr().StartAllRunningServices(null);

            if (URLRequest.loginResult == null || String.IsNullOrEmpty(URLRequest.loginResult.GetEmail()))
            {
                new ServicesMgr().StopAllRunningServices("logout");
                return;
            }
            else
            {
                // The loading indicator shows while there are no cloud items, but an admin with no
                // user selected gets it hidden regardless.
                if ((CloudItems._self == null) || (CloudItems._self.Count() == 0))
                {
                    loadingIndicatorClouds.Visibility = Visibility.Visible;
                }
                else
                {
                    loadingIndicatorClouds.Visibility = Visibility.Hidden;
                }

                if (URLRequest.loginResult != null && (URLRequest.loginResult.hasAdminRole() && String.IsNullOrEmpty(URLRequest.userForResellerAdmin)))
                {
                    loadingIndicatorClouds.Visibility = Visibility.Hidden;
                }
            }

            ServiceNotificationMgr.Instance.StartService();
            BookmarkMgr.Instance.StartService();
            ActivityMgr.Instance.StartService();
            AppStateMgr.Instance.StartService();

            // preload reader
            if (this.preloadReader)
            {
                this.preloadReader = false;
                CaldaDorMgr.Instance.PreloadReader(FenbeTorApplication.dispatcher, MainWindow._self);
            }

            // tell CaldaDor that user has logged in
            CaldaDorMgr.Instance.SetLoggedIn();

            // Ratio of device-independent units to physical pixels. At 150% scaling, 1920 px gives
            // 1280 units, so hR is about 0.667 and deltaSizeChanged goes from 50 to 33. Only the
            // horizontal ratio is applied.
            System.Drawing.Rectangle resolution = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            double hR = System.Windows.SystemParameters.PrimaryScreenWidth / resolution.Width;
            double vR = System.Windows.SystemParameters.PrimaryScreenHeight / resolution.Height;
            if (hR != 1.0 || vR != 1.0)
            {
                deltaSizeChanged = (int)(deltaSizeChanged * hR);
            }
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // The SendKeyDown subscription stays attached; CloudList_OnKeyDown returns early while
            // the page is not visible.
            FenbeTor.InterceptMouse.DisableHook();
            Messenger.SendOpenExternalUrl -= OnOpenExternalUrl;
        }

        private bool preloadReader = true;

        /// <summary>
        /// Callback after branding small image has been downloaded.
        /// </summary>
        /// <param name="category"></param>
        /// <param name="message"></param>
        private void OnDownloadBrandingImg(String category, String message)
        {
            // Only this category is acted on, and message is used as a file path. The file check
            // and the image load run on the UI thread, where the Image control can be updated.
            if (category.Equals("BrandingDownloadedSmall"))
            {
                FenbeTorApplication.dispatcher.Invoke(new Action(() =>
                {
                    if (File.Exists(message))
                    {
                        omLogo.Source = new BitmapImage(new Uri(message));
                        omLogo.Visibility = Visibility.Visible;
                    }
                }));
            }
        }

        /// <summary>
        /// Logout runs on the UI thread; any exception from it or from Invoke is swallowed.
        /// </summary>
        private void DoLogout()
        {
            try
            {
                FenbeTorApplication.dispatcher.Invoke(new Action(() =>
                {
                    ActionPerformer performer = new ActionPerformer();
                    performer.LogOut();
                }));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Upate clouds - typically called during web sync.
        /// </summary>
        private void OnUpdateClouds()
        {
            // Reassigning ItemsSource after the reload rebinds the list. Here the indicator is
            // Collapsed rather than Hidden when items exist, so it gives up its layout space.
            FenbeTorApplication.dispatcher.Invoke(new Action(() =>
            {
                CloudItems._self.ReloadItems();
                cloudList.ItemsSource = CloudItems._self;

                // set up sorting of clouds
                if (cloudList.Items.SortDescriptions.Count == 0)
                {
                    cloudList.Items.SortDescriptions.Add(new SortDescription("sortParam2", ListSortDirection.Ascending));
                    cloudList.Items.SortDescriptions.Add(new SortDescription("name", ListSortDirection.Ascending));
                }

                loadingIndicatorClouds.Visibility = CloudItems._self.Count() > 0 ? Visibility.Collapsed : Visibility.Visible;
            }));
        }

        /// <summary>
        /// Respond to change in reader preloading.
        /// Preloading is done once at startup to create various data files.  If user taps a book when
        /// reader is preloading, the reader is not displayed; instead the tap action is stored, and if the preloading
        /// finishes while the tap is still pending, the action is performed.
        /// There was a problem when restarting after an upgrade; sometimes the preloading failed.  The 
        /// code below waits for a second and then checks see the preloading is completed.  If so, it opens
        /// an external URL (e.g. tap for a book).
        /// </summary>
        private void OnReaderPreloadChanged()
        {
            // Runs on every change of preload state, but acts only once preloading has stopped. A
            // one-shot 1-second timer then checks for a stored startup URL. The URL is cleared
            // before opening, so it is opened only once; "is string" is false for null.
            if (StateWatcher.isReaderPreloading)
            {
                return;
            }
            DispatcherTimer timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += (s, e2) => {
                FenbeTorApplication.dispatcher.Invoke(new Action(() =>
                {
                    if (StateWatcher.startupExternalUrl is string)
                    {
                        String url = StateWatcher.startupExternalUrl;
                        StateWatcher.startupExternalUrl = null;
                        this.OnOpenExternalUrl(url);
                    }                    
                }));
                timer.Stop();
            };
            timer.Start();
        }

        /// <summary>
        /// Scroll the list of clouds.
        /// </summary>
        /// <param name="c">the current cloud</param>
        public void ScrollToCloud(CloudItem c)
        {
            // Linear search by id over the list's current sorted view; the first match is scrolled
            // into view, and no match or a null argument does nothing.
            if (c == null)
                return;
            foreach (CloudItem cloud in cloudList.Items)
                if (cloud.id.CompareTo(c.id) == 0)
                {
                    cloudList.ScrollIntoView(cloud);
                    return;
                }
        }

        private void SetFullScreenBtnStyle()
        {
            // Called after each toggle, so the button shows the style for the state the window is
            // now in.
            FullScreenBtn.Style = MainWindow._self.IsFullScreen() ? fullscreenOffStyle : fullscreenStyle;
        }

        private void FullScreenBtn_Click(object sender, RoutedEventArgs e)
        {
            SetScreenMode();
        }

        public void SetScreenMode()
        {
            MainWindow._self.SetWindowState();
            SetFullScreenBtnStyle();
        }

        private void cloudSearchBtn_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the search overlay; items are reloaded only when the overlay ends up visible
            // after the toggle.
            cloudSearchControl.Visibility = cloudSearchControl.IsVisible ? Visibility.Collapsed : Visibility.Visible;
            if (cloudSearchControl.IsVisible)
                cloudSearchControl.ReloadItems();
        }

        private void alias_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            AdminSelectUserDlg dlg = new AdminSelectUserDlg();
            dlg.ShowDialog();
        }

        public void HandleAlias()
        {
            // The button is shown only for admins; its label is the selected user, or the default
            // text when none is selected.
            bool isAdmin = URLRequest.loginResult != null && URLRequest.loginResult.hasAdminRole();
            alias.Visibility = isAdmin ? Visibility.Visible : Visibility.Collapsed;
            alias.Content = String.IsNullOrEmpty(URLRequest.userForResellerAdmin) ? FenbeTor.Resources.Resources.STR_SHOW_USERS : URLRequest.userForResellerAdmin;
        }

        public void ClearClouds()
        {
            // Empties the shared collection that both this list and OnUpdateClouds use. Any
            // exception, including a null collection, is swallowed.
            try
            {
                CloudItems._self.Clear();
                this.cloudList.ItemsSource = CloudItems._self;
                this.loadingIndicatorClouds.Visibility = Visibility.Visible;
            }
            catch(Exception)
            {
            }
        }

        /// <summary>
        /// Show the cloud actions menu user right clicks over a cloud item.
        /// </summary>
        public void ShowOrHideCloudActionsMenu(System.Windows.Point p, String cloudId)
        {
            // The menu's top sits 10 units above the pointer; p.Y of 200 gives a top margin of
            // 190. Tag carries the cloud id for the menu, and a second call hides the menu again.
            cloudActionsControl.Margin = new Thickness(15, p.Y-10, 15, 0);
            cloudActionsControl.Tag = cloudId;
            cloudActionsControl.Visibility = cloudActionsControl.IsVisible ? Visibility.Collapsed : Visibility.Visible;
        }

        private void headerGrid_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            cloudActionsControl.Visibility = Visibility.Hidden;
            bottomControl.HideSettingsPopup();
        }

        private void questionBtn_Click(object sender, RoutedEventArgs e)
        {
            new HelpRcWnd(URLRequest.loginResult.GetEmail(), false, false, "cloudview").ShowDialog();
        }

        private void cogBtn_Click(object sender, RoutedEventArgs e)
        {
            cogPopup.IsOpen = true;
        }

        private void headerGrid_MouseUp(object sender, MouseButtonEventArgs e)
        {
            cloudSearchControl.Visibility = cloudActionsControl.Visibility = Visibility.Hidden;
        }

        public void HideCloudFilter()
        {
            cloudSearchControl.Visibility = cloudActionsControl.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Responds to service notification, such as update, new books, etc.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="msg"></param>
        /// <param name="prms"></param>
        private void OnServiceNotification(String type, String msg, Dictionary<String,Object> prms)
        {
            bool bClose = false;
            // Returns only when both strings are empty. Known codes get readable titles, and other
            // types are shown as given. A mandatory update shuts the application down after the
            // user dismisses the message.
            if (String.IsNullOrEmpty(type) && String.IsNullOrEmpty(msg))
                return;
            if (type.Equals("UPDATE_AVAILABLE"))
            {
                type = @"App Update Available";
                if (prms != null)
                {
                    Object val;
                    if (prms.TryGetValue("mandatory", out val))
                        bClose = (bool)val;
                }
            }
            if (type.Equals("TEST"))
            {
                type = "Test";
            }
            if (type.Equals("ERROR"))
            {
                type = "Error";
            }
            
            FenbeTorApplication.dispatcher.Invoke(new Action(() =>
            {
                new InfoMsgWindow(type, msg, FenbeTor.Resources.Resources.STR_OK).ShowDialog();
                if (bClose)
                {
                    Application.Current.Shutdown();
                }
            }));
        }

        private void switchCloudViewBtn_Click(object sender, RoutedEventArgs e)
        {
            this.cloudViewMode = this.cloudViewMode == CloudViewMode.Wrap ? CloudViewMode.Horizontal : CloudViewMode.Wrap;
            SetCloudViewStyleButton(this.cloudViewMode);
        }
        
        /// <summary>
        /// Builds the item template from the type of the item control for the mode. The toggle
        /// button gets the style of the other mode, which is the mode a click switches to.
        /// </summary>
        private void SetCloudViewStyleButton(CloudViewMode mode)
        {
            if (mode == CloudViewMode.Horizontal)
            {
                FrameworkElementFactory stackFactory = new FrameworkElementFactory(new CloudListItem().GetType());
                DataTemplate dataTemplate = new DataTemplate { VisualTree = stackFactory };
                cloudList.ItemTemplate = dataTemplate;
                switchCloudViewBtn.Style = cloudViewStyleWrap;
                FenbeTor.Properties.Settings.Default.CloudViewStyle = "Horizontal";
            }
            else if (mode == CloudViewMode.Wrap)
            {
                FrameworkElementFactory stackFactory = new FrameworkElementFactory(new CloudListItemWrap().GetType());
                DataTemplate dataTemplate = new DataTemplate { VisualTree = stackFactory };
                cloudList.ItemTemplate = dataTemplate;
                switchCloudViewBtn.Style = cloudViewStyleHorizontal;
                FenbeTor.Properties.Settings.Default.CloudViewStyle = "Wrap";
            }
        }

        private void OnOpenExternalUrl(String s)
        {
            new ActionPerformer().OnOpenExternalUrl(s);
        }

        void btnLogoutClick(object sender, RoutedEventArgs e)
        {
            InfoMsgWindow wnd = new InfoMsgWindow(FenbeTor.Resources.Resources.STR_WARNING, FenbeTor.Resources.Resources.STR_Q_LOG_OUT, FenbeTor.Resources.Resources.STR_YES, FenbeTor.Resources.Resources.STR_NO);
            wnd.ShowDialog();
            // Only an explicit false result cancels; a null DialogResult still goes on to log out.
            if (wnd.DialogResult == false)
                return;
            cogPopup.IsOpen = false;
            HomePage2._self.ClearClouds();
            // Clouds are cleared at once, but the services are stopped with "logout" only after a
            // 2-second one-shot delay.
            DispatcherTimer timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(2);
            timer.Start();
            timer.Tick += (sender2, args) =>
            {
                (sender2 as DispatcherTimer).Stop();
                new ServicesMgr().StopAllRunningServices("logout");
            };
        }

        void btnSettingsClick(object sender, RoutedEventArgs e)
        {
            cogPopup.IsOpen = false;
            new OptionsDlg((int)FenbeTorApplication.SETTINGS_PAGE.MAIN_PAGE, false).ShowDialog();
        }

        void btnAboutClick(object sender, RoutedEventArgs e)
        {
            cogPopup.IsOpen = false;
            new AboutDialog().ShowDialog();
        }

        void btnChangePwdClick(object sender, RoutedEventArgs e)
        {
            cogPopup.IsOpen = false;
            new OptionsDlg((int)FenbeTorApplication.SETTINGS_PAGE.CHANGE_PWD_PAGE, false).ShowDialog();
        }

        void btnNetworkClick(object sender, RoutedEventArgs e)
        {
            cogPopup.IsOpen = false;
            // A null sender, as when the method is called directly rather than from a click, is
            // passed to the dialog as true.
            new OptionsDlg((int)FenbeTorApplication.SETTINGS_PAGE.NETWORK_PAGE, sender == null).ShowDialog();
        }

        void btnHelpClick(object sender, RoutedEventArgs e)
        {
            new HelpRcWnd(URLRequest.loginResult.GetEmail(), false, false, "cloudview").ShowDialog();
            cogPopup.IsOpen = false;
        }
    }
}
