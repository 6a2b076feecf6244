using System;
using TorteDex.SensorExplorer.Model.Data;

namespace TorteDex.SensorExplorer.Model
{
    /// <summary>
    /// Runs a filter simulation over a data set using accelerometer, magnetometer and angular rate
    /// streams.
    /// </summary>
    public interface IBasicFilterSimulator
    {
        event EventHandler SimulationFinished;
        
        /// <summary>
        /// Gets the current simulation progress.
        /// Value is between 0.0 and 1.0, where 1.0 is complete.
        /// </summary>
        double CurrentSimulationProgress { get; }

        /// <summary>
        /// Gets the data set that was associated with the recently completed simulation.
        /// </summary>
        IDataSet CurrentSimulationDataSet { get; }

        /// <summary>
        /// Progress is read through CurrentSimulationProgress, and SimulationFinished signals the
        /// end.
        /// </summary>
        void StartSimulation(IDataSet dataSet, DataStream accelDs, DataStream magDs, DataStream angularRateDs);
    }
}
