/*
 * Lets an admin choose a user, or a cloud, in an institution, and puts the chosen user's email in
 * URLRequest.userForResellerAdmin. Loading the window stops the running services, and the
 * institution list is filled only when the services-stopped message arrives. A search fills
 * userList from a sorted user or cloud result, so row i maps to element i of that result. OK turns
 * the selected row into an email (for a cloud, through an admin or member id and GetUsers), then
 * clears clouds, closes, handles the alias again and restarts services.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Presentation;
using Newtonsoft.Json;
using DalreNor;

namespace FenbeTor.Views.Dialogs
{
  /// <summary>
  /// Interaction logic for AdminSelectUserDlg.xaml
  /// </summary>
  public partial class AdminSelectUserDlg : Window
  {
    /// <summary>
    /// Sorted by friendly name, so institList row i is institution[i].
    /// </summary>
    RCResult<RCInstitutionResult> in_res = null;
    /// <summary>
    /// Last user search result in userList row order; OK also reuses it for the cloud-to-user
    /// lookup.
    /// </summary>
    RCResult<RCUserResult> u_res = null;
    RCResult<RCCloudResult> c_res = null;
    /// <summary>
    /// Cloud search result in userList row order.
    /// </summary>
    bool listedUsers = true; // the list shows users (else clouds), as the last search made it

    public AdminSelectUserDlg()
    {
      InitializeComponent();
      this.Owner = MainWindow._self;
      // Closes the dialog on logout.
      Messenger.DoLogout += DoLogout;
      Messenger.ReportAllServicesStopped += OnAllServicesStopped;
      // Unsubscribing on close stops later services-stopped messages from adding institutions to a
      // closed window.
      Closed += (s, e) => Messenger.ReportAllServicesStopped -= OnAllServicesStopped;
    }

    void OnAllServicesStopped()
    {
      // Runs on the application dispatcher so the list controls are changed on the UI thread.
      FenbeTorApplication.dispatcher.Invoke(new Action(() =>
      {
        URLRequest req = new URLRequest();
        string institutions_str = req.GetInstitutions();
        if (string.IsNullOrEmpty(institutions_str))
          return;
        try
        {
          // A parse failure is swallowed and leaves in_res as it was.
          in_res = JsonConvert.DeserializeObject<RCResult<RCInstitutionResult>>(institutions_str);
        }
        catch (Exception)
        {
        }
        if (in_res == null)
          return;
        // sort the institutions by friendly name
        in_res.result.institution.Sort(delegate (RCInstitution i1, RCInstitution i2)
        {
          return i1.FriendlyName().CompareTo(i2.FriendlyName());
        });

        foreach (RCInstitution i in in_res.result.institution)
        {
          institList.Items.Add(i.FriendlyName());
        }
        // Restores the last chosen institution, or falls back to the first one if the list is now
        // shorter: a stored 5 with 3 items gives 0.
        int idx = StateWatcher.selectedInstitutionIdx;
        if (idx >= institList.Items.Count)
          idx = 0;
        institList.SelectedIndex = idx;
      }));
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      HomePage2._self.HandleAlias();
      // institList stays empty until the services report they have stopped.
      new ServicesMgr().StopAllRunningServices("reportAllServicesStopped");
      ServiceNotificationMgr.Instance.StopService();
    }

    private void searchBtn_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        userList.Items.Clear();
        int idx = institList.SelectedIndex;

        // Kept in StateWatcher so OnAllServicesStopped can select it again next time.
        StateWatcher.selectedInstitutionIdx = idx;
        RCInstitution inst = in_res.result.institution[idx];
        // Any mode text other than exactly "Cloud" is a user search, and its lowercased text is
        // passed as the field to search, for example "Email" becomes "email".
        bool search_mode_user = searchMode.Text.CompareTo("Cloud") != 0;
        // Tells OkBtn_Click which result set the selected row indexes.
        listedUsers = search_mode_user;
        if (search_mode_user)
        {
          URLRequest req = new URLRequest();
          string user_list_str = req.SearchUser(inst.name, searchMode.Text.ToLower(), searchBox.Text);
          if (string.IsNullOrEmpty(user_list_str))
            return;
          u_res = JsonConvert.DeserializeObject<RCResult<RCUserResult>>(user_list_str);
          if (u_res == null || u_res.result == null)
            return;
          // sort by friendly name
          u_res.result.user.Sort(delegate (RCUser u1, RCUser u2)
          {
            return u1.getFriendlyName().CompareTo(u2.getFriendlyName());
          });
          // build the user list for the ui 
          foreach (RCUser u in u_res.result.user)
          {
            // Each row shows name, email and role.
            userList.Items.Add(u.getFriendlyName() + " (" + u.email + ") (" + u.role + ")");
          }
          userList.SelectedIndex = 0;
        }
        else // search mode is cloud
        {
          URLRequest req = new URLRequest();
          // A cloud search passes an empty second argument.
          string cloud_list_str = req.SearchCloud(inst.name, "", searchBox.Text);
          if (string.IsNullOrEmpty(cloud_list_str))
            return;
          c_res = JsonConvert.DeserializeObject<RCResult<RCCloudResult>>(cloud_list_str);
          if (c_res == null || c_res.result == null)
            return;
          // sort by name
          c_res.result.cloud.Sort(delegate (RCCloud c1, RCCloud c2)
          {
            return c1.name.CompareTo(c2.name);
          });
          // build the user list for the ui 
          foreach (RCCloud c in c_res.result.cloud)
          {
            string admin_selection_name = c.name;
            // The type is added only when it is present, e.g. "Sales (team)".
            if (!string.IsNullOrEmpty(c.type))
              admin_selection_name += " (" + c.type + ")";
            userList.Items.Add(admin_selection_name);
          }
          userList.SelectedIndex = 0;
        }
      }
      catch (Exception ex)
      {
        // Any failure is only logged, and the list stays cleared.
        LogWriter.Instance.WriteToLog("Exception in AdminSelectUserDlg.searchBtn_Click: " + ex.Message);
      }
    }

    private void OkBtn_Click(object sender, RoutedEventArgs e)
    {
      // With no row selected the dialog stays open.
      if (userList.SelectedIndex < 0)
        return;
      if (listedUsers)
      {
        URLRequest.userForResellerAdmin = u_res.result.user[userList.SelectedIndex].email;
      }
      else  // search mode is cloud
      {
        RCCloud cloud = c_res.result.cloud[userList.SelectedIndex];
        string user_id = "";
        // Takes the first admin id that is not one of the two skipped ids, and only if there is
        // none, the first such member. For admins [skipped id, A], A is used.
        if (cloud.admins.Count() > 0)
        {
          foreach (string id in cloud.admins)
          {
            // skip QA admin and QA reader ids
            if (id.CompareTo("531dbb2629f011114a422125") == 0 ||
                id.CompareTo("531dbb2629f011114a422099") == 0)
              continue;
            user_id = id;
            break;
          }
        }
        if (string.IsNullOrEmpty(user_id) && cloud.members.Count() > 0)
        {
          foreach (string id in cloud.members)
          {
            // skip QA admin and QA reader ids
            if (id.CompareTo("531dbb2629f011114a422125") == 0 ||
                id.CompareTo("531dbb2629f011114a422099") == 0)
              continue;
            user_id = id;
            break;
          }
        }
        // With no usable id the previous userForResellerAdmin stays and the dialog still closes
        // and restarts services.
        if (!string.IsNullOrEmpty(user_id))
        {
          URLRequest req = new URLRequest();
          // The same variable now holds the GetUsers JSON response.
          user_id = req.GetUsers(user_id);
          // Returning here keeps the dialog open while the services are still stopped.
          if (user_id == null)
            return;
          try
          {
            u_res = JsonConvert.DeserializeObject<RCResult<RCUserResult>>(user_id);
          }
          catch (Exception)
          {
            u_res = null;
          }
          if (u_res == null || u_res.result == null || u_res.result.user == null || u_res.result.user.Count() == 0)
            return;
          // The first user in the lookup response supplies the email.
          URLRequest.userForResellerAdmin = u_res.result.user[0].email;
        }
      }
      // now that we know what user we are going to impersonate via reseller admin setting userForResellerAdmin we 
      // can clean out any displayed clouds and refresh - ui will also get rebuilt
      HomePage2._self.ClearClouds();
      this.Close();
      HomePage2._self.HandleAlias();
      // restart local polling, cloud polling, session, etc with new userForResellerAdmin in effect
      new ServicesMgr().StartAllRunningServices();
    }

    private void cancelBtn_Click(object sender, RoutedEventArgs e)
    {
      // Services are restarted only if an impersonated user is already set; otherwise they stay
      // stopped.
      if (!string.IsNullOrEmpty(URLRequest.userForResellerAdmin))
      {
        new ServicesMgr().StartAllRunningServices();
      }
      this.Close();
    }

    private void DoLogout()
    {
      try
      {
        // Any exception from closing through the dispatcher is ignored.
        FenbeTorApplication.dispatcher.Invoke(new Action(() =>
        {
          this.Close();
        }));
      }
      catch (System.Exception)
      {

      }
    }
  }
}
