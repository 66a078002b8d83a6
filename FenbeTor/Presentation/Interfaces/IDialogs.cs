namespace FenbeTor.Presentation.Interfaces
{
    /// <summary>
    /// Reached through IMainWindow.Dialogs.
    /// </summary>
    public interface IDialogs
    {
        /// <summary>Confirm opening another book via link.</summary>
        /// <returns>If the reader is ready to open - true, if not - false</returns>
        bool GetUrlRequestedDialog(string url);

        /// <summary>Third-party additional opener.</summary>
        void OpenUrl(string url, bool tryOpenInExternal);

        /// <summary>
        /// The duration defaults to 0; CloseSplash closes the splash.
        /// </summary>
        void ShowSplash(int duration = 0);

        void CloseSplash();

        bool AskForAccountJoining();
    }
}
