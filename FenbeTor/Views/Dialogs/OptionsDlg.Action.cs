namespace FenbeTor.Views.Dialogs
{
    public partial class OptionsDlg
    {
        // tab to open (index in tabPanel)
        public enum Action
        {
            /// <summary>
            /// The values are tabPanel indexes and must follow the tab order.
            /// </summary>
            activate = 0,
            changepassword = 1,
            network = 2,
            select = 3
        }
    }
}
