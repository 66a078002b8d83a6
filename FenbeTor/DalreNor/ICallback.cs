namespace DalreNor
{
    /// <summary>
    /// Told by ProgressWindow how a book download ended.
    /// </summary>
    public interface ICallback
    {
        void onDownloadFinished(string cloudId, string bookId, string annotId);
        /// <summary>
        /// Only the book id is passed when the user cancels.
        /// </summary>
        void onDownloadCancel(string bookId);
        void onDownloadError(string msg);
    }
}
