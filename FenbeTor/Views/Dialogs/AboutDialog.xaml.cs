/*
 * Fills an about window with the signed-in user's name and login, the app and OS versions, a brand
 * logo, the API server variant and the available modules. It also lets the user close it, open the
 * help window or start an update check. The constructor makes the main window its owner and
 * subscribes to the logout message, so a broadcast logout closes the window. Window_Loaded reads
 * shared state from DataMgr, URLRequest, CacheHolder and StateWatcher. Logo choice runs in order:
 * a known brand code first, then a downloaded branding image, which replaces it when present.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Presentation;
using FenbeTor.Resources;
using DalreNor;

namespace FenbeTor.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for AboutDialog.xaml
    /// </summary>
    public partial class AboutDialog : Window
    {
        public AboutDialog()
        {
            InitializeComponent();

            // Owning by the main window keeps this dialog above it.
            this.Owner = MainWindow._self;

            // A logout broadcast calls DoLogout, which closes this window through the application
            // dispatcher.
            Messenger.DoLogout += DoLogout;
        }

        /// <summary>
        /// Window on loaded event.
        /// 
        /// Write info
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            string appUserStr = "";

            RCUserResult users = DataMgr.Instance.GetUserResult();
            // The friendly-name line is added only when the user list, the login result and its
            // user id all exist and the id is found in the list; otherwise the text starts
            // directly with the cached login.
            if (users != null && URLRequest.loginResult != null && URLRequest.loginResult.GetUserId() != null)
            {
                RCUser user = users.FindById(URLRequest.loginResult.GetUserId());
                if (user != null)
                {
                    appUserStr = user.getFriendlyName() + "\n";
                }
            }

            // Example: friendly name A and cached login L give the two-line text "A\nL".
            user.Text = appUserStr + CacheHolder.Instance.GetValue("DalreNorLogin");
            appV.Text = Assembly.GetEntryAssembly().GetName().Version.ToString().Replace(".0.0", "");
            winV.Text = Utility.GetOSFriendlyName();

            // Known brand codes swap in a bundled logo and hide the background image; any other
            // code keeps the images set in XAML.
            string brand_code = StateWatcher.GetBrandData("brand_code");
            if ("ixnoren".Equals(brand_code))
            {
                BitmapImage logo = new BitmapImage();
                logo.BeginInit();
                logo.UriSource = new System.Uri("pack://application:,,,/Resources/Icons/app_icons/ixnoren_logo_512.png");
                logo.EndInit();
                logoImg.Source = logo;
                bgImg.Visibility = Visibility.Collapsed;
            }
            else if ("omx".Equals(brand_code))
            {
                BitmapImage logo = new BitmapImage();
                logo.BeginInit();
                logo.UriSource = new System.Uri("pack://application:,,,/Resources/Icons/app_icons/om_appicon_120.png");
                logo.EndInit();
                logoImg.Source = logo;
                bgImg.Visibility = Visibility.Collapsed;
            }

            // A downloaded branding image with a non-empty path replaces whatever logo was set
            // above, so it takes precedence over the brand code.
            if (URLRequest.validationResult.branding != null && !string.IsNullOrEmpty(URLRequest.validationResult.branding.GetDownloadedImgBig(false)))
            {
                logoImg.Source = new BitmapImage(new System.Uri(URLRequest.validationResult.branding.GetDownloadedImgBig(false)));
                bgImg.Visibility = Visibility.Collapsed;
            }

            string curUrl = CacheHolder.Instance.GetValue("ServerUrl");
            // Production shows no URL; dev and every other variant show the cached server URL with
            // a prefix naming the variant.
            ApiUrlVariant urlVariant = Utility.GetApiUrlVariant();
            if (urlVariant == ApiUrlVariant.Prod)
            {
                apiUrl.Text = "";
            }
            else if (urlVariant == ApiUrlVariant.Dev)
            {
                apiUrl.Text = "Dev: " + curUrl;
            }
            else
            {
                apiUrl.Text = "Custom: " + curUrl;
            }

            string modulesStr = "";
            if (URLRequest.loginResult.login != null)
            {
                // Modules are shown as a JSON string of the login's available modules; without
                // login data the field stays empty.
                modulesStr = new ReqParser().ArrayToJsonString(URLRequest.loginResult.login.availableAppModules);
            }
            modules.Text = string.IsNullOrEmpty(modulesStr) ? "" : modulesStr;
        }

        /// <summary>
        /// OK button clock handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnAdvanced_Click(object sender, RoutedEventArgs e)
        {
            // Closes the about box before showing the help window modally, so the two are not open
            // together.
            Close();
            new HelpWnd().ShowDialog();            
        }

        private void DoLogout()
        {
            try
            {
                // Invoke runs the close on the dispatcher's thread, so the handler works whichever
                // thread raises the logout; any exception from it is ignored.
                FenbeTorApplication.dispatcher.Invoke((Action) delegate()
                {
                    this.Close();
                });
            }
            catch (Exception)
            {
            }
        }

        private void btnCheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            // Config is requested from the API before PollMgr processes web component updates; a
            // false result from PollMgr switches the message to "Nothing to update".
            ConfigMgr.Instance.requestConfigFromApi();

            string msg = "Updates will be downloaded in the background";

            if (!PollMgr.Instance.ProcessWebComponentUpdate(true))
            {
                msg = "Nothing to update";
            }

            new InfoMsgWindow(FenbeTor.Resources.Resources.STR_UPDATES, msg, FenbeTor.Resources.Resources.STR_OK, null, null, true).ShowDialog();

        }
    }
}
