/*
 * Accepts a sensor's composite async data through ProcessNewAsyncData, offers a
 * NewAsyncDataReceived event and can clear its existing data.
 */
using System;
using TorteDex.Devices;
using TorteDex.Devices.CompositeData;

namespace SensorExplorer.Domain
{
    public interface ISingleSensorDataPipeline
    {
        event EventHandler<VnDevice.AsyncDataReceivedEventArgs> NewAsyncDataReceived;

        void ProcessNewAsyncData(CompositeData newAsyncData);

        void ClearExistingData();
    }
}
