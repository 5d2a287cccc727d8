/*
 * Writes errors to the System.Diagnostics trace listeners, as a plain message, a composite format
 * with arguments, or a message followed by the exception's text.
 */
using System;
using System.Diagnostics;

namespace MelraDex.Core
{
    public static class Log
    {
        public static void Error(string message)
        {
            Trace.TraceError(message);
        }

        public static void Error(string format, params object[] args)
        {
            Trace.TraceError(format, args);
        }

        public static void Error(Exception exception, string message)
        {
            Trace.TraceError("{0}: {1}", message, exception);
        }
    }
}
