using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Views.Dialogs;
using Res = FenbeTor.Resources.Resources;

namespace DalreNor
{
    /// <summary>
    /// Side panel with the comments of a media item; adds a comment through CommentDialog.
    /// </summary>
    public partial class CommentsPanel : UserControl
    {
        public delegate void VoidDelegate();
        /// <summary>
        /// Static, so one handler is shared by every panel instance. It is raised with no arguments
        /// when the close button is clicked.
        /// </summary>
        public static VoidDelegate SendClosed;

        private string mediaItemId;
        private Comments comments = new Comments();

        public CommentsPanel()
        {
            InitializeComponent();
            addCommentBtn.Content = Res.STR_WRITE_A_COMMENT;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribed only while loaded, so the static CommentMgr event does not refresh a
            // panel that is no longer on screen.
            CommentMgr.SendUpdateComments += OnUpdateComments;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            CommentMgr.SendUpdateComments -= OnUpdateComments;
        }

        public void SetupWithMediaItem(string mediaItemId)
        {
            this.mediaItemId = mediaItemId;
            comments.GetFromSubject(mediaItemId);
            commentsList.ItemsSource = comments;
            // Example: with 3 comments the header reads the comments label followed by " (3)".
            header.Text = Res.STR_COMMENTS + " (" + comments.Count + ")";
        }

        private void OnUpdateComments()
        {
            // The refresh is marshalled to the UI thread. It is ignored until SetupWithMediaItem
            // has given the panel an item.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!string.IsNullOrEmpty(mediaItemId))
                    SetupWithMediaItem(mediaItemId);
            }));
        }

        private void addCommentBtn_Click(object sender, RoutedEventArgs e)
        {
            RCCloudResult cloudResult = DataMgr.Instance.GetCloudResult();
            List<string> clouds = cloudResult != null ? cloudResult.FindAllCloudsContainingBook(mediaItemId) : null;
            // Commenting needs at least one cloud that holds the item. The comment is then added
            // for every such cloud.
            if (clouds == null || clouds.Count == 0)
            {
                new InfoMsgWindow(Res.STR_ATTENTION, Res.STR_CANT_COMMENT_MEDIA, Res.STR_OK).ShowDialog();
                return;
            }

            CommentDialog dlg = new CommentDialog();
            dlg.ShowDialog();
            if (dlg.DialogResult != true)
                return;

            CommentMgr.Instance.AddComment(mediaItemId, dlg.comment, clouds);
            // Reloads at once, so the new comment shows without waiting for SendUpdateComments.
            SetupWithMediaItem(mediaItemId);
        }

        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            if (SendClosed != null)
                SendClosed();
        }
    }
}
