/*
 * A search panel that lists the items held by CloudItems._self, narrows them by a case-insensitive
 * substring of the search box text, and on a pick asks HomePage2._self to scroll to that cloud
 * before collapsing itself. On load it sets the list order and hides the add and upload buttons
 * according to the roles in URLRequest.loginResult. ReloadItems binds the full list, while each
 * Filter call binds a fresh list of matches. Refresh, add, upload and selection all collapse the
 * panel afterwards.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Input;

using FenbeTor.Logic.RCLibrary;

namespace DalreNor
{
  /// <summary>
  /// Interaction logic for CloudSearchControl.xaml
  /// </summary>
  public partial class CloudSearchControl : UserControl
  {
    public CloudSearchControl()
    {
      InitializeComponent();
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
      // The sort keys are added only when none exist, so loading again does not stack duplicates;
      // items are ordered by sortParam2 and then by name among equal sortParam2 values.
      if (cloudsList.Items.SortDescriptions.Count == 0)
      {
        cloudsList.Items.SortDescriptions.Add(new SortDescription("sortParam2", ListSortDirection.Ascending));
        cloudsList.Items.SortDescriptions.Add(new SortDescription("name", ListSortDirection.Ascending));
      }

      // Roles are read only here, so the two buttons reflect the login result as it stood when the
      // control loaded.
      var loginResult = URLRequest.loginResult;

      // Adding clouds is not permitted for users with the public role or without the add-user-clouds right
      if (loginResult.hasPublicRole() || !loginResult.hasAddUserClouds())
      {
        addCloudBtn.Visibility = Visibility.Collapsed;
      }
      // Uploading clouds is only permitted for users with teacher role
      if (!loginResult.hasTeacherRole())
      {
        uploadCloudBtn.Visibility = Visibility.Collapsed;
      }
    }

    public void ReloadItems()
    {
      var items = CloudItems._self.GetAllItems();

      cloudsList.ItemsSource = items;
      // This is the same guard as on load, so whichever of the two runs first sets the order and
      // the other adds nothing.
      if (cloudsList.Items.SortDescriptions.Count == 0)
      {
        cloudsList.Items.SortDescriptions.Add(new SortDescription("sortParam2", ListSortDirection.Ascending));
        cloudsList.Items.SortDescriptions.Add(new SortDescription("name", ListSortDirection.Ascending));
      }
    }


    private void cloudsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      var cld = cloudsList.SelectedItem as CloudItem;
      HomePage2._self.ScrollToCloud(cld);
      // Clearing the selection lets the same cloud be picked again, and it raises this handler
      // once more with a null item, which is then passed to ScrollToCloud.
      cloudsList.SelectedIndex = -1;
      this.Visibility = Visibility.Collapsed;
    }
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
      Filter(SearchBox.Text);
    }

    private void SearchBox_GotMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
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

    void Filter(string word)
    {
      List<CloudItem> newItems = new List<CloudItem>();
      foreach (CloudItem item in CloudItems._self)
      {
        // A null or empty word keeps every item; otherwise "ab" matches "Lab" and "ABC" but not "a
        // b".
        if (string.IsNullOrEmpty(word) || item.name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
          newItems.Add(item);
      }
      cloudsList.ItemsSource = newItems;
      // The filtered list is ordered by name only, not by sortParam2 first.
      cloudsList.Items.SortDescriptions.Add(new SortDescription("name", ListSortDirection.Ascending));
    }

    private void addCloudBtn_Click(object sender, RoutedEventArgs e)
    {
      FenbeTor.Views.Dialogs.EditCloudDlg dlg = new FenbeTor.Views.Dialogs.EditCloudDlg(true, "");
      dlg.ShowDialog();
      
      this.Visibility = Visibility.Collapsed;
    }

    private void refreshBtn_Click(object sender, RoutedEventArgs e)
    {
      // The panel hides at once, without waiting for the polling to finish.
      PollMgr.Instance.ForceDeltaPolling();
      this.Visibility = Visibility.Collapsed;
    }

    private void cloudsList_MouseWheel(object sender, MouseWheelEventArgs e)
    {
      ScrollViewer scroller = Utility.GetDescendantByType(cloudsList, typeof(ScrollViewer)) as ScrollViewer;
      if (scroller == null)
        return;

      // Each wheel event scrolls exactly one line, whatever the size of the delta; a positive
      // delta (wheel turned away from the user) moves up, and marking it handled stops the default
      // scrolling.
      if (e.Delta > 0)
        scroller.LineUp();
      else
        scroller.LineDown();

      e.Handled = true;

    }

    private void uploadCloudBtn_Click(object sender, RoutedEventArgs e)
    {
      this.Visibility = Visibility.Collapsed;
      CaldaDor.CaldaDorMgr.Instance.OpenContentBook("", FenbeTor.Views.MainWindow._self.frame,
        FenbeTor.Views.MainWindow._self.GetCurrentPage(), FenbeTor.Presentation.FenbeTorApplication.dispatcher);
    }
  }
}
