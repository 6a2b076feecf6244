/*
 * Defines the top-level program contract. It covers exiting, project creation and opening, sensor
 * connection and disconnection, options, data purging, and configuration saving and writing. It
 * also includes a large set of methods that open graphs, 3D views, maps, status displays,
 * calibration and terminal tools. Many display methods come in two overload families: one takes a
 * Sensor, and one takes a DataStream plus a source name. DataMode selects between live and
 * playback data.
 */
namespace TorteDex.SensorExplorer.Model.ProgramSystem
{
    /// <summary>
    /// Zero is Live, so an unassigned DataMode reads as Live. IDataSystem.ChangeDataMode takes this
    /// enum.
    /// </summary>
    public enum DataMode
    {
        Live = 0,
        Playback = 1,
    }
    public interface IProgram : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// This is a settable enumeration of IProgramOptionsProvider. Each provider returns and
        /// accepts a ProgramOptionsItem.
        /// </summary>
        System.Collections.Generic.IEnumerable<TorteDex.SensorExplorer.Model.SystemModule.IProgramOptionsProvider> ProgramOptions {get; set;}
        bool DisplaySensorConnectOnProgramStartup {get; set;}
        bool IsExtraFeaturesEnabled {get;}
        /// <summary>
        /// Both this settable property and SetLastComputedHsiCalibrationParameters use a double
        /// array. WriteLastComputedHsiParameters takes a Sensor instead.
        /// </summary>
        double[] LastComputedHsiCalibrationParameters {get; set;}
        void SetLastComputedHsiCalibrationParameters(double[] hsiVals);
        /// <summary>
        /// AttemptExit, AttemptOpeningProject and AttemptNewProject return a bool, unlike most
        /// actions here, which return void.
        /// </summary>
        bool AttemptExit();
        void AttemptConnectionToNewSensor();
        void DisconnectSensorFromSystem(TorteDex.SensorExplorer.Model.Sensor sensorToRemove);
        void CreateNewGraph();
        void AlertUser(string message, string messageTitle);
        void DisplayAboutBox();
        void ShowHelpContents();
        bool AttemptOpeningProject();
        bool AttemptNewProject();
        void DisplayProgramOptions();
        /// <summary>
        /// This takes a WinForms Form and returns a DialogResult.
        /// </summary>
        System.Windows.Forms.DialogResult DisplayDialog(System.Windows.Forms.Form form);
        void PurgeData();
        void CreateNewDerivedDataStream();
        void DisplayDataStreamLiveData(TorteDex.SensorExplorer.Model.Data.DataStream dataStream);
        /// <summary>
        /// This takes the names already in use and an item class string, and returns a name string.
        /// </summary>
        string NextDefaultItemName(System.Collections.Generic.IEnumerable<string> currentNamesList, string itemClass);
        void PerformActionViewPathOnEarth(TorteDex.SensorExplorer.Model.Data.IDataSet dataSet);
        void PerformActionPlaybackPathOnEarth(TorteDex.SensorExplorer.Model.Data.IDataSet dataSet);
        void PerformActionPlaybackPathForQuavilor(TorteDex.SensorExplorer.Model.Data.IDataSet dataSet);
        void DisplayInsDevelopmentGraphs(TorteDex.SensorExplorer.Model.Data.DataStream[] dataStreams);
        void PlaceSensorAsObjectInNewMap(TorteDex.SensorExplorer.Model.Sensor sensor);
        void AddNewCameraToMap(TorteDex.Gis.IMap map);
        void DisplayNewUnassignedDynamicGraph();
        /// <summary>
        /// Assigned dynamic graphs are requested and closed by DynamicGraphType, which has six
        /// values. IGraphingSystem.CreateAssignedDynamicGraph and RemoveAssignedDynamicGraph take
        /// the same enum.
        /// </summary>
        void RequestDisplayAssignedDynamicGraph(TorteDex.SensorExplorer.Model.ProgramSystems.DynamicGraphType type);
        void RequestCloseAssignedDynamicGraph(TorteDex.SensorExplorer.Model.ProgramSystems.DynamicGraphType type);
        void RequestSaveSensorConfiguration(TorteDex.SensorExplorer.Model.Sensor sensor);
        void RequestWriteSensorConfiguration(TorteDex.SensorExplorer.Model.Sensor sensor);
        void Show3DView(TorteDex.SensorExplorer.Model.Sensor sensor);
        void ShowAttitudeGraph(TorteDex.SensorExplorer.Model.Sensor sensor);
        void ShowAccelerationGraph(TorteDex.SensorExplorer.Model.Sensor sensor);
        void ShowAccelerationLinearNedGraph(TorteDex.SensorExplorer.Model.Sensor sensor);
        void ShowMagneticGraph(TorteDex.SensorExplorer.Model.Sensor sensor);
        void ShowAngularRateGraph(TorteDex.SensorExplorer.Model.Sensor sensor);
        void ShowUncompensatedAngularRateGraph(TorteDex.SensorExplorer.Model.Sensor sensor);
        void ShowTemperatureGraph(TorteDex.SensorExplorer.Model.Sensor sensor);
        void ShowPressureGraph(TorteDex.SensorExplorer.Model.Sensor sensor);
        void ShowLocationGraph(TorteDex.SensorExplorer.Model.Sensor sensor);
        void ShowAttitudeUncertaintyGraph(TorteDex.SensorExplorer.Model.Sensor sensor);
        void ShowVelocityGraph(TorteDex.SensorExplorer.Model.Sensor sensor);
        /// <summary>
        /// The stream overloads pass a source name next to the DataStream.
        /// IDataSystem.GetSourceName returns a string for a DataStream.
        /// </summary>
        void Show3DView(TorteDex.SensorExplorer.Model.Data.DataStream dataStream, string sourceName);
        void ShowAttitudeGraph(TorteDex.SensorExplorer.Model.Data.DataStream dataStream, string sourceName);
        void ShowAccelerationGraph(TorteDex.SensorExplorer.Model.Data.DataStream dataStream, string sourceName);
        void ShowMagneticGraph(TorteDex.SensorExplorer.Model.Data.DataStream dataStream, string sourceName);
        void ShowAngularRateGraph(TorteDex.SensorExplorer.Model.Data.DataStream dataStream, string sourceName);
        void ShowUncompensatedAngularRateGraph(TorteDex.SensorExplorer.Model.Data.DataStream dataStream, string sourceName);
        void ShowTemperatureGraph(TorteDex.SensorExplorer.Model.Data.DataStream dataStream, string sourceName);
        void ShowPressureGraph(TorteDex.SensorExplorer.Model.Data.DataStream dataStream, string sourceName);
        void ShowLocationGraph(TorteDex.SensorExplorer.Model.Data.DataStream dataStream, string sourceName);
        /// <summary>
        /// The source name comes first here because C# requires a params array to be last. A call
        /// such as ShowAccuracyGraph("a") with no streams compiles and passes an empty array.
        /// </summary>
        void ShowAccuracyGraph(string sourceName, params TorteDex.SensorExplorer.Model.Data.DataStream[] dataStreamsToDisplay);
        void ShowVelocityGraph(TorteDex.SensorExplorer.Model.Data.DataStream dataStream, string sourceName);
        void PlaceSensorAsCameraInNewPanoramicView(TorteDex.SensorExplorer.Model.Sensor sensor);
        void DisplayCrcCalculator();
        void DisplayDualSensorAlignmentTool();
        /// <summary>
        /// Four hard/soft-iron calibration entry points, the 3D, 3D New, 2D and general forms, each
        /// take a single Sensor.
        /// </summary>
        void Perform3DHardSoftIronCalibration(TorteDex.SensorExplorer.Model.Sensor sensor);
        void Perform3DHardSoftIronCalibrationNew(TorteDex.SensorExplorer.Model.Sensor sensor);
        void Perform2DHardSoftIronCalibration(TorteDex.SensorExplorer.Model.Sensor sensor);
        void PerformHardSoftIronCalibration(TorteDex.SensorExplorer.Model.Sensor sensor);
        void BrowseHelpSupplementFiles();
        void DeleteAllDataSets();
        void DisplayTerminalTool();
        void DisplayTerminalTool(TorteDex.SensorExplorer.Model.Sensor sensorToConnectTo);
        /// <summary>
        /// Of the three DisplayTerminalTool overloads, only the VnSerialPort one returns a value,
        /// and that value is typed object.
        /// </summary>
        object DisplayTerminalTool(TorteDex.Communication.VnSerialPort vnSerialPort);
        void ShowGpsStatus(TorteDex.SensorExplorer.Model.Sensor sensor);
        void ShowGpsStatusRaw(TorteDex.SensorExplorer.Model.Sensor sensor);
        void ShowInsStatus(TorteDex.SensorExplorer.Model.Sensor sensor);
        void ShowGpsCompassEstimatedBaseline(TorteDex.SensorExplorer.Model.Sensor sensor);
        void WriteLastComputedHsiParameters(TorteDex.SensorExplorer.Model.Sensor sensor);
    }
}
