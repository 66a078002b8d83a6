/*
 * A password field with a show/hide toggle. One grid holds a PasswordBox and another holds a plain
 * TextBox, and modePasswordHidden decides which grid is shown and which box Password reads. Each
 * toggle copies the text into the box about to be shown and calls SetControls to swap the grids
 * and place the caret at the end. A PwdHint object is the DataContext that supplies the hint text.
 */
using FenbeTor.Logic.RCLibrary;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DalreNor
{
    /// <summary>
    /// Interaction logic for RCPasswordBoxEye2.xaml
    /// </summary>
    public partial class RCPasswordBoxEye2 : UserControl
    {
        bool modePasswordHidden = true;

        public RCPasswordBoxEye2()
        {
            InitializeComponent();
            DataContext = new PwdHint();
        }

        /// <summary>
        /// The getter reads whichever box is active. The setter writes both boxes so the value is
        /// correct in either mode.
        /// </summary>
        public string Password
        {
            get
            {
                if (!modePasswordHidden)
                    return VisiblePasswordBox.Text;
                else
                    return passwordBox.Password;
            }
            set
            {
                passwordBox.Password = value;
                VisiblePasswordBox.Text = value;
            }
        }

        public void SetFocus()
        {
            // Always focuses the hidden-mode PasswordBox, even while the text is revealed.
            Keyboard.Focus(passwordBox);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            SetControls();
        }

        private void btnRevealPassword_Click(object sender, RoutedEventArgs e)
        {
            modePasswordHidden = false;
            // The text is copied before SetControls runs, so the caret is placed at the end of the
            // current text.
            VisiblePasswordBox.Text = passwordBox.Password;
            SetControls();
        }

        private void btnHidePassword_Click(object sender, RoutedEventArgs e)
        {
            modePasswordHidden = true;
            passwordBox.Password = VisiblePasswordBox.Text;
            SetControls();
        }

        private void SetControls()
        {
            hiddenPasswordGrid.Visibility = modePasswordHidden ? Visibility.Visible : Visibility.Collapsed;
            visiblePasswordGrid.Visibility = modePasswordHidden ? Visibility.Collapsed : Visibility.Visible;

            if (modePasswordHidden)
            {
                // A start at the text length with a length of 0 puts the caret after the last
                // character without selecting anything.
                SetSelection(passwordBox, passwordBox.Password.Length, 0);
            }
            else
            {
                VisiblePasswordBox.CaretIndex = VisiblePasswordBox.Text.Length;
            }
        }

        void SetSelection(PasswordBox passwordBox, int start, int length)
        {
            // PasswordBox has no public caret API, so its non-public Select method is called
            // through reflection. If that method is not found, Invoke throws.
            passwordBox.GetType().GetMethod("Select",
                BindingFlags.Instance | BindingFlags.NonPublic).Invoke(passwordBox, new object[] { start, length });
        }

        #region Populate Password Hint

        private string pwdHint
        {
            get
            {
                return "fff";
            }
        }


        /// <summary>
        /// A binding source set as the DataContext; pwdHint returns the fixed text "Password".
        /// </summary>
        public class PwdHint : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            private void OnPropertyChanged(string propertyName)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }

            public string pwdHint
            {
                get
                {
                    return "Password";
                }
            }
        }
        #endregion
    }
}
