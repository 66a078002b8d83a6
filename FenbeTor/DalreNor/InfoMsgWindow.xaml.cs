using System.Windows;
using FenbeTor.Views;

namespace DalreNor
{
    /// <summary>
    /// Message box of the application: title, text and one to three buttons.
    /// Button 1 gives DialogResult true, button 2 false, button 3 sets thirdSelected.
    /// </summary>
    public partial class InfoMsgWindow : Window
    {
        public bool thirdSelected = false;

        public InfoMsgWindow(string title, string message, string button1, string button2 = null, string button3 = null, bool topmost = false)
        {
            InitializeComponent();
            // WPF refuses an owner window that has not been shown, so the main window owns the box
            // only once it is loaded; otherwise the box is centred on screen.
            if (MainWindow._self != null && MainWindow._self.IsLoaded)
            {
                Owner = MainWindow._self;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            Topmost = topmost;

            Title = title;
            titleText.Text = title;
            messageText.Text = message;

            this.button1.Content = button1;
            this.button2.Content = button2;
            this.button3.Content = button3;
            this.button2.Visibility = string.IsNullOrEmpty(button2) ? Visibility.Collapsed : Visibility.Visible;
            this.button3.Visibility = string.IsNullOrEmpty(button3) ? Visibility.Collapsed : Visibility.Visible;
            // Escape answers as button 2 (false) only when that button is shown.
            this.button2.IsCancel = !string.IsNullOrEmpty(button2);
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void button3_Click(object sender, RoutedEventArgs e)
        {
            // Button 3 also returns false, so callers must read thirdSelected to tell it from
            // button 2.
            thirdSelected = true;
            DialogResult = false;
        }
    }
}
