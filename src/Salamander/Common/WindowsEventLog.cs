using System;
using System.Diagnostics;

namespace Salamander.Common
{
    /// <summary>
    /// Writes to the Windows event log, for when a program's own log can't be written. Under Mono,
    /// MONO_EVENTLOG_TYPE=local:DIR keeps the log as files in DIR.
    /// </summary>
    public static class WindowsEventLog
    {
        public enum Sources
        {
            LicenceServer
        }

        public static class Log
        {
            /// <summary>
            /// Never throws: a failure is only traced, under the caller's type.
            /// </summary>
            public static bool TryAddEntry(Sources source, string message, EventLogEntryType type, Type caller)
            {
                try
                {
                    string sourceName = source.ToString();
                    if (!EventLog.SourceExists(sourceName))
                    {
                        EventLog.CreateEventSource(sourceName, "Application");
                    }
                    EventLog.WriteEntry(sourceName, message, type);
                    return true;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex, caller.ToString());
                    return false;
                }
            }
        }
    }
}
