/*
 * Copies each sensor's raw data file to a destination path named in the export options.
 * ExportDataToStream reads a map from sensor id to target path, asks the data set where that
 * sensor's raw file lives, and copies it there. ReorderMeasurements rearranges a measurement array
 * to follow a new data stream order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorteDex.SensorExplorer.Model.ProgramSystem;
using TorteDex.SensorExplorer.Model.Systems;

namespace TorteDex.SensorExplorer.Model.Data.Export
{
    public class RawDataExporter : DataExporter
    {
        /// <summary>
        /// Mirror the named reorder operation for a list of data related in some way to a list of data
        /// streams.
        /// </summary>
        private static object[] ReorderMeasurements(IList<DataStream> originalDataStreamOrdering, 
            IEnumerable<DataStream> newDataStreamOrdering, object[] meausurementsOriginalOrdering)
        {
            List<object> reorderedMeasurement = new List<object>();
            int originalIndex;
            // Each stream in the new order pulls the measurement at its original index: original
            // [A,B,C] with measurements [1,2,3] and new order [C,A] gives [3,1].
            foreach (DataStream d in newDataStreamOrdering)
            {
                originalIndex = originalDataStreamOrdering.IndexOf(d);
                reorderedMeasurement.Add(meausurementsOriginalOrdering[originalIndex]);
            }

            return reorderedMeasurement.ToArray();
        }

        public override bool SupportsDataPreview
        {
            // This exporter offers no preview of its output.
            get { return false; }
        }

        public override void ExportDataToStream(IDataSet data, Dictionary<string, object> exportOptions,
            IProgram program, ISensorSystem sensorSystem, Stream outputStream, Action<double> progressUpdate = null)
        {
            // The options must hold this key, or the indexer throws.
            Dictionary<string, string> saveLocations = exportOptions["SensorSaveLocations"] as Dictionary<string, string>;
            foreach (KeyValuePair<string, string> saveLocation in saveLocations)
            {
                string dataStreamSensorId = saveLocation.Key;
                string desiredFileSaveLocation = saveLocation.Value;
                string existingFileSaveLocation = data.GetFileLocationForSensorRawData(dataStreamSensorId);
                // A file already at the destination (a repeated export, a confirmed overwrite) is
                // replaced.
                File.Copy(existingFileSaveLocation, desiredFileSaveLocation, true);
            }
        }

    }
}
