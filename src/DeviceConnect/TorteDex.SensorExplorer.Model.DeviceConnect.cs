/*
 * Declares a query that returns the available DeviceConnectType values as an array.
 */
namespace TorteDex.SensorExplorer.Model.DeviceConnect
{
    public interface IDeviceConnectTypes
    {
        TorteDex.SensorExplorer.Model.DeviceConnect.DeviceConnectType[] GetAvailableDeviceConnectTypes();
    }
}
