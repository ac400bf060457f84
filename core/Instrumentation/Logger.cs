/*
 * Writes trace messages through System.Diagnostics.Trace, reached by one shared Instance.
 */
namespace VD.Core.Instrumentation
{
    public class Logger
    {
        public static Logger Instance { get; } = new Logger();

        public void Trace(string message)
        {
            System.Diagnostics.Trace.WriteLine(message);
        }
    }
}
