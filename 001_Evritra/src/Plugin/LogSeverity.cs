/*
 * Log levels sent to the host as integers, from Off at 0 up to Debug at 4.
 */
namespace Evritra.Plugin
{
    public enum LogSeverity
    {
        Off = 0,
        Error,
        Warning,
        Info,
        Debug
    }
}
