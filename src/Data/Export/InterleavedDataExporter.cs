/*
 * Writes a data set as tab-separated text with one shared Timestamp column and one row per record,
 * with every stream's cells side by side. Columns are arranged by source: streams are grouped by
 * SourceId and concatenated, and each record's values are reordered into that arrangement before
 * being written. The header loop and the row loop both walk the same arranged list, so labels and
 * cells line up.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorteDex.SensorExplorer.Model.Data.Export
{
    public class InterleavedDataExporter : DataExporter, IDataExporter
    {
        /// <summary>
        /// Copies values into the new order by looking up each stream's index in the original
        /// order; original A, B, C with values x, y, z and new order C, A gives z, x. A stream not
        /// in the original list gives index -1 and throws.
        /// </summary>
        private static object[] ReorderMeasurements(IList<DataStream> originalDataStreamOrdering, IEnumerable<DataStream> newDataStreamOrdering, object[] meausurementsOriginalOrdering)
        {
            var measurementReordering = new List<object>();

            foreach (var newDataStream in newDataStreamOrdering)
            {
                var indexInOriginal = originalDataStreamOrdering.IndexOf(newDataStream);
                measurementReordering.Add(meausurementsOriginalOrdering[indexInOriginal]);
            }

            return measurementReordering.ToArray();
        }

        public override bool SupportsDataPreview
        {
            get
            {
                return true;
            }
            
        }

        /// <summary>
        /// Writes the header line, then one line per record in data order. Progress runs 0–100 and
        /// is reported only once it has risen by more than one point. The writer is flushed, not
        /// disposed, so the stream stays with the caller.
        /// </summary>
        public override void ExportDataToStream(IDataSet data, Dictionary<string, object> exportOptions, ProgramSystem.IProgram program, Systems.ISensorSystem sensorSystem, Stream outputStream, 
            System.Action<double> progressUpdate = null)
        {
            var sw = new StreamWriter(outputStream);
            var shouldFlattenData = (bool)exportOptions["FlattenValues"];
            var numericValues = (bool)exportOptions["NumericValues"];
            var exportElapsedTime = (bool)exportOptions["ExportElapsedTime"];
            var angularRateInDegs = (bool)exportOptions["AngularRateInDegsSec"];

            var allDataStreams = new List<DataStream>(data.DataStreams);

            // Need to group all data streams by their source
            var groupedDataStreams = from x in allDataStreams group x by x.SourceId;

            // Grouped arrangement: sources appear in order of first appearance, with each source's
            // streams in their original order, so A1, B1, A2 from sources A and B becomes A1, A2,
            // B1.
            var dataStreamsInGroupedArrangement = new List<DataStream>();
            foreach (var dataStreamsGroup in groupedDataStreams)
            {
                dataStreamsInGroupedArrangement.AddRange(dataStreamsGroup);
            }

            // Write the column labels.
            sw.Write("Timestamp");

            foreach (var thisDataStream in dataStreamsInGroupedArrangement)
            {
                var sensor = sensorSystem.GetAssociatedSensorSource(thisDataStream);
                string sensorName = null;
                if (sensor != null)
                {
                    sensorName = string.Format("{0} ({1})", sensor.Name, thisDataStream.SourceId);
                }
                else
                {
                    sensorName = thisDataStream.SourceId;
                }

                string units;
                var headerNames = GetHeaderNamesAndUnits(thisDataStream, out units, angularRateInDegs: angularRateInDegs);
                if (shouldFlattenData && headerNames != null)
                {
                    foreach (var headerName in headerNames)
                    {
                        var effectiveUnits = units;
                        if (headerName.StartsWith("GpsTimestampLocalTime"))
                        {
                            effectiveUnits = "n/a";
                        }
                        sw.Write(string.Format("\t{0} ({1}) - {2}", headerName, effectiveUnits, sensorName));
                    }
                }
                else if (thisDataStream.Name == "GpsWeek")
                {
                    foreach (var headerName in headerNames)
                    {
                        var effectiveUnits = units;
                        if (headerName.StartsWith("GpsTimestampLocalTime"))
                        {
                            effectiveUnits = "n/a";
                        }
                        sw.Write(string.Format("\t{0} ({1}) - {2}", headerName, effectiveUnits, sensorName));
                    }
                }
                else
                {
                    // Unflattened streams other than GpsWeek get a single column; unlike the
                    // per-source exporter, an Attitude stream keeps its own name here.
                    sw.Write(string.Format("\t{0} ({1}) - {2}", thisDataStream.Name, units, sensorName));
                }
            }
            sw.WriteLine();
            
            if (progressUpdate != null) progressUpdate(0);
            var loopCount = 0;
            var currentPercentCommitted = 0.0;
            foreach (var dataRecord in data)
            {
                if (exportElapsedTime)
                {
                    var elapsedTime = (dataRecord.Timestamp - data.StartTime).TotalSeconds;
                    sw.Write(elapsedTime.ToString(ElapsedTimeFormat) + "\t");
                }
                else
                {
                    sw.Write(dataRecord.Timestamp.ToString(TimeStampOutputFormat) + '\t');
                }

                // Record values are stored in data.DataStreams order, so they are rearranged to
                // match the grouped header columns.
                var measurementsToWrite = ReorderMeasurements(data.DataStreams, dataStreamsInGroupedArrangement, dataRecord.Data);
                for (var index = 0; index < dataStreamsInGroupedArrangement.Count; index++)
                {
                    var thisDataEntry = measurementsToWrite[index];
                    var thisDataStream = dataStreamsInGroupedArrangement[index];
                    var stringsToOutput = DetermineOutputForDataStream(thisDataEntry, shouldFlattenData, numericValues, thisDataStream, angularRateInDegs: angularRateInDegs);
                    for (var i = 0; i < stringsToOutput.Length; i++)
                    {
                        sw.Write(stringsToOutput[i]);
                        // Cells are tab-separated with no trailing tab; a stream's last cell gets
                        // a tab only if another stream follows.
                        if (i + 1 != stringsToOutput.Length)
                        {
                            sw.Write('\t');
                        }
                        else
                        {
                            if (dataStreamsInGroupedArrangement.Last() != thisDataStream)
                            {
                                sw.Write('\t');
                            }
                        }
                    }
                }

                sw.WriteLine();

                loopCount += 1;
                // With 200 records each record adds 0.5 points, so a report goes out about every
                // third record.
                var percentCommitted = (loopCount * 100.0) / data.RecordCount;
                if (percentCommitted - currentPercentCommitted > 1.0)
                {
                    if (progressUpdate != null) progressUpdate(percentCommitted);
                    currentPercentCommitted = percentCommitted;
                }
            }
            // Flushes buffered rows into the stream before returning.
            sw.Flush();
        }
    }
}
