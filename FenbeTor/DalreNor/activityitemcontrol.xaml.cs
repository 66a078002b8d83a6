/*
 * Shows one activity entry, an annotation or a comment whose id is held in Tag, that can open its
 * book and may play a linked YouTube video inline. ActivityPage's static size and scroll events
 * drive its width and stop playback once the video leaves the visible list area. It subscribes to
 * those events on load and unsubscribes on unload, and the player is reset to a thumbnail in both
 * cases.
 */
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Presentation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DalreNor
{
    public partial class ActivityItemControl : UserControl
    {
        string mmLink = "";

        public ActivityItemControl()
        {
            InitializeComponent();

            // Starts at the page's current width; later widths come from
            // ActivityPage.SendSizeChanged.
            if (ActivityPage._self != null)
            {
                this.Width = ActivityPage._self.ActualWidth;
            }
        }

        /// <summary>
        /// Makes the inner grid 70% of the new width but never below its MinWidth; e.g. width 1000
        /// gives 700, unless MinWidth is larger.
        /// </summary>
        private void OnSizeChanged(Size size)
        {
            this.Width = size.Width;
            double w = 0.7 * this.Width;
            whiteGrid.Width = w > whiteGrid.MinWidth ? w : whiteGrid.MinWidth;
        }

        /// <summary>
        /// Tries Tag as an annotation id first, then as a comment id. An annotation uses its only
        /// visible cloud, else the first cloud containing the book, else the local cloud if the
        /// book is local. If no cloud is found, nothing opens.
        /// </summary>
        private void viewBtn_Click(object sender, RoutedEventArgs e)
        {
            string annId = this.Tag as string;
            RCAnnotation ann = AnnotationsHolder.Instance.GetAnnotationById(annId);
            if (ann != null)
            {
                string cloudId = "";
                if (ann.visibleInClouds != null && ann.visibleInClouds.Count() == 1)
                {
                    cloudId = ann.visibleInClouds[0];
                }
                else
                {
                    var rcResults = DataMgr.Instance.GetCloudResult();
                    if (rcResults != null)
                        cloudId = rcResults.FindFirstCloudContainingBook(ann.book);
                    if (string.IsNullOrEmpty(cloudId) && LocalCloudMgr.Instance.FindById(ann.book) != null)
                        cloudId = LocalCloudMgr.Instance.GetLocalCloud().id;
                }

                if (string.IsNullOrEmpty(cloudId) == false)
                {
                    ActionPerformer actPerformer = new ActionPerformer();
                    actPerformer.ReadBook(cloudId, ann.book, Tag as string);
                }
                return;
            }

            Comment comm = CommentMgr.Instance.FindById(annId);
            if (comm != null)
            {
                string cloudId = "";
                var rcResults = DataMgr.Instance.GetCloudResult();
                if (rcResults != null)
                    cloudId = rcResults.FindFirstCloudContainingBook(comm.subjectId);

                if (string.IsNullOrEmpty(cloudId) == false)
                {
                    ActionPerformer actPerformer = new ActionPerformer();
                    actPerformer.ReadBook(cloudId, comm.subjectId, Tag as string);
                }
                return;
            }
        }

        private void HandleMediaLink()
        {
            // Returns to the thumbnail state before deciding whether the media area should be
            // shown at all.
            mmediaGrid.Visibility = browser.Visibility = System.Windows.Visibility.Collapsed;
            ytPlayBtn.Visibility = mmediaImg.Visibility = System.Windows.Visibility.Visible;

            mmLink = new UtilMedia().GetHttpLinkFromText(LinkUrl.Text);
            // The media area appears only for a YouTube link while online; the thumbnail URL is
            // built from the configured template and the video id.
            if (string.IsNullOrEmpty(mmLink) == false && StateWatcher.isOnline == true && new ReqParser().IsYouTubeUrl(mmLink) == true)
            {
                mmediaGrid.Visibility = System.Windows.Visibility.Visible;
                string thumbUrl = DataMgr.GetStringForConfigurableParam(ConfigurableParams.ACTIVITY_YOUTUBE_THUMB_URL,
                    new ReqParser().GetYouTubeVideoId(mmLink), false);
                mmediaImg.Source = new BitmapImage(new Uri(thumbUrl));
            }
        }

        /// <summary>
        /// On scroll, keeps the player if it lies fully inside the parent ListBox (top at least 1
        /// and bottom within the list height). Otherwise it blanks the page to stop playback and
        /// shows the thumbnail. E.g. list height 600, player at Y 300 with height 350 ends at 650,
        /// so it is stopped.
        /// </summary>
        private void StopVideo()
        {
            if (browser.IsVisible == false)
                return;

            DependencyObject parentList = Utility.GetParentByType(browser, typeof(ListBox));
            if (parentList == null)
                return;

            Point point = browser.TransformToAncestor((Visual)parentList).Transform(new Point(0.0, 0.0));
            if (point.Y >= 1.0 &&
                point.Y + browser.ActualHeight <= ((FrameworkElement)parentList).ActualHeight)
                return;

            browser.NavigateToString("<html/>");
            browser.Visibility = System.Windows.Visibility.Collapsed;
            ytPlayBtn.Visibility = mmediaImg.Visibility = System.Windows.Visibility.Visible;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            ActivityPage.SendSizeChanged += OnSizeChanged;
            ActivityPage.SendScrollChanged += StopVideo;
            HandleMediaLink();
        }

        private void ytPlayBtn_Click(object sender, RoutedEventArgs e)
        {
            browser.Visibility = System.Windows.Visibility.Visible;
            ytPlayBtn.Visibility = mmediaImg.Visibility = System.Windows.Visibility.Collapsed;
            browser.Height = 350;
            string html = new UtilMedia().FormYoutubeVideoHtml(547.8, mmLink, true, 0D);
            browser.NavigateToString(html);
        }

        /// <summary>
        /// Unsubscribing matters because the static events would otherwise keep calling this
        /// control after it leaves the page.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            ActivityPage.SendSizeChanged -= OnSizeChanged;
            ActivityPage.SendScrollChanged -= StopVideo;
            browser.NavigateToString("<html/>");
            browser.Visibility = System.Windows.Visibility.Collapsed;
            ytPlayBtn.Visibility = mmediaImg.Visibility = System.Windows.Visibility.Visible;
        }

        private void loadMoreBtn_Click(object sender, RoutedEventArgs e)
        {
        }

        private void editBtn_Click(object sender, RoutedEventArgs e)
        {
        }

        private void delBtn_Click(object sender, RoutedEventArgs e)
        {
        }

        private void LinkUrl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            string linkUrl = LinkUrl.Text;
            if (linkUrl.IndexOf("http") != 0)
                linkUrl = "http://" + linkUrl;
            FenbeTorApplication._self.GotoWebBrowserView(new Dictionary<string, string>() { { "url", linkUrl } });
        }
    }
}
