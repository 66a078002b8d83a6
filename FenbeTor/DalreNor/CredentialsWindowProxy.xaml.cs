/*
 * Dialog for the proxy username and password. On load it prefills both from the cache. Save
 * refuses empty values, writes both to the "Settings" cache, raises
 * Messenger.SendProxyCredentialsChanged if it has subscribers, then closes.
 */
using CefSharp;
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Presentation;
using FenbeTor.Resources;
using FenbeTor.Views;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

namespace DalreNor
{
    /// <summary>
    /// Interaction logic for CredentialsWindowProxy.xaml
    /// </summary>
    public partial class CredentialsWindowProxy : Window, IComponentConnector
    {
        /// <summary>
        /// Set from the boxes on every Save attempt, so they hold what was last submitted,
        /// including a rejected blank value.
        /// </summary>
        public string loginStr;
        public string passwordStr;
        public CredentialsWindowProxy()
        {
            InitializeComponent();
            Owner = MainWindow._self;
        }

        private void CredentialsWndProxy_Loaded(object sender, RoutedEventArgs e)
        {
            emailBox.Text = CacheHolder.Instance.GetValue("ProxyUsername");
            passwordBox.Password = CacheHolder.Instance.GetValue("ProxyPassword");
        }

        private void save_Click(object sender, RoutedEventArgs e)
        {
            Utility.CloseTouchKeyboard();
            loginStr = emailBox.Text;
            passwordStr = passwordBox.Password;
            // Both are required; a blank one shows a message, stores nothing and keeps the window
            // open.
            if (string.IsNullOrEmpty(loginStr) || string.IsNullOrEmpty(passwordStr))
            {
                InfoMsgWindow iw = new InfoMsgWindow(FenbeTor.Resources.Resources.STR_ATTENTION, FenbeTor.Resources.Resources.STR_ENTER_USERNAME_PWD, FenbeTor.Resources.Resources.STR_OK, null, null, true);
                iw.ShowDialog();
                return;
            }

            CacheHolder.Instance.SetValue("ProxyUsername", loginStr, "Settings");
            CacheHolder.Instance.SetValue("ProxyPassword", passwordStr, "Settings");
            // Skips the call when no handler is attached to the delegate.
            if (Messenger.SendProxyCredentialsChanged != null)
                Messenger.SendProxyCredentialsChanged();
            Close();
        }

        private void emailBox_KeyUp(object sender, KeyEventArgs e)
        {
            // Typing hides the validation marker of whichever box has focus, and Enter submits
            // through the same path as the Save button.
            if (emailBox.IsFocused)
                loginValidation.Visibility = Visibility.Hidden;
            if (passwordBox.IsKeyboardFocusWithin)
                passwordValidation.Visibility = Visibility.Hidden;

            if (e.Key != System.Windows.Input.Key.Enter)
                return;

            save_Click(sender, e);
        }

        private void emailBox_TouchUp(object sender, TouchEventArgs e)
        {
            Utility.ShowTouchKeyboard();
            // Places the dialog 100 units below the owner window's top edge while the touch
            // keyboard is shown.
            Top = MainWindow._self.Top + 100;
        }

        private void passwordBox_TouchUp(object sender, TouchEventArgs e)
        {
            Utility.ShowTouchKeyboard();
            Top = MainWindow._self.Top + 100;
        }

        private void back_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

    }
}
