/*
 * A horizontally scrolling book list that sizes itself to the pages view. On Loaded it subscribes
 * to static PagesPage events and to InterceptMouse tilt events, and on Unloaded it removes them. A
 * tilt event gives screen pixel coordinates. OnMouseTilt converts them to device-independent
 * coordinates relative to the main window, and OnBookScrollBookList then scrolls the inner
 * ScrollViewer one line if the point is inside bookList. Touch events are marked handled before
 * the list sees them.
 */
using FenbeTor;
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Views;
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows;

namespace DalreNor
{
    // ---------------------------------------------------------------------
    // PagesCloudListItem
    // ---------------------------------------------------------------------
    public partial class PagesCloudListItem : System.Windows.Controls.UserControl {

        // ---------------------------------------------------------------------
        // PagesCloudListItem
        // ---------------------------------------------------------------------
        public PagesCloudListItem() {
            this.InitializeComponent();
            // The item is 20 units narrower than the pages view. If no PagesPage exists yet, the
            // width set in XAML stays.
            if (PagesPage._self != null) {
                this.Width = PagesPage._self.Width - 20;
            }
        }

        // ---------------------------------------------------------------------
        // UserControl_Loaded
        // ---------------------------------------------------------------------
        private void UserControl_Loaded(object sender, RoutedEventArgs e) {
            // These events are static, so each handler holds a reference to this control until it
            // is removed in UserControl_Unloaded.
            PagesPage.SendSizeChanged += new PagesPage.SizeChangedDelegate(OnSizeChanged);
            PagesPage.SendScrollBookList += new PagesPage.ScrollBookListDelegate(OnBookScrollBookList);
            PagesPage.SendClick += new PagesPage.ClickDelegate(OnClick);
            InterceptMouse.SendOnMouseTilt += new InterceptMouse.OnMouseTiltDelegate(OnMouseTilt);
            try {
                // If the resource is missing, the cast to Color throws; the catch logs this, and
                // the template padding below is then skipped.
                Utility.ColorElement(bookList, (System.Windows.Media.Color)System.Windows.Application.Current.TryFindResource("RC_Grey_Bg"));

                // Padding must be changed for the ScrollViewer. Problematic to change via styling due to some ColorElement() switching some things, so need to manually change it hier
                (bookList.Template.FindName("Bd", bookList) as Border).Padding = new Thickness(0);

            } catch (Exception ex) {
                LogWriter.Instance.WriteToLog("Exception in PagesCloudListItem.UserControl_Loaded: " + ex.Message);
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e) {
            // A new delegate removes the earlier one because delegates with the same target and
            // method are equal. Without this, the static events keep the unloaded control alive
            // and keep calling it.
            PagesPage.SendSizeChanged -= new PagesPage.SizeChangedDelegate(OnSizeChanged);
            PagesPage.SendScrollBookList -= new PagesPage.ScrollBookListDelegate(OnBookScrollBookList);
            PagesPage.SendClick -= new PagesPage.ClickDelegate(OnClick);
            InterceptMouse.SendOnMouseTilt -= new InterceptMouse.OnMouseTiltDelegate(OnMouseTilt);
        }

        // ---------------------------------------------------------------------
        // OnMouseTilt
        // ---------------------------------------------------------------------
        private void OnMouseTilt(int tilt, int x, int y) {
            // Tilt events arrive for every item, so hidden items ignore them and only a visible
            // list scrolls.
            if (!this.IsVisible)
                return;

            if (!bookList.IsVisible)
                return;

            // Converts pixel positions to WPF units on the primary screen. E.g. at 150% scaling,
            // 2560 px is about 1706.7 units, so the ratio is about 0.667; with x=1500 and the
            // window left edge at 300 px, p.X = 0.667 × 1200 ≈ 800.
            Rectangle Res = Screen.PrimaryScreen.Bounds;
            double ratioX = System.Windows.SystemParameters.PrimaryScreenWidth / Res.Width;
            double ratioY = System.Windows.SystemParameters.PrimaryScreenHeight / Res.Height;

            System.Windows.Point TopLeft = MainWindow._self.PointToScreen(new System.Windows.Point(0, 0));
            System.Windows.Point p = new System.Windows.Point(ratioX * (x - TopLeft.X), ratioY * (y - TopLeft.Y));

            // A positive tilt scrolls toward the end (right); any other value scrolls left.
            OnBookScrollBookList(PagesPage._self, p, tilt > 0);
        }

        // ---------------------------------------------------------------------
        // OnBookScrollBookList
        // ---------------------------------------------------------------------
        private void OnBookScrollBookList(System.Windows.Media.Visual wnd, System.Windows.Point p, bool toEnd) {
            try {
                // wnd only gives a type: it is replaced by bookList's nearest ancestor of that
                // type. The method returns if bookList has no such ancestor.
                wnd = Utility.GetParentByType(bookList, wnd.GetType());
                if (wnd == null)
                    return;
                // p and bookList's top-left corner are both in the ancestor's coordinates. The
                // bounds test is strict, so a point exactly on an edge does not scroll.
                System.Windows.Point TopLeft = bookList.TransformToAncestor(wnd).Transform(new System.Windows.Point(0, 0));
                if (p.X > TopLeft.X && p.X < TopLeft.X + bookList.ActualWidth && p.Y > TopLeft.Y && p.Y < TopLeft.Y + bookList.ActualHeight) {
                    ScrollViewer mainBookListScrollviewer = bookList.GetDescendantByType(typeof(ScrollViewer)) as ScrollViewer;

                    if (mainBookListScrollviewer == null)
                        return;

                    if (toEnd)
                        mainBookListScrollviewer.LineRight();
                    else {
                        // LineLeft runs only while HorizontalOffset is above 0; scrolling right
                        // has no such check here.
                        if (mainBookListScrollviewer.HorizontalOffset > 0)
                            mainBookListScrollviewer.LineLeft();
                    }
                }
            }
            catch (Exception) { }
        }

        // ---------------------------------------------------------------------
        // OnSizeChanged
        // ---------------------------------------------------------------------
        private void OnSizeChanged(System.Windows.Size size) {
            // Keeps the item, and bookList inside it, 20 units narrower than the reported
            // pages-view size.
            this.Width = size.Width - 20;
            bookList.Width = this.Width;
        }

        // ---------------------------------------------------------------------
        // bookList_PreviewTouchDown
        // ---------------------------------------------------------------------
        private void bookList_PreviewTouchDown(object sender, TouchEventArgs e) {
            // Marking the tunnelling preview event as handled stops touch input from reaching
            // bookList and its children.
            e.Handled = true;
        }

        // ---------------------------------------------------------------------
        // bookList_PreviewTouchMove
        // ---------------------------------------------------------------------
        private void bookList_PreviewTouchMove(object sender, TouchEventArgs e) {
            e.Handled = true;
        }

        // ---------------------------------------------------------------------
        // bookList_PreviewTouchUp
        // ---------------------------------------------------------------------
        private void bookList_PreviewTouchUp(object sender, TouchEventArgs e) {
            e.Handled = true;
        }

        // ---------------------------------------------------------------------
        // OnClick
        // ---------------------------------------------------------------------
        private void OnClick(System.Windows.Media.Visual wnd, System.Windows.Point p, bool isLongPress) {
            wnd = Utility.GetParentByType(bookList, wnd.GetType());
        }

        // ---------------------------------------------------------------------
        // OnUpdatePagesBooks
        // ---------------------------------------------------------------------
        private void OnUpdatePagesBooks() {
        }
    }
}
