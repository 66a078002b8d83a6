/*
 * A wrapping book list item whose width follows the pages view. Its handlers for the static
 * PagesPage size and click events are added on Loaded and removed on Unloaded.
 */
using FenbeTor;
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Views;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows;

namespace DalreNor
{
    // ---------------------------------------------------------------------
    // PagesCloudListItemWrap
    // ---------------------------------------------------------------------
    public partial class PagesCloudListItemWrap : System.Windows.Controls.UserControl {

        // ---------------------------------------------------------------------
        // PagesCloudListItemWrap
        // ---------------------------------------------------------------------
        public PagesCloudListItemWrap() {
            this.InitializeComponent();
            // The item is 20 units narrower than the pages view. If no PagesPage exists yet, the
            // width set in XAML stays.
            if (PagesPage._self != null) {
                this.Width = PagesPage._self.Width - 20;
            }
        }

        // ---------------------------------------------------------------------
        // UserControl_Loaded
        // ---------------------------------------------------------------------
        private void UserControl_Loaded(object sender, RoutedEventArgs e) {
            // These events are static, so the control stays referenced until UserControl_Unloaded
            // removes the handlers.
            PagesPage.SendSizeChanged += new PagesPage.SizeChangedDelegate(OnSizeChanged);
            PagesPage.SendClick += new PagesPage.ClickDelegate(OnClick);
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e) {
            // Removing with new delegates works because delegates with the same target and method
            // are equal.
            PagesPage.SendSizeChanged -= new PagesPage.SizeChangedDelegate(OnSizeChanged);
            PagesPage.SendClick -= new PagesPage.ClickDelegate(OnClick);
        }

        // ---------------------------------------------------------------------
        // OnSizeChanged
        // ---------------------------------------------------------------------
        private void OnSizeChanged(System.Windows.Size size) {
            // Tracks the pages-view width minus 20, the same margin the constructor uses.
            this.Width = size.Width - 20;
        }

        // ---------------------------------------------------------------------
        // OnClick
        // ---------------------------------------------------------------------
        private void OnClick(System.Windows.Media.Visual wnd, System.Windows.Point p, bool isLongPress) {
            wnd = Utility.GetParentByType(book_list, wnd.GetType());
        }
    }
}
