using System.ComponentModel;

namespace TorteDex.SensorExplorer.Model
{
    /// <summary>
    /// Polls a source at PollingFrequency while IsPolling is true, reporting changes through
    /// PropertyChanged.
    /// </summary>
    public interface IPollingAgent : INotifyPropertyChanged
    {
        /// <summary>
        /// Gets the name of this polling agent.
        /// </summary>
        string Name { get; }
 
        bool IsPolling { get; }

        /// <summary>
        /// Gets and sets the polling frequency.
        /// </summary>
        double PollingFrequency { get; set; }

        void StartPolling();

        void StopPolling();
    }
}
