using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Logic.RCLibrary.controllers;
using FenbeTor.Presentation;
using Res = FenbeTor.Resources.Resources;

namespace DalreNor
{
    /// <summary>
    /// Sign-in page: e-mail (username validation), then password or an SSO provider, then the home page.
    /// Hosts ForgotPwdControl (temporary password) and the hidden ApiUrlControl.
    /// </summary>
    public partial class LoginView : Page
    {
        public string loginStr;

        public LoginView()
        {
            InitializeComponent();

            emailLabel.Text = Res.STR_EMAIL_ADDRESS;
            nextBtn.Content = Res.STR_NEXT;
            pwdLabel.Text = Res.STR_PASSWORD;
            loginBtn.Content = Res.STR_LOGIN;
            forgotPwdLink.Text = Res.STR_FORGOT_PASSWORD;
            orText.Text = Res.STR_OR;
            helpBtn.Content = Res.STR_HELP;
        }

        /// <summary>
        /// Each load starts at the e-mail step with loginStr prefilled, and both extra controls
        /// hidden.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = null;
            appName.Text = StateWatcher.GetBrandData("app_name");
            forgotPwdCtrl.loginView = this;
            forgotPwdCtrl.Visibility = Visibility.Collapsed;
            apiUrlCtrl.Visibility = Visibility.Hidden;
            emailField.Text = loginStr;
            ShowPasswordStep(false, false);
            emailField.Focus();
        }

        /// <summary>
        /// Next shows only while neither password nor SSO is offered. Enter goes to Login only on
        /// the password step, otherwise to Next. Leaving the password step clears any typed
        /// password.
        /// </summary>
        private void ShowPasswordStep(bool showPwd, bool showSso)
        {
            nextBtn.Visibility = (showPwd || showSso) ? Visibility.Collapsed : Visibility.Visible;
            pwdPanel.Visibility = showPwd ? Visibility.Visible : Visibility.Collapsed;
            ssoPanel.Visibility = showSso ? Visibility.Visible : Visibility.Collapsed;
            loginBtn.IsDefault = showPwd;
            nextBtn.IsDefault = !showPwd;
            if (!showPwd)
                pwdField.Password = "";
        }

        private void nextBtn_Click(object sender, RoutedEventArgs e)
        {
            ValidateUsername();
        }

        private void ValidateUsername()
        {
            string email = emailField.Text.Trim();
            if (string.IsNullOrEmpty(email))
            {
                new InfoMsgWindow(Res.STR_ERROR, Res.STR_ENTER_USERID_PWD, Res.STR_OK).ShowDialog();
                return;
            }

            // The request blocks the UI thread, so the wait cursor is the only feedback.
            Mouse.OverrideCursor = Cursors.Wait;
            string result;
            bool ok = new URLRequest().UsernameValidation(email, out result);
            Mouse.OverrideCursor = null;
            if (!ok)
            {
                new InfoMsgWindow(Res.STR_ERROR, Res.STR_FAIL_VALIDATE_USERNAME + " " + result, Res.STR_OK).ShowDialog();
                return;
            }

            // Set only after validation, so later steps use the checked e-mail rather than the
            // current field text.
            loginStr = email;
            List<SSOProvider> providers = GetSsoProviders();
            // SSOProvider holds fields, which a binding cannot read: one button per provider
            ssoButtons.Children.Clear();
            foreach (SSOProvider p in providers)
            {
                Button b = new Button() { Content = string.IsNullOrEmpty(p.buttonText) ? p.name : p.buttonText, Tag = p, Margin = new Thickness(0, 0, 0, 6) };
                b.Click += ssoBtn_Click;
                ssoButtons.Children.Add(b);
            }
            bool noPasswordLogin = new ReqParser().GetNoPasswordLoginFromJsonString(result);
            // An account without password login gets only the SSO buttons, or just Next again when
            // there are none.
            ShowPasswordStep(!noPasswordLogin, providers.Count > 0);
            if (!noPasswordLogin)
                pwdField.SetFocus();
        }

        /// <summary>
        /// Never null: a missing validation result or providers entry gives an empty list.
        /// </summary>
        private List<SSOProvider> GetSsoProviders()
        {
            List<SSOProvider> providers = null;
            if (URLRequest.validationResult != null && URLRequest.validationResult.ssoParams != null)
                URLRequest.validationResult.ssoParams.TryGetValue("providers", out providers);
            return providers ?? new List<SSOProvider>();
        }

        /// <summary>
        /// Matches by case-sensitive substring of the provider id; providers without an id never
        /// match.
        /// </summary>
        private bool HasSso(string code)
        {
            foreach (SSOProvider p in GetSsoProviders())
            {
                if (p.id != null && p.id.IndexOf(code) > -1)
                    return true;
            }
            return false;
        }

        private void emailField_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Editing the e-mail after validation returns to the first step, so a password is
            // never sent for an e-mail other than loginStr.
            if (nextBtn.Visibility != Visibility.Visible && !emailField.Text.Trim().Equals(loginStr))
                ShowPasswordStep(false, false);
        }

        private void emailField_KeyUp(object sender, KeyEventArgs e)
        {
            // Only on the e-mail step, so Enter after validation does not validate again.
            if (e.Key == Key.Return && nextBtn.Visibility == Visibility.Visible)
                ValidateUsername();
        }

        private void pwdField_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && !loginBtn.IsDefault) // Enter on the default login button already logged in on key down
                PerformLogin(loginStr, pwdField.Password);
        }

        private void loginBtn_Click(object sender, RoutedEventArgs e)
        {
            PerformLogin(loginStr, pwdField.Password);
        }

        /// <summary>
        /// Empty login or password is refused before any request. A failed token request is
        /// recorded as a manual login failure with no SSO provider.
        /// </summary>
        public void PerformLogin(string login, string pwd)
        {
            if (string.IsNullOrEmpty(login))
            {
                new InfoMsgWindow(Res.STR_ERROR, Res.STR_ENTER_USERID_PWD, Res.STR_OK).ShowDialog();
                return;
            }
            if (string.IsNullOrEmpty(pwd))
            {
                new InfoMsgWindow(Res.STR_ERROR, Res.STR_PWD_CANT_BE_EMPTY, Res.STR_OK).ShowDialog();
                return;
            }

            Mouse.OverrideCursor = Cursors.Wait;
            URLRequest request = new URLRequest();
            request.EnableRequests();
            string err = request.GetToken(login, pwd, null);
            if (err != null)
            {
                // Reset before the dialog so the cursor does not stay on wait while the message
                // shows.
                Mouse.OverrideCursor = null;
                ControllerLogin.SendActivityManualLogin(err, null);
                new InfoMsgWindow(Res.STR_ERROR, Res.STR_FAILED_LOG_IN + " " + err, Res.STR_OK).ShowDialog();
                return;
            }
            FinishLogin(login, pwd, null);
        }

        // tokens are in CacheHolder: open the session, record the login, go to the home page
        private void FinishLogin(string login, string pwd, string ssoProvider)
        {
            RCLoginResult res = new URLRequest().TryLogin();
            Mouse.OverrideCursor = null;
            // A missing result or login counts as failure even without error text; the generic
            // message is shown then.
            if (res == null || res.login == null || !string.IsNullOrEmpty(res.error))
            {
                string err = (res != null && !string.IsNullOrEmpty(res.error)) ? res.error : Res.STR_CANT_LOGIN;
                ControllerLogin.SendActivityManualLogin(err, ssoProvider);
                new InfoMsgWindow(Res.STR_ERROR, Res.STR_FAILED_LOG_IN + " " + err, Res.STR_OK).ShowDialog();
                return;
            }

            // Credentials are saved only after a successful login; after SSO the password is
            // empty.
            ControllerLogin.SaveCredentials(login, pwd);
            ControllerLogin.SendActivityManualLogin(null, ssoProvider);
            ControllerLogin.OnLoginFinished();
            // Back to the e-mail step, which also clears the password field before leaving the
            // page.
            ShowPasswordStep(false, false);
            FenbeTorApplication._self.GotoHomePage();
        }

        private void ssoBtn_Click(object sender, RoutedEventArgs e)
        {
            SSOProvider provider = (sender as Button).Tag as SSOProvider;
            if (provider == null)
                return;

            // The buttons come only from providers in URLRequest.validationResult, which also
            // supplies the user id.
            SsoLoginWnd wnd = new SsoLoginWnd(string.IsNullOrEmpty(provider.buttonText) ? provider.name : provider.buttonText,
                                              provider.destinationUrl, URLRequest.validationResult.userId);
            wnd.ShowDialog();
            if (!wnd.IsLoggedIn())
                return;

            Mouse.OverrideCursor = Cursors.Wait;
            new URLRequest().EnableRequests();
            // No password exists after SSO; the provider name goes into the activity record.
            FinishLogin(loginStr, "", provider.name);
        }

        private void forgotPwdLink_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Uses loginStr, not the field, so it needs a validated or preset login.
            if (string.IsNullOrEmpty(loginStr))
            {
                new InfoMsgWindow(Res.STR_ERROR, Res.STR_ENTER_USERID_PWD, Res.STR_OK).ShowDialog();
                return;
            }

            InfoMsgWindow question = new InfoMsgWindow(Res.STR_FORGOT_PASSWORD, Res.STR_Q_EMAIL_TMP_PWD, Res.STR_OK, Res.STR_CANCEL);
            question.ShowDialog();
            // Cancel or Escape gives false, closing the window gives null; both stop here.
            if (question.DialogResult != true)
                return;

            Mouse.OverrideCursor = Cursors.Wait;
            string response = new URLRequest().ResetPwdGen(loginStr);
            Mouse.OverrideCursor = null;
            string err;
            if (!ReqParser.IsResponceOk(response, out err))
            {
                new InfoMsgWindow(Res.STR_ERROR, Res.STR_FAIL_OPERATION + " " + err, Res.STR_OK).ShowDialog();
                return;
            }

            // Shown centred; PutForgotPwdCtrlToTop moves it up later.
            forgotPwdCtrl.loginStr = loginStr;
            forgotPwdCtrl.VerticalAlignment = VerticalAlignment.Center;
            forgotPwdCtrl.Visibility = Visibility.Visible;
        }

        public void PutForgotPwdCtrlToTop()
        {
            forgotPwdCtrl.VerticalAlignment = VerticalAlignment.Top;
        }

        private void field_TouchUp(object sender, TouchEventArgs e)
        {
            Utility.ShowTouchKeyboard();
        }

        private void helpBtn_Click(object sender, RoutedEventArgs e)
        {
            // The help window is told whether Google or Azure sign-in is offered for this account.
            new HelpRcWnd(emailField.Text.Trim(), HasSso("google"), HasSso("azure"), "signin").ShowDialog();
        }

        private void apiBtn_Click(object sender, RoutedEventArgs e)
        {
            // Returns to the e-mail step before the API URL control is shown.
            ShowPasswordStep(false, false);
            apiUrlCtrl.SetupView();
            apiUrlCtrl.Visibility = Visibility.Visible;
        }
    }
}
