/*
 * Lets the user choose which server URL the app stores under "ServerUrl": the production or
 * development default, or a typed custom address. The choice controls and Save button stay hidden
 * until a specific phrase is typed in the password field and Enter is pressed. Loading the control
 * calls SetupView, which reads the current variant. Save writes the result to the "Settings" cache
 * and hides the control.
 */
using FenbeTor.Logic.RCLibrary;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Xceed.Wpf.Toolkit;
using Key = System.Windows.Input.Key;

namespace DalreNor
{
    public partial class ApiUrlControl : UserControl
    {
        public ApiUrlControl() 
        {
            InitializeComponent();
        }

        /// <summary>
        /// Resets to the locked state by hiding the choices, clearing the phrase and unchecking all
        /// three buttons, then checks the one matching the stored variant.
        /// </summary>
        public void SetupView()
        {
            rb_prod.Visibility = rb_dev.Visibility = customGrid.Visibility = SaveBtn.Visibility = Visibility.Hidden;
            pwdField.Password = "";
            rb_prod.IsChecked = rb_dev.IsChecked = rb_custom.IsChecked = false;
            ApiUrlVariant variant = Utility.GetApiUrlVariant();
            if(variant == ApiUrlVariant.PROD)
                rb_prod.IsChecked = true;
            else if (variant == ApiUrlVariant.DEV)
                rb_dev.IsChecked = true;
            else
            {
                // Any variant other than PROD or DEV is shown as custom, with the stored URL
                // prefilled.
                rb_custom.IsChecked = true;
                customUrl.Text = CacheHolder.Instance.GetValue("ServerUrl");
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            SetupView();
        }

        private void pwdField_TouchUp(object sender, System.Windows.Input.TouchEventArgs e)
        {
            Utility.ShowTouchKeyboard();
        }

        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            // The stored URL is blanked before the defaults are requested, so both getServerUrl
            // calls run with an empty setting.
            CacheHolder.Instance.SetValue("ServerUrl", "", "Settings");
            string newUrl = StateWatcher.getServerUrl(true, false);
            if (rb_dev.IsChecked == true)
            {
                newUrl = StateWatcher.getServerUrl(true, true);
            }
            if(rb_custom.IsChecked == true)
            {
                newUrl = customUrl.Text;
            }
            if (!string.IsNullOrEmpty(newUrl) && !newUrl[newUrl.Length - 1].Equals('/'))
            {
                newUrl += "/";
            }
            CacheHolder.Instance.SetValue("ServerUrl", newUrl, "Settings");
            this.Visibility = Visibility.Hidden;
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // Hides the control without writing anything to the cache.
            this.Visibility = Visibility.Hidden;
        }

        private void pwdField_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Only the exact phrase reveals the choices, and any other input leaves the view
                // unchanged.
                switch (pwdField.Password)
                {
                    case "switchapi":
                        rb_prod.Visibility = rb_dev.Visibility = customGrid.Visibility = SaveBtn.Visibility = Visibility.Visible;
                        break;
                }
            }
        }
    }
}
