/*
 * Declares the sensor system. It connects, adds and disconnects sensors, maps between a Sensor and
 * its DataStreams, and saves sensor configuration. IVnDevicePackage tests whether a Sensor is a
 * VnDevice and connects using a WinForms control and a VnSerialPort.
 */
namespace TorteDex.SensorExplorer.Model.Systems
{
    public interface ISensorSystem : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// This takes an Action&lt;string&gt; status callback and returns a Sensor.
        /// </summary>
        TorteDex.SensorExplorer.Model.Sensor AttemptConnectingToNewSensor(System.Action<string> updateStatus);
        void DisconnectAllSensors();
        void DisconnectSensorFromSystem(TorteDex.SensorExplorer.Model.Sensor sensorToRemove);
        void AddSensor(TorteDex.SensorExplorer.Model.Sensor sensor);
        /// <summary>
        /// This returns a dictionary from string keys to EventHandler values for the given sensor.
        /// </summary>
        System.Collections.Generic.IDictionary<string, System.EventHandler> GetCommonCommandsForDevice(TorteDex.SensorExplorer.Model.Sensor sensor);
        TorteDex.SensorExplorer.Model.Data.DataStream[] GetAllDataStreamsForSensor(TorteDex.SensorExplorer.Model.Sensor sensor);
        /// <summary>
        /// This is a bool test that pairs with GetAssociatedSensorSource, which takes the same
        /// DataStream and returns a Sensor.
        /// </summary>
        bool HasAssociatedSensorSource(TorteDex.SensorExplorer.Model.Data.DataStream dataStream);
        TorteDex.SensorExplorer.Model.Sensor GetAssociatedSensorSource(TorteDex.SensorExplorer.Model.Data.DataStream dataStream);
        void SaveSensorConfiguration(TorteDex.SensorExplorer.Model.Sensor sensor);
        /// <summary>
        /// sensorName is optional and defaults to null.
        /// </summary>
        void ConnectToSensor(System.Windows.Forms.Control connectionParameters, TorteDex.SensorExplorer.Model.Extensions.ISensorPackageV1 sensorPackage, string sensorName = null);
    }
    public interface IVnDevicePackage
    {
        bool IsVnDevice(TorteDex.SensorExplorer.Model.Sensor sensor);
        TorteDex.SensorExplorer.Model.Sensor ConnectToDevice(System.Windows.Forms.Control connectionParameters, TorteDex.Communication.VnSerialPort vnSerialPort);
        void QueryingEnabledForSensor(TorteDex.SensorExplorer.Model.Sensor sensor);
    }
}
