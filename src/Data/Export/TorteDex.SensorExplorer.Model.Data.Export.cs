/*
 * Declares the contract for exporters that write an IDataSet out, can produce a string preview of
 * the export, and raise an event when the data set is corrupt. The preview and export methods take
 * the same four inputs: the data, an options dictionary, the program and the sensor system.
 */
namespace TorteDex.SensorExplorer.Model.Data.Export
{
    public interface IDataExporter
    {
        bool SupportsDataPreview {get;}
        string RetrieveExportedDataLogPreview(TorteDex.SensorExplorer.Model.Data.IDataSet data, System.Collections.Generic.Dictionary<string, object> exportOptions, TorteDex.SensorExplorer.Model.ProgramSystem.IProgram program, TorteDex.SensorExplorer.Model.Systems.ISensorSystem sensorSystem);
        /// <summary>
        /// The progress callback is optional and defaults to null. It receives a double for each
        /// report.
        /// </summary>
        void ExportDataLog(TorteDex.SensorExplorer.Model.Data.IDataSet data, System.Collections.Generic.Dictionary<string, object> exportOptions, TorteDex.SensorExplorer.Model.ProgramSystem.IProgram program, TorteDex.SensorExplorer.Model.Systems.ISensorSystem sensorSystem, System.Action<double> progressUpdate = null);
        event System.EventHandler DataSetIsCorreupt;
    }
}
