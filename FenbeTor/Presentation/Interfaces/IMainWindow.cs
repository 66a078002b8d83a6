namespace FenbeTor.Presentation.Interfaces
{
    /// <summary>
    /// Main view contract. BookTitle, BookAuthor and DragAndDropEnabled are write-only.
    /// </summary>
    public interface IMainWindow
    {
        /// <summary>Main view only.</summary>
        IDialogs Dialogs { get; }

        /// <summary>Tell to the window whether drag can perform operations.</summary>
        bool DragAndDropEnabled { set; }

        /// <summary>
        /// Write-only: callers set it but cannot read it back.
        /// </summary>
        string BookTitle { set; }

        string BookAuthor { set; }

        void ActivateWindow();

        void Shutdown();

        /// <summary>Main navigation function.</summary>
        void SetViewType(ApplicationViewType viewType, object parameter);
    }
}
