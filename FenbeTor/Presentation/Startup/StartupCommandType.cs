/*
 * Internal classification of a startup run, visible only within its assembly.
 */
namespace FenbeTor.Presentation.Startup
{
    enum StartupCommandType
    {
        Installation,
        OrdinalUsing,
        Uninstallation,
        Mixed
    }
}
