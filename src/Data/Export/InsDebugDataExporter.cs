/*
 * Exports a recording that mixes IMU, INS and GPE packets from one or more sensors. Each record's
 * packet type is decided by which named data streams hold values in it. For a file output, records
 * are split per sensor source into temporary backing files and written as three tab-separated
 * outputs: IMU goes to the given stream, and INS and GPE go to files named in the export options.
 * In those outputs the sensors sit side by side, and each carries a column of time aligned to its
 * latest GPS fix. For a MemoryStream output, IMU records are merged with a nearby INS record of
 * the same source, GPE records are dropped, and the result goes through
 * IndividualTimeScaleExporter. Progress is reported on a 0–100 scale split between sorting and
 * saving phases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ComponentFactory.Krypton.Toolkit;
using TorteDex.SensorExplorer.Model.ProgramSystem;
using TorteDex.SensorExplorer.Model.Systems;
using Math = System.Math;

namespace TorteDex.SensorExplorer.Model.Data.Export
{
    /// <summary>
    /// Configured with a directory for temporary backing files. ExportDataToStream is the entry
    /// point and picks the output path by the exact runtime type of the stream.
    /// </summary>
    public class InsDebugDataExporter : DataExporter
    {
        /// <summary>
        /// The four constants are percentage shares of the progress scale: IMU sorting 0–30, IMU
        /// saving 30–80, GPE sorting 80–85 and GPE saving 85–100. The progress formulas below add
        /// them as offsets.
        /// </summary>
        private const int EstimatedTimeForSortingImuData = 30;
        private const double EstimatedPercentForSavingImuData = 50;
        private const int EstimatedTimeForSortingGpeData = 5;
        private const double EstimatedTimeForSavingGpeData = 15;
        /// <summary>
        /// A record counts as a GPE packet only if every one of these names has a value in at least
        /// one same-named stream; the IMU and INS lists below work the same way. OnBoardTimer is in
        /// all three lists, and GpsTow and GpsWeek are shared by GPE and INS, so the other names
        /// are what tell the types apart.
        /// </summary>
        private static readonly string[] DataStreamNamesForGpePackets = new[] {"GpsTow", "GpsWeek", "GpsFix", "NumberOfSatellites", "GpsPositionEcef", "GpsVelocityEcef", "GpsPositionAccuracyEcef", "GpsVelocityUncertainty", "GpsTimeUncertainty", "OnBoardTimer"};
        private static readonly string[] DataStreamNamesForImuPackets = new[] {"Acceleration", "Magnetic", "UncompensatedAngularRate", "Temperature", "Pressure", "OnBoardTimer"};
        private static readonly string[] DataStreamNamesForInsPackets = new[] {"GpsTow", "GpsWeek", "InsStatus", "Attitude", "YawPitchRoll", "Position", "EstimatedPositionLla", "EstimatedVelocityNed", "YawPitchRollUncertainty", "EstimatedPositionUncertainty", "EstimatedVelocityUncertainty", "OnBoardTimer"};

        /// <summary>
        /// Directory in which every temporary backing file is created, each under a fresh GUID name
        /// with the .exportBackingFile extension.
        /// </summary>
        private readonly string _tempBackingFileLocation;

        /// <summary>
        /// Builds an array whose i-th entry is the measurement found at the original position of
        /// the i-th new stream. For example, original [A,B,C] with values [1,2,3] and new order
        /// [C,A] gives [3,1]. Every new stream must appear in the original list, since IndexOf
        /// returns -1 otherwise and the array index throws.
        /// </summary>
        private static object[] ReorderMeasurements(IList<DataStream> originalDataStreamOrdering, IEnumerable<DataStream> newDataStreamOrdering, object[] meausurementsOriginalOrdering)
        {
            var reordered = new List<object>();
            foreach (var dataStream in newDataStreamOrdering)
            {
                var originalIndex = originalDataStreamOrdering.IndexOf(dataStream);
                reordered.Add(meausurementsOriginalOrdering[originalIndex]);
            }
            return reordered.ToArray();
        }

        public InsDebugDataExporter(string tempBackingFileLocation)
        {
            _tempBackingFileLocation = tempBackingFileLocation;
        }

        public override bool SupportsDataPreview => true;

        /// <summary>
        /// Returns the source id of the first stream whose column is non-null, so a record's source
        /// is decided by its first value. A record with every column null throws
        /// InvalidOperationException.
        /// </summary>
        private static string DeterminePacketSensorSource(DataRecord dataRecord, IList<DataStream> dataStreams)
        {
            for (var idx = 0; idx < dataRecord.Data.Length; idx++)
            {
                if (dataRecord.Data[idx] != null)
                    return dataStreams[idx].SourceId;
            }
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Single-output path: copies the data set into one backing file, drops GPE records and
        /// merges each IMU record with a later INS record of the same source. It then exports that
        /// file with IndividualTimeScaleExporter. The backing file is deleted in the finally block.
        /// </summary>
        private void ExportInsImuDataToStream(IDataSet data, Stream outputStream, Dictionary<string, object> exportOptions, IProgram program, ISensorSystem sensorSystem, Action<double> progressUpdate)
        {
            // Bounds the look-ahead: the INS record merged into an IMU record must be among the
            // next 100 buffered records, otherwise the IMU record is written unmerged.
            const int MaxRecordsToBuffer = 100;

            if (progressUpdate != null)
                progressUpdate(0);

            // Create a temporary file for us to write our modified data stream to, so that we can call standard export method to handle specified units, times, etc. even though there are different packet types
            var tempName = Guid.NewGuid() + ".exportBackingFile";
            var tempFileDest = Path.Combine(_tempBackingFileLocation, tempName);
            // Uses the data set's full stream list, so appended and merged records keep the same
            // column layout as the input.
            var dataWriteBack = FileBackedDataSet_v0_1_3.CreateNew(data.DataStreams, tempFileDest);

            // Set beginning time to minimum time, to get around the fact that if we're only recording imu and ins packets we may never see a gps packet
            dataWriteBack.StartTime = DateTime.MinValue;
            dataWriteBack.Name = "ExportBackingFile";

            try
            {
                // Export only the Imu and Ins packets from a .sng file that collects imu, ins and gps packets
                var imuInsDataRecords = new List<DataRecord>();
                // The first record, if there is one, is read before the loop so that the loop's
                // queue starts non-empty.
                var dataEnumerator = data.GetEnumerator();
                if (dataEnumerator.MoveNext())
                    imuInsDataRecords.Add(dataEnumerator.Current);

                var dataStreams = new List<DataStream>(data.DataStreams);

                var reachedEndOfData = false;
                var recordCount = 0;
                var lastUpdate = 0.0;
                // reachedEndOfData becomes true when the enumerator is exhausted. The loop then
                // writes the records still buffered.
                while (imuInsDataRecords.Count > 0)
                {
                    // Records are taken from the front of the buffer, so output keeps input order,
                    // except that merged INS records leave their own position.
                    var packetToCheck = imuInsDataRecords[0];
                    imuInsDataRecords.RemoveAt(0);
                    recordCount++;
                    // Sorting covers the first 30 percent: with 1000 records, record 500 gives 500
                    // * 30 / 1000 = 15. An update is sent only once the value has grown by more
                    // than one point since the last one.
                    var percentDone = recordCount * (double)EstimatedTimeForSortingImuData / data.RecordCount;
                    if (percentDone - lastUpdate > 1)
                    {
                        if(progressUpdate != null)
                            progressUpdate(percentDone);
                        lastUpdate = percentDone;
                    }

                    // Refilled after the front record is removed, so the buffer holds up to the
                    // 100 records following packetToCheck until the enumerator runs out.
                    while (imuInsDataRecords.Count < MaxRecordsToBuffer && !reachedEndOfData)
                    {
                        reachedEndOfData = !dataEnumerator.MoveNext();
                        if(!reachedEndOfData)
                            imuInsDataRecords.Add(dataEnumerator.Current);
                    }

                    // GPE records are dropped here. This test runs before the IMU test, so a
                    // record that satisfies both name lists is dropped too.
                    if (CheckIfVnGpePacket(packetToCheck, dataStreams))
                        continue;
                    // Records that are neither GPE nor IMU, including INS records not merged, skip
                    // this block and are appended unchanged.
                    if (CheckIfVnImuPacket(packetToCheck, dataStreams))
                    {
                        // The IMU record's source is taken from its first non-null column. Only
                        // buffered records whose first non-null column has the same source are
                        // candidates.
                        var packetId = DeterminePacketSensorSource(packetToCheck, dataStreams);
                        // Only the next navigation record of the same sensor is merged.
                        for (var idx = 0; idx < imuInsDataRecords.Count; idx++)
                        {
                            var candidateRecord = imuInsDataRecords[idx];
                            if (packetId != DeterminePacketSensorSource(candidateRecord, dataStreams))
                                continue;
                            if (CheckIfVnInsPacket(candidateRecord, dataStreams))
                            {
                                // IMU values win wherever both records have a column set. The INS
                                // record is removed from the buffer so it is not written a second
                                // time.
                                packetToCheck = MergeImuAndInsOrInsStateDataRecords(packetToCheck, candidateRecord);
                                imuInsDataRecords.RemoveAt(idx);
                                break;
                            }
                            else if (CheckIfVnInsPacket(candidateRecord, dataStreams))
                            {
                                packetToCheck = MergeImuAndInsOrInsStateDataRecords(packetToCheck, candidateRecord);
                                imuInsDataRecords.RemoveAt(idx);
                            }
                        }
                    }

                    dataWriteBack.AppendRecord(packetToCheck);
                }
                // Finalized before being handed to the exporter, which reads it back as a data
                // set.
                dataWriteBack.FinalizeRecording();

                var exporter = new IndividualTimeScaleExporter();

                // Maps the inner exporter's 0–100 progress onto 30–80: for example, x = 50 gives
                // 50 * 50 / 100 + 30 = 55.
                Action<double> individualUpdate = x =>
                {
                    if (progressUpdate != null)
                        progressUpdate(x * EstimatedPercentForSavingImuData / 100 + EstimatedTimeForSortingImuData);
                };

                exporter.ExportDataToStream(dataWriteBack, exportOptions, program, sensorSystem, outputStream, individualUpdate);
            }
            finally
            {
                // The backing file goes also when sorting or the export throws.
                dataWriteBack.Delete();
            }
        }

        /// <summary>
        /// Builds a record with the IMU record's timestamp. Each column takes the IMU value if set,
        /// else the INS value, else stays null; for example, IMU [a, null, null] and INS [x, y,
        /// null] give [a, y, null]. The INS record needs at least as many columns as the IMU
        /// record.
        /// </summary>
        private static DataRecord MergeImuAndInsOrInsStateDataRecords(DataRecord imuDr, DataRecord insDr)
        {
            var newData = new object[imuDr.Data.Length];
            for (var idx = 0; idx < imuDr.Data.Length; idx++)
            {
                if (imuDr.Data[idx] != null)
                    newData[idx] = imuDr.Data[idx];
                else if (insDr.Data[idx] != null)
                    newData[idx] = insDr.Data[idx];
            }
            return new DataRecord(imuDr.Timestamp, newData);
        }

        /// <summary>
        /// Returns the record's values for desiredFields in that order, locating each field by its
        /// position in recordDataStreams. Every desired field must be present in that list.
        /// </summary>
        private static object[] ExtractFieldSubset(DataRecord record, IList<DataStream> recordDataStreams, IList<DataStream> desiredFields)
        {
            var data = new object[desiredFields.Count];
            for (var idx = 0; idx < desiredFields.Count; idx++)
            {
                data[idx] = record.Data[recordDataStreams.IndexOf(desiredFields[idx])];
            }
            return data;
        }

        /// <summary>
        /// True only when, for every GPE name, the data set has at least one stream of that name
        /// and at least one of those streams is non-null in this record. Streams of any source
        /// count, so values from different sources can together satisfy the test. A data set
        /// lacking any listed name makes every record fail.
        /// </summary>
        private static bool CheckIfVnGpePacket(DataRecord dataRecord, IList<DataStream> dataSetDataStreams)
        {
            foreach (var dsToMatch in DataStreamNamesForGpePackets)
            {
                var matchingDataStreams = dataSetDataStreams.Where(x => x.Name == dsToMatch);
                if (matchingDataStreams.Count() == 0)
                    return false;
                
                bool foundData = false;
                foreach (var stream in matchingDataStreams)
                {
                    var streamIndex = dataSetDataStreams.IndexOf(stream);
                    if (dataRecord.Data[streamIndex] != null)
                    {
                        foundData = true;
                        break;
                    }
                }
                if (!foundData)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Same test as CheckIfVnGpePacket, against the IMU stream names.
        /// </summary>
        private static bool CheckIfVnImuPacket(DataRecord dataRecord, IList<DataStream> dataSetDataStreams)
        {
            foreach (var dsToMatch in DataStreamNamesForImuPackets)
            {
                var matchingDataStreams = dataSetDataStreams.Where(x => x.Name == dsToMatch);
                if (matchingDataStreams.Count() == 0)
                    return false;

                bool foundData = false;
                foreach (var stream in matchingDataStreams)
                {
                    var streamIndex = dataSetDataStreams.IndexOf(stream);
                    if (dataRecord.Data[streamIndex] != null)
                    {
                        foundData = true;
                        break;
                    }
                }
                if (!foundData)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Same test as CheckIfVnGpePacket, against the INS stream names.
        /// </summary>
        private static bool CheckIfVnInsPacket(DataRecord dataRecord, IList<DataStream> dataSetDataStreams)
        {
            foreach (var dsToMatch in DataStreamNamesForInsPackets)
            {
                var matchingDataStreams = dataSetDataStreams.Where(x => x.Name == dsToMatch);
                if (matchingDataStreams.Count() == 0)
                    return false;

                bool foundData = false;
                foreach (var stream in matchingDataStreams)
                {
                    var streamIndex = dataSetDataStreams.IndexOf(stream);
                    if (dataRecord.Data[streamIndex] != null)
                    {
                        foundData = true;
                        break;
                    }
                }
                if (!foundData)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Copies only GPE records, cut down to the data set's GPE-named streams, into a backing
        /// file and exports that file with IndividualTimeScaleExporter.
        /// </summary>
        private void ExportGpeDataToStream(IDataSet data, Stream outputStream, Dictionary<string, object> exportOptions, IProgram program, ISensorSystem sensorSystem, Action<double> progressUpdate)
        {
            // Keeps every stream whose name is in the GPE list, for all sources, in the data set's
            // own order, which becomes the backing file's column order.
            var gpeDataStreams = data.DataStreams.Where(ds => DataStreamNamesForGpePackets.Contains(ds.Name)).ToList();

            var tempName = Guid.NewGuid() + ".exportBackingFile";
            var tempFileDest = Path.Combine(_tempBackingFileLocation, tempName);
            var dataWriteBack = FileBackedDataSet_v0_1_3.CreateNew(gpeDataStreams.ToArray(), tempFileDest);

            // Set beginning time to minimum time, to get around the fact that if we're only recording imu and ins packets we may never see a gps packet
            dataWriteBack.StartTime = DateTime.MinValue;
            dataWriteBack.Name = "ExportBackingFile";

            var dataEnumerator = data.GetEnumerator();
            var dataStreams = new List<DataStream>(data.DataStreams);

            var recordCount = 0;
            var lastUpdate = 0.0;
            while (dataEnumerator.MoveNext())
            {
                var packetToCheck = dataEnumerator.Current;
                recordCount++;
                // GPE sorting covers 80–85, with the 30 and 50 shares before it added as an
                // offset. For example, record 200 of 1000 gives 200 * 5 / 1000 + 80 = 81.
                double percentDone = recordCount * (double)EstimatedTimeForSortingGpeData / data.RecordCount + EstimatedTimeForSortingImuData + EstimatedPercentForSavingImuData;
                if (percentDone - lastUpdate > 1)
                {
                    if (progressUpdate != null)
                        progressUpdate(percentDone);
                    lastUpdate = percentDone;
                }

                var gpePacketDetected = CheckIfVnGpePacket(packetToCheck, dataStreams);

                if (!gpePacketDetected)
                    continue;

                // Re-projects the full-width record onto the backing file's narrower stream list
                // so column positions match that file.
                var transformedData = ExtractFieldSubset(packetToCheck, dataStreams, gpeDataStreams);
                var transformedDataRecord = new DataRecord(packetToCheck.Timestamp, transformedData);

                dataWriteBack.AppendRecord(transformedDataRecord);
            }
            dataWriteBack.FinalizeRecording();

            // Export the modified data stream as though it is just a .sng file
            var exporter = new IndividualTimeScaleExporter();
            Action<double> individualUpdate = x => 
            {
                if (progressUpdate != null)
                    progressUpdate(x * EstimatedTimeForSavingGpeData / 100 + EstimatedTimeForSortingImuData + EstimatedPercentForSavingImuData + EstimatedTimeForSortingGpeData);
            };
            exporter.ExportDataToStream(dataWriteBack, exportOptions, program, sensorSystem, outputStream);

            dataWriteBack.Delete();
        }

        /// <summary>
        /// Writes one header line. Each source group gets a Timestamp column, its stream columns
        /// labelled "name (unit) - sensor" and a trailing aligned-time column, with an empty column
        /// between groups. The column count per group must match what WriteOutToFinalExportFile
        /// writes for each row.
        /// </summary>
        private void WriteOutGroupedHeaders(StreamWriter streamWriter, IEnumerable<IGrouping<string, DataStream>> groupedDataStreams, bool shouldFlattenData, ISensorSystem sensorSystem)
        {
            //write all headers
            foreach (var dataStreamGroup in groupedDataStreams)
            {
                streamWriter.Write("Timestamp");
                foreach (var dataStream in dataStreamGroup)
                {
                    // determine human name of sensor
                    var sensor = sensorSystem.GetAssociatedSensorSource(dataStream);
                    // The label is the sensor's name with its source id in brackets when
                    // sensorSystem knows the source, otherwise the bare source id.
                    string humanSensorName = null;
                    if (sensor != null)
                    {
                        // add sensor name and source to sensor name
                        humanSensorName = $"{sensor.Name} ({dataStream.SourceId})";
                    }
                    else
                    {
                        humanSensorName = dataStream.SourceId;
                    }

                    string[] headerNames;
                    string unit;
                    // Returns the per-component header names, which may be null, and passes the
                    // stream's unit out through the out parameter.
                    headerNames = GetHeaderNamesAndUnits(dataStream, out unit, true);
                    // With flattening, each component gets its own column sharing the stream's
                    // unit. Columns whose name starts with GpsTimestampLocalTime get n/a instead.
                    if (shouldFlattenData && headerNames != null)
                    {
                        // write header
                        foreach (var header in headerNames)
                        {
                            var headerunit = unit;
                            if (header.StartsWith("GpsTimestampLocalTime"))
                                headerunit = "n/a";

                            streamWriter.Write(string.Format("\t{0} ({1}) - {2}", header, headerunit, humanSensorName));
                        }
                    }
                    else if (dataStream.Name == "GpsWeek")
                    {
                        // GpsWeek is split into its component columns whether or not flattening is
                        // on, so this branch needs its header names to be non-null.
                        foreach (var header in headerNames)
                        {
                            var headerunit = unit;
                            if (header.StartsWith("GpsTimestampLocalTime"))
                                headerunit = "n/a";

                            streamWriter.Write(string.Format("\t{0} ({1}) - {2}", header, headerunit, humanSensorName));
                        }
                    }
                    else
                    {
                        // An unflattened stream gets one column under its stream name; Attitude is
                        // labelled Attitude.YawPitchRoll.
                        var dataStreamName = dataStream.Name;
                        if (dataStream.Name == "Attitude")
                            dataStreamName = "Attitude.YawPitchRoll";

                        streamWriter.Write(string.Format("\t{0} ({1}) - {2}", dataStreamName, unit, humanSensorName));
                    }
                }

                // Write out an extra time stamp column at the end all groups headers to say that every time scale will match this time stamp in the csv file
                streamWriter.Write("\tAlignedGpsTimestampLocalTime (n/a)");

                // Put a spacer between groups unless we are the last group
                if(groupedDataStreams.Last().Key != dataStreamGroup.Key)
                    streamWriter.Write("\t\t");
            }
            // A single line break after all groups puts the groups side by side on one header row.
            streamWriter.WriteLine();
        }

        /// <summary>
        /// Splits the data set into per-source IMU, INS and GPE backing files. Each record's
        /// trailing aligned-time column is filled from the last GPE record seen for its source.
        /// Files exist only for sources in groupedImuDataStreams. The returned list holds the IMU,
        /// INS and GPE dictionaries in that order, which the caller pairs with its writers by
        /// index.
        /// </summary>
        private List<Dictionary<string, FileBackedDataSet_v0_1_3>> SortIntoBackingFiles(IDataSet data, IEnumerable<IGrouping<string, DataStream>> groupedImuDataStreams, List<DataStream> imuDataStreams, List<DataStream> insDataStreams, List<DataStream> gpeDataStreams)
        {
            // Create temporary files for each sensor id to write data stream to, so that we can export each sensor separately
            var imuBackingFiles = new Dictionary<string, FileBackedDataSet_v0_1_3>();
            var insBackingFiles = new Dictionary<string, FileBackedDataSet_v0_1_3>();
            var gpeBackingFiles = new Dictionary<string, FileBackedDataSet_v0_1_3>();

            foreach (var sensorGroup in groupedImuDataStreams)
            {
                // Create backing file just for for IMU packets for this sensor id

                // Every backing sensor we will add a fake time stamp to align this end product with other speciifc time stamps at a later point
                var selectedStreams = imuDataStreams.Where(x => x.SourceId == sensorGroup.Key).ToList();
                // Every backing file gets one extra trailing DateTime column for the aligned time.
                // A sensor with no navigation or satellite streams gets that column alone in those
                // backing files, which stay empty, so the user is warned when they are written out.
                selectedStreams.Add(new DataStream("LocalTimeAlignedToGps", typeof(DateTime), "n/a", selectedStreams.First().SourceId, 0));
                var tempName = Guid.NewGuid() + ".exportBackingFile";
                var tempFileDest = Path.Combine(_tempBackingFileLocation, tempName);
                var imuBackingFile = FileBackedDataSet_v0_1_3.CreateNew(selectedStreams.ToArray(), tempFileDest);
                imuBackingFile.StartTime = DateTime.MinValue;
                imuBackingFile.Name = "ExportBackingFile";
                // All three dictionaries are keyed by the IMU group's source id, so they share one
                // set of keys.
                imuBackingFiles.Add(sensorGroup.Key, imuBackingFile);

                // Create backing file just for for INS packets for this sensor id
                var selectedInsStreams = insDataStreams.Where(x => x.SourceId == sensorGroup.Key).ToList();
                selectedInsStreams.Add(new DataStream("LocalTimeAlignedToGps", typeof(DateTime), "n/a", sensorGroup.Key, 0));
                var tempNameIns = Guid.NewGuid() + ".exportBackingFile";
                var tempFileDestIns = Path.Combine(_tempBackingFileLocation, tempNameIns);
                var insBackingFile = FileBackedDataSet_v0_1_3.CreateNew(selectedInsStreams.ToArray(), tempFileDestIns);
                insBackingFile.StartTime = DateTime.MinValue;
                insBackingFile.Name = "ExportBackingFile";
                insBackingFiles.Add(sensorGroup.Key, insBackingFile);
                
                // Create backing file just for for GPE packets for this sensor id
                var selectedGpeStreams = gpeDataStreams.Where(x => x.SourceId == sensorGroup.Key).ToList();
                selectedGpeStreams.Add(new DataStream("LocalTimeAlignedToGps", typeof(DateTime), "n/a", sensorGroup.Key, 0));
                var tempNameGpe = Guid.NewGuid() + ".exportBackingFile";
                var tempFileDestGpe = Path.Combine(_tempBackingFileLocation, tempNameGpe);
                var gpeBackingFile = FileBackedDataSet_v0_1_3.CreateNew(selectedGpeStreams.ToArray(), tempFileDestGpe);
                gpeBackingFile.StartTime = DateTime.MinValue;
                gpeBackingFile.Name = "ExportBackingFile";
                gpeBackingFiles.Add(sensorGroup.Key, gpeBackingFile);
            }

            // Holds, per source, the on-board timer value and local time of the latest GPE record.
            // Each GPE record replaces it, so later records align to the newest fix.
            var gpsTimeAnchors = new Dictionary<string, Tuple<int, DateTime>>();

            // Records are read once in data set order, so an anchor affects only records after its
            // GPE record. IMU and INS records before a source's first GPE record get a null
            // aligned time.
            foreach (var dataRecord in data)
            {
                // determine origin
                var sourceId = DetermineSourceIdForDataRecord(dataRecord, data.DataStreams);

                // Compacts the record to its non-null values. These must line up one-to-one, in
                // order, with the matching backing file's streams minus the trailing column, which
                // the aligned time appended below then fills.
                var newData = ExtractNonNullData(dataRecord);

                // Classification order is IMU, then INS, then GPE, and records matching none are
                // not written. sourceId must be a key from the IMU groups, or the dictionary
                // indexer throws KeyNotFoundException.
                if (CheckIfVnImuPacket(dataRecord, data.DataStreams))
                {
                    // The OnBoardTimer position is looked up in the backing file's own stream
                    // list, which indexes the compacted values. Single throws unless that file has
                    // exactly one OnBoardTimer stream.
                    var onBoardTimerDataStream = imuBackingFiles[sourceId].DataStreams.Where(x => x.Name == "OnBoardTimer").Single();
                    var onBoardTimerIndex = imuBackingFiles[sourceId].DataStreams.ToList().IndexOf(onBoardTimerDataStream);
                    // The timer value must be boxed as an int for this unboxing cast to succeed.
                    var currentOnBoardTime = (int) newData[onBoardTimerIndex];

                    if (!gpsTimeAnchors.ContainsKey(sourceId))
                        newData.Add(null);
                    else
                        newData.Add(ComputeAlignedTime(currentOnBoardTime, gpsTimeAnchors[sourceId].Item1, gpsTimeAnchors[sourceId].Item2));

                    var newDataRecord = new DataRecord(dataRecord.Timestamp, newData.ToArray());
                    imuBackingFiles[sourceId].AppendRecord(newDataRecord);
                }
                else if (CheckIfVnInsPacket(dataRecord, data.DataStreams))
                {
                    var onBoardTimerDataStream = insBackingFiles[sourceId].DataStreams.Where(x => x.Name == "OnBoardTimer").Single();
                    var onBoardTimerIndex = insBackingFiles[sourceId].DataStreams.ToList().IndexOf(onBoardTimerDataStream);
                    var currentOnBoardTime = (int)newData[onBoardTimerIndex];

                    if (!gpsTimeAnchors.ContainsKey(sourceId))
                        newData.Add(null);
                    else
                        newData.Add(ComputeAlignedTime(currentOnBoardTime, gpsTimeAnchors[sourceId].Item1, gpsTimeAnchors[sourceId].Item2));

                    var newDataRecord = new DataRecord(dataRecord.Timestamp, newData.ToArray());
                    insBackingFiles[sourceId].AppendRecord(newDataRecord);
                }
                else if (CheckIfVnGpePacket(dataRecord, data.DataStreams))
                {
                    var onBoardTimerDataStream = gpeBackingFiles[sourceId].DataStreams.Where(x => x.Name == "OnBoardTimer").Single();
                    var onBoardTimerIndex = gpeBackingFiles[sourceId].DataStreams.ToList().IndexOf(onBoardTimerDataStream);
                    var currentOnBoardTime = (int) newData[onBoardTimerIndex];

                    var gpsTowDataStream = gpeBackingFiles[sourceId].DataStreams.Where(x => x.Name == "GpsTow").Single();
                    var gpsTowIndex = gpeBackingFiles[sourceId].DataStreams.ToList().IndexOf(gpsTowDataStream);
                    // GpsTow must be stored as a double and GpsWeek as a ushort, since an unboxing
                    // cast to any other type throws InvalidCastException.
                    var gpsTow = (double) newData[gpsTowIndex];

                    var gpsWeekDataStream = gpeBackingFiles[sourceId].DataStreams.Where(x => x.Name == "GpsWeek").Single();
                    var gpsWeekIndex = gpeBackingFiles[sourceId].DataStreams.ToList().IndexOf(gpsWeekDataStream);
                    // ReSharper disable once RedundantCast
                    var gpsWeek = (ushort) newData[gpsWeekIndex];

                    // Pairs this record's timer value with its GPS time converted to local time.
                    // ComputeAlignedTime measures later timer values of this source from that
                    // reference point.
                    gpsTimeAnchors[sourceId] = new Tuple<int, DateTime>(currentOnBoardTime, ConvertGpsTimeWeekToLocalTime(gpsTow, gpsWeek));

                    // Computed against the anchor just set, the timer difference is zero, so a GPE
                    // record's aligned time equals its own converted GPS time.
                    newData.Add(ComputeAlignedTime(currentOnBoardTime, gpsTimeAnchors[sourceId].Item1, gpsTimeAnchors[sourceId].Item2));

                    var newDataRecord = new DataRecord(dataRecord.Timestamp, newData.ToArray());
                    gpeBackingFiles[sourceId].AppendRecord(newDataRecord);
                }
            }
            // Every backing file is finalized, including those that received no records.
            imuBackingFiles.ToList().ForEach(x => x.Value.FinalizeRecording());
            insBackingFiles.ToList().ForEach(x => x.Value.FinalizeRecording());
            gpeBackingFiles.ToList().ForEach(x => x.Value.FinalizeRecording());

            return new List<Dictionary<string, FileBackedDataSet_v0_1_3>> {imuBackingFiles, insBackingFiles, gpeBackingFiles};
        }

        /// <summary>
        /// Returns the record's non-null values in column order; for example, [null, 3, null, 7]
        /// gives [3, 7].
        /// </summary>
        private static List<object> ExtractNonNullData(DataRecord dr)
        {
            var newData = new List<object>();
            foreach (var o in dr.Data)
            {
                if (o != null)
                    newData.Add(o);
            }
            return newData;
        }

        /// <summary>
        /// Same as DeterminePacketSensorSource but over an array; it throws a plain Exception when
        /// every column is null.
        /// </summary>
        private static string DetermineSourceIdForDataRecord(DataRecord dr, DataStream[] dataSetDataStreams)
        {
            for (var idx = 0; idx < dr.Data.Length; idx++)
            {
                if (dr.Data[idx] != null)
                    return dataSetDataStreams[idx].SourceId;
            }
            throw new Exception();
        }

        /// <summary>
        /// Writes the data rows for one output. Each row places the next record of every source
        /// side by side in sourceIdOrdering order, so rows pair records by position within each
        /// source, not by time. A source that has run out is padded with blank columns until the
        /// longest source is done. Returns true if some source had no records, after warning the
        /// user.
        /// </summary>
        private bool WriteOutToFinalExportFile(StreamWriter sw, Dictionary<string, FileBackedDataSet_v0_1_3> backingFiles, string[] sourceIdOrdering, bool shouldFlattenData, bool numericValues)
        {
            // Get mutliple enumerator
            var sensorIdToEnumerator = new Dictionary<string, IEnumerator<DataRecord>>();
            foreach (var sourceId in sourceIdOrdering)
            {
                sensorIdToEnumerator.Add(sourceId, backingFiles[sourceId].GetEnumerator());
                // Each enumerator stays one record ahead, so a sensor is done once its last
                // record is written.
                sensorIdToEnumerator[sourceId].MoveNext();
            }
            // Entry i is set once source i's last record has been written; the loop ends when
            // every entry is set.
            var doneWritingDataset = new bool[sourceIdOrdering.Length];
            var hasScopeErrorBeenDetected = false;
            bool doneEnumeratingDatasets;
            // The do-while writes at least one line, even when every source is empty.
            do
            {
                for (var datasetIdx = 0; datasetIdx < sourceIdOrdering.Length; datasetIdx++)
                {
                    var curEnumerator = sensorIdToEnumerator[sourceIdOrdering[datasetIdx]];
                    // The leading tab stands in for the empty Timestamp column. Each stream then
                    // gets the blank output that DetermineOutputForDataStream gives for null,
                    // keeping the column count of a full row.
                    if (doneWritingDataset[datasetIdx])
                    {
                        // if we are done writing out this data set we still have to write out blank values all the other columns in this set
                        sw.Write("\t");
                        foreach (var ds in backingFiles[sourceIdOrdering[datasetIdx]].DataStreams)
                        {
                            var outputStrings = DetermineOutputForDataStream(null, shouldFlattenData, numericValues, ds, true);
                            foreach (var outputString in outputStrings)
                            {
                                sw.Write(outputString);
                                // A tab follows every value except the very last one of the row,
                                // that is, the last string of the last stream of the last source.
                                if (outputStrings.Last() != outputString || datasetIdx + 1 != sourceIdOrdering.Length || backingFiles[sourceIdOrdering[datasetIdx]].DataStreams.Last() != ds)
                                    sw.Write("\t");
                            }
                        }
                    }
                    else
                    {
                        var dr = curEnumerator.Current;
                        // Advanced before the current record is written, so the done flag is
                        // already set on the row that holds the source's last record.
                        doneWritingDataset[datasetIdx] = !curEnumerator.MoveNext();
                        // Current is null only when this sensor has no record at all. This is
                        // treated as the sign that the expected output was not configured, and
                        // the user is warned.
                        if(dr == null)
                        {
                            doneWritingDataset[datasetIdx] = true;
                            KryptonMessageBox.Show("Sensor Explorer was unable to export the data using the 'INS Debug' export option. This could be caused by one of the following conditions:\n\n  - The sensor was not configured to output the asynchronous data type 'INS Debug'.\n  - The sensor was not configured to append the OnBoardTimer to asynchronous data output.", "Invalid Async Output Type Detected", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                            hasScopeErrorBeenDetected = true;
                            continue;
                        }
                        // The record's own timestamp fills the Timestamp column; the aligned time
                        // is the last stream column of the backing file.
                        sw.Write(dr.Timestamp.ToString(TimeStampOutputFormat) + "\t");
                        foreach (var ds in backingFiles[sourceIdOrdering[datasetIdx]].DataStreams)
                        {
                            // Each value is read at the stream's position in the backing file's
                            // stream list, which is also the record's column order.
                            var dsList = new List<DataStream>(backingFiles[sourceIdOrdering[datasetIdx]].DataStreams);
                            var dataStreamIndex = dsList.IndexOf(ds);
                            var dataForDataStream = dr.Data[dataStreamIndex];
                            var outputStrings = DetermineOutputForDataStream(dataForDataStream, shouldFlattenData, numericValues, ds, true);
                            for (var i = 0; i < outputStrings.Length; i++)
                            {
                                var outputString = outputStrings[i];
                                sw.Write(outputString);
                                if (i != outputStrings.Length - 1 || datasetIdx+ 1 != sourceIdOrdering.Length || backingFiles[sourceIdOrdering[datasetIdx]].DataStreams.Last() != ds)
                                    sw.Write("\t");
                            }
                        }
                    }
                    // After every source but the last, a second tab adds the empty spacer column
                    // that WriteOutGroupedHeaders puts between groups.
                    if (datasetIdx != sourceIdOrdering.Length - 1)
                        sw.Write("\t");
                }
                sw.WriteLine();

                // Determine if all the files we are writing together have reached their ends, Ims, Ins and GPE is a row of data there may not be any values
                doneEnumeratingDatasets = doneWritingDataset.All(x => x);

            } while (!doneEnumeratingDatasets);

            return hasScopeErrorBeenDetected;
        }

        /// <summary>
        /// Treats the on-board timer as microseconds that wrap every 1,000,000 counts and returns
        /// the anchor's local time plus the elapsed ticks in seconds. For example, with anchor
        /// 900000 and current 100000, the wrap adds 1000000, giving 1100000 - 900000 = 200000
        /// ticks, or 0.2 s after the anchor time. Only one wrap between anchor and record is
        /// accounted for.
        /// </summary>
        private static DateTime ComputeAlignedTime(int currentOnBoardTime, int gpsAlignedOnBoardTime, DateTime gpsLocalTime)
        {
            // On board clock rolls over, if time is before the gps aligned time the time period rolled over
            if (currentOnBoardTime < gpsAlignedOnBoardTime) 
            {
                currentOnBoardTime += 1000000;
            }
            return gpsLocalTime.AddSeconds((currentOnBoardTime - gpsAlignedOnBoardTime)*1e-6);
        }

        /// <summary>
        /// Writes the IMU, INS and GPE tab-separated outputs in three steps: headers first, then
        /// one pass through the data set to fill the per-source backing files, then each output
        /// from its backing files. Rows in all three follow the IMU groups' source id order. The
        /// writers are flushed but not disposed, so the underlying streams stay open for the caller
        /// to close.
        /// </summary>
        private void ExportImuInsGpeDataToStreams(IDataSet data, Stream imuStream, Stream insStream, Stream gpeStream, IProgram program, ISensorSystem sensorSystem, Action<double> progressUpdate, Dictionary<string, object> exportOptions)
        {
            if (progressUpdate != null)
                progressUpdate(0);

            var swImu = new StreamWriter(imuStream);
            var swIns = new StreamWriter(insStream);
            var swGpe = new StreamWriter(gpeStream);

            // Both options must be present as boxed bools; a missing key or another type throws.
            var shouldFlattenData = (bool) exportOptions["FlattenValues"];
            var numericValues = (bool) exportOptions["NumericValues"];

            // find all imu packet groups
            var imuDataStreams = data.DataStreams.Where(ds => DataStreamNamesForImuPackets.Contains(ds.Name)).ToList();

            var insDataStreams = data.DataStreams.Where(ds => DataStreamNamesForInsPackets.Contains(ds.Name)).ToList();

            var gpeDataStreams = data.DataStreams.Where(ds => DataStreamNamesForGpePackets.Contains(ds.Name)).ToList();


            // GroupBy keeps the order in which each source id first appears among the streams, and
            // that order sets the group order in the headers.
            var imuGroupedDataSets = imuDataStreams.GroupBy(x => x.SourceId).ToList();
            var imuSorted = new List<DataStream>();
            imuGroupedDataSets.ForEach(imuSorted.AddRange);

            var insGroupedDataSets = insDataStreams.GroupBy(x => x.SourceId).ToList();
            var insSorted = new List<DataStream>();
            insGroupedDataSets.ForEach(insSorted.AddRange);

            var gpeGroupedDataSets = gpeDataStreams.GroupBy(x => x.SourceId).ToList();
            var gpeSorted = new List<DataStream>();
            gpeGroupedDataSets.ForEach(gpeSorted.AddRange);

            // Only sources with IMU streams get backing files and row columns, and this one
            // ordering is used for all three outputs.
            var sourceIdOrdering = imuGroupedDataSets.Select(x => x.Key).ToList();

            WriteOutGroupedHeaders(swImu, imuGroupedDataSets, shouldFlattenData, sensorSystem);
            WriteOutGroupedHeaders(swIns, insGroupedDataSets, shouldFlattenData, sensorSystem);
            WriteOutGroupedHeaders(swGpe, gpeGroupedDataSets, shouldFlattenData, sensorSystem);

            // Reads the whole data set once and returns the dictionaries in IMU, INS, GPE order,
            // matching the order of sws below.
            var backingFiles = SortIntoBackingFiles(data, imuGroupedDataSets, imuDataStreams, insDataStreams, gpeDataStreams);
            
            var sws = new List<StreamWriter> { swImu, swIns, swGpe };

            try
            {
                // Stops at the first output whose write reported a source with no records, so the
                // remaining outputs keep only their header line.
                for (var idx = 0; idx < backingFiles.Count; idx++)
                {
                    var backingFileSet = backingFiles[idx];
                    var sw = sws[idx];
                    var scopeErrorDetected = WriteOutToFinalExportFile(sw, backingFileSet, sourceIdOrdering.ToArray(), shouldFlattenData, numericValues);
                    if (scopeErrorDetected)
                        break;
                }
            }
            finally
            {
                // Every backing file is deleted whether or not writing succeeded. The writers are
                // flushed only after this, on the normal path.
                backingFiles.SelectMany(x => x.Values).ToList().ForEach(x => x.Delete());
            }

            swImu.Flush();
            swIns.Flush();
            swGpe.Flush();
        }

        /// <summary>
        /// Entry point. A MemoryStream output gets the single merged IMU/INS export. Any other
        /// stream receives the IMU output, with INS and GPE written to new files at the
        /// InsSaveLocation and GpeSaveLocation option paths.
        /// </summary>
        public override void ExportDataToStream(IDataSet data, Dictionary<string, object> exportOptions, IProgram program, ISensorSystem sensorSystem, Stream outputStream, Action<double> progressUpdate = null)
        {
            // IMU is measured in rad/s so we always export the Angular Rate separately from the INS rate, and we do not offer the option here: angular rates are always exported as deg/s
            exportOptions["AngularRateInDegsSec"] = true;

            // This is a special export method in that if the outputStream is a memory stream the output file format is not a .tsv of all data specified for the selected sensor, but a .tsv of a sensor's IMU packets
            if (outputStream.GetType() != typeof(MemoryStream))
            {
                // The check above compares the exact type, so a stream derived from MemoryStream
                // also takes this three-file path. The caller's stream is not closed here.
                var imuStream = outputStream;
                // File.Create creates or overwrites the file. It is opened before the try, so if
                // it fails there is nothing to close yet.
                var insStream = File.Create(exportOptions["InsSaveLocation"] as string);
                // Starts null so the finally block can tell whether the GPE file was ever opened.
                FileStream gpeStream = null;
                try
                {
                    gpeStream = File.Create(exportOptions["GpeSaveLocation"] as string);
                    ExportImuInsGpeDataToStreams(data, imuStream, insStream, gpeStream, program, sensorSystem, progressUpdate, exportOptions);
                }
                finally
                {
                    // Closed also when the export throws, so neither file stays locked.
                    insStream.Close();
                    gpeStream?.Close();
                }
                return;
            }


            // Reached only when the output is exactly a MemoryStream.
            ExportInsImuDataToStream(data, outputStream, exportOptions, program, sensorSystem, progressUpdate);
        }
    }
}
