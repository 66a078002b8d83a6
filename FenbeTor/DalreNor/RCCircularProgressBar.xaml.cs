using System.Windows.Controls;

namespace DalreNor
{
    /// <summary>
    /// Small turning circle shown while something loads (e.g. a browser tab).
    /// </summary>
    public partial class RCCircularProgressBar : UserControl
    {
        /// <summary>
        /// InitializeComponent loads the turning circle from the XAML; without it the control shows
        /// nothing.
        /// </summary>
        public RCCircularProgressBar()
        {
            InitializeComponent();
        }
    }
}
