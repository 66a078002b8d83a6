/*
 * Edits proxy and connectivity settings held in CacheHolder. DetectSettings decodes the stored
 * "Proxy" string into the radio buttons, type box, address, port and credential fields, falling
 * back to the last manual proxy under "SavedProxy". ReadValues encodes the controls back into the
 * same string forms, and SaveSettings writes the result and keeps manual entries as that fallback.
 * Each click handler calls SetControlsEnabled so field availability follows the radio buttons and
 * the password checkbox. The connection test runs on a thread-pool thread and returns its result
 * through the dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Presentation;

#pragma warning disable 219

namespace FenbeTor.Views.Dialogs.Options
{
    /// <summary>
    /// Logika interakcji dla klasy OptProxies.xaml
    /// </summary>
    public partial class OptProxies : UserControl
    {
        IniFile iniFile = new IniFile(null);
        /// <summary>
        /// Host dialog; the touch handlers dereference it, so it must be set before any field is
        /// touched.
        /// </summary>
        public Window parentWnd;
        private System.Threading.Timer m_toolTipClosingTimer;

        public OptProxies()
        {
            InitializeComponent();

            // DetectSettings must run before SetControlsEnabled, which reads the radio and
            // checkbox states it sets.
            DetectSettings();
            SetControlsEnabled();
            // Created with infinite due time and period, so it stays idle until
            // DisplayTooltipSetNewPwd arms it.
            m_toolTipClosingTimer = new System.Threading.Timer(this.ToolTipClosingCallBack,
                                                                 null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            SetSaveTestMode(false);
        }

        public void DisplayTooltipSetNewPwd()
        {
            m_toolTip.Placement = System.Windows.Controls.Primitives.PlacementMode.Center;
            m_toolTip.PlacementTarget = this;
            m_toolTip.IsOpen = true;

            // One-shot: fires once after 3500 ms; calling again before then restarts the
            // countdown.
            this.m_toolTipClosingTimer.Change(3500, System.Threading.Timeout.Infinite);
        }
        
        private void ToolTipClosingCallBack(object p_useless)
        {
            // The timer callback runs on a thread-pool thread, so closing the tooltip is
            // marshalled to this control's dispatcher.
            this.Dispatcher.Invoke(new Action(() =>
            {
                this.m_toolTip.IsOpen = false;
            }));
        }


        //--------------------------------------------------
        private void DetectSettings()
        {
            String selectedProxy = "";
            String SavedProxy = "";

            selectedProxy = CacheHolder.Instance.GetValue("Proxy");
            SavedProxy = CacheHolder.Instance.GetValue("SavedProxy");

            // All four are shown first so that only the "auto:" case below hides them.
            ProxyAddress.Visibility = Visibility.Visible;
            server.Visibility = Visibility.Visible;
            proxyPort.Visibility = Visibility.Visible;
            port.Visibility = Visibility.Visible;

            // Stored forms are "none", "auto", "host:port", "tmg:host:port" and "auto:"; the first
            // two pick their radio button and are cleared so the manual branch below is skipped.
            if (selectedProxy.CompareTo("none") == 0)
            {
                rb_noProxy.IsChecked = true;
                selectedProxy = "";
            }
            if (selectedProxy.CompareTo("auto") == 0)
            {
                rb_autoProxy.IsChecked = true;
                selectedProxy = "";
            }

            // The "tmg:" prefix marks Pass-through Authentication and is stripped so the rest
            // parses as host:port.
            if (selectedProxy.IndexOf("tmg:") == 0)
            {
                cb_proxyType.SelectedIndex = 2;
                cb_proxyType.Text = "Pass-through Authentication";
                selectedProxy = selectedProxy.Substring(4);
            }

            // Trace for "auto:": it is not "auto", has no tmg prefix, so it selects type index 1
            // and hides the fields; it is still non-empty, so manual is checked and the split
            // below yields address "auto" and an empty port.
            if (selectedProxy.Equals("auto:"))
            {
                cb_proxyType.SelectedIndex = 1;
                cb_proxyType.Text = "HTTP (auto)";
                ProxyAddress.Visibility = Visibility.Hidden;
                server.Visibility = Visibility.Hidden;
                proxyPort.Visibility = Visibility.Hidden;
                port.Visibility = Visibility.Hidden;
            }

            if (!String.IsNullOrEmpty(selectedProxy))
            {
                rb_manualProxy.IsChecked = true;

                ProxyAddress.Text = selectedProxy.Split(':')[0];
                proxyPort.Text = selectedProxy.Split(':')[1];
                ProxyUserName.Text = CacheHolder.Instance.GetValue("ProxyUsername");
                ProxyPassword.Password = CacheHolder.Instance.GetValue("ProxyPassword");

                if (!String.IsNullOrEmpty(ProxyUserName.Text))
                {
                    cb_reqPwd.IsEnabled = true;
                    cb_reqPwd.IsChecked = true;
                }
            }
            else if (!String.IsNullOrEmpty(SavedProxy))
            {
                // Same prefix handling for the fallback; these fields are filled without checking
                // the manual radio, so the saved proxy reappears if the user switches to manual.
                if (SavedProxy.IndexOf("tmg:") == 0)
                {
                    cb_proxyType.SelectedIndex = 2;
                    cb_proxyType.Text = "Pass-through Authentication";
                    SavedProxy = SavedProxy.Substring(4);
                }

                ProxyAddress.Text = SavedProxy.Split(':')[0];
                proxyPort.Text = SavedProxy.Split(':')[1];
                ProxyUserName.Text = CacheHolder.Instance.GetValue("SavedProxyUsername");
                ProxyPassword.Password = CacheHolder.Instance.GetValue("SavedProxyPassword");

                if (!String.IsNullOrEmpty(ProxyUserName.Text))
                {
                    cb_reqPwd.IsEnabled = true;
                    cb_reqPwd.IsChecked = true;
                }
            }

            // Shown only when active proxy credentials exist; a username kept only under the saved
            // keys does not show it.
            btnDeleteCredentials.Visibility = String.IsNullOrEmpty(CacheHolder.Instance.GetValue("ProxyUsername")) ? Visibility.Collapsed : Visibility.Visible;

            //SaveTraffic
            saveTraffic.IsChecked = CacheHolder.Instance.SaveTraffic();

            //BypassWindowsConnectivity
            if (bool.Parse(CacheHolder.Instance.GetValue("BypassWindowsConnectivity")))
            {
                // The stored value goes through bool.Parse, so it must read "true" or "false" in
                // any letter case; "true" ticks the box.
                cb_bypassWinConn.IsChecked = true;
            }
        }

        //--------------------------------------------------
        public void SaveSettings()
        {
            //Proxy values
            string proxyAddress = "none";
            // ReadValues overwrites all three defaults before they are used.
            string proxyUserName = "";
            string proxyPwd = "";

            ReadValues(out proxyAddress, out proxyUserName, out proxyPwd);

            // Credentials are written even when empty, so choosing no proxy or unticking the
            // password box clears the active ones.
            CacheHolder.Instance.SetValue("Proxy", proxyAddress, "Settings");
            CacheHolder.Instance.SetValue("ProxyUsername", proxyUserName, "Settings");
            CacheHolder.Instance.SetValue("ProxyPassword", proxyPwd, "Settings");

            // A null IsChecked counts as unchecked.
            bool bSaveTraffic = saveTraffic.IsChecked.HasValue ? saveTraffic.IsChecked.Value : false;
            CacheHolder.Instance.SetValue("SaveTraffic", bSaveTraffic ? "true" : "false", "Settings");

            // Only manual forms (host:port, tmg:host:port, auto:) become the fallback; "none" and
            // "auto" leave the previous fallback and its credentials unchanged.
            if (!String.IsNullOrEmpty(proxyAddress) && !proxyAddress.Equals("none") && !proxyAddress.Equals("auto"))
            {
                CacheHolder.Instance.SetValue("SavedProxy", proxyAddress, "Settings");
                CacheHolder.Instance.SetValue("SavedProxyUsername", proxyUserName, "Settings");
                CacheHolder.Instance.SetValue("SavedProxyPassword", proxyPwd, "Settings");
            }
        }

        //--------------------------------------------------
        private void ReadValues(out string proxyAddress, out string proxyUserName, out string proxyPwd)
        {
            // Order matters: the manual branch builds host:port, prefixes "tmg:" or replaces
            // everything with "auto:", and a checked automatic radio then sets "auto". With
            // neither radio checked the result stays "none" with empty credentials. Example:
            // address proxy, port 3128, pass-through gives "tmg:proxy:3128".
            proxyAddress = "none";
            proxyUserName = "";
            proxyPwd = "";
            if (rb_manualProxy.IsChecked.Value)
            {
                proxyAddress = ProxyAddress.Text + ":" + proxyPort.Text;
                if (cb_proxyType.Text.CompareTo("Pass-through Authentication") == 0)
                {
                    proxyAddress = "tmg:" + proxyAddress;
                }
                if (cb_proxyType.Text.CompareTo("HTTP (auto)") == 0)
                {
                    proxyAddress = "auto:";
                }
                // Credentials are read only when the box is ticked; otherwise they stay empty and
                // SaveSettings clears the stored ones.
                if (cb_reqPwd.IsChecked.Value)
                {
                    proxyUserName = ProxyUserName.Text;
                    proxyPwd = ProxyPassword.Password;
                }
            }
            if (rb_autoProxy.IsChecked.Value)
            {
                proxyAddress = "auto";
            }
        }

        //--------------------------------------------------
        private void SetControlsEnabled()
        {
            // Visibility is reset first, so leaving HTTP (auto) or manual mode shows the address
            // and port again.
            ProxyAddress.Visibility = Visibility.Visible;
            server.Visibility = Visibility.Visible;
            proxyPort.Visibility = Visibility.Visible;
            port.Visibility = Visibility.Visible;

            if (rb_manualProxy.IsChecked.Value && cb_proxyType.Text.Equals("HTTP (auto)"))
            {
                ProxyAddress.Visibility = Visibility.Hidden;
                server.Visibility = Visibility.Hidden;
                proxyPort.Visibility = Visibility.Hidden;
                port.Visibility = Visibility.Hidden;
            }

            if (rb_manualProxy.IsChecked.Value)
            {
                cb_proxyType.IsEnabled = ProxyAddress.IsEnabled = proxyPort.IsEnabled = cb_reqPwd.IsEnabled = true;
            }
            else
            {
                cb_proxyType.IsEnabled = ProxyAddress.IsEnabled = proxyPort.IsEnabled = cb_reqPwd.IsEnabled = false;
            }

            // cb_reqPwd.IsEnabled was just set from the manual radio, so this check must follow
            // that assignment; credentials are editable only in manual mode with the box ticked.
            if (cb_reqPwd.IsChecked.Value && cb_reqPwd.IsEnabled)
            {
                ProxyUserName.IsEnabled = ProxyPassword.IsEnabled = true;
            }
            else
            {
                ProxyUserName.IsEnabled = ProxyPassword.IsEnabled = false;
            }

        }

        //--------------------------------------------------
        private void rb_manualProxy_Click(object sender, EventArgs e)
        {
            SetSaveTestMode(true);
            SetControlsEnabled();
        }

        //--------------------------------------------------
        private void cb_reqPwd_Click(object sender, EventArgs e)
        {
            SetSaveTestMode(true);
            SetControlsEnabled();
        }

        //--------------------------------------------------
        private void rb_noProxy_Click(object sender, RoutedEventArgs e)
        {
            SetSaveTestMode(true);
            SetControlsEnabled();
        }

        //--------------------------------------------------
        private void rb_autoProxy_Click(object sender, RoutedEventArgs e)
        {
            SetSaveTestMode(true);
            SetControlsEnabled();
        }

        //--------------------------------------------------
        private void ProxyAddress_TouchUp(object sender, TouchEventArgs e)
        {
            // Opens the on-screen keyboard, then aligns the host dialog's top with the main
            // window's; the other three touch handlers do the same.
            Utility.ShowTouchKeyboard();
            this.parentWnd.Top = MainWindow._self.Top;
        }

        //--------------------------------------------------
        private void proxyPort_TouchUp(object sender, TouchEventArgs e)
        {
            Utility.ShowTouchKeyboard();
            this.parentWnd.Top = MainWindow._self.Top;
        }

        //--------------------------------------------------
        private void ProxyUserName_TouchUp(object sender, TouchEventArgs e)
        {
            Utility.ShowTouchKeyboard();
            this.parentWnd.Top = MainWindow._self.Top;
        }

        //--------------------------------------------------
        private void ProxyPassword_TouchUp(object sender, TouchEventArgs e)
        {
            Utility.ShowTouchKeyboard();
            this.parentWnd.Top = MainWindow._self.Top;
        }

        //--------------------------------------------------
        private void testConnection_Click(object sender, RoutedEventArgs e)
        {
            this.loadingIndicator.Visibility = Visibility.Visible;
            // The server check runs on a thread-pool thread, off the UI thread; hiding the
            // indicator and showing the result go back through the application dispatcher, as WPF
            // controls must be used from their own thread.
            ThreadPool.QueueUserWorkItem(a =>
            {
                string result = "";

                bool success = new URLRequest().IsServerStatusOk();

                if (success)
                {
                    result += FenbeTor.Resources.Resources.STR_SUCCESS_CALL;                    
                }
                else
                {
                    result += FenbeTor.Resources.Resources.STR_FAILED_CONTACT;
                }

                FenbeTorApplication.dispatcher.Invoke(new Action(() =>
                {
                    this.loadingIndicator.Visibility = Visibility.Hidden;

                    new DalreNor.InfoMsgWindow(success ? FenbeTor.Resources.Resources.STR_SUCCESS : FenbeTor.Resources.Resources.STR_ERROR, result, FenbeTor.Resources.Resources.STR_OK).ShowDialog();
                }));
            }, null);
        }



        //--------------------------------------------------
        private void testConnection_Click_OLD(object sender, RoutedEventArgs e)
        {
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {

        }

        //--------------------------------------------------
        private void ProxyAddress_TextChanged(object sender, TextChangedEventArgs e)
        {
            SetSaveTestMode(true);
        }

        //--------------------------------------------------
        private void ProxyPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            SetSaveTestMode(true);
        }

        //--------------------------------------------------
        private void SetSaveTestMode(bool bSave)
        {
            // testConnection can still be null if a change event fires before the named elements
            // are connected, so the caption is set only when it exists.
            if (this.testConnection != null)
                this.testConnection.Content = FenbeTor.Resources.Resources.STR_TEST_CONNECTION;
        }

        //--------------------------------------------------
        private void cb_proxyType_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Guards against SelectionChanged firing while named elements are not yet assigned; in
            // that case only the caption update below runs.
            if (this.ProxyAddress != null)
            {
                ComboBox proxyTypeBox = sender as ComboBox;

                ProxyAddress.Visibility = Visibility.Visible;
                server.Visibility = Visibility.Visible;
                proxyPort.Visibility = Visibility.Visible;
                port.Visibility = Visibility.Visible;

                // Index 1 is HTTP (auto), as set in DetectSettings; in manual mode it puts "auto"
                // in the address, clears the port and hides both, though ReadValues then encodes
                // the whole value as "auto:".
                if (rb_manualProxy.IsChecked.Value && proxyTypeBox.SelectedIndex == 1)
                {
                    ProxyAddress.Text = "auto";
                    proxyPort.Text = "";
                    ProxyAddress.Visibility = Visibility.Hidden;
                    server.Visibility = Visibility.Hidden;
                    proxyPort.Visibility = Visibility.Hidden;
                    port.Visibility = Visibility.Hidden;
                }
            }

            SetSaveTestMode(true);
        }

        private void cb_bypassWinConn_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the proxy fields, this is stored at once on click rather than by
            // SaveSettings, and the change is logged as On or Off.
            CacheHolder.Instance.SetValue("BypassWindowsConnectivity",
                                            (cb_bypassWinConn.IsChecked == true) ? "true" : "false",
                                            "Settings");

            ActivityLogMgr.Instance.AddActivity("BypassWindowsConnectivity",
                                                (cb_bypassWinConn.IsChecked == true) ? "On" : "Off",
                                                "Success");
        }

        private void btnDeleteCredentials_Click(object sender, RoutedEventArgs e)
        {
            // Clears both the active and the saved credentials, then reloads the page from the
            // cache so the fields and delete button match.
            CacheHolder.Instance.SetValue("ProxyUsername", "", "Settings");
            CacheHolder.Instance.SetValue("ProxyPassword", "", "Settings");
            CacheHolder.Instance.SetValue("SavedProxyUsername", "", "Settings");
            CacheHolder.Instance.SetValue("SavedProxyPassword", "", "Settings");

            this.DetectSettings();
        }

        private void btnSetCredentials_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the credentials window closes, so DetectSettings then
            // reloads whatever it stored.
            new DalreNor.CredentialsWindowProxy().ShowDialog();

            this.DetectSettings();
        }        
    }
}
