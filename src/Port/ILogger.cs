/*
 * Minimal logging contract that takes one message string per call.
 */
namespace Port
{
    public interface ILogger
    {
        void Log(string message);
    }
}
