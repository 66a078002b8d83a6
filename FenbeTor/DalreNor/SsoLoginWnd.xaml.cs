/*
 * Single sign-on window hosting an embedded Chromium browser. The login flow ends at a URL on an
 * app scheme, which reaches this window as a load error, and that error is where the result is
 * read. A failure marker shows an error; otherwise the access and refresh tokens from the TOKEN
 * JSON go into the "Settings" cache, isLoggedIn is set and the window closes. Callers read
 * IsLoggedIn afterwards to tell success from a cancel or a failure.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualBasic;
using CefSharp;
using CefSharp.WinForms;
using System.IO;
using System.Web;
using FenbeTor.Logic.RCLibrary;
using System.Collections.Specialized;
using System.Security.Cryptography;
using FenbeTor.Presentation;
using FenbeTor.Views;
using System.Windows.Markup;
using System.Windows.Forms.Integration;


namespace DalreNor
{
    /// <summary>
    /// Interaction logic for SsoLoginWnd.xaml
    /// </summary>
    public partial class SsoLoginWnd : Window, IComponentConnector
    {
        ChromiumWebBrowser browser;
        string url;
        string userId;
        /// <summary>
        /// Set only on the UI thread, after the tokens have been stored.
        /// </summary>
        bool isLoggedIn = false;

        public SsoLoginWnd(string title, string url, string validatedUserId)
        {
            InitializeComponent();
            Owner = MainWindow._self;
            this.url = url;
            Title = title;
            this.userId = validatedUserId;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            browserGrid.Children.Clear();

            // With no user id the browser gets a fresh default context; with one, it gets a cache
            // directory per user, so each user's web data is kept apart.
            RequestContext postContext = new RequestContext();
            if (!string.IsNullOrEmpty(userId))
            {
                string webCacheDir = Utility.GetAppDataDalreNorDir() + @"\WebCacheBVC\" + userId + @"\Cache";
                try
                {
                    // A failure to create the directory is ignored, and the browser is still given
                    // that path.
                    if (!Directory.Exists(webCacheDir))
                    {
                        Directory.CreateDirectory(webCacheDir);
                    }
                }
                catch (Exception) { }

                postContext = new RequestContext(new RequestContextSettings()
                {
                    CachePath = webCacheDir
                });
            }

            // The WinForms ChromiumWebBrowser needs a WindowsFormsHost to sit in the WPF grid.
            browser = new ChromiumWebBrowser(url, postContext);
            browser.Dock = System.Windows.Forms.DockStyle.Fill;
            browser.Visible = true;
            browser.LoadError += new EventHandler<LoadErrorEventArgs>(browser_LoadError);
            WindowsFormsHost host = new System.Windows.Forms.Integration.WindowsFormsHost();
            host.Child = browser;
            browserGrid.Children.Add(host);
        }

        void browser_LoadError(object sender, LoadErrorEventArgs e)
        {
            try
            {
                // The scheme defaults to dalrenor; only for the two listed brand codes, and only
                // when the failed URL contains "omxebooks", is that other scheme expected.
                string scheme = "dalrenor";
                string brand_code = StateWatcher.GetBrandData("brand_code");
                if ("evsatix".Equals(brand_code) || "ixnoren".Equals(brand_code))
                {
                    if (e.FailedUrl.IndexOf("omxebooks") > -1)
                        scheme = "omxebooks";
                }
                if (e.FailedUrl.IndexOf(scheme + "://rc") == 0)
                {
                    ((ChromiumWebBrowser)sender).Stop();                    
                    NameValueCollection coll = HttpUtility.ParseQueryString(e.FailedUrl);

                    if (e.FailedUrl.IndexOf("token?TOKEN=fail") > 0)
                    {
                        // LoadError is raised on a CEF thread, so dialogs and Close go through the
                        // application dispatcher.
                        FenbeTorApplication.dispatcher.Invoke(new Action(() =>
                        {
                            InfoMsgWindow iw = new InfoMsgWindow(FenbeTor.Resources.Resources.STR_ERROR, FenbeTor.Resources.Resources.STR_TOKEN_FAILED, FenbeTor.Resources.Resources.STR_OK, null, null, true);
                            iw.ShowDialog();
                            Close();
                        }));
                        return;
                    }

                    foreach (string key in coll.GetValues(scheme + "://rc/token?TOKEN"))
                    {
                        string value = key.ToString();
                        // A trailing '#' would break the JSON parse, so it is trimmed first.
                        value = value.TrimEnd(new char[] { '#' });
                        ReqParser parser = new ReqParser();
                        Dictionary<object, object> dict = parser.JsonStringToDictionary(value);
                        CacheHolder.Instance.SetValue("AccessToken", Utility.GetValueDict(dict, "access_token") as string, "Settings");
                        CacheHolder.Instance.SetValue("RefreshToken", Utility.GetValueDict(dict, "refresh_token") as string, "Settings");

                        FenbeTorApplication.dispatcher.Invoke(new Action(() =>
                        {
                            isLoggedIn = true;
                            Close();
                        }));
                    }
                }
                else
                {
                    // Load errors on any other URL are only logged, and the window stays open.
                    LogWriter.Instance.WriteToLog("SsoLoginWnd.browser_LoadError: " + e.ErrorCode + "; " + e.ErrorText + "; " + e.FailedUrl);
                }
            }
            catch (Exception)
            {
                // Any exception while handling the redirect, including GetValues returning null
                // when there is no TOKEN value, closes the window with isLoggedIn still false.
                FenbeTorApplication.dispatcher.Invoke(new Action(() =>
                {
                    Close();
                }));
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Stops any page load still running when the window closes.
            browser.Stop();
        }

        public bool IsLoggedIn()
        {
            return isLoggedIn;
        }

    }
}
