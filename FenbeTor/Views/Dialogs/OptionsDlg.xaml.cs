/*
 * Options window that shows one tab, chosen by index at construction, and saves the proxy and
 * account settings when OK is pressed. While open it listens for the logout message and closes
 * itself on the dispatcher when one arrives; it stops listening once closed.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Presentation;
using DalreNor;

namespace FenbeTor.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for OptionsDlg.xaml
    /// </summary>
    public partial class OptionsDlg : Window
    {
        private readonly bool hideChangePwd;
        private readonly int goToTab;

        /// <summary>
        /// goToTab indexes tabPanel.Items and defaults to the network value of Action;
        /// Window_Loaded hides every other tab.
        /// </summary>
        public OptionsDlg(int goToTab = (int)Action.network, bool hideChangePwd = false)
        {
            InitializeComponent();

            this.Owner = MainWindow._self;

            this.goToTab = goToTab;
            this.hideChangePwd = hideChangePwd;

            Messenger.DoLogout += DoLogout;
            // Unsubscribing on Closed keeps the static message from holding this window and
            // calling Close on it again after it has closed.
            Closed += (s, e) => Messenger.DoLogout -= DoLogout;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            CloudsHolder.bookId = null;
            // The three child controls get this window as their parent before any of them is used.
            proxiesCtrl.parentWnd = accountsCtrl.parentWnd = chgPwdCtrl.parentWnd = this;

            Mouse.OverrideCursor = null;

            tabPanel.SelectedIndex = goToTab;

            version.Text = Assembly.GetEntryAssembly().GetName().Version.ToString().Replace(".0.0", "");

            // Every tab except goToTab is collapsed, so a single section shows; an index outside
            // the item range leaves no tab visible.
            for (int i = 0; i < tabPanel.Items.Count; i++)
            {
                if (i != goToTab)
                {
                    (tabPanel.Items[i] as TabItem).Visibility = Visibility.Collapsed;
                }
            }

            // The set-new-password tooltip appears only when hideChangePwd is set and the network
            // tab was requested.
            if (hideChangePwd && goToTab == (int)Action.network)
            {
                proxiesCtrl.DisplayTooltipSetNewPwd();
            }
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            Utility.CloseTouchKeyboard();
            this.DialogResult = true;

            // Proxy settings are saved before account settings, and both before the window closes.
            proxiesCtrl.SaveSettings();
            accountsCtrl.SaveSettings();

            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Utility.CloseTouchKeyboard();
            this.DialogResult = false;
            Close();
        }

        private void DoLogout()
        {
            try
            {
                FenbeTorApplication.dispatcher.Invoke((System.Action) delegate()
                {
                    this.Close();
                });
            }
            catch (Exception)
            {
            }
        }
    }
}
