namespace FenbeTor.Views.Dialogs
{
    // EditBookDlg modes (EditBookDlg.actionN): 5 adds a file to the local cloud
    public enum EditBookAction
    {
        /// <summary>
        /// The value is set explicitly; renumbering it changes which EditBookDlg mode runs.
        /// </summary>
        ADD_TO_MY_LOCAL_CLOUD = 5
    }
}
