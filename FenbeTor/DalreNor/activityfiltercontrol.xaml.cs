/*
 * Builds a two-tab picker that filters activity by clouds or by members. FilterItemList holds the
 * rows and rebuilds them from DataMgr's cloud or user results each time a tab is shown.
 * ActivityFilterControl reaches the list only through the static FilterItemList._self, so an
 * instance must exist before any tab handler runs. Toggling a row updates selectedCloudIds or
 * selectedUserIds; these sets outlive reloads and re-check rows when the list is rebuilt. The
 * control's Tag ("bookmarkDialog", "insideBook" or anything else) decides which rows are offered
 * and what OK does.
 */
using FenbeTor;
using FenbeTor.Logic.RCLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace DalreNor
{
    /// <summary>
    /// Observable list of filter rows for whichever tab was loaded last; the control sorts a copy
    /// of it for display and searches it directly.
    /// </summary>
    public class FilterItemList : System.Collections.ObjectModel.ObservableCollection<FilterItem>
    {
        /// <summary>
        /// Each constructed instance overwrites this, so the control always works on the most
        /// recently created list.
        /// </summary>
        public static FilterItemList _self;
        /// <summary>
        /// Read only when LoadItems is called with fromBookmarkDialog, to limit rows to clouds or
        /// users tied to this book.
        /// </summary>
        public string bookId;

        public FilterItemList()
        {
            // The seeded row is removed by the first LoadItems call, which clears the list before
            // filling it.
            _self = this;
            FilterItem fi = new FilterItem();
            fi.name = "test";
            this.Add(fi);
        }

        /// <summary>
        /// Clears the list, then adds one row per cloud (fromClouds) or per user, marking a row
        /// checked when its id is in the matching selected set. excludeMyself only has an effect in
        /// the users branch.
        /// </summary>
        public void LoadItems(HashSet<string> selectedCloudIds, HashSet<string> selectedUserIds, bool fromClouds = true, bool fromBookmarkDialog = false, bool excludeMyself = false)
        {
            this.Clear();
            if (fromClouds == true)
            {
                string localPos = CacheHolder.Instance.GetMyPurchasesPosition();
                RCCloud myPurchCloud = CloudsHolder.Instance.GetMyPurchasesCloud();
                // Stays empty when there is no purchases cloud, so the purchases-position checks
                // below only apply when that cloud exists.
                string myPurchCloudId = "";
                if (myPurchCloud != null)
                    myPurchCloudId = myPurchCloud.id;
                var rcResults = DataMgr.Instance.GetCloudResult();
                if (rcResults != null && rcResults.cloud != null)
                {
                    // Get all clouds for book, if needed
                    List<string> cloudIdsForBook = null;
                    // A null list means no book restriction; a list, even an empty one, keeps only
                    // clouds it contains.
                    if (fromBookmarkDialog == true)
                        cloudIdsForBook = rcResults.FindAllCloudsContainingBook(bookId);

                    bool hideIfEmpty = CacheHolder.Instance.GetHideEmptyClouds();

                    LocalCloudMgr.Instance.GetLocalCloud();

                    foreach (var cloud in rcResults.cloud)
                    {
                        // For bookmarks dialog, we need to show available clouds only
                        if (cloudIdsForBook != null && cloudIdsForBook.Contains(cloud.id) == false)
                            continue;

                        // Skipped clouds never become rows, so a checked id for a hidden cloud
                        // stays in selectedCloudIds without showing.
                        if (hideIfEmpty == true && cloud.CanBeHiddenIfEmpty() == true)
                            continue;
                        FilterItem fi = new FilterItem();
                        fi.id = cloud.id;
                        fi.name = ActionPerformer.GetLocalizedCloudName(cloud.name);
                        // order2 is the second sort key on the clouds tab: "a" primary cloud, "b"
                        // purchases at top, "x" ordinary, "y" purchases at bottom. For example,
                        // with position "Top" the purchases cloud gets "b" and sorts after the
                        // primary cloud but before every unchecked ordinary cloud.
                        fi.order2 = "x";
                        if (cloud.id.Equals(myPurchCloudId) && localPos.Equals("Hide"))
                            continue;
                        if (cloud.id.Equals(myPurchCloudId) && localPos.Equals("Top"))
                            fi.order2 = "b";
                        if (cloud.id.Equals(myPurchCloudId) && localPos.Equals("Bottom"))
                            fi.order2 = "y";
                        // Checked after the purchases rules, so a purchases cloud that is also the
                        // primary cloud ends up with "a"; the match is by name, not id.
                        if (cloud.name.Equals(URLRequest.loginResult.GetPrimaryCloudName()))
                            fi.order2 = "a";
                        if (selectedCloudIds.Contains(fi.id))
                            fi.isChecked = true;
                        this.Add(fi);
                    }                    
                }
            }
            else
            {
                var rcResults = DataMgr.Instance.GetUserResult();
                if (rcResults != null && rcResults.user != null)
                {
                    // Get all users for book, if needed
                    List<string> userIdsForBook = null;
                    if (fromBookmarkDialog == true)
                        userIdsForBook = CloudsHolder.Instance.GetAllUsersForBook(bookId);

                    foreach (var user in rcResults.user)
                    {
                        // For bookmarks dialog, we need to show available users only
                        if (userIdsForBook != null && userIdsForBook.Contains(user.id) == false)
                            continue;

                        // Drops the logged-in user's own row when requested.
                        if (excludeMyself == true && user.id.Equals(URLRequest.loginResult.GetUserId()) == true)
                            continue;

                        FilterItem fi = new FilterItem();
                        fi.id = user.id;
                        fi.name = user.getFriendlyName();
                        if (selectedUserIds.Contains(fi.id))
                            fi.isChecked = true;
                        this.Add(fi);
                    }
                }
            }
        }
    }

    public partial class ActivityFilterControl : UserControl
    {
        /// <summary>
        /// Selections kept across tab switches and reloads; LoadItems reads them to restore check
        /// marks, and okBtn_Click passes copies to the activity filter.
        /// </summary>
        public HashSet<string> selectedCloudIds = new HashSet<string>();
        public HashSet<string> selectedUserIds = new HashSet<string>();
        public string bookId;

        /// <summary>
        /// Tells itemsList_SelectionChanged which selected set a toggled row belongs to.
        /// </summary>
        private bool isMembersSelected;

        public ActivityFilterControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the members tab: recolours the tabs and reloads the list with users. With Tag
        /// "insideBook" the clouds tab is disabled and users are limited to those for bookId, as in
        /// the bookmark dialog.
        /// </summary>
        private void membersBtn_Click(object sender, RoutedEventArgs e)
        {
            bool fromBookmarkDialog = false;
            string tag = this.Tag as string;
            if (tag != null && tag.Equals("bookmarkDialog"))
                fromBookmarkDialog = true;

            if (tag != null && tag.Equals("insideBook"))
            {
                cloudsBtn.IsEnabled = false;
                fromBookmarkDialog = true;
            }
            else
            {
                cloudsBtn.IsEnabled = true;
            }

            Color primaryColor = App.GetBrandingColor("primary");

            isMembersSelected = true;
            SetColors(false);
            mBg.Background = new SolidColorBrush(primaryColor);
            mText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("White"));

            cloudsText.Foreground = new SolidColorBrush(primaryColor);
            cloudsBg.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("White"));

            FilterItemList._self.bookId = bookId;
            // The last argument excludes the current user only in the bookmark dialog, not for
            // "insideBook".
            FilterItemList._self.LoadItems(selectedCloudIds, selectedUserIds, false, fromBookmarkDialog, 
                (tag != null && tag.Equals("bookmarkDialog")) ? true : false);

            // Checked rows first, then alphabetical by name; order2 is not used for users.
            List<FilterItem> list = FilterItemList._self.OrderBy(a => a.isChecked == true ? 0 : 1).ThenBy(a => a.name).ToList();

            itemsList.ItemsSource = list;
        }

        /// <summary>
        /// Shows the clouds tab and reloads the list with clouds, restricted to bookId's clouds
        /// when Tag is "bookmarkDialog".
        /// </summary>
        private void cloudsBtn_Click(object sender, RoutedEventArgs e)
        {
            bool fromBookmarkDialog = false;
            string tag = this.Tag as string;
            if (tag != null && tag.Equals("bookmarkDialog"))
                fromBookmarkDialog = true;

            Color primaryColor = App.GetBrandingColor("primary");
            Color secondaryColor = App.GetBrandingColor("secondary");

            isMembersSelected = false;
            SetColors(true);
            cloudsBg.Background = new SolidColorBrush(primaryColor);
            cloudsText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("White"));

            mText.Foreground = new SolidColorBrush(primaryColor);
            mBg.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("White"));

            FilterItemList._self.bookId = bookId;
            FilterItemList._self.LoadItems(selectedCloudIds, selectedUserIds, true, fromBookmarkDialog, fromBookmarkDialog);

            // Checked rows first, then by order2 rank, then name; e.g. an unchecked primary cloud
            // ("a") comes after any checked cloud but before unchecked ordinary ones ("x").
            List<FilterItem> list = FilterItemList._self.OrderBy(a => a.isChecked == true ? 0 : 1).ThenBy(a => a.order2).ThenBy(a => a.name).ToList();

            itemsList.ItemsSource = list;
        }

        /// <summary>
        /// Swaps primary and secondary branding colours between the members and clouds tab parts so
        /// the active tab uses the opposite scheme.
        /// </summary>
        private void SetColors(bool isCloudsSelected)
        {
            Color primaryColor = App.GetBrandingColor("primary");
            Color secondaryColor = App.GetBrandingColor("secondary");
            bdMembers1.Background = new SolidColorBrush(isCloudsSelected == true ? secondaryColor : primaryColor);
            bdMembers2.Background = new SolidColorBrush(isCloudsSelected == true ? secondaryColor : primaryColor);
            btnMembers1.Foreground = new SolidColorBrush(isCloudsSelected == true ? primaryColor : secondaryColor);

            bdClouds1.Background = new SolidColorBrush(isCloudsSelected == true ? primaryColor : secondaryColor);
            bdClouds2.Background = new SolidColorBrush(isCloudsSelected == true ? primaryColor : secondaryColor);
            btnClouds2.Foreground = new SolidColorBrush(isCloudsSelected == true ? secondaryColor : primaryColor);
        }

        /// <summary>
        /// Uses list selection as a toggle: each click flips the row's check state and clears the
        /// selection so the same row can be clicked again.
        /// </summary>
        private void itemsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Resetting SelectedIndex below fires this handler again with -1; this return stops
            // that second call from toggling anything.
            if (itemsList.SelectedIndex == -1)
                return;

            FilterItem fi = itemsList.SelectedItem as FilterItem;
            fi.isChecked = !fi.isChecked;
            itemsList.SelectedIndex = -1;

            // Add/remove item to filter lists
            if (isMembersSelected == true)
            {
                if (fi.isChecked == true)
                    selectedUserIds.Add(fi.id);
                else
                    selectedUserIds.Remove(fi.id);
            }
            else
            {
                if (fi.isChecked == true)
                    selectedCloudIds.Add(fi.id);
                else
                    selectedCloudIds.Remove(fi.id);
            }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            Filter(SearchBox.Text);
        }

        private void SearchBox_GotMouseCapture(object sender, MouseEventArgs e)
        {
            SearchBox.SelectAll();
        }

        private void SearchBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Filter(SearchBox.Text);
                e.Handled = true;
            }
        }

        private void SearchBox_TouchUp(object sender, TouchEventArgs e)
        {
            Utility.ShowTouchKeyboard();
        }

        private void SearchBox_LostFocus(object sender, RoutedEventArgs e)
        {
            Utility.CloseTouchKeyboard();
        }

        private void SearchBtn_Click(object sender, RoutedEventArgs e)
        {
            Filter(SearchBox.Text);
        }

        /// <summary>
        /// Rebuilds the view from every loaded row of the current tab whose localized name contains
        /// the word, ignoring case; an empty or null word shows all rows.
        /// </summary>
        private void Filter(string word)
        {
            List<FilterItem> list = new List<FilterItem>();
            foreach (var item in FilterItemList._self)
            {
                if (string.IsNullOrEmpty(word) || ActionPerformer.GetLocalizedCloudName(item.name).IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                    list.Add(item);
            }

            // Sorts checked rows first, then by name; unlike the clouds tab it does not use
            // order2.
            list = list.OrderBy(a => a.isChecked == true ? 0 : 1).ThenBy(a => a.name).ToList();

            itemsList.ItemsSource = list;
        }

        /// <summary>
        /// The first load always opens on the clouds tab; IsVisibleChanged may switch to members
        /// afterwards.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            cloudsBtn_Click(sender, e);
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Each time the control becomes visible the list is reloaded, so selections made
            // elsewhere in the sets are reflected.
            if (this.IsVisible == true)
            {
                string tag = this.Tag as string;
                if (tag != null && tag.Equals("insideBook"))
                {
                    membersBtn_Click(sender, null);
                }
                else
                {
                    cloudsBtn_Click(sender, null);
                }
            }
        }

        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Visibility = Visibility.Collapsed;
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            string tag = this.Tag as string;
            // In the bookmark dialog OK only closes; the choice remains in the selected sets and
            // no activity filter is applied.
            if (tag != null && tag.Equals("bookmarkDialog"))
            {
                closeBtn_Click(sender, e);
                return;
            }
            
            string bookIdToFilter = null;
            // Inside a book, the activity filter is also limited to the currently open book;
            // otherwise bookIdToFilter stays null.
            if (tag != null && tag.Equals("insideBook"))
            {
                bookIdToFilter = CloudsHolder.bookId;
            }
            ActivityItems._self.SetFilter(selectedCloudIds.ToList(), selectedUserIds.ToList(), bookIdToFilter, false);
            // Invoked only when something has subscribed to the delegate.
            if (Messenger.SendUpdateAnnotations != null)
                Messenger.SendUpdateAnnotations();
            closeBtn_Click(sender, e);
        }
    }
}
