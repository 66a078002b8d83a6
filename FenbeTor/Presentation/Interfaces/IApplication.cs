/*
 * Internal pairing of the main window view with the application configuration, both get-only.
 */
namespace FenbeTor.Presentation.Interfaces
{
    interface IApplication
    {
        IMainWindow View { get; }

        IAppConfiguration Configuration { get; }
    }
}
