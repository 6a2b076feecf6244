/*
 * Declares the logging contracts. ILogger appends a message with a level and an untyped source
 * object, and ILoggingSystem raises LogAppended with LogAppendedEventArgs.
 */
namespace TorteDex.SensorExplorer.Model.Logging
{
    public interface ILogger
    {
        void AppendLog(TorteDex.SensorExplorer.Model.Logging.LogLevel logLevel, object associatedSystem, string logMessage);
    }
    public interface ILoggingSystem
    {
        event System.EventHandler<TorteDex.SensorExplorer.Model.Logging.LogAppendedEventArgs> LogAppended;
    }
    /// <summary>
    /// Lower values are more severe, running from Fatal at 0 to Trace at 5.
    /// </summary>
    public enum LogLevel
    {
        Fatal = 0,
        Error = 1,
        Warning = 2,
        Info = 3,
        Debug = 4,
        Trace = 5,
    }
}
