/*
 * Log message levels with implicit values, Info being 0 and Error 3.
 */
namespace zenrelin.SiemensSearcher
{
    internal enum LogLevel
    {
        Info,
        Success,
        Warning,
        Error
    }
}
