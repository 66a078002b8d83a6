/*
 * Dialog that lists a cloud's administrators and members by display name. Window_Loaded finds the
 * cloud in DataMgr's cached cloud list and fills both lists through GetNames, which maps each user
 * id to the cached user's friendly name.
 */
using System.Collections.Generic;
using System.Windows;
using FenbeTor.Logic.RCLibrary;
using Res = FenbeTor.Resources.Resources;

namespace FenbeTor.Views.Dialogs
{
    /// <summary>
    /// Shows the administrators and members of a cloud by the names of the synced users.
    /// </summary>
    public partial class MemberListDlg : Window
    {
        private string cloudId;

        public MemberListDlg(string cloudId)
        {
            InitializeComponent();
            Owner = MainWindow._self;
            this.cloudId = cloudId;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            adminsLabel.Text = Res.STR_ADMINISTRATORS;
            membersLabel.Text = Res.STR_MEMBERS;
            closeBtn.Content = Res.STR_OK;

            RCCloudResult res = DataMgr.Instance.GetCloudResult();
            RCCloud cloud = res != null ? res.FindById(cloudId) : null;
            // An unknown cloud, or no cached list, leaves the title and both lists empty.
            if (cloud == null)
                return;

            Title = cloud.name;
            adminsList.ItemsSource = GetNames(cloud.admins);
            membersList.ItemsSource = GetNames(cloud.members);
        }

        private List<string> GetNames(IList<string> userIds)
        {
            List<string> names = new List<string>();
            if (userIds == null)
                return names;
            RCUserResult users = DataMgr.Instance.GetUserResult();
            foreach (string id in userIds)
            {
                RCUser user = users != null ? users.FindById(id) : null;
                // The raw id is shown when no user list is cached or the user is not in it.
                names.Add(user != null ? user.getFriendlyName() : id);
            }
            // Default string sorting orders names and fallback ids together in one list.
            names.Sort();
            return names;
        }

        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
