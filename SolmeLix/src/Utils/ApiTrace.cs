using System;

namespace SolmeLix.Utils
{
    /// <summary>
    /// Tracing does nothing until TraceImplementation is assigned.
    /// </summary>
    internal static class ApiTrace
    {
        public static Action<string, object[]> TraceImplementation { get; set; } //external trace implementation function

        public static void Message(string format, params object[] args) //ApiTrace with Invoke (Must subscribe to TraceImplementation)
        {
            // The format and arguments are passed on unformatted. Formatting is left to the
            // subscriber.
            TraceImplementation?.Invoke(format, args);
        }
    }
}
