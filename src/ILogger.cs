/*
 * Declares a logger that takes either text with a level or an exception; the level values aren't
 * ordered by severity.
 */
namespace QStatProcessor
{
    public interface ILogger
    {
        void Print(string s, QStatLogLevel level);
        void Exception(System.Exception ex);
    }

    public enum QStatLogLevel
    {
        Critical,
        Debug,
        Error,
        Info,
        Trace
    }
}
