/*
 * Settable application settings: integer colors, book font size, margin, library pane visibility
 * and a store address.
 */
namespace FenbeTor.Presentation.Interfaces
{
    public interface IAppConfiguration
    {
        int BackgroundColor { get; set; }

        int HighlightColor { get; set; }

        double BookFontSize { get; set; }

        int Margin { get; set; }

        bool ShowLibraryPane { get; set; }
        
        string BookStoreUrl { get; set; }
    }
}
