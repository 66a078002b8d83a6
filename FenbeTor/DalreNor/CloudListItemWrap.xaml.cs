/*
 * One cloud row on the home page, holding its book list and its add, edit, members and more
 * buttons. While loaded, it listens to HomePage2's static click and size events instead of using
 * button click handlers. It hit-tests each reported point against the buttons and opens the
 * matching dialog or menu for the cloud id held in book_list.Tag.
 */
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Presentation;
using FenbeTor.Views;
using FenbeTor.Views.Dialogs;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.VisualBasic;
using System.Windows.Markup;
using System.Windows.Threading;

namespace DalreNor
{
    /// <summary>
    /// Interaction logic for CloudListItemWrap.xaml
    /// </summary>
    public partial class CloudListItemWrap : UserControl, IComponentConnector
    {
        public CloudListItemWrap()
        {
            // The width follows the home page minus a 20 margin, so an 800-wide page gives 780;
            // OnSizeChanged keeps it in step afterwards.
            InitializeComponent();      
            if(HomePage2._self != null)
                Width = HomePage2._self.ActualWidth - 20;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The events are static and would keep calling this control after it leaves the tree,
            // so Unloaded removes both handlers again.
            HomePage2.SendSizeChanged += OnSizeChanged;
            HomePage2.SendClick += OnClick;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            HomePage2.SendSizeChanged -= OnSizeChanged;
            HomePage2.SendClick -= OnClick;
        }

        private void OnSizeChanged(Size size)
        {
            this.Width = size.Width - 20;
        }

        private void OnClick(Visual wnd, Point p, bool isLongPress)
        {
            // The reported point is taken in the frame that this lookup returns from book_list and
            // the sender's type; when it finds none, the click is ignored.
            wnd = Utility.GetParentByType(book_list, wnd.GetType());
            if (wnd == null)
                return;
            // Each button's top-left corner is mapped into that frame, and strict comparisons make
            // a point exactly on an edge miss. The buttons are tested in the order add, edit,
            // members, more, and the first hit returns.
            Point pt = addBtn.TransformToAncestor(wnd).Transform(new Point(0, 0));
            if (p.X > pt.X && p.X < pt.X + addBtn.ActualWidth &&
                p.Y > pt.Y && p.Y < pt.Y + addBtn.ActualHeight)
            {
                string cloudId = book_list.Tag as string;
                CloudsHolder.cloudId = cloudId;
                RCCloud localCloud = LocalCloudMgr.Instance.GetLocalCloud();
                // For the local cloud, adding opens the local add-book dialog instead of the
                // AddMedia flow.
                if ((localCloud != null) && (localCloud.id.CompareTo(cloudId) == 0))
                {
                    EditBookDlg dlg = new EditBookDlg(EditBookAction.ADD_TO_MY_LOCAL_CLOUD);
                    dlg.ShowDialog();
                    return;
                }

                new ActionPerformer().AddMedia(cloudId);
                return;
            }

            pt = editBtn.TransformToAncestor(wnd).Transform(new Point(0, 0));
            if (p.X > pt.X && p.X < pt.X + editBtn.ActualWidth &&
                p.Y > pt.Y && p.Y < pt.Y + editBtn.ActualHeight)
            {
                string cloudId = book_list.Tag as string;
                EditCloudDlg dlg = new EditCloudDlg(false, cloudId);
                dlg.ShowDialog();
                return;
            }

            pt = memberBtn.TransformToAncestor(wnd).Transform(new Point(0, 0));
            if (p.X > pt.X && p.X < pt.X + memberBtn.ActualWidth &&
                p.Y > pt.Y && p.Y < pt.Y + memberBtn.ActualHeight)
            {
                MemberListDlg dlg = new MemberListDlg(book_list.Tag as string);
                dlg.ShowDialog();
                return;
            }

            pt = moreBtn.TransformToAncestor(wnd).Transform(new Point(0, 0));
            if (p.X > pt.X && p.X < pt.X + moreBtn.ActualWidth &&
                p.Y > pt.Y && p.Y < pt.Y + moreBtn.ActualHeight)
            {
                string cloudId = book_list.Tag as string;
                HomePage2._self.ShowOrHideCloudActionsMenu(p, cloudId);
                return;
            }

        }

        private void OnUpdateBooks()
        {
            // Runs through the application dispatcher, so it can be called off the UI thread; if
            // CloudItems no longer has the cloud, the list is left unchanged.
            FenbeTorApplication.dispatcher.Invoke(new Action(() =>
            {
                string cloudId = book_list.Tag as string;
                CloudItem ci = CloudItems._self.FindById(cloudId);
                if(ci != null)
                {
                    book_list.ItemsSource = ci.bookItems;
                    book_list.Items.Refresh();
                }
            }));
        }
    }
}
