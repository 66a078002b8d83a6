/*
 * A WPF bottom bar that highlights the current section, shows connection status, cycles a text
 * line between the user's name, login and cloud item counts, and opens a settings popup whose
 * buttons launch dialogs. The section to highlight comes from the control's Tag string, which both
 * Loaded and OnUpdateItems read. Annotation, comment and cloud update events all lead to
 * OnUpdateItems, which recounts on the UI dispatcher and rebuilds the text list. A dispatcher
 * timer started on Loaded refreshes the status text. Preload changes also refresh it directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FenbeTor;
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Presentation;
using FenbeTor.Resources;
using FenbeTor.Views.Dialogs;
using Microsoft.Win32;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace DalreNor
{
  public partial class BottomControl : System.Windows.Controls.UserControl
  {
    /// <summary>
    /// Index of the itemsCntList entry being shown. It survives each rebuild of the list, so a
    /// refresh keeps the chosen entry, and it falls back to 0 when the list gets shorter.
    /// </summary>
    int itemsCntIdx;
    /// <summary>
    /// Rebuilt on every OnUpdateItems with up to three entries, in this order: the user name, the
    /// login when it differs from the name, and the item/cloud count text.
    /// </summary>
    List<string> itemsCntList = new List<string>();
    /// <summary>
    /// The timer is only configured here; UserControl_Loaded starts it.
    /// </summary>
    DispatcherTimer dTimerOnlineStatus = new DispatcherTimer();
    public BottomControl()
    {
      this.InitializeComponent();

      dTimerOnlineStatus.Tick += dTimerOnlineStatus_Tick;
      dTimerOnlineStatus.Interval = new TimeSpan(0, 0, 1);

      // All three update events share one handler. That handler marshals its work onto the UI
      // dispatcher, so raising these events from a worker thread reaches the UI safely.
      Messenger.SendUpdateAnnotations += this.OnUpdateItems;
      CommentMgr.SendUpdateComments += this.OnUpdateItems;
      Messenger.SendUpdateClouds += this.OnUpdateItems;

      // This is plain assignment, not +=, so it replaces any earlier handler.
      // OnBringUpNetworkDialog clears it and later restores it to suppress repeat requests.
      Messenger.BringUpNetworkDialog = OnBringUpNetworkDialog;
      // A preload change updates the status text at once instead of waiting for the next timer
      // tick.
      Messenger.SendReaderPreloadChanged += this.SetStatusText;
    }

    public void HideSettingsPopup()
    {
      settingsGrid.Visibility = Visibility.Collapsed;
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
      settingsGrid.Visibility = Visibility.Collapsed;

      dTimerOnlineStatus.Start();

      Color primary = App.GetBrandingColor("primary");
      Color secondary = App.GetBrandingColor("secondary");

      // Only "activity", "pages" and "clouds" restyle the bar. A null or other Tag keeps the
      // colours set in XAML.
      string tag = this.Tag as string;
      if(tag != null && tag.CompareTo("activity") == 0)
      {
        // In activity mode the activity borders take the primary colour with secondary text, and
        // the clouds borders are reversed. The clouds branch swaps these colours back.
        bdActivity1.Background = new SolidColorBrush(primary);
        bdActivity2.Background = new SolidColorBrush(primary);
        btnActivity1.Foreground = new SolidColorBrush(secondary);
        bdClouds1.Background = new SolidColorBrush(secondary);
        bdClouds2.Background = new SolidColorBrush(secondary);
        btnClouds2.Foreground = new SolidColorBrush(primary);

        this.activityBg.Background = new SolidColorBrush(primary);
        this.activityText.Foreground = new SolidColorBrush(secondary);
        this.cloudsText.Foreground = new SolidColorBrush(primary);
        this.cloudsBg.Background = new SolidColorBrush(
          (Color)ColorConverter.ConvertFromString("White"));
        this.pagesText.Foreground = new SolidColorBrush(primary);
        this.pagesBg.Background = new SolidColorBrush(
          (Color)ColorConverter.ConvertFromString("White"));
      }
      else if(tag != null && tag.CompareTo("pages") == 0)
      {
        // The pages branch leaves the bdActivity and bdClouds borders untouched and only recolours
        // the three tab backgrounds and texts.
        this.pagesBg.Background = new SolidColorBrush(primary);
        this.pagesText.Foreground = new SolidColorBrush(
          (Color)ColorConverter.ConvertFromString("White"));
        this.cloudsText.Foreground = new SolidColorBrush(primary);
        this.cloudsBg.Background = new SolidColorBrush(
          (Color)ColorConverter.ConvertFromString("White"));
        this.activityText.Foreground = new SolidColorBrush(primary);
        this.activityBg.Background = new SolidColorBrush(
          (Color)ColorConverter.ConvertFromString("White"));
      }
      else if(tag != null && tag.CompareTo("clouds") == 0)
      {
        bdActivity1.Background = new SolidColorBrush(secondary);
        bdActivity2.Background = new SolidColorBrush(secondary);
        btnActivity1.Foreground = new SolidColorBrush(primary);
        bdClouds1.Background = new SolidColorBrush(primary);
        bdClouds2.Background = new SolidColorBrush(primary);
        btnClouds2.Foreground = new SolidColorBrush(secondary);

        this.cloudsBg.Background = new SolidColorBrush(primary);
        this.cloudsText.Foreground = new SolidColorBrush(secondary);
        this.pagesText.Foreground = new SolidColorBrush(primary);
        this.pagesBg.Background = new SolidColorBrush(
          (Color)ColorConverter.ConvertFromString("White"));
        this.activityText.Foreground = new SolidColorBrush(primary);
        this.activityBg.Background = new SolidColorBrush(
          (Color)ColorConverter.ConvertFromString("White"));
      }

      this.itemsCntTextBlock.Foreground = new SolidColorBrush(primary);

      // This sets the first central panel width; OnUpdateItems recomputes it on every refresh.
      SetCentralStackPanel(URLRequest.loginResult.hasPages());

      // Users with the public role get no Options button.
      OptionsBtn.Visibility = URLRequest.loginResult.hasPublicRole() ? Visibility.Collapsed : Visibility.Visible;

      // Against any non-production API, the status text is shown in red.
      if(Utility.GetApiUrlVariant() != ApiUrlVariant.Production)
      {
        OnlineStatus.Foreground = new SolidColorBrush(
          (Color)ColorConverter.ConvertFromString("Red")
        );
      }

      OnUpdateItems();
    }

    private void SetCentralStackPanel(bool hasPages)
    {
      // The interactive button needs all three conditions: the tabbed-browser feature on the
      // login, an existing tabbed browser instance, and at least one open tab.
      bool hasTabsOpened = false;
      if(URLRequest.loginResult.hasTabbedBrowser() &&
        BrowserViewTabbed._self != null &&
        BrowserViewTabbed._self.HasTabsOpened())
      {
        hasTabsOpened = true;
      }

      // All optional buttons are collapsed first, so each call fully resets the panel from the
      // current state.
      this.pagesBtn.Visibility = Visibility.Collapsed;
      this.interactiveBtn.Visibility = Visibility.Collapsed;
      this.bdInteract.Visibility = Visibility.Collapsed;

      // The base width is 120, plus 50 for pages and 60 for the interactive button. With both the
      // width is 230, with neither it is 120.
      int width = 120;
      if(hasPages)
      {
        width += 50;
        this.pagesBtn.Visibility = Visibility.Visible;
      }
      if(hasTabsOpened)
      {
        width += 60;
        this.interactiveBtn.Visibility = Visibility.Visible;
        this.bdInteract.Visibility = Visibility.Visible;
      }

      this.centralStackPanel.Width = width;
    }

    private void settingsBtn_Click(object sender, RoutedEventArgs e)
    {
      // Toggles the popup, and the margin below is reapplied on every toggle.
      settingsGrid.Visibility = settingsGrid.IsVisible
        ? Visibility.Collapsed : Visibility.Visible;

      // The negative top margin lifts the popup above the bar. Public-role users get a Top of -283
      // instead of -323.
      Thickness margin = new Thickness(7, -323, 0, 45);
      if(URLRequest.loginResult.hasPublicRole())
      {
        margin.Top += 40;
      }

      settingsGrid.Margin = margin;
    }

    private void logoutBtn_Click(object sender, RoutedEventArgs e)
    {
      Window modalWindow = new InfoMsgWindow(
          FenbeTor.Resources.Resources.STR_WARNING, FenbeTor.Resources.Resources.STR_Q_LOG_OUT,
          FenbeTor.Resources.Resources.STR_YES, FenbeTor.Resources.Resources.STR_NO,
          null, true);
      modalWindow.ShowDialog();

      // DialogResult is nullable and only an explicit false cancels. A null result (window closed
      // without a choice) still logs out.
      if(modalWindow.DialogResult == false)
      {
        return;
      }

      settingsGrid.Visibility = Visibility.Collapsed;
      HomePage2._self.ClearClouds();

      // Services stop after a 2-second delay. The tick handler stops its own timer, so it runs
      // once; attaching it after Start is fine because ticks are raised on this same dispatcher
      // thread.
      var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
      timer.Start();
      timer.Tick += (sender2, args) =>
      {
        ((DispatcherTimer)sender2).Stop();

        ServicesMgr services = new ServicesMgr();
        services.StopAllRunningServices("logout");
      };
    }

    private void cloudsBtn_Click(object sender, RoutedEventArgs e)
    {
      FenbeTorApplication._self.GotoHomePage();
    }

    private void activityBtn_Click(object sender, RoutedEventArgs e)
    {
      FenbeTorApplication._self.GotoActivityPage();
    }

    private void pagesBtn_Click(object sender, RoutedEventArgs e)
    {
      FenbeTorApplication._self.GotoPagesPage();
    }

    private void exitBtn_Click(object sender, RoutedEventArgs e)
    {
      Window modalWindow = new InfoMsgWindow(
        FenbeTor.Resources.Resources.STR_EXIT, FenbeTor.Resources.Resources.STR_Q_EXIT_APP,
        FenbeTor.Resources.Resources.STR_YES, FenbeTor.Resources.Resources.STR_NO,
        null, true);
      modalWindow.ShowDialog();

      // Same nullable rule as logout: only an explicit false keeps the application running.
      if(modalWindow.DialogResult == false)
      {
        return;
      }

      Application.Current.Shutdown();
    }

    void dTimerOnlineStatus_Tick(object sender, EventArgs e)
    {
      SetStatusText();

      // The first tick comes 1 second after Loaded, and later ticks every 5 seconds.
      dTimerOnlineStatus.Interval = new TimeSpan(0, 0, 5);
    }

    private void SetStatusText()
    {
      // Preloading outranks the online flag, showing the cross icon with loading text even when
      // online.
      if(StateWatcher.isReaderPreloading)
      {
        Icon_Cross_White.Visibility = Visibility.Visible;
        Icon_Tick_White.Visibility = Visibility.Collapsed;
        OnlineStatus.Text = FenbeTor.Resources.Resources.STR_LOADING;
      }
      else if(StateWatcher.isOnline)
      {
        OnlineStatus.Text = FenbeTor.Resources.Resources.STR_CONNECTED;
        Icon_Cross_White.Visibility = Visibility.Collapsed;
        Icon_Tick_White.Visibility = Visibility.Visible;
      }
      else
      {
        Icon_Cross_White.Visibility = Visibility.Visible;
        Icon_Tick_White.Visibility = Visibility.Collapsed;
        OnlineStatus.Text = FenbeTor.Resources.Resources.STR_DISCONNECTED;
      }
    }

    private void OptionsBtn_Click(object sender, RoutedEventArgs e)
    {
      settingsGrid.Visibility = Visibility.Collapsed;
      new OptionsDlg((int)OptionsDlg.Action.select, false).ShowDialog();
    }

    private void HelpBtn_Click(object sender, RoutedEventArgs e)
    {
      settingsGrid.Visibility = Visibility.Collapsed;
      new HelpWnd().ShowDialog();
    }

    private void ExportBtn_Click(object sender, RoutedEventArgs e)
    {
      settingsGrid.Visibility = Visibility.Collapsed;
      new ExportAnnotations().ShowDialog();
    }

    private void OnUpdateItems()
    {
      try
      {
        // Invoke is synchronous, so the caller waits until the UI thread has recounted. Exceptions
        // thrown inside reach the catch below.
        FenbeTorApplication.dispatcher.Invoke(new Action(() =>
        {
          int cloudsCount = 0;
          int itemsCount = 0;
          RCCloudResult cloudResult = DataMgr.Instance.GetCloudResult();
          if(cloudResult != null && cloudResult.cloud != null)
          {
            cloudsCount = cloudResult.cloud.Count();
          }

          // The cloud count adds the server result's clouds to the local clouds.
          cloudsCount += LocalCloudMgr.Instance.GetNumberOfClouds();

          string tag = this.Tag as string;
          // On the activity and pages sections the count line is hidden and itemsCount stays 0,
          // but the list is still built.
          if(tag != null && (tag.CompareTo("activity") == 0 || tag.CompareTo("pages") == 0))
          {
            this.itemsCntTextBlock.Visibility = Visibility.Collapsed;
          }
          else
          {
            this.itemsCntTextBlock.Visibility = Visibility.Visible;

            if(cloudResult != null && cloudResult.cloud != null)
            {
              foreach(RCCloud cloud in cloudResult.cloud)
              {
                if(cloud.books != null)
                  itemsCount += cloud.books.Count();
              }
            }

            itemsCount += LocalCloudMgr.Instance.GetNumberOfBooks();
          }

         string login = FenbeTor.Logic.RCLibrary.CacheHolder.Instance.GetValue("DalreNorLogin");
         string name = CloudsHolder.Instance.GetUserName(login);
         
          itemsCntList = new List<string>();
          if(!String.IsNullOrEmpty(name))
          {
            itemsCntList.Add(name);
          }

          // The login is added when it is non-null and differs from the name. With an empty name
          // and login "a" the list is [login, counts]; with name "Ann" and the same string as
          // login, it is [name, counts].
          if(login != null && !login.Equals(name))
          {
            itemsCntList.Add(login);
           }

          // "xxx" becomes the item count and "yyy" the cloud count, so 12 books over 3 clouds fill
          // in 12 and 3.
          string itemsCntStr =
            FenbeTor.Resources.Resources.STR_ITEMS_IN_CLOUDS.Replace("xxx", itemsCount.ToString()).Replace("yyy", cloudsCount.ToString());
          itemsCntList.Add(itemsCntStr);

          // Clamps the index when a rebuild produced fewer entries than before.
          if(itemsCntIdx >= itemsCntList.Count)
            itemsCntIdx = 0;
          itemsCntTextBlock.Text = itemsCntList[itemsCntIdx];
          SetCentralStackPanel(URLRequest.loginResult.hasPages());
        }));
      }
      catch(Exception)
      {
        // Any failure in the refresh is swallowed, leaving the text as it was.
        ;
      }
    }

    private void OnBringUpNetworkDialog()
    {
      // Cleared so further requests do nothing while a dialog is pending. The sequence is a
      // 2-second wait, the modal dialog, then 2 more seconds before the handler is re-armed.
      Messenger.BringUpNetworkDialog = null;

      FenbeTorApplication.dispatcher.Invoke(new Action(() =>
      {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        timer.Start();
        timer.Tick += (sender3, args3) =>
        {
          ((DispatcherTimer)sender3).Stop();
          CredentialsWindowProxy dialog = new CredentialsWindowProxy();
          dialog.ShowDialog();

          // This reuses the captured local; the second timer only restores the Messenger hook.
          timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
          timer.Start();
          timer.Tick += (sender2, args) =>
          {
            ((DispatcherTimer)sender2).Stop();

            Messenger.BringUpNetworkDialog = OnBringUpNetworkDialog;
          };
        };
      }));
    }

    private void OnBringUpAccountsDialog()
    {
      // Opens the activation dialog on the UI thread by calling the button handler with a null
      // sender.
      FenbeTorApplication.dispatcher.Invoke(new Action(() =>
      {
        ActivateBtn_Click(null, new RoutedEventArgs());
      }));
    }

    private void Grid_MouseUp(object sender, MouseButtonEventArgs e)
    {
      HideSettingsPopup();
    }

    /// <summary>
    /// The preview event tunnels before child controls handle the mouse up, so the cloud filter
    /// hides on any click inside the grid.
    /// </summary>
    private void Grid_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
      HomePage2._self.HideCloudFilter();
    }

    private void AboutBtn_Click(object sender, RoutedEventArgs e)
    {
      settingsGrid.Visibility = Visibility.Collapsed;
      new AboutDialog().ShowDialog();
    }

    private void ChangePwdBtn_Click(object sender, RoutedEventArgs e)
    {
      settingsGrid.Visibility = Visibility.Collapsed;
      new OptionsDlg((int)OptionsDlg.Action.changepassword, false).ShowDialog();
    }

    private void NetworkBtn_Click(object sender, RoutedEventArgs e)
    {
      settingsGrid.Visibility = Visibility.Collapsed;
      // A null sender, meaning a programmatic call, passes true as the second argument; a real
      // button click passes false.
      new OptionsDlg((int)OptionsDlg.Action.network, sender != null ? false : true).ShowDialog();
    }

    private void ActivateBtn_Click(object sender, RoutedEventArgs e)
    {
      settingsGrid.Visibility = Visibility.Collapsed;
      new OptionsDlg((int)OptionsDlg.Action.activate, false).ShowDialog();
    }

    private void itemsCntTextBlock_MouseUp(object sender, MouseButtonEventArgs e)
    {
      // Advances to the next entry and wraps. With 3 entries, index 2 goes to 0. The rebuild below
      // then shows that entry.
      itemsCntIdx++;
      if(itemsCntIdx > (itemsCntList.Count - 1))
      {
        itemsCntIdx = 0;
      }

      OnUpdateItems();
    }

    private void interactiveBtn_Click(object sender, RoutedEventArgs e)
    {
      var navigateParams = new Dictionary<string, string>();
      // The key alone signals the interactive tab; its value is empty.
      navigateParams.Add("interactiveTab", "");

      FenbeTorApplication._self.GotoWebBrowserView(navigateParams);
    }

    private void HelpBtn_Click_1(object sender, RoutedEventArgs e)
    {
      new HelpRcWnd(URLRequest.loginResult.GetEmail(), false, false, "cloudview").ShowDialog();

      // Unlike the other popup buttons, this one hides the popup only after the modal help window
      // closes.
      settingsGrid.Visibility = Visibility.Collapsed;
    }
  }
}
