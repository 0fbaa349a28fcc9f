using System.Diagnostics;

namespace WELMERIA.Utilities
{
    /// <summary>
    /// The program's log: errors and trace events go to System.Diagnostics.Trace.
    /// </summary>
    public static class Logger
    {
        public static void ErrorLog(string message, string detail = "")
        {
            Trace.TraceError(message + detail);
        }

        public static void TraceLog(string message, string detail)
        {
            Trace.TraceInformation(message + detail);
        }
    }
}
