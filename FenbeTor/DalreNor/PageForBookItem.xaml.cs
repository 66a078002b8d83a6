/*
 * A list item for a book page: it opens the cover image's address in the app's web-browser view
 * and opens a share context menu taken from the control's resources.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using FenbeTor.Logic.RCLibrary;

namespace DalreNor {
    public partial class PageForBookItem : UserControl {
        public PageForBookItem() {
            InitializeComponent();
        }

        private void btnOpenInWriter_Click(object sender, RoutedEventArgs e)
        {
            Dictionary<string, string> p = new Dictionary<string, string>();
            // The cover image source, as text, is passed under the key "url"; coverImg.Source must
            // be set, or ToString throws.
            p.Add("url", coverImg.Source.ToString());
            FenbeTor.Presentation.FenbeTorApplication._self.GotoWebBrowserView(p);
        }

        // ---------------------------------------------------------------------
        // btnShare_Click
        // ---------------------------------------------------------------------
        private void btnShare_Click(object sender, RoutedEventArgs e) {
            // Looked up through this control's resources; the "as" cast gives null if the resource
            // is not a ContextMenu. Placement on the clicked button anchors the menu to it.
            ContextMenu menu = this.FindResource("menuShare") as ContextMenu;
            menu.PlacementTarget = (sender as Button);
            menu.IsOpen = true;
        }

        // ---------------------------------------------------------------------
        // menuShareTeacher_Click
        // ---------------------------------------------------------------------
        private void menuShareTeacher_Click(object sender, RoutedEventArgs e) {

        }

        // ---------------------------------------------------------------------
        // menuShareDropBox_Click
        // ---------------------------------------------------------------------
        private void menuShareDropBox_Click(object sender, RoutedEventArgs e) {

        }

    }
}
