/*
 * Gathers device-specific operations: looking up device objects by source id, listing and creating
 * polling agents for a sensor, mapping an agent back to its sensor, setting an express card
 * location for a VnDevice and getting graphics view objects for a device.
 */
using System.Collections.Generic;
using TorteDex.ComponentModel;
using TorteDex.Devices;
using TorteDex.SensorExplorer.Model;
using TorteDex.SensorExplorer.Model.Graphics;

namespace TorteDex.SensorExplorer.Model
{
    public interface IHacks
    {
        object GetDeviceObjectForSourceId(string sourceId);

        bool SupportsPollingAgents(Sensor sensor);

        IDictionary<string, int> GetAvailablePollingAgents(Sensor sensor);

        IObservableCollection<IPollingAgent> PollingAgents { get; }

        Sensor GetAssociatedSensorForPollingAgent(IPollingAgent pollingAgent);

        IPollingAgent CreatePollingAgent(Sensor sensor, int pollingAgentId);

        void SetExpressCardLocation(VnDevice vnDevice, ExpressCardLocation location);

        object[] GetGraphicsViewForTorteDexSensor(VnDevice vnDevice);
    }
}
