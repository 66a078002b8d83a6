namespace FenbeTor.Views.Dialogs
{
    // what the add-media browser hands to EditBookDlg: a web page is added to clouds (EditBookDlg mode 1)
    public enum AddMediaType
    {
        /// <summary>
        /// The numeric value is what EditBookDlg sees; changing it breaks that mapping.
        /// </summary>
        webpage = 1
    }
}
