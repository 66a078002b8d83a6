/*
 * Code-behind for one comment row. Each button and click acts on the comment whose id is stored in
 * the control's Tag. Edits and deletes go to CommentMgr, star toggles go to StarMgr, and link
 * clicks go to the browser view. Editing reads the row's data from Comments._self, so that
 * collection must already hold this comment.
 */
namespace DalreNor
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using FenbeTor.Logic.RCLibrary;

    /// <summary>
    /// Interaction logic for CommentPanelItem.xaml
    /// </summary>
    public partial class CommentPanelItem : UserControl
    {
        public CommentPanelItem()
        {
            InitializeComponent();
        }

        private void LocalCommentBtn_Click(object sender, RoutedEventArgs e)
        {
            // A delta poll is forced first, and then the user is told that the locally stored
            // comment will sync. The window offers only an OK button.
            PollMgr.Instance.ForceDeltaPolling();

            var infoWin = new InfoMsgWindow(FenbeTor.Resources.Resources.STR_LOCAL_COMMENT, FenbeTor.Resources.Resources.STR_COMMENT_WILL_SYNC,
                                        FenbeTor.Resources.Resources.STR_OK, null, null, true);
            infoWin.ShowDialog();
        }

        private void EditCommentBtn_Click(object sender, RoutedEventArgs e)
        {
            // The dialog only lets the user save when the row was marked editable.
            var d = new FenbeTor.Views.Dialogs.CommentDialog();
            CommItem ci = Comments._self.FindById(this.Tag as string);
            d.comment = ci.text;
            d.canSave = (ci.isEditableVis == Visibility.Visible);
            d.ShowDialog();
            // A false dialog result sends nothing; otherwise the edited text goes to CommentMgr
            // under the row's id.
            if (d.DialogResult == false)
            {
                return;
            }
            CommentMgr.Instance.UpdateComment(ci.id, d.comment);
        }

        private void DeleteCommentBtn_Click(object sender, RoutedEventArgs e)
        {
            // Asks for confirmation with Yes and No buttons; a false dialog result cancels the
            // delete.
            var infoWin = new InfoMsgWindow(FenbeTor.Resources.Resources.STR_WARNING, FenbeTor.Resources.Resources.STR_Q_DELETE_COMMENT,
                                        FenbeTor.Resources.Resources.STR_YES, FenbeTor.Resources.Resources.STR_NO, null, true);
            infoWin.ShowDialog();
            if (infoWin.DialogResult == false)
            {
                return;
            }
            // The id in Tag is deleted, with true passed as the second argument.
            CommentMgr.Instance.DeleteComment(this.Tag as string, true);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void starNum_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            StarMgr.Instance.AddOrDeleteStar(this.Tag as string);
        }

        private void StarBtn_Click(object sender, RoutedEventArgs e)
        {
            // The star button reuses the star-count handler, passing no mouse arguments.
            starNum_MouseLeftButtonUp(sender, null);
        }

        private void LinkUrl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            string url = this.LinkUrl.Text;
            if (url.IndexOf("http") != 0)
                url = "http://" + url;
            // The embedded browser is reused when it exists and is on screen. Otherwise the
            // application switches to its web browser view, with the url passed in a parameter
            // dictionary.
            if ((BrowserViewCef._self != null) && BrowserViewCef._self.IsVisible)
            {
                BrowserViewCef._self.NavigateToUrl(url);
            }
            else
            {
                FenbeTor.Presentation.FenbeTorApplication._self.GotoWebBrowserView(
                    new Dictionary<string, string>() { { "url", url } });
            }
        }

        private void TextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Unlike the link handler, this extracts a web link from the text with UtilMedia and
            // does nothing if none is found.
            string link = new UtilMedia().GetHttpLinkFromText(this.LinkUrl.Text);
            if (!string.IsNullOrEmpty(link))
            {
                if (link.IndexOf("http") != 0)
                    link = "http://" + link;

                FenbeTor.Presentation.FenbeTorApplication._self.GotoWebBrowserView(
                    new Dictionary<string, string>() { { "url", link } });
            }
        }

        private void commentNum_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A comment-count click is routed to the same handler as the conversation button.
            ConversationBtn_Click(sender, null);
        }

        private void ConversationBtn_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
