/*
 * Code-behind for one cloud row, which holds a horizontal book list plus add, edit, member and
 * more buttons. On Loaded the row subscribes to static events broadcast by HomePage2 (scroll,
 * resize, click) and to mouse-tilt events from InterceptMouse. It drops these subscriptions on
 * Unloaded. Each event reaches every loaded row, so each handler tests the given point against
 * this row's own controls and acts only when the point falls inside them. The cloud id is read
 * from bookList.Tag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;

using System.Windows.Threading;
using System.Web;

using FenbeTor;
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Presentation;
using FenbeTor.Views;
using FenbeTor.Views.Dialogs;

namespace DalreNor
{    
	public partial class CloudListItem : UserControl
	{
		public Guid InstanceID { get; private set; }

		public CloudListItem()
		{
			InitializeComponent();
			InstanceID = Guid.NewGuid();

            if (HomePage2._self != null)
            {
                // Leaves a 20-unit margin inside the home page width; OnSizeChanged keeps the same
                // margin afterwards.
                Width = HomePage2._self.ActualWidth - 20;
            }
			// Small gives a height of 197, Large gives 405, and any other value gives 275.
			string tileSize = CacheHolder.Instance.GetTilesSize();
			if (tileSize.Equals("Small"))
			{
				Height = 197;
			}
			else if (tileSize.Equals("Large"))
			{
				Height = 405;
			}
			else
			{
				Height = 275;
			}
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // These events are static, so they keep a reference to this control until the matching
            // removals in UserControl_Unloaded.
            HomePage2.SendScrollBookList += new HomePage2.ScrollBookListDelegate(OnBookScrollBookList);
            HomePage2.SendSizeChanged += new HomePage2.SizeChangedDelegate(OnSizeChanged);
            HomePage2.SendClick += new HomePage2.ClickDelegate(OnClick);
            InterceptMouse.SendOnMouseTilt += new InterceptMouse.OnMouseTiltDelegate(OnMouseTilt);

            try
            {
                // A failure here, such as a missing resource or template part, is logged and does
                // not undo the subscriptions above.
                Utility.ColorElement(bookList, (System.Windows.Media.Color)Application.Current.TryFindResource("RC_Grey_Bg"));
                Border border = bookList.Template.FindName("Bd", bookList) as Border;
                border.Padding = new Thickness(0);
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog("Exception in CloudListItem.UserControl_Loaded: " + ex.Message);
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Removing with a new delegate works because delegates compare equal when they share
            // the same target and method.
            HomePage2.SendScrollBookList -= new HomePage2.ScrollBookListDelegate(OnBookScrollBookList);
            HomePage2.SendSizeChanged -= new HomePage2.SizeChangedDelegate(OnSizeChanged);
            HomePage2.SendClick -= new HomePage2.ClickDelegate(OnClick);
            InterceptMouse.SendOnMouseTilt -= new InterceptMouse.OnMouseTiltDelegate(OnMouseTilt);
        }

        private void OnMouseTilt(int tilt, int x, int y)
        {
            if (!this.IsVisible)
                return;

            if (!bookList.IsVisible)
                return;

            var screenBounds = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            // These ratios convert physical pixels from Screen.Bounds into WPF device-independent
            // units: at 150% scaling a 2880-pixel-wide screen gives 1920 / 2880 ≈ 0.667.
            double rx = SystemParameters.PrimaryScreenWidth / screenBounds.Width;
            double ry = SystemParameters.PrimaryScreenHeight / screenBounds.Height;

            var offset = MainWindow._self.PointToScreen(new Point(0, 0));
            // The cursor is made relative to the main window's origin, then scaled, and passed on
            // as a point within HomePage2; a positive tilt scrolls toward the end.
            Point p = new Point(rx * (x - offset.X), ry * (y - offset.Y));

            OnBookScrollBookList(HomePage2._self, p, tilt > 0);
        }

        private void OnBookScrollBookList(Visual wnd, Point p, bool toEnd)
        {
            try
            {
                // Replaces the sender with this list's own ancestor of the same type; if the list
                // has no such ancestor, the event does not concern this row.
                wnd = Utility.GetParentByType(bookList, wnd.GetType());
                if (wnd == null)
                    return;

                Point listViewOffset = bookList.TransformToAncestor(wnd).Transform(new Point(0, 0));
                // The bounds are strict, so a point exactly on the list's edge counts as outside.
                if (p.X > listViewOffset.X && p.X < (listViewOffset.X + bookList.ActualWidth) &&
                    p.Y > listViewOffset.Y && p.Y < (listViewOffset.Y + bookList.ActualHeight))
                {
                    ScrollViewer scrollViewer = Utility.GetDescendantByType(bookList, typeof(ScrollViewer)) as ScrollViewer;
                    if (scrollViewer == null)
                        return;

                    if (toEnd)
                        scrollViewer.LineRight();
                    else
                    {
                        // Scrolls left only while some horizontal offset remains.
                        if (scrollViewer.HorizontalOffset > 0)
                            scrollViewer.LineLeft();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void OnSizeChanged(Size size)
        {
            Width = size.Width - 20;
            bookList.Width = Width;
        }

        private void bookList_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            // Marking touch input handled at the preview stage keeps the list from acting on touch
            // itself; the move and up handlers below do the same.
            e.Handled = true;
        }

        private void bookList_PreviewTouchMove(object sender, TouchEventArgs e)
        {
            e.Handled = true;
        }

        private void bookList_PreviewTouchUp(object sender, TouchEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Buttons are tested in the order add, edit, member, more. The first hit opens its action
        /// and returns, and a point outside all four does nothing.
        /// </summary>
        private void OnClick(Visual wnd, Point p, bool isLongPress)
        {
            wnd = Utility.GetParentByType(bookList, wnd.GetType());
            if (wnd == null)
                return;

            Point offsetAdd = addBtn.TransformToAncestor(wnd).Transform(new Point(0, 0));
            if (p.X > offsetAdd.X && p.X < (offsetAdd.X + addBtn.ActualWidth) &&
                p.Y > offsetAdd.Y && p.Y < (offsetAdd.Y + addBtn.ActualHeight))
            {
                string cloudId = bookList.Tag as string;
                // The cloud id is stored in CloudsHolder before either branch runs.
                CloudsHolder.cloudId = cloudId;
                                
                RCCloud localCloud = LocalCloudMgr.Instance.GetLocalCloud();
                // The device's own local cloud opens the edit-book dialog in add-to-local mode;
                // any other cloud goes through ActionPerformer.AddMedia.
                if ((null != localCloud) && (localCloud.id.CompareTo(cloudId) == 0))
                {
                    EditBookDlg editBookDlg = new EditBookDlg(EditBookAction.ADD_TO_MY_LOCAL_CLOUD);
                    // ShowDialog blocks until the dialog closes.
                    editBookDlg.ShowDialog();
                }
                else
                {
                    ActionPerformer actionPerformer = new ActionPerformer();
                    actionPerformer.AddMedia(cloudId);
                }
                return;
            }

            Point offsetEdit = editBtn.TransformToAncestor(wnd).Transform(new Point(0, 0));
            if (p.X > offsetEdit.X && p.X < (offsetEdit.X + editBtn.ActualWidth) &&
                p.Y > offsetEdit.Y && p.Y < (offsetEdit.Y + editBtn.ActualHeight))
            {
                string cloudId = bookList.Tag as string;

                EditCloudDlg editCloudDlg = new EditCloudDlg(false, cloudId);
                editCloudDlg.ShowDialog();
                return;
            }

			Point offsetMmb = memberBtn.TransformToAncestor(wnd).Transform(new Point(0, 0));
			if (p.X > offsetMmb.X && p.X < (offsetMmb.X + memberBtn.ActualWidth) &&
			    p.Y > offsetMmb.Y && p.Y < (offsetMmb.Y + memberBtn.ActualHeight))
			{
				MemberListDlg memberListDlg = new MemberListDlg(bookList.Tag as string);
				memberListDlg.ShowDialog();
				return;
			}

            Point offsetMore = moreBtn.TransformToAncestor(wnd).Transform(new Point(0, 0));
            if (p.X > offsetMore.X && p.X < (offsetMore.X + moreBtn.ActualWidth) &&
                p.Y > offsetMore.Y && p.Y < (offsetMore.Y + moreBtn.ActualHeight))
            {
                string cloudId = bookList.Tag as string;
                // Passes the click point and cloud id to HomePage2, which shows or hides the cloud
                // actions menu.
                HomePage2._self.ShowOrHideCloudActionsMenu(p, cloudId);
                return;
            }
        }

		private void OnUpdateBooks()
        {
            // Invoke runs the rebind synchronously on the UI thread. The list is rebound to the
            // CloudItem with the same id in CloudItems._self, and is left as it was if no such
            // item is found.
            FenbeTorApplication.dispatcher.Invoke(delegate ()
            {
                string cloudId = bookList.Tag as string;

                CloudItem cloudItem = CloudItems._self.FindById(cloudId);
                if (cloudItem != null)
                {
                    bookList.ItemsSource = cloudItem.bookItems;
                    bookList.Items.Refresh();
                }

            });
        }
	}
}
