/*
 * Pop-up list of extensible actions for the cloud whose id is in Tag. Each time it becomes
 * visible, it reloads the "Cloud" actions for that id. Picking an entry hides the list, and a
 * "Web" action opens its URL in the in-app browser.
 */
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Presentation;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

namespace DalreNor
{
    /// <summary>
    /// Interaction logic for CloudActionsControl.xaml
    /// </summary>
    public partial class CloudActionsControl : UserControl, IComponentConnector
    {
        public CloudActionsControl()
        {
            InitializeComponent();
        }

        private void cloudsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ExtensibleActionItem item = actionsList.SelectedItem as ExtensibleActionItem;
            // Resetting the selection lets the same entry be picked again; it raises this handler
            // once more with no selected item, which the null check ignores.
            actionsList.SelectedIndex = -1;
            this.Visibility = System.Windows.Visibility.Hidden;
            if (item != null && item.type != null && item.type.Equals("Web"))
            {
                // For example ".../a?c=%CID%&t=%AT%" with Tag "42" becomes ".../a?c=42&t="
                // followed by the cached access token.
                string url = item.url.Replace("%CID%", this.Tag as string).Replace("%AT%", CacheHolder.Instance.GetValue("AccessToken"));
                FenbeTorApplication._self.GotoWebBrowserView(new Dictionary<string, string>() { { "url", url }, { "displayTitle", item.name } });
            }
        }

        private void cloudsList_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scrollViewer = Utility.GetDescendantByType(actionsList, typeof(ScrollViewer)) as ScrollViewer;
            if (scrollViewer == null)
                return;
            // Scrolls one line per wheel event whatever the size of Delta.
            if (e.Delta > 0)
            {
                scrollViewer.LineUp();
            }
            else
            {
                scrollViewer.LineDown();
            }
            e.Handled = true;
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Hiding also raises this event, so only a show triggers a reload.
            if (!this.IsVisible)
                return;
            ExtensibleActionItems._self.ReloadItems(this.Tag as string, "Cloud");
            actionsList.ItemsSource = ExtensibleActionItems._self;
        }

    }
}
