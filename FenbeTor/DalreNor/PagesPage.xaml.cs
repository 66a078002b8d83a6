/*
 * Code-behind for the pages screen. It shows the pages list from PagesCloudItems._self and turns
 * mouse and touch input into list scrolling, book scrolling and clicks, which it publishes through
 * static delegates. The pointer handlers share the press and release points, a per-gesture
 * scrolling mode and some flags. A 500 ms timer holds back each single click so that a second
 * click or tap can replace it. Messenger.SendUpdatePages rebuilds the list on the UI dispatcher,
 * while showing the page or pressing refresh rescans the disk through PagesMgr.
 */
namespace DalreNor
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Threading;
    using FenbeTor.Logic.RCLibrary;
    using FenbeTor.Presentation;
    using FenbeTor.Views;
    using DalreNor;

    /// <summary>
    /// Interaction logic for PagesPage.xaml
    /// </summary>
    public partial class PagesPage : Page
    {
        #region Public

        /// <summary>
        /// Receivers get the page, the release point and whether the click counts as a long press,
        /// which is a right click or a double tap.
        /// </summary>
        public delegate void ClickDelegate(Visual wnd, Point p, bool isLongPress);
        /// <summary>
        /// toEnd is true when the drag moves left and false when it moves right.
        /// </summary>
        public delegate void ScrollBookListDelegate(Visual wnd, Point p, bool toEnd);
        public delegate void SizeChangedDelegate(Size size);

        /// <summary>
        /// Set in the constructor and again on each load, so it refers to the latest page instance.
        /// </summary>
        public static PagesPage _self;
        public static ScrollBookListDelegate SendScrollBookList;
        public static ClickDelegate SendClick;
        public static SizeChangedDelegate SendSizeChanged;

        #endregion

        /// <summary>
        /// Reference point of the current drag. HandleMoveGesture moves it after each scroll step,
        /// so every further 5 px of movement triggers another step.
        /// </summary>
        private double mouseDownY = 0;       
        private double mouseDownX = 0;
        /// <summary>
        /// Release point of the last press; every click sent from this page reports this point.
        /// </summary>
        private double mouseUpY = 0;
        private double mouseUpX = 0;

        /// <summary>
        /// Locks a gesture to one axis. It stays None until the first qualifying move, then holds
        /// clouds or books until the next press or release resets it.
        /// </summary>
        private ScrollingMode scrollingMode;
        /// <summary>
        /// True between touch down and touch up, so the mouse events promoted from a touch are
        /// ignored.
        /// </summary>
        private bool isTouched;
        private bool wasMoving;
        /// <summary>
        /// Set when a double click or double tap has already been reported, so the pending timer
        /// tick sends nothing.
        /// </summary>
        private bool timerIgnoreClick;

        private DateTime timeMouseDown;

        /// <summary>
        /// One-shot timer that delays single clicks; a non-null Tag marks a click waiting for the
        /// tick.
        /// </summary>
        private DispatcherTimer dTimer = new DispatcherTimer();

        private Style fullscreenStyle = Application.Current.Resources["Button_Fullscreen"] as Style;
        private Style fullscreenOffStyle = Application.Current.Resources["Button_Fullscreen_Off"] as Style;

        private Style cloudViewStyleHorizontal = Application.Current.Resources["Button_CloudViewStyleHorizontal"] as Style;
        private Style cloudViewStyleWrap = Application.Current.Resources["Button_CloudViewStyleWrap"] as Style;

        public PagesPage()
        {
            this.InitializeComponent();

            _self = this;
            Utility.ColorElement(this.cloudList, (Color)Application.Current.TryFindResource("RC_Grey_Bg"));

            // 500 ms is the window in which a second click or tap replaces the pending single
            // click.
            this.dTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
            this.dTimer.Tick += this.dTimer_Tick;
            this.dTimer.Tag = null;

            Messenger.SendUpdatePages += this.OnUpdatePages;
            MainWindow.SendSizeChanged += this.OnSizeChanged;
        }

        private void cloudList_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            ScrollViewer sv = Utility.GetDescendantByType(this.cloudList, typeof(ScrollViewer)) as ScrollViewer;
            if (sv == null)
            {
                return;
            }

            // A positive wheel delta scrolls one line up and a negative one scrolls one line down.
            if (e.Delta > 0)
            {
                sv.LineUp();
            }
            else
            {
                sv.LineDown();
            }

            e.Handled = true;
        }

        private void ManipulationBoundaryFeedbackHandler(object sender, ManipulationBoundaryFeedbackEventArgs e)
        {
        }

        /// <summary>
        /// Example: a press at (100, 100) and a move to (102, 110). The vertical change of 10
        /// exceeds the horizontal change of 2, so the list scrolls one line up and the reference Y
        /// becomes 110.
        /// </summary>
        private void HandleMoveGesture(Point p)
        {
            double deltaX = Math.Abs(p.X - this.mouseDownX);
            double deltaY = Math.Abs(p.Y - this.mouseDownY);

            // Vertical scrolling wins while clouds mode is set, or when the move is more vertical
            // than horizontal and books mode is not locked in. Equal distances go to the
            // horizontal branch.
            if (this.scrollingMode == ScrollingMode.ScrollingClouds || (deltaY > deltaX && this.scrollingMode != ScrollingMode.ScrollingBooks))
            {
                this.scrollingMode = ScrollingMode.ScrollingClouds;

                ScrollViewer sv = Utility.GetDescendantByType(this.cloudList, typeof(ScrollViewer)) as ScrollViewer;
                if (sv == null)
                {
                    return;
                }

                // Dragging down scrolls the list up; only moves of more than 5 px count.
                if (p.Y - this.mouseDownY > 5)
                {
                    this.wasMoving = true;
                    sv.LineUp();
                    this.mouseDownY = p.Y;
                }
                else if (this.mouseDownY - p.Y > 5)
                {
                    this.wasMoving = true;
                    sv.LineDown();
                    this.mouseDownY = p.Y;
                }
            }
            else if (this.scrollingMode != ScrollingMode.ScrollingClouds)
            {
                // Without a SendScrollBookList subscriber, horizontal moves are ignored and the
                // mode stays unlocked.
                if (p.X - this.mouseDownX > 5 && SendScrollBookList != null)
                {
                    this.wasMoving = true;
                    this.scrollingMode = ScrollingMode.ScrollingBooks;
                    SendScrollBookList.Invoke(this, p, false);
                    this.mouseDownX = p.X;
                }
                else if (this.mouseDownX - p.X > 5 && SendScrollBookList != null)
                {
                    this.wasMoving = true;
                    this.scrollingMode = ScrollingMode.ScrollingBooks;
                    SendScrollBookList.Invoke(this, p, true);
                    this.mouseDownX = p.X;
                }
            }
        }

        private void mainGrid_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                if (this.isTouched)
                {
                    return;
                }

                this.wasMoving = false;
                Point p = e.GetPosition(this);
                this.timerIgnoreClick = false;
                // On the second click of a double click, the pending single click is cancelled and
                // one click is sent at once at the first release point. The ignore flag then
                // silences the timer started by the second release, so a double click yields
                // exactly one SendClick.
                if (e.ClickCount == 2)
                {
                    this.dTimer.Tag = null;
                    this.dTimer.Stop();
                    this.timerIgnoreClick = true;
                    if (SendClick != null)
                    {
                        SendClick(this, new Point(this.mouseUpX, this.mouseUpY), false);
                    }
                }
                this.mouseDownX = p.X;
                this.mouseDownY = p.Y;
                this.scrollingMode = ScrollingMode.None;

                this.timeMouseDown = System.DateTime.Now;
            }
            catch (Exception)
            {
                // Any failure resets the gesture state and discards a pending click.
                this.isTouched = false;
                this.timerIgnoreClick = false;
                this.wasMoving = false;
                this.dTimer.Tag = null;
                this.dTimer.Stop();
            }
        }

        private void mainGrid_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (this.isTouched)
            {
                return;
            }

            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                Point p = e.GetPosition(this);
                this.HandleMoveGesture(p);
            }
        }

        private void mainGrid_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Runs before the touch check, so the settings popup closes on every release.
            this.bottomControl.HideSettingsPopup();
            
            if (this.isTouched)
            {
                return;
            }

            this.scrollingMode = ScrollingMode.None;
            Point p = e.GetPosition(this);

            this.mouseUpX = p.X;
            this.mouseUpY = p.Y;

            double clickLenght = DateTime.Now.Subtract(this.timeMouseDown).TotalSeconds;

            // A release within 3 px of the press on both axes, with no scroll step during the
            // gesture, counts as a click. A right click is sent at once as a long press, while a
            // left click waits for the timer.
            if (Math.Abs(p.X - this.mouseDownX) < 3 && Math.Abs(p.Y - this.mouseDownY) < 3 && SendClick != null && !this.wasMoving)
            {
                if (e.ChangedButton == System.Windows.Input.MouseButton.Right)
                {
                    this.dTimer.Tag = null;
                    this.dTimer.Stop();
                    SendClick(this, new Point(this.mouseUpX, this.mouseUpY), true);
                }
                else
                {
                    this.dTimer.Tag = new object();
                    this.dTimer.Start();
                }
            }

            this.wasMoving = false;
        }

        private void mainGrid_PreviewTouchDown(object sender, System.Windows.Input.TouchEventArgs e)
        {
            this.isTouched = true;
            this.wasMoving = false;
            Point p = e.TouchDevice.GetTouchPoint(this).Position;
            this.timerIgnoreClick = false;

            // A pending timer means this tap came within 500 ms of the last one. The double tap is
            // sent at once as a long press at the previous release point, and the next tick is
            // ignored.
            if (this.dTimer.Tag != null)
            {
                this.dTimer.Tag = null;
                this.dTimer.Stop();
                this.timerIgnoreClick = true;

                if (SendClick != null)
                {
                    SendClick(this, new Point(this.mouseUpX, this.mouseUpY), true);
                }
            }

            this.mouseDownX = p.X;
            this.mouseDownY = p.Y;
            this.scrollingMode = ScrollingMode.None;

            this.timeMouseDown = System.DateTime.Now;

            e.Handled = true;
        }

        private void mainGrid_PreviewTouchMove(object sender, System.Windows.Input.TouchEventArgs e)
        {
            Point p = e.TouchDevice.GetTouchPoint(this).Position;

            // Touch moves drive the same gesture logic as a moving mouse with the left button
            // pressed.
            this.HandleMoveGesture(p);
            e.Handled = true;
        }

        private void mainGrid_PreviewTouchUp(object sender, System.Windows.Input.TouchEventArgs e)
        {
            Point p = e.TouchDevice.GetTouchPoint(this).Position;

            this.mouseUpX = p.X;
            this.mouseUpY = p.Y;
            this.scrollingMode = ScrollingMode.None;

            e.Handled = true;

            // Uses the same click test as a mouse release, but has no right-button case.
            if (Math.Abs(p.X - this.mouseDownX) < 3 && Math.Abs(p.Y - this.mouseDownY) < 3 && SendClick != null && !this.wasMoving)
            {
                this.dTimer.Tag = new object();
                this.dTimer.Start();
            }

            this.wasMoving = false;
            // Cleared last, so mouse events are accepted again only after the touch has fully
            // ended.
            this.isTouched = false;
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (SendSizeChanged != null)
            {
                SendSizeChanged(e .NewSize);
            }
        }

        /// <summary>
        /// Fires once per click. It sends the held single click unless a double click or tap
        /// already replaced it, then clears the pending marker and stops.
        /// </summary>
        private void dTimer_Tick(object sender, EventArgs e)
        {
            if (!this.timerIgnoreClick)
            {
                this.timerIgnoreClick = false;

                if (SendClick != null)
                {
                    SendClick(this, new Point(this.mouseUpX, this.mouseUpY), false);
                }
            }
            
            this.dTimer.Tag = null;
            this.dTimer.Stop();
        }
       
        /// <summary>
        /// Handles keys forwarded by the main window, which may arrive while this page is hidden,
        /// so a hidden page returns early.
        /// </summary>
        private void CloudList_OnKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (!this.IsVisible)
                {
                    return;
                }

                ScrollViewer sv = Utility.GetDescendantByType(this.cloudList, typeof(ScrollViewer)) as ScrollViewer;
                if (sv == null)
                {
                    return;
                }

                // Up and Down scroll one line and are marked handled; every other key is left
                // unhandled.
                e.Handled = true;
                switch (e.Key)
                {
                    case Key.Up:
                        sv.LineUp();
                        break;
                    case Key.Down:
                        sv.LineDown();
                        break;
                    default:
                        e.Handled = false;
                        break;
                }
            }
            catch (Exception x)
            {
                LogWriter.Instance.WriteToLog("Exception in HomePage2::CloudList_OnKeyDown - " + x.Message);
            }
        }
        
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            _self = this;
            // Removing before adding keeps a single subscription when the page loads more than
            // once; removing an absent handler does nothing.
            MainWindow._self.SendKeyDown -= this.CloudList_OnKeyDown;
            MainWindow._self.SendKeyDown += this.CloudList_OnKeyDown;

            // Sorts by sortParam2 and then by name. The keys are added only while none exist, so
            // repeated loads do not stack duplicate keys.
            if (this.cloudList.Items.SortDescriptions.Count == 0)
            {
                this.cloudList.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("sortParam2", System.ComponentModel.ListSortDirection.Ascending));
                this.cloudList.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("name", System.ComponentModel.ListSortDirection.Ascending));
            }

            // Without a login result that carries an email, all running services are stopped with
            // "logout" as the argument.
            if (URLRequest.loginResult == null || string.IsNullOrEmpty(URLRequest.loginResult.GetEmail()))
            {
                new ServicesMgr().StopAllRunningServices("logout");
                return;
            }
        }

        private void Page_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (SendSizeChanged != null)
            {
                SendSizeChanged(e.NewSize);
            }
        }

        private void refreshBtn_Click(object sender, RoutedEventArgs e)
        {
            PagesMgr.Instance.ScanPagesFromDisk();
        }

        private void Page_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Rescans only when the page becomes visible, not when it is hidden.
            if (this.IsVisible)
            {
                PagesMgr.Instance.ScanPagesFromDisk();
            }
        }        
        
        private void Grid_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            this.bottomControl.HideSettingsPopup();
        }

        private void Grid_MouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void OnSizeChanged(Size size)
        {
            // Keeps the page as wide as the main window.
            this.Width = size.Width;
        }

        private void OnUpdatePages()
        {
            // Invoke runs the update synchronously on the application dispatcher, so the controls
            // are changed on the UI thread whichever thread raised the message.
            FenbeTorApplication.dispatcher.Invoke(() =>
            {
                if (this.IsVisible)
                {
                    // clouds view
                    string sCloudView = FenbeTor.Properties.Settings.Default.CloudViewStyle;
                    // An unset setting counts as "Horizontal", and any value other than
                    // "Horizontal" selects the wrap layout.
                    if (string.IsNullOrEmpty(sCloudView))
                    {
                        sCloudView = "Horizontal";
                    }
                    CloudViewMode cloudView = "Horizontal".Equals(sCloudView) ? CloudViewMode.Horizontal : CloudViewMode.Wrap;

                    // must set ItemTemplate before set ItemsSource
                    if (cloudView == CloudViewMode.Horizontal)
                    {
                        // The template creates one item control per page, using the horizontal or
                        // the wrap item type.
                        var itemTemplate = new FrameworkElementFactory(new PagesCloudListItem().GetType());
                        var dataTemplate = new DataTemplate();
                        dataTemplate.VisualTree = itemTemplate;
                        this.cloudList.ItemTemplate = dataTemplate;
                    }
                    else if (cloudView == CloudViewMode.Wrap)
                    {
                        var itemTemplate = new FrameworkElementFactory(new PagesCloudListItemWrap().GetType());
                        var dataTemplate = new DataTemplate();
                        dataTemplate.VisualTree = itemTemplate;
                        this.cloudList.ItemTemplate = dataTemplate;
                    }

                    // Items are reloaded before the collection is bound as the list source.
                    PagesCloudItems._self.ReloadItems();
                    this.cloudList.ItemsSource = PagesCloudItems._self;

                    // need to add SortDescriptions because otherwise SortedItems is null (issue with NSortableAsyncObservableCollection)
                    if (this.cloudList.Items.SortDescriptions.Count == 0)
                    {
                        this.cloudList.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("sortParam2", System.ComponentModel.ListSortDirection.Ascending));
                        this.cloudList.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("name", System.ComponentModel.ListSortDirection.Ascending));
                    }

                    // The empty-state message shows only when the reloaded list has no items.
                    this.noPagesMsg.Visibility = this.cloudList.Items.Count > 0 ? Visibility.Collapsed : Visibility.Visible;

                    // current page witdh when window resizes
                    if (this.ActualWidth > 1)
                        this.Width = this.ActualWidth;
                }
            });
        }
    }
}
