/*
 * Runs the account page of the options dialog. On construction it downloads the user's picture
 * through URLRequest, using the login cached in CacheHolder, and fills in the photo, profile name
 * and email fields. The upload button sends a chosen image to the server. The shown photo is
 * swapped only after the server reply parses as OK and a fresh download of the picture yields an
 * existing file. SaveSettings writes the photo path and profile name through CacheHolder, and
 * nothing is stored until it is called.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using FenbeTor.Logic.RCLibrary;
using System.IO;
using System.Windows.Input;
using System.Windows.Media.Imaging;

#pragma warning disable 219

namespace FenbeTor.Views.Dialogs.Options
{
    public partial class OptAccounts : UserControl
    {
        IniFile iniFile = new IniFile(null);
        /// <summary>
        /// Host dialog of this page; every touch handler dereferences it, so it must be assigned
        /// before any field is touched.
        /// </summary>
        public Window parentWnd;
        /// <summary>
        /// Starts as the value returned by DownloadUserPic and becomes the chosen file's path after
        /// a successful upload; SaveSettings stores it under "Photo".
        /// </summary>
        private String photoPath;


        public OptAccounts()
        {
            InitializeComponent();
            DetectSettings();
        }

        //--------------------------------------------------
        private void DetectSettings()
        {
            photoPath = new URLRequest().DownloadUserPic(CacheHolder.Instance.GetValue("DalreNorLogin"), false);
            // A null, empty or malformed path makes new Uri throw, which leaves the image empty
            // instead of failing construction.
            try
            {
                photoImg.Source = new BitmapImage(new Uri(photoPath));
            }
            catch (Exception)
            {

            }

            profileName.Text = iniFile.Read("Username", "Settings");
            rcEmail.Text = CacheHolder.Instance.GetValue("DalreNorLogin");
        }

        public void SaveSettings()
        {
            CacheHolder.Instance.SetValue("Photo", photoPath, "Settings");
            CacheHolder.Instance.SetValue("Username", profileName.Text, "Settings");

        }

        private void uploadPhotoButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();

                dlg.Filter = "Image Files|*.jpeg;*.png;*.jpg;*.gif|JPEG Files (*.jpeg)|*.jpeg|PNG Files (*.png)|*.png|JPG Files (*.jpg)|*.jpg|GIF Files (*.gif)|*.gif";
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    string responce = new URLRequest().UploadUserPic(dlg.FileName, null, null);
                    string errorMsg;
                    bool success = false;

                    // Both checks must pass: the reply must parse as OK, and re-downloading with
                    // the second argument true must return a path to an existing file; otherwise
                    // the errorMsg that IsResponceOk set is logged.
                    if (ReqParser.IsResponceOk(responce, out errorMsg)
                        && System.IO.File.Exists(new URLRequest().DownloadUserPic(CacheHolder.Instance.GetValue("DalreNorLogin"), true)))
                    {
                        photoPath = dlg.FileName;

                        photoImg.Source = new BitmapImage(new Uri(photoPath));

                        success = true;
                    }

                    if (!success)
                    {
                        LogWriter.Instance.WriteToLog("Error uploading picture: " + errorMsg);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog("Exception in OptAccounts.uploadPhotoButton_Click: " + ex.Message);
            }
        }

        private void adobeId_TouchUp(object sender, TouchEventArgs e)
        {
            // Opens the on-screen keyboard, then aligns the host dialog's top with the main
            // window's.
            Utility.ShowTouchKeyboard();
            this.parentWnd.Top = MainWindow._self.Top;
        }

        private void adobePwd_TouchUp(object sender, TouchEventArgs e)
        {
            Utility.ShowTouchKeyboard();
            this.parentWnd.Top = MainWindow._self.Top;
        }

        private void profileName_TouchUp(object sender, TouchEventArgs e)
        {
            Utility.ShowTouchKeyboard();
            this.parentWnd.Top = MainWindow._self.Top;
        }
    }
}
