/*
 * Changes the account password. changeButton_Click rejects an empty first box or boxes that
 * differ, sends the new password through URLRequest.ChangePwd, and reports each outcome in a modal
 * message window. Touch handlers open the on-screen keyboard and align the host dialog with the
 * main window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using FenbeTor.Logic.RCLibrary;
using System.Windows.Input;
namespace FenbeTor.Views.Dialogs.Options
{
    public partial class OptChangePwd : UserControl
    {
        /// <summary>
        /// Must be assigned before a touch handler runs, as both dereference it.
        /// </summary>
        public Window parentWnd;

        public OptChangePwd()
        {
            InitializeComponent();
        }

        private void pwd1_TouchUp(object sender, TouchEventArgs e)
        {
            Utility.ShowTouchKeyboard();
            this.parentWnd.Top = MainWindow._self.Top;
        }

        private void pwd2_TouchUp(object sender, TouchEventArgs e)
        {
            Utility.ShowTouchKeyboard();
            this.parentWnd.Top = MainWindow._self.Top;
        }

        private void changeButton_Click(object sender, RoutedEventArgs e)
        {
            string err; 
            string newPwd = pwd1.Password;

            if (newPwd.Length == 0)
            {
                new DalreNor.InfoMsgWindow(FenbeTor.Resources.Resources.STR_ATTENTION, FenbeTor.Resources.Resources.STR_PWD_CANT_BE_EMPTY, FenbeTor.Resources.Resources.STR_OK).ShowDialog();
                return;
            }

            // Any nonzero result, for example "abc" against "abd", stops here before the server is
            // contacted.
            if (newPwd.CompareTo(pwd2.Password) != 0)
            {
                new DalreNor.InfoMsgWindow(FenbeTor.Resources.Resources.STR_ATTENTION, FenbeTor.Resources.Resources.STR_PWD_DOESNT_MATCH, FenbeTor.Resources.Resources.STR_OK).ShowDialog();
                return;
            }

            // The request is sent only after both local checks pass; a reply ReqParser rejects
            // shows a generic failure and leaves the cached password untouched.
            string responce = new URLRequest().ChangePwd(newPwd);

            if (!ReqParser.IsResponceOk(responce, out err))
            {
                new DalreNor.InfoMsgWindow(FenbeTor.Resources.Resources.STR_ERROR, FenbeTor.Resources.Resources.STR_COULDNT_CHANGE_PWD, FenbeTor.Resources.Resources.STR_OK).ShowDialog();
                return;
            }

            // Only when userForResellerAdmin is empty are the cached password and
            // URLRequest.dalreNorPassword set to newPwd, so later requests use it; otherwise both
            // keep their old values and only the success message appears.
            if (String.IsNullOrEmpty(URLRequest.userForResellerAdmin))//not admin
            {
                CacheHolder.Instance.SetValue("DalreNorPassword", newPwd, "Settings");
                URLRequest.dalreNorPassword = newPwd;
            }
            new DalreNor.InfoMsgWindow(FenbeTor.Resources.Resources.STR_SUCCESS, FenbeTor.Resources.Resources.STR_PWD_WAS_CHANGED, FenbeTor.Resources.Resources.STR_OK).ShowDialog();
        }
    }
}
