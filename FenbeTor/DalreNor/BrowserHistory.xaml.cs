/*
 * Shows the list in urls, which must be set before the window loads, newest first and without
 * repeats. A double click sends the chosen URL to the shared browser view and closes the window.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace DalreNor
{
    /// <summary>
    /// The URLs visited in BrowserViewCef, newest first; a double click opens one again.
    /// </summary>
    public partial class BrowserHistory : Window
    {
        public List<string> urls;

        public BrowserHistory()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // With urls [a, b, a, c], reversing gives [c, a, b, a], and Distinct keeps first
            // occurrences, giving [c, a, b].
            if (urls != null)
                urlList.ItemsSource = urls.AsEnumerable().Reverse().Distinct().ToList();
        }

        private void urlList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            string url = urlList.SelectedItem as string;
            if (string.IsNullOrEmpty(url))
                return;
            // Without a browser view the click navigates nowhere, but the window still closes.
            if (BrowserViewCef._self != null)
                BrowserViewCef._self.NavigateToUrl(url);
            Close();
        }
    }
}
