using System;

namespace TorteDex.SensorExplorer.Model
{
    /// <summary>
    /// Raised once a first TorteDex sensor connects, carrying that sensor.
    /// </summary>
    public interface IDefaultProgramBehavior
    {
        event EventHandler<SingleValueEventArgs<Sensor>> FirstTorteDexSensorConnected;
    }
}
