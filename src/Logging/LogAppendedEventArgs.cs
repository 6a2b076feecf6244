/*
 * Carries one log entry to listeners: its time, its level, the system object and name it belongs
 * to, and its message. Every property has a private setter, so the values are fixed once the
 * constructor has run.
 */
using System;

namespace TorteDex.SensorExplorer.Model.Logging
{
    public class LogAppendedEventArgs : EventArgs
    {
        public DateTime Timestamp { get; private set; }

        public LogLevel Level { get; private set; }

        public object AssociatedSystem { get; private set; }

        public string AssociatedSystemName { get; private set; }

        public string Message { get; private set; }

        public LogAppendedEventArgs(DateTime timestamp, LogLevel level, object associatedSystem,
                                    string associatedSystemName, string message)
        {
            Timestamp = timestamp;
            Level = level;
            AssociatedSystem = associatedSystem;
            AssociatedSystemName = associatedSystemName;
            Message = message;
        }
    }
}
