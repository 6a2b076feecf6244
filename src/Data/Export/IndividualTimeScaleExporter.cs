/*
 * Writes a data set as tab-separated text in which each source (streams sharing a SourceId) gets
 * its own timestamp column and its own block of value columns, so sources sampled at different
 * moments are not forced into shared rows. Streams are grouped by SourceId, and every pass
 * (header, record selection, row writing) walks the groups in the same order so that labels and
 * cells line up. The single-stream path first sorts qualifying records into one queue per source.
 * It then writes rows that take the next record from each queue and pads any source that has run
 * out. The per-file path instead writes each source to its own file with its own header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorteDex.SensorExplorer.Model.ProgramSystem;
using TorteDex.SensorExplorer.Model.Systems;

namespace TorteDex.SensorExplorer.Model.Data.Export
{
    public class IndividualTimeScaleExporter : DataExporter
    {
        public override bool SupportsDataPreview
        {
            get
            {
                return true;
            }

        }

        /// <summary>
        /// Produces one header line and then as many data rows as the longest queue. Row n holds
        /// the n-th qualifying record of every source side by side, so timestamps within a row can
        /// differ between sources. Progress runs 0–20 during record selection and 20–100 during row
        /// writing. The writer is flushed but not disposed, so this method does not close the
        /// caller's stream.
        /// </summary>
        public override void ExportDataToStream(IDataSet data, Dictionary<string, object> exportOptions, IProgram program, ISensorSystem sensorSystem, 
            Stream outputStream, Action<double> progressUpdate = null)
        {
            var sw = new StreamWriter(outputStream);
            // Each of these four option keys must be present and hold a bool; a missing key or
            // another type throws before anything is written.
            var shouldFlattenData = (bool)exportOptions["FlattenValues"];
            var numericValues = (bool)exportOptions["NumericValues"];
            var exportElapsedTime = (bool)exportOptions["ExportElapsedTime"];
            var angularRateInDegs = (bool)exportOptions["AngularRateInDegsSec"];
            

            if (progressUpdate != null) progressUpdate(0);
            var allDataStreams = new List<DataStream>(data.DataStreams);
            // Deferred LINQ query, re-run on every enumeration including each Last() call below.
            // Groups come out in order of each SourceId's first appearance, and streams inside a
            // group keep their data.DataStreams order; for example, streams A1, B1, A2 from
            // sources A and B give A[A1, A2] then B[B1].
            var groupedDataStreams = from x in allDataStreams group x by x.SourceId;

            var dataStreamsInGroupedArrangement = new List<DataStream>();
            foreach(var dataStreamsGroup in groupedDataStreams)
            {
                dataStreamsInGroupedArrangement.AddRange(dataStreamsGroup);
            }
            
            // Write the column labels.
            foreach (var dataStreamsGroup in groupedDataStreams)
            {
                // Every source block starts with its own Timestamp column.
                sw.Write("Timestamp");

                foreach (var thisDataStream in dataStreamsGroup)
                {
                    // The column suffix is "SensorName (SourceId)" when the sensor system finds a
                    // sensor for the stream, otherwise the bare SourceId.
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
                    // Flattened streams with header names get one column per header name, all
                    // carrying the same units except GpsTimestampLocalTime columns, which show
                    // n/a.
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
                        // GpsWeek streams are written as their separate header columns even when
                        // flattening is off.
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
                        var dataStreamName = thisDataStream.Name;
                        // An unflattened Attitude stream is labelled Attitude.YawPitchRoll; other
                        // unflattened streams use their own name.
                        if (thisDataStream.Name == "Attitude")
                        {
                            dataStreamName = "Attitude.YawPitchRoll";
                        }
                        sw.Write(string.Format("\t{0} ({1}) - {2}", dataStreamName, units, sensorName));
                    }
                }
                // The double tab after every group but the last leaves one empty column between
                // source blocks; the data rows below produce the same gap.
                if (groupedDataStreams.Last().Key != dataStreamsGroup.Key)
                {
                    sw.Write("\t\t"); // Spacer
                }
            }
            sw.WriteLine();

            var loopCount = 0;

            var currentPercentCommitted = 0.0;
            // One queue per SourceId, holding in data order the records that have a usable value
            // for that source.
            var queues = new Dictionary<string, Queue<DataRecord>>();
            foreach (var dataStreamsGroup in groupedDataStreams)
            {
                queues.Add(dataStreamsGroup.Key, new Queue<DataRecord>());
            }

            // First pass: a record joins a source's queue when at least one of that source's
            // streams holds a non-null value that is not a double NaN. A record is queued at most
            // once per source but may be queued for several sources.
            foreach (var dataRecord in data)
            {
                // Skip any data which is incomplete because of sensor errors.
                foreach (var dataStreamsGroup in groupedDataStreams)
                {
                    foreach (var thisDataStream in dataStreamsGroup)
                    {
                        var allDataStreamsForDataRecord = new List<DataStream>(data.DataStreams);
                        // The stream's position in data.DataStreams is the position of its value
                        // in dataRecord.Data.
                        var index = allDataStreamsForDataRecord.IndexOf(thisDataStream);

                        if (dataRecord.Data[index] != null)
                        {
                            // The as-cast yields a value only for a boxed double; any other
                            // non-null value counts as usable without a NaN check.
                            if ((dataRecord.Data[index] as double?).HasValue)
                            {
                                if ((double.IsNaN((double)dataRecord.Data[index])))
                                {
                                    // A NaN alone does not rule the record out; the next stream of
                                    // the same source is checked.
                                    continue;
                                }
                                else
                                {
                                    // break stops checking this source, so the record is not
                                    // queued twice for it.
                                    queues[dataStreamsGroup.Key].Enqueue(dataRecord);
                                    break;
                                }
                            }
                            else
                            {
                                // Escape this for loop, because we already found a value that's not double
                                queues[dataStreamsGroup.Key].Enqueue(dataRecord);
                                break;
                            }
                        }
                    }
                }
                loopCount += 1;
                // This pass is weighted as the first 20% of progress; with 500 records, record 100
                // gives 100 × 20 / 500 = 4.0.
                var percentCommitted = (loopCount * 20.0) / data.RecordCount;
                // Progress is reported only after it has risen by more than one point since the
                // last report; with 500 records, 1.04 is reported at record 26, then nothing until
                // 2.08 at record 52.
                if (percentCommitted - currentPercentCommitted > 1.0)
                {
                    if (progressUpdate != null) progressUpdate(percentCommitted);
                    currentPercentCommitted = percentCommitted;
                }
            }
            
            loopCount = 0;
            // Second pass: each iteration writes one row, so the row count equals the longest
            // queue. A source with 3 queued records next to one with 5 is padded in rows 4 and 5.
            while (queues.Values.Any(x => x.Count > 0))
            {
                foreach(var dataStreamGroup in groupedDataStreams)
                {
                    var tempQueue = queues[dataStreamGroup.Key];
                    if(tempQueue.Count == 0)
                    {
                        // This tab stands for the empty Timestamp cell of the exhausted source.
                        sw.Write("\t");
                        // Empty string padding for this set
                        foreach(var thisDataStream in dataStreamGroup)
                        {
                            // A null measurement makes DetermineOutputForDataStream supply this
                            // stream's padding cells.
                            var allStringsToOutput = DetermineOutputForDataStream(null, shouldFlattenData, numericValues, thisDataStream, angularRateInDegs: angularRateInDegs);
                            for (var i = 0; i < allStringsToOutput.Length; i++)
                            {
                                sw.Write(allStringsToOutput[i]);
                                // A tab follows every cell except the last cell of the last stream
                                // of the last group, so rows end without a trailing tab; in a
                                // non-final group the last cell is also followed by a tab.
                                if (i != allStringsToOutput.Length - 1 || groupedDataStreams.Last().Key != dataStreamGroup.Key || dataStreamGroup.Last() != thisDataStream)
                                {
                                    sw.Write("\t");
                                }
                            }
                           
                        }
                        // Group spacer: together with the tab after the group's last cell, this
                        // yields the empty column that matches the header's double tab.
                        if (groupedDataStreams.Last().Key != dataStreamGroup.Key)
                        {
                            sw.Write("\t");
                        }
                        continue;
                    }
                    var record = tempQueue.Dequeue();
                    
                    // Elapsed time is in seconds since data.StartTime, so a record 2.5 s after the
                    // start writes 2.5 formatted with ElapsedTimeFormat; otherwise the absolute
                    // timestamp is written with TimeStampOutputFormat.
                    if (exportElapsedTime)
                    {
                        var elapsedTime = (record.Timestamp - data.StartTime).TotalSeconds;
                        sw.Write(elapsedTime.ToString(ElapsedTimeFormat) + "\t");
                    }
                    else
                    {
                        sw.Write(record.Timestamp.ToString(TimeStampOutputFormat) + '\t');
                    }
                    foreach (var thisDataStream in dataStreamGroup)
                    {
                        var allDataStreamsForDataRecord = new List<DataStream>(data.DataStreams);
                        var index = allDataStreamsForDataRecord.IndexOf(thisDataStream);

                        var measurementForRecord = record.Data[index];
                        // The tab rules for these cells match the padding branch above.
                        var stringsToOutput = DetermineOutputForDataStream(measurementForRecord, shouldFlattenData, numericValues, thisDataStream, angularRateInDegs);
                        for(var i = 0; i < stringsToOutput.Length; i++)
                        {
                            var stringToOutput = stringsToOutput[i];
                            sw.Write(stringToOutput);
                            
                            if(i != stringsToOutput.Length - 1 ||
                                (groupedDataStreams.Last().Key != dataStreamGroup.Key) || dataStreamGroup.Last() != thisDataStream)
                            {
                                sw.Write("\t");
                            }
                        }
                    }
                    if (groupedDataStreams.Last().Key != dataStreamGroup.Key)
                    {
                        sw.Write("\t");
                    }
                }
                sw.WriteLine();

                loopCount += 1;
                // This value runs from 20 and reaches 100 when a source's queue held every
                // record, since there are no more rows than records.
                var currentPercent = (loopCount * 80.0) / data.RecordCount + 20;
                if (currentPercent - currentPercentCommitted > 1.0)
                {
                    if (progressUpdate != null) progressUpdate(currentPercent);
                  
                    currentPercentCommitted = currentPercent;
                }
            }
            // StreamWriter buffers its output, so without this flush the last rows could stay
            // unwritten in the buffer.
            sw.Flush();
        }

        /// <summary>
        /// Writes one full line to a per-source file: the timestamp cell, then the cells of each
        /// listed stream, tab-separated with no trailing tab and no group spacer, since the file
        /// holds only one source. No padding is ever written here.
        /// </summary>
        private void WriteOutDataRecordForSensor(StreamWriter sw, DataRecord dr, bool exportElapsedTime, bool shouldFlattenData, bool numericValues, 
            IDataSet data, List<DataStream> dataStreamsForSensor, bool angularRateInDegs)
        {
            if (exportElapsedTime)
            {
                var elapsedTime = (dr.Timestamp - data.StartTime).TotalSeconds;
                sw.Write(elapsedTime.ToString(ElapsedTimeFormat) + "\t");
            }
            else
            {
                sw.Write(dr.Timestamp.ToString(TimeStampOutputFormat) + '\t');
            }

            foreach (var dataStream in dataStreamsForSensor)
            {
                var allDataStreamsForDataRecord = new List<DataStream>(data.DataStreams);
                var indexOfDataStreamInDataRecord = allDataStreamsForDataRecord.IndexOf(dataStream);

                var thisDataEntry = dr.Data[indexOfDataStreamInDataRecord];
                var stringArrayToOutput = DetermineOutputForDataStream(thisDataEntry, shouldFlattenData,
                                                                       numericValues, dataStream, angularRateInDegs);
                for(var i = 0; i < stringArrayToOutput.Length; i++)
                {
                    var str = stringArrayToOutput[i];
                    sw.Write(str);
                    if(i != stringArrayToOutput.Length - 1 || dataStreamsForSensor.Last() != dataStream)
                    {
                        sw.Write("\t");
                    }
                }
            }
            sw.WriteLine();
        }

        /// <summary>
        /// Splits the export into one file per SourceId. Each file gets its own header and only the
        /// records that pass the same non-null, non-NaN test as the combined export. Records are
        /// written as they are read, so there is a single pass and progress runs 0–100.
        /// </summary>
        private void ExportDataToIndividualFiles(IDataSet data, IProgram program, ISensorSystem sensorSystem, string saveLocation, bool shouldFlattenData,
            bool numericValues, bool exportElapsedTime, bool angularRateInDegs, Action<double> progressUpdate = null)
        {
            if (progressUpdate != null) progressUpdate(0);
            var allDataStreams = new List<DataStream>(data.DataStreams);

            var groupedDataStreams = from x in allDataStreams group x by x.SourceId;

            var fi = new FileInfo(saveLocation);
            // Pattern for per-source paths that puts the source tag between the file name and its
            // extension; for example, a SaveLocation of run.txt in folder out gives
            // out/run.{0}.txt.
            var fileFormatString = fi.DirectoryName + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(fi.Name) + ".{0}" + fi.Extension;

            var sensorDictionary = new Dictionary<string, StreamWriter>();
            try
            {
                //For each data stream source we create a separate file
                foreach (var dataStreamGroup in groupedDataStreams)
                {
                    var name = dataStreamGroup.Key;
                    // Only the part of the SourceId after its last dot is used, so Port.S1 gives
                    // run.S1.txt; an id without a dot is used whole.
                    var modelAndSerial = name.Split('.').Last();
                    var generatedFilePath = string.Format(fileFormatString, modelAndSerial);

                    // FileMode.Create overwrites an existing file. Two sources whose ids end in
                    // the same segment map to the same path; opening it a second time while the
                    // first writer holds it throws, and the finally block closes the writers
                    // already opened.
                    var newSw = new StreamWriter(File.Open(generatedFilePath, FileMode.Create));
                    sensorDictionary.Add(name, newSw);
                }

                // Write headers out
                var allDataStreamsGroupedArrangement = new List<DataStream>();
                foreach (var dataStreamGroup in groupedDataStreams)
                {
                    allDataStreamsGroupedArrangement.AddRange(dataStreamGroup.ToList());
                }

                foreach (var dataStreamGroup in groupedDataStreams)
                {
                    var sw = sensorDictionary[dataStreamGroup.Key];
                    // Each file gets a Timestamp column followed by the same column labels the
                    // combined export uses for this source, without spacers.
                    sw.Write("Timestamp");
                
                    foreach (var thisDataStream in dataStreamGroup)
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
                            var dataStreamName = thisDataStream.Name;
                            if (thisDataStream.Name == "Attitude")
                            {
                                dataStreamName = "Attitude.YawPitchRoll";
                            }
                            sw.Write(string.Format("\t{0} ({1}) - {2}", dataStreamName, units, sensorName));
                        }
                    }
                    sw.WriteLine();
                }

                var loopCount = 0;
                var currentPercentCommitted = 0.0;
                // Built once before the loop; IndexOf on it gives each stream's slot in
                // dataRecord.Data.
                var allDataStreamsForDataRecord = new List<DataStream>(data.DataStreams);
                foreach (var dataRecord in data)
                {
                    foreach (var dataStreamGroup in groupedDataStreams)
                    {
                        foreach (var thisDataStream in dataStreamGroup)
                        {
                            var index = allDataStreamsForDataRecord.IndexOf(thisDataStream);
                            if (dataRecord.Data[index] != null)
                            {
                                if ((dataRecord.Data[index] as double?).HasValue)
                                {
                                    if ((double.IsNaN((double)dataRecord.Data[index])))
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        var sw = sensorDictionary[dataStreamGroup.Key];
                                        // The record is written to this source's file at once, and
                                        // break stops further checks, so the record appears at
                                        // most once per file.
                                        WriteOutDataRecordForSensor(sw, dataRecord, exportElapsedTime, shouldFlattenData, numericValues, data, dataStreamGroup.ToList(), angularRateInDegs);
                                        break;
                                    }
                                }
                                else
                                {
                                    // Escape this for loop, because we already found a value that's not double
                                    var sw = sensorDictionary[dataStreamGroup.Key];
                                    WriteOutDataRecordForSensor(sw, dataRecord, exportElapsedTime, shouldFlattenData, numericValues, data, dataStreamGroup.ToList(), angularRateInDegs);
                                    break;
                                }
                            }
                        }
                    }
                
                    loopCount += 1;
                    // In a single pass each record is worth 100 / RecordCount percent, and
                    // reporting uses the same more-than-one-point step.
                    var percentCommitted = (100.0 * loopCount) / data.RecordCount;
                    if (percentCommitted - currentPercentCommitted > 1.0)
                    {
                        if (progressUpdate != null) progressUpdate(percentCommitted);
                    
                        currentPercentCommitted = percentCommitted;
                    }
                }
            }
            finally
            {
                // Also when a later file fails to open or a write throws: no handle stays held, and
                // what was written reaches its file.
                foreach (var sensorSW in sensorDictionary.Values)
                {
                    sensorSW.Flush();
                    sensorSW.Close();
                }
            }
        }

        /// <summary>
        /// File-based entry point. Without IndividualFiles, the whole export goes through the
        /// stream overload into one file at SaveLocation, created or overwritten. With it,
        /// per-source files are named from SaveLocation instead.
        /// </summary>
        public override void ExportDataToStream(IDataSet data, Dictionary<string, object> exportOptions, IProgram program, ISensorSystem sensorSystem, 
            Action<double> progressUpdate = null)
        {
            // Both keys must exist, with IndividualFiles holding a bool and SaveLocation a string.
            var individualFiles = (bool)exportOptions["IndividualFiles"];
            var saveLocation = (string)exportOptions["SaveLocation"];

            if (!individualFiles)
            {
                // The using block disposes the file stream even if the export throws.
                using (var outputStream = File.Open(saveLocation, FileMode.Create))
                {
                    ExportDataToStream(data, exportOptions, program, sensorSystem, outputStream, progressUpdate);
                    outputStream.Close();
                }
                return;
            }

            // These options are read here only for the per-file path; the stream overload reads
            // them itself.
            var shouldFlattenData = (bool)exportOptions["FlattenValues"];
            var numericValues = (bool)exportOptions["NumericValues"];
            var exportElapsedTime = (bool)exportOptions["ExportElapsedTime"];
            var angularRateInDegs = (bool)exportOptions["AngularRateInDegsSec"];

            ExportDataToIndividualFiles(data, program, sensorSystem, saveLocation, shouldFlattenData, numericValues, exportElapsedTime, angularRateInDegs, progressUpdate);
        }

        /// <summary>
        /// Returns the measurements in newDataStreamOrdering order by using each stream's index in
        /// the original list; for example, original A, B, C with values 1, 2, 3 and new order C, A
        /// gives 3, 1. A stream missing from the original list gives index -1, which throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static double[] ReorderMeasurements(IList<DataStream> originalDataStreamOrdering, IEnumerable<DataStream> newDataStreamOrdering, double[] meausurementsOriginalOrdering)
        {
            var measurementReordering = new List<double>();

            foreach (var newDataStream in newDataStreamOrdering)
            {
                var indexInOriginal = originalDataStreamOrdering.IndexOf(newDataStream);
                measurementReordering.Add(meausurementsOriginalOrdering[indexInOriginal]);
            }

            return measurementReordering.ToArray();
        }
    }
}
