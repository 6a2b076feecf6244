namespace TorteDex.SensorExplorer.Model
{
    /// <summary>
    /// An operation that reports how far it has come, from 0 to 100.
    /// </summary>
    public interface ILongOperationStatus
    {
        double LongOperationPercentStatus { get; }
    }
}
