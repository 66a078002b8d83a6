/*
 * Lets the user enter, save or clear the stored login and password for one book, which the
 * constructor looks up by id in the data manager's current book result. On load the dialog fills
 * its fields from the saved login data for that book and shows the book's title and dialog text,
 * and it shows the delete button only when the caller asked for it. The login button saves only
 * when both fields are non-empty and a book was found. The same button also removes that book's
 * browser tab when the tabbed browser exists but is not the frame currently shown.
 */
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Views;
using System;
using System.Windows.Input;
using System.Windows;
using Xceed.Wpf.Toolkit;
using RCLibrary = FenbeTor.Logic.RCLibrary;

namespace DalreNor
{
    public partial class CredentialsWindow : Window
    {
        /// <summary>
        /// Both strings are set from the inputs before validation on every login click, so after
        /// the window closes they hold the last entered values even when nothing was saved.
        /// </summary>
        public string  loginStr;
        public string  passwordStr;
        /// <summary>
        /// Stays null when there is no book result or the id is not found; then loading skips the
        /// prefill and login or delete only close the window.
        /// </summary>
        public RCBook  book;
        private bool   showDeleteData;

        public CredentialsWindow(string bookId, bool showDeleteData)
        {
            InitializeComponent();
            Owner = MainWindow._self;
            RCBookResult res = RCLibrary.DataMgr.Instance.GetBookResult();
            if (res != null) {
                book = res.FindById(bookId);
            }
            this.showDeleteData = showDeleteData;
        }

        private void login_Click(object sender, RoutedEventArgs e)
        {
            Utility.CloseTouchKeyboard();
            loginStr = emailBox.Text;
            passwordStr = passwordBox.Password;

            if (string.IsNullOrEmpty(loginStr) || string.IsNullOrEmpty(passwordStr)) {
                new InfoMsgWindow(FenbeTor.Resources.Resources.STR_ATTENTION, FenbeTor.Resources.Resources.STR_ENTER_USERID_PWD, FenbeTor.Resources.Resources.STR_OK).ShowDialog();
                return;
            }

            if (book != null) {
                // The save happens before the confirmation dialog, so the data is stored even if
                // the user dismisses it.
                RCLibrary.CloudsHolder.Instance.SaveInteractiveLoginData(book.id, loginStr, passwordStr);
                new InfoMsgWindow(FenbeTor.Resources.Resources.STR_SUCCESS, FenbeTor.Resources.Resources.STR_LOGIN_DATA_SAVED, FenbeTor.Resources.Resources.STR_OK).ShowDialog();

                // The tab is removed only when the tabbed browser instance exists and is not the
                // current frame; while it is shown, its tab for this book is kept.
                if (BrowserViewTabbed._self != null) {
                    if (!MainWindow._self.GetCurrentFrameTypeName().Equals("BrowserViewTabbed"))
                        BrowserViewTabbed._self.RemoveTabForBook(book.id);
                }
            }

            Close();
        }

        private void emailBox_KeyUp(object sender, KeyEventArgs e)
        {
            // Hides the validation hint of whichever input currently has focus, so typing clears
            // the hint for that field only.
            if (emailBox.IsFocused) loginValidation.Visibility = Visibility.Collapsed;
            if (passwordBox.IsKeyboardFocusWithin) passwordValidation.Visibility = Visibility.Collapsed;

            // Return submits through the same path as the login button, including the empty-field
            // check.
            if (e.Key == Key.Return) {
                login_Click(sender, e);
            }
        }

        private void emailBox_TouchUp(object sender, TouchEventArgs e)
        {
            Utility.ShowTouchKeyboard();
            // Positions the dialog 100 device-independent units below the main window's top edge.
            Top = MainWindow._self.Top + 100;
        }

        private void passwordBox_TouchUp(object sender, TouchEventArgs e)
        {
            Utility.ShowTouchKeyboard();
            Top = MainWindow._self.Top + 100;
        }

        private void CredentialsWnd_Loaded(object sender, RoutedEventArgs e)
        {
            // Without a book, the fields, title and text keep their XAML content.
            if (book == null) {
                return;
            }

            string login, pwd;
            RCLibrary.CloudsHolder.Instance.GetInteractiveLoginData(book.id, out login, out pwd);

            if (!string.IsNullOrEmpty(login)) {
                emailBox.Text = login;
            }

            if (!string.IsNullOrEmpty(pwd)) {
                passwordBox.Password = pwd;
            }

            if (!string.IsNullOrEmpty(book.title)) {
                title.Text = book.title;
            }

            // An empty dialog text blanks the label rather than leaving its XAML content.
            if (!string.IsNullOrEmpty(book.intLoginData.dialogText)) {
                text.Text = book.intLoginData.dialogText;
            }
            else text.Text = "";

            deleteData.Visibility = (showDeleteData == true) ? Visibility.Visible : Visibility.Collapsed;


        }

        private void back_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void deleteData_Click(object sender, RoutedEventArgs e)
        {
            Utility.CloseTouchKeyboard();
            // The two button texts are Yes and No; choosing No yields a false dialog result.
            Window infoWin = new InfoMsgWindow(FenbeTor.Resources.Resources.STR_WARNING, FenbeTor.Resources.Resources.STR_Q_DELETE_LOGIN_DATA, FenbeTor.Resources.Resources.STR_YES, FenbeTor.Resources.Resources.STR_NO);
            infoWin.ShowDialog();

            //dont do anything if 'No'
            if (infoWin.DialogResult == false) {
                // Only a false result returns early; otherwise login and password are overwritten
                // with empty strings.
                return;
            }

            if (book != null) {
                RCLibrary.CloudsHolder.Instance.SaveInteractiveLoginData(book.id, "", "");
            }

            Close();
        }
    }
}
