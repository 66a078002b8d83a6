/*
 * Dialog that creates a cloud on the server or renames or deletes an existing one. The constructor
 * stores the mode and the cloud id and subscribes to Messenger.DoLogout, so a logout closes the
 * dialog. Window_Loaded fills the labels and, for an existing cloud, fills the fields from the
 * cloud list cached by DataMgr. Save checks the name and builds an AddCloudRequest that carries
 * the cloud's current lists. It sends an add or an edit request under a wait cursor and, on
 * success, forces a delta poll before DialogResult closes the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Presentation;
using DalreNor;
using Res = FenbeTor.Resources.Resources;

namespace FenbeTor.Views.Dialogs
{
    /// <summary>
    /// Creates a cloud (isNew) or renames / deletes an existing one on the server, then forces a delta poll.
    /// </summary>
    public partial class EditCloudDlg : Window
    {
        /// <summary>
        /// Chooses between adding and editing; for a new cloud, cloudId only matters in the
        /// duplicate-name check.
        /// </summary>
        private bool isNew;
        private string cloudId;

        public EditCloudDlg(bool isNew, string cloudId)
        {
            InitializeComponent();
            Owner = MainWindow._self;
            this.isNew = isNew;
            this.cloudId = cloudId;
            Messenger.DoLogout += DoLogout;
            // Removing the handler when the window closes stops a later logout from reaching a
            // dialog that is already gone.
            Closed += (s, e) => Messenger.DoLogout -= DoLogout;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Title = isNew ? Res.STR_ADD_CLOUD : Res.STR_EDIT_CLOUD;
            nameLabel.Text = Res.STR_NAME;
            descrLabel.Text = Res.STR_DESCRIPTION;
            membersCanAdd.Content = Res.STR_MEMBERS_CAN_ADD_MEDIA;
            saveBtn.Content = Res.STR_SAVE;
            cancelBtn.Content = Res.STR_CANCEL;
            deleteBtn.Content = Res.STR_DELETE_CLOUD;
            deleteBtn.Visibility = isNew ? Visibility.Collapsed : Visibility.Visible;
            // Defaults to letting members add media; an existing cloud overrides this below from
            // addBookAdminOnly, which means the opposite of the check box.
            membersCanAdd.IsChecked = true;

            RCCloud cloud = FindCloud();
            if (!isNew && cloud != null)
            {
                cloudName.Text = cloud.name;
                cloudDescr.Text = cloud.description;
                membersCanAdd.IsChecked = !cloud.addBookAdminOnly;
            }
        }

        /// <summary>
        /// Returns null when no cloud list is cached yet, when cloudId is empty, or when the id is
        /// not in the list; the fields then stay blank.
        /// </summary>
        private RCCloud FindCloud()
        {
            RCCloudResult res = DataMgr.Instance.GetCloudResult();
            if (res == null || string.IsNullOrEmpty(cloudId))
                return null;
            return res.FindById(cloudId);
        }

        private void saveBtn_Click(object sender, RoutedEventArgs e)
        {
            Utility.CloseTouchKeyboard();
            string name = cloudName.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                new InfoMsgWindow(Res.STR_ATTENTION, Res.STR_PLEASE_FILL_NAME, Res.STR_OK).ShowDialog();
                return;
            }

            RCCloudResult res = DataMgr.Instance.GetCloudResult();
            // Names must be unique among the cached clouds, compared exactly after trimming the
            // input. The cloud being edited is skipped by its id, so keeping its own name passes.
            if (res != null && res.cloud != null && res.cloud.Any(c => c.id != cloudId && name.Equals(c.name)))
            {
                new InfoMsgWindow(Res.STR_ATTENTION, Res.STR_CLOUD_EXISTS, Res.STR_OK).ShowDialog();
                return;
            }

            AddCloudRequest req = new AddCloudRequest();
            RCCloud cloud = FindCloud();
            if (!isNew && cloud != null)
            {
                // the update replaces the cloud: keep its books and people
                req.customBookSortOrder = cloud.customBookSortOrder;
                // ToList gives the request its own lists rather than the ones held by the cached
                // cloud.
                if (cloud.books != null) req.books = cloud.books.ToList();
                if (cloud.members != null) req.members = cloud.members.ToList();
                if (cloud.admins != null) req.admins = cloud.admins.ToList();
                if (cloud.archivedFor != null) req.archivedFor = cloud.archivedFor.ToList();
            }
            req.name = name;
            req.description = cloudDescr.Text;
            // A checked box means members may add, so the value is stored inverted; an unchecked
            // or indeterminate box makes adding admin-only.
            req.addBookAdminOnly = membersCanAdd.IsChecked != true;

            Mouse.OverrideCursor = Cursors.Wait;
            // The request runs on the UI thread, so the window does not respond until the server
            // answers.
            string response = isNew ? new URLRequest().AddCloud(req) : new URLRequest().EditCloud(req, cloudId);
            Mouse.OverrideCursor = null;

            string err;
            if (!ReqParser.IsResponceOk(response, out err))
            {
                // The resource text holds [Name] and [Reason] placeholders, which are filled with
                // the trimmed name and the parser's error.
                new InfoMsgWindow(Res.STR_ERROR, Res.STR_CANT_CREATE_CLOUD_NAME.Replace("[Name]", name).Replace("[Reason]", err), Res.STR_OK).ShowDialog();
                return;
            }

            // The cached cloud list that FindCloud and the other views read picks up the change
            // only through polling, so a delta poll is forced here.
            PollMgr.Instance.ForceDeltaPolling();
            DialogResult = true;
        }

        private void deleteBtn_Click(object sender, RoutedEventArgs e)
        {
            InfoMsgWindow question = new InfoMsgWindow(Res.STR_WARNING, Res.STR_Q_DELETE_CLOUD, Res.STR_YES, Res.STR_NO, null, true);
            question.ShowDialog();
            // Only an explicit Yes continues; closing the question window leaves DialogResult
            // null, which also cancels.
            if (question.DialogResult != true)
                return;

            Mouse.OverrideCursor = Cursors.Wait;
            string response = new URLRequest().DeleteCloud(cloudId);
            Mouse.OverrideCursor = null;

            string err;
            if (!ReqParser.IsResponceOk(response, out err))
            {
                new InfoMsgWindow(Res.STR_ERROR, Res.STR_FAIL_DELETE_CLOUD.Replace("[Reason]", err), Res.STR_OK).ShowDialog();
                return;
            }

            PollMgr.Instance.ForceDeltaPolling();
            // Setting DialogResult on a window shown with ShowDialog closes it and returns true to
            // the caller.
            DialogResult = true;
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            Utility.CloseTouchKeyboard();
            DialogResult = false;
        }

        private void field_TouchUp(object sender, TouchEventArgs e)
        {
            Utility.ShowTouchKeyboard();
            this.Top = MainWindow._self.Top;
        }

        private void DoLogout()
        {
            // Removing the handler here, and again on Closed, is harmless: removing a handler that
            // is not subscribed has no effect.
            Messenger.DoLogout -= DoLogout;
            try
            {
                // Invoke runs Close on the application dispatcher's thread, whichever thread
                // raised the logout; any exception from it is ignored.
                FenbeTorApplication.dispatcher.Invoke(new Action(() => Close()));
            }
            catch (Exception)
            {
            }
        }
    }
}
