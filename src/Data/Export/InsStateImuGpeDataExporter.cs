/*
 * Writes the records of a sensor data set out as tab-separated tables, and the concrete type of
 * the output stream picks one of two paths. When that stream is exactly a MemoryStream, a single
 * table is built by merging records in a temporary backing file, which IndividualTimeScaleExporter
 * then writes. Otherwise three tables are written: IMU data to the given stream, and INS state and
 * GPE data to files named in the export options. For those three tables, records are first sorted
 * by kind and source into temporary backing files, and each row gets a local time derived from the
 * latest GPE packet of its source. The sources are then laid side by side, one column group each,
 * in the order of the IMU groups. Both paths classify a record by which named data streams hold
 * non-null values in it, and both delete their backing files in a finally block after the final
 * write.
 */
using System;
using ComponentFactory.Krypton.Toolkit;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TorteDex.SensorExplorer.Model.ProgramSystem;
using TorteDex.SensorExplorer.Model.Systems;

namespace TorteDex.SensorExplorer.Model.Data.Export
{
    /// <summary>
    /// Exports data to a file.
    /// </summary>
    public class InsStateImuGpeDataExporter : DataExporter
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="InsStateImuGpeDataExporter"/> class.
        /// </summary>
        public InsStateImuGpeDataExporter(string tempBackingFileLocation)
        {
            // Directory that receives every GUID-named backing file created by the export paths
            // below; nothing here checks that it exists.
            _tempBackingFileLocation = tempBackingFileLocation;
        }

        #endregion

        /// <summary>
        /// Gets a value indicating whether this <see cref="IDataExporter"/> supports generating a preview of the exported
        /// data.
        /// </summary>
        /// <value>
        ///     <c>true</c> if supports preview; otherwise, <c>false</c>.
        /// </value>
        public override bool SupportsDataPreview => true;

        /// <summary>
        /// Exports the data to a stream.
        /// </summary>
        /// <param name="data">Data to export.</param>
        /// <param name="exportOptions">Checked export options retrieved from the ExportDataForm.</param>
        /// <param name="program">The program.</param>
        /// <param name="sensorSystem">System for sensor.</param>
        /// <param name="outputStream">Output stream.</param>
        /// <param name="progressUpdate">
        /// Action reporting the percent complete and the Label for the currently operating stage (does not need to be
        /// reported for each call). This may be null.
        /// </param>
        public override void ExportDataToStream(IDataSet data, Dictionary<string, object> exportOptions,
            IProgram program, ISensorSystem sensorSystem, Stream outputStream, Action<double> progressUpdate = null)
        {
            // These tables always give angular rates one way, so the option is not offered here.
            exportOptions["AngularRateInDegsSec"] = true;

            // This is an exact type check, so a subclass of MemoryStream, like any other stream
            // type, takes the three-file path. Only a plain MemoryStream gets the single merged
            // table.
            if (outputStream.GetType() != typeof(MemoryStream))
            {
                var imuStream = outputStream;
                // Both paths are read from the options with "as string", so a value that is not a
                // string becomes null and File.Create throws. A missing key throws from the
                // dictionary indexer first. File.Create replaces an existing file.
                FileStream insStateStream = File.Create(exportOptions["InsStateSaveLocation"] as string);
                // The GPE file is opened inside the try, so the INS state file still gets closed
                // if opening the GPE file fails.
                FileStream gpeStream = null;
                try
                {
                    gpeStream = File.Create(exportOptions["GpeSaveLocation"] as string);

                    // The caller's stream receives the IMU table; the two files created above
                    // receive the INS state and GPE tables.
                    ExportImuInsGpeDataToStreams(data, imuStream, insStateStream, gpeStream, program, sensorSystem, progressUpdate, exportOptions);
                }
                finally
                {
                    // These two streams are created here, so they are closed here, also when the
                    // export throws. outputStream belongs to the caller and is left open.
                    insStateStream.Close();
                    gpeStream?.Close();
                }
            }
            else
            {
                ExportInsImuDataToStream(data, outputStream, exportOptions, program, sensorSystem, progressUpdate);
            }
        }

        /// <summary>
        /// Takes an object array where every index matches up with an index in the provided original data stream order
        /// and reorders the data in that array such that every index in the produced array matches up to an index in the
        /// provided new data stream ordering.
        /// </summary>
        /// <param name="originalDataStreamOrdering">
        /// An ordered list of all data streams. This defines the original order of the data in the provided
        /// `measurementsOriginalOrdering` array.
        /// </param>
        /// <param name="newDataStreamOrdering">
        /// An ordered list of the data streams for which a new ordering is desired. Every index in this new order will
        /// correspond to the same index in the produced data array.
        /// </param>
        /// <param name="meausurementsOriginalOrdering">
        /// The array of data to be reordered according to the specifications laid out in
        /// `originalDataStreamOrdering` and `newDataStreamOrdering`.
        /// </param>
        /// <returns>
        /// The `measurementsOriginalOrdering` array after being reordered according to `newDataStreamOrdering`.
        /// </returns>
        private static object[] ReorderMeasurements(IList<DataStream> originalDataStreamOrdering,
            IEnumerable<DataStream> newDataStreamOrdering, object[] meausurementsOriginalOrdering)
        {
            var measurementsToOutput = new List<object>();
            int indexInOriginal;

            foreach (var dataStream in newDataStreamOrdering)
            {
                indexInOriginal = originalDataStreamOrdering.IndexOf(dataStream);

                measurementsToOutput.Add(meausurementsOriginalOrdering[indexInOriginal]);
            }

            return measurementsToOutput.ToArray();
        }

        /// <summary>
        /// A record counts as GPE only when every name here matches a data stream that has a
        /// non-null value in that record. The same names also pick which streams form the GPE
        /// column groups. OnBoardTimer appears in all three lists, and GpsTow appears in this list
        /// and in the INS state list.
        /// </summary>
        private static readonly string[] DataStreamNamesForGpePackets = {
            "GpsTow", "GpsWeek", "GpsFix", "NumberOfSatellites", "GpsPositionEcef", "GpsVelocityEcef",
            "GpsPositionAccuracyEcef", "GpsVelocityUncertainty", "GpsTimeUncertainty", "OnBoardTimer"
        };

        /// <summary>
        /// Stream names that a record must fill to count as IMU, and that pick the IMU columns.
        /// Acceleration and OnBoardTimer also appear in the INS state list.
        /// </summary>
        private static readonly string[] DataStreamNamesForImuPackets = {
            "Acceleration", "Magnetic", "UncompensatedAngularRate", "Temperature", "Pressure", "OnBoardTimer"
        };

        /// <summary>
        /// Stream names that a record must fill to count as INS state, and that pick the INS state
        /// columns.
        /// </summary>
        private static readonly string[] DataStreamNamesForInsStatePackets = {
            "GpsTow", "Attitude", "YawPitchRoll", "Position", "EstimatedPositionLla", "EstimatedVelocityNed", "Acceleration",
            "AngularRate", "OnBoardTimer"
        };

        /// <summary>
        /// Share of the 0–100 progress range given to the record-sorting loop of the merged-table
        /// path.
        /// </summary>
        private const int EstimatedTimeForSortingImuData = 30;

        /// <summary>
        /// Share of the progress range given to the inner exporter in the merged-table path. With
        /// the sorting share it makes 30 + 50, so progress reported there tops out near 80.
        /// </summary>
        private const double EstimatedPercentForSavingImuData = 50;

        private const int EstimatedTimeForSortingGpeData = 5;

        private const double EstimatedTimeForSavingGpeData = 15;

        private readonly string _tempBackingFileLocation;

        /// <summary>
        /// Takes the source of a record from the first data stream that has a non-null value; this
        /// relies on record index i lining up with stream index i. A record in which every value is
        /// null throws InvalidOperationException.
        /// </summary>
        private static string DeterminePacketSensorSource(DataRecord dataRecord, IList<DataStream> dataStreams)
        {
            for (var i = 0; i < dataRecord.Data.Length; i++)
            {
                if (dataRecord.Data[i] != null)
                {
                    return dataStreams[i].SourceId;
                }
            }

            throw new InvalidOperationException();
        }

        /// <summary>
        /// Builds the preview table. GPE records are dropped. Each IMU record absorbs the first INS
        /// or INS state record from the same sensor within the next 100 buffered records.
        /// The result goes to a uniquely named temp backing file, which is exported and then
        /// deleted.
        /// </summary>
        private void ExportInsImuDataToStream(IDataSet data, Stream outputStream,
            Dictionary<string, object> exportOptions, IProgram program, ISensorSystem sensorSystem,
            Action<double> progressUpdate)
        {
            if (progressUpdate != null)
            {
                progressUpdate(0);
            }

            // A fresh GUID name gives every call its own backing file in the temp directory.
            var backingFileName = Guid.NewGuid() + ".exportBackingFile";
            var backingFilePath = Path.Combine(_tempBackingFileLocation, backingFileName);
            // The backing file has the same streams as the input data set, so merged records,
            // which keep the input's length and index layout, can be appended unchanged.
            var backingFile = FileBackedDataSet_v0_1_3.CreateNew(data.DataStreams, backingFilePath);
            backingFile.StartTime = DateTime.MinValue;
            backingFile.Name = "ExportBackingFile";

            try
            {
                // Primes the lookahead with the first record, if there is one.
                var buffer = new List<DataRecord>();
                // If the data set yields no records, the buffer stays empty, the loop is skipped
                // and an empty backing file is exported.
                var enumerator = data.GetEnumerator();
                if (enumerator.MoveNext())
                {
                    buffer.Add(enumerator.Current);
                }

                // An IList copy of the streams is made so the classification helpers can call
                // IndexOf on it.
                var dataStreamsCopy = new List<DataStream>(data.DataStreams);

                var reachedEndOfData = false;
                var numRecordsProcessed = 0;
                var lastProgressUpdate = 0.0;

                while (buffer.Count > 0)
                {
                    var recordToWrite = buffer[0];
                    buffer.RemoveAt(0);

                    //ignore vngpe messages completely

                    numRecordsProcessed++;
                    // For example, with RecordCount 1000 and 500 records processed, progress is
                    // 500 × 30 / 1000 = 15. A report is sent only after progress has grown by more
                    // than one point since the last one, which gives at most about 30 reports over
                    // the sorting stage.
                    var progress = numRecordsProcessed * (double)EstimatedTimeForSortingImuData / data.RecordCount;
                    if ((progress - lastProgressUpdate) > 1 && progressUpdate != null)
                    {
                        progressUpdate(progress);
                        lastProgressUpdate = progress;
                    }

                    // The buffer is topped up only after the current record has been removed, so
                    // the lookahead window is the next 100 records, or fewer near the end of the
                    // data.
                    while (buffer.Count < 100 && !reachedEndOfData)
                    {
                        reachedEndOfData = !enumerator.MoveNext();

                        if (!reachedEndOfData)
                        {
                            buffer.Add(enumerator.Current);
                        }
                    }

                    // GPE records are never appended. Every other record is written, including INS
                    // records that no IMU record absorbed and records that match no packet kind.
                    if (!CheckIfVngpePacket(recordToWrite, dataStreamsCopy))
                    {
                        if (CheckIfVnimuPacket(recordToWrite, dataStreamsCopy))
                        {
                            // Only candidates from this same source can be merged. Candidates from
                            // other sources are skipped but stay in the buffer.
                            var imuSensorSource = DeterminePacketSensorSource(recordToWrite, dataStreamsCopy);
                            // The first same-source candidate that passes either check is taken.
                            // For a single candidate, the INS test runs before the INS state test.
                            for (var i = 0; i < buffer.Count; i++)
                            {
                                var candidateDataRecord = buffer[i];
                                if (imuSensorSource != DeterminePacketSensorSource(candidateDataRecord, dataStreamsCopy))
                                {
                                    continue;
                                }

                                if (CheckIfVninsPacket(candidateDataRecord, dataStreamsCopy))
                                {
                                    recordToWrite = MergeImuAndInsOrInsStateDataRecords(recordToWrite, candidateDataRecord);

                                    // Removing the absorbed record keeps it from being written
                                    // again as a separate row when it reaches the front of the
                                    // buffer.
                                    buffer.RemoveAt(i);
                                    break;
                                }

                                if (CheckIfVnInsStatePacket(candidateDataRecord, dataStreamsCopy))
                                {
                                    recordToWrite = MergeImuAndInsOrInsStateDataRecords(recordToWrite, candidateDataRecord);

                                    buffer.RemoveAt(i);
                                    break;
                                }
                            }
                        }

                        // The record keeps the IMU timestamp whether or not a merge happened.
                        backingFile.AppendRecord(recordToWrite);
                    }
                }

                // Finalized before the inner exporter enumerates the backing file.
                backingFile.FinalizeRecording();

                var innerExporter = new IndividualTimeScaleExporter();
                // Maps the inner exporter's 0–100 onto the range after sorting. For example, an
                // inner report of 50 becomes 50 × 50 / 100 + 30 = 55.
                Action<double> innerProgressUpdate = x =>
                {
                    if (progressUpdate != null)
                    {
                        progressUpdate((x * EstimatedPercentForSavingImuData / 100) + EstimatedTimeForSortingImuData);
                    }
                };

                // The inner exporter gets the same options, including AngularRateInDegsSec, which
                // was forced to true above.
                innerExporter.ExportDataToStream(backingFile, exportOptions, program, sensorSystem, outputStream,
                    innerProgressUpdate);
            }
            finally
            {
                // The backing file is deleted also when processing or the inner exporter throws.
                backingFile.Delete();
            }
        }

        /// <summary>
        /// For each index the IMU value wins and the other record only fills gaps. For example, IMU
        /// [a, null, null] and INS [x, y, null] give [a, y, null]. The result takes its length from
        /// the IMU record, so the second record must be at least that long.
        /// </summary>
        private static DataRecord MergeImuAndInsOrInsStateDataRecords(DataRecord imuDr, DataRecord insDr)
        {
            var mergedData = new object[imuDr.Data.Length];

            for (var i = 0; i < imuDr.Data.Length; i++)
            {
                if (imuDr.Data[i] != null)
                {
                    mergedData[i] = imuDr.Data[i];
                    continue;
                }

                if (insDr.Data[i] != null)
                {
                    mergedData[i] = insDr.Data[i];
                }
            }

            return new DataRecord(imuDr.Timestamp, mergedData);
        }

        private static object[] ExtractFieldSubset(DataRecord record, IList<DataStream> recordDataStreams,
            IList<DataStream> desiredFields)
        {
            var extractedData = new object[desiredFields.Count];
            for (var i = 0; i < desiredFields.Count; i++)
            {
                extractedData[i] = record.Data[recordDataStreams.IndexOf(desiredFields[i])];
            }

            return extractedData;
        }

        /// <summary>
        /// For each required name, this fails if the data set has no stream with that name, and
        /// also if none of the same-named streams has a value in this record. With several sources,
        /// any source's stream can satisfy a name, so values from different sources are not checked
        /// against each other.
        /// </summary>
        private static bool CheckIfVngpePacket(DataRecord dataRecord, IList<DataStream> dataSetDataStreams)
        {
            foreach (var dsToMatch in DataStreamNamesForGpePackets)
            {
                var matchingDataStreams = dataSetDataStreams.Where(x => x.Name == dsToMatch);
                if (matchingDataStreams.Count() == 0)
                {
                    return false;
                }

                var hasData = false;

                foreach (var dataStream in matchingDataStreams)
                {
                    var indexInDataRecord = dataSetDataStreams.IndexOf(dataStream);

                    if (dataRecord.Data[indexInDataRecord] != null)
                    {
                        hasData = true;
                        break;
                    }
                }

                if (!hasData)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Uses the same test as the GPE check, with the IMU name list.
        /// </summary>
        private static bool CheckIfVnimuPacket(DataRecord dataRecord, IList<DataStream> dataSetDataStreams)
        {
            foreach (var dsToMatch in DataStreamNamesForImuPackets)
            {
                var matchingDataStreams = dataSetDataStreams.Where(x => x.Name == dsToMatch);
                if (matchingDataStreams.Count() == 0)
                {
                    return false;
                }

                var hasData = false;

                foreach (var dataStream in matchingDataStreams)
                {
                    var indexInDataRecord = dataSetDataStreams.IndexOf(dataStream);

                    if (dataRecord.Data[indexInDataRecord] != null)
                    {
                        hasData = true;
                        break;
                    }
                }

                if (!hasData)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Uses the same test with a fixed list. The uncertainty streams and InsStatus set it apart
        /// from the INS state list, so a record can pass the INS state check without passing this
        /// one.
        /// </summary>
        private static bool CheckIfVninsPacket(DataRecord dataRecord, IList<DataStream> dataSetDataStreams)
        {
            var items = new[]
            {
                "YawPitchRoll", "EstimatedPositionLla", "EstimatedVelocityNed", "EstimatedPositionUncertainty",
                "YawPitchRollUncertainty", "EstimatedVelocityUncertainty", "GpsTow", "GpsWeek", "InsStatus"
            };

            foreach (var dsToMatch in items)
            {
                var matchingDataStreams = dataSetDataStreams.Where(x => x.Name == dsToMatch);
                if (matchingDataStreams.Count() == 0)
                {
                    return false;
                }

                var hasData = false;

                foreach (var dataStream in matchingDataStreams)
                {
                    var indexInDataRecord = dataSetDataStreams.IndexOf(dataStream);

                    if (dataRecord.Data[indexInDataRecord] != null)
                    {
                        hasData = true;
                        break;
                    }
                }

                if (!hasData)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Uses the same test with the INS state name list.
        /// </summary>
        private static bool CheckIfVnInsStatePacket(DataRecord dataRecord, IList<DataStream> dataSetDataStreams)
        {
            foreach (var dsToMatch in DataStreamNamesForInsStatePackets)
            {
                var matchingDataStreams = dataSetDataStreams.Where(x => x.Name == dsToMatch);
                if (matchingDataStreams.Count() == 0)
                {
                    return false;
                }

                var hasData = false;

                foreach (var dataStream in matchingDataStreams)
                {
                    var indexInDataRecord = dataSetDataStreams.IndexOf(dataStream);

                    if (dataRecord.Data[indexInDataRecord] != null)
                    {
                        hasData = true;
                        break;
                    }
                }

                if (!hasData)
                {
                    return false;
                }
            }

            return true;
        }

        private void ExportGpeDataToStream(IDataSet data, Stream outputStream, Dictionary<string, object> exportOptions,
            IProgram program, ISensorSystem sensorSystem, Action<double> progressUpdate)
        {
            var gpsDataStreams =
                data.DataStreams.Where(ds => DataStreamNamesForGpePackets.Contains(ds.Name)).ToList();

            var backingFileName = Guid.NewGuid() + ".exportBackingFile";
            var backingFilePath = Path.Combine(_tempBackingFileLocation, backingFileName);
            var backingFile = FileBackedDataSet_v0_1_3.CreateNew(gpsDataStreams.ToArray(), backingFilePath);
            backingFile.StartTime = DateTime.MinValue;
            backingFile.Name = "ExportBackingFile";

            var enumerator = data.GetEnumerator();
            var dataStreamsCopy = new List<DataStream>(data.DataStreams);

            var numRecordsProcessed = 0;
            var lastProgressUpdate = 0.0;

            while (enumerator.MoveNext())
            {
                var recordToWrite = enumerator.Current;

                numRecordsProcessed++;
                var progress = (numRecordsProcessed * (double)EstimatedTimeForSortingGpeData / data.RecordCount) +
                               EstimatedTimeForSortingImuData + EstimatedPercentForSavingImuData;
                if ((progress - lastProgressUpdate) > 1 && progressUpdate != null)
                {
                    progressUpdate(progress);
                    lastProgressUpdate = progress;
                }

                if (CheckIfVngpePacket(recordToWrite, dataStreamsCopy))
                {
                    var fieldExtractedData =
                        ExtractFieldSubset(recordToWrite, dataStreamsCopy, gpsDataStreams);

                    backingFile.AppendRecord(new DataRecord(recordToWrite.Timestamp, fieldExtractedData));
                }
            }

            backingFile.FinalizeRecording();

            var innerExporter = new IndividualTimeScaleExporter();
            Action<double> innerProgressUpdate = x =>
            {
                if (progressUpdate != null)
                {
                    progressUpdate((x * EstimatedTimeForSavingGpeData / 100) + EstimatedTimeForSortingImuData +
                                   EstimatedPercentForSavingImuData + EstimatedTimeForSortingGpeData);
                }
            };
            innerExporter.ExportDataToStream(backingFile, exportOptions, program, sensorSystem, outputStream);

            backingFile.Delete();
        }

        /// <summary>
        /// Writes a single header line: for each source group it writes a Timestamp column, the
        /// group's stream columns, and an aligned-time column, with an extra gap between groups.
        /// </summary>
        private void WriteOutGroupedHeaders(StreamWriter streamWriter,
            IEnumerable<IGrouping<string, DataStream>> groupedDataStreams, bool shouldFlattenData,
            ISensorSystem sensorSystem)
        {
            foreach (var groupedDataStream in groupedDataStreams)
            {
                streamWriter.Write("Timestamp");

                foreach (var dataStream in groupedDataStream)
                {
                    // A stream with no associated sensor is labelled by its SourceId alone;
                    // otherwise the label is "Name (SourceId)".
                    Sensor sensor = sensorSystem.GetAssociatedSensorSource(dataStream);

                    string groupLabel = null;
                    if (sensor != null)
                    {
                        groupLabel = $"{sensor.Name} ({dataStream.SourceId})";
                    }
                    else
                    {
                        groupLabel = dataStream.SourceId;
                    }


                    // GetHeaderNamesAndUnits returns one units string per stream, and that string
                    // is applied to each header of the stream.
                    var measurementHeaders = GetHeaderNamesAndUnits(dataStream, out var units, true);

                    if (shouldFlattenData && measurementHeaders != null)
                    {
                        foreach (var header in measurementHeaders)
                        {
                            var currentUnits = units;
                            // Any header starting with GpsTimestampLocalTime is labelled with
                            // units "n/a" instead of the stream's units.
                            if (header.StartsWith("GpsTimestampLocalTime"))
                            {
                                currentUnits = "n/a";
                            }

                            streamWriter.Write($"\t{header} ({currentUnits}) - {groupLabel}");
                        }
                    }
                    else
                    {
                        // GpsWeek is written as its separate headers even when values are not
                        // flattened. Every other stream gets a single column.
                        if (dataStream.Name == "GpsWeek")
                        {
                            foreach (var header in measurementHeaders)
                            {
                                var currentUnits = units;
                                if (header.StartsWith("GpsTimestampLocalTime"))
                                {
                                    currentUnits = "n/a";
                                }

                                streamWriter.Write($"\t{header} ({currentUnits}) - {groupLabel}");
                            }
                        }
                        else
                        {
                            var dataStreamName = dataStream.Name;
                            // An Attitude stream gets the column name Attitude.YawPitchRoll; the
                            // stream's own name is left unchanged.
                            if (dataStream.Name == "Attitude")
                            {
                                dataStreamName = "Attitude.YawPitchRoll";
                            }

                            streamWriter.Write($"\t{dataStreamName} ({units}) - {groupLabel}");
                        }
                    }
                }

                // This column lines up with the LocalTimeAlignedToGps stream that
                // SortIntoBackingFiles appends last to each backing file.
                streamWriter.Write("\tAlignedGpsTimestampLocalTime (n/a)");

                // Keys are unique after GroupBy, so matching the last key means this is the last
                // group, and no gap follows it.
                if (groupedDataStreams.Last().Key != groupedDataStream.Key)
                {
                    streamWriter.Write("\t\t");
                }
            }

            streamWriter.WriteLine();
        }

        /// <summary>
        /// Builds an IMU, an INS state and a GPE backing file for each IMU source, then sends every
        /// record of the data set to one of them in a single pass. It returns the three
        /// dictionaries, each keyed by source id.
        /// </summary>
        private List<Dictionary<string, FileBackedDataSet_v0_1_3>> SortIntoBackingFiles(IDataSet data,
            IEnumerable<IGrouping<string, DataStream>> groupedImuDataStreams, List<DataStream> imuDataStreams,
            List<DataStream> insStateDataStreams, List<DataStream> gpeDataStreams)
        {
            var insBackingFiles = new Dictionary<string, FileBackedDataSet_v0_1_3>();
            var imuBackingFiles = new Dictionary<string, FileBackedDataSet_v0_1_3>();
            var gpeBackingFiles = new Dictionary<string, FileBackedDataSet_v0_1_3>();

            List<DataStream> imuDataStreamsWithAlignedGpsTime;
            string imuBackingFileName;
            string imuBackingFilePath;
            FileBackedDataSet_v0_1_3 imuBackingFile;

            List<DataStream> insStateDataStreamsWithAlignedGpsTime;
            string insBackingFileName;
            string insBackingFilePath;
            FileBackedDataSet_v0_1_3 insBackingFile;

            List<DataStream> gpeDataStreamsWithAlignedGpsTime;
            string gpeBackingFileName;
            string gpeBackingFilePath;
            FileBackedDataSet_v0_1_3 gpeBackingFile;

            // Backing files are created only for sources that have IMU streams. A record from any
            // other source fails the dictionary lookups below with KeyNotFoundException.
            foreach (var sensorGroup in groupedImuDataStreams)
            {
                #region Create backing files

                // Each group from GroupBy has at least one member, so First() does not throw.
                imuDataStreamsWithAlignedGpsTime =
                    imuDataStreams.Where(x => x.SourceId == sensorGroup.Key).ToList();
                // The aligned-time column is appended last so that careAboutData.Add in the
                // sorting loop fills exactly this column. A source with no INS state or GPE streams
                // gets that column alone in those backing files, which stay empty, so the user is
                // told when they are written out.
                imuDataStreamsWithAlignedGpsTime.Add(new DataStream("LocalTimeAlignedToGps", typeof(DateTime), "n/a",
                    imuDataStreamsWithAlignedGpsTime.First().SourceId, 0));

                imuBackingFileName = Guid.NewGuid() + ".exportBackingFile";
                imuBackingFilePath = Path.Combine(_tempBackingFileLocation, imuBackingFileName);
                imuBackingFile = FileBackedDataSet_v0_1_3.CreateNew(imuDataStreamsWithAlignedGpsTime.ToArray(),
                    imuBackingFilePath);
                imuBackingFile.StartTime = DateTime.MinValue;
                imuBackingFile.Name = "ExportBackingFile";
                imuBackingFiles.Add(sensorGroup.Key, imuBackingFile);

                insStateDataStreamsWithAlignedGpsTime =
                    insStateDataStreams.Where(x => x.SourceId == sensorGroup.Key).ToList();
                insStateDataStreamsWithAlignedGpsTime.Add(new DataStream("LocalTimeAlignedToGps", typeof(DateTime), "n/a",
                    sensorGroup.Key, 0));

                insBackingFileName = Guid.NewGuid() + ".exportBackingFile";
                insBackingFilePath = Path.Combine(_tempBackingFileLocation, insBackingFileName);
                insBackingFile =
                    FileBackedDataSet_v0_1_3.CreateNew(insStateDataStreamsWithAlignedGpsTime.ToArray(),
                        insBackingFilePath);
                insBackingFile.StartTime = DateTime.MinValue;
                insBackingFile.Name = "ExportBackingFile";
                insBackingFiles.Add(sensorGroup.Key, insBackingFile);

                gpeDataStreamsWithAlignedGpsTime =
                    gpeDataStreams.Where(x => x.SourceId == sensorGroup.Key).ToList();
                gpeDataStreamsWithAlignedGpsTime.Add(new DataStream("LocalTimeAlignedToGps", typeof(DateTime), "n/a",
                    sensorGroup.Key, 0));

                gpeBackingFileName = Guid.NewGuid() + ".exportBackingFile";
                gpeBackingFilePath = Path.Combine(_tempBackingFileLocation, gpeBackingFileName);
                gpeBackingFile = FileBackedDataSet_v0_1_3.CreateNew(gpeDataStreamsWithAlignedGpsTime.ToArray(),
                    gpeBackingFilePath);
                gpeBackingFile.StartTime = DateTime.MinValue;
                gpeBackingFile.Name = "ExportBackingFile";
                gpeBackingFiles.Add(sensorGroup.Key, gpeBackingFile);

                #endregion
            }

            // For each source, holds the on-board timer value and GPS-derived local time of the
            // latest GPE record seen so far.
            var alignmentInformation = new Dictionary<string, Tuple<int, DateTime>>();

            foreach (var dr in data)
            {
                // The source is taken from the first non-null value, just as in
                // DeterminePacketSensorSource.
                var sensorSourceForDataRecord = DetermineSourceIdForDataRecord(dr, data.DataStreams);

                // The backing file's stream indices are used to index this list. That works only
                // when the record's non-null values are exactly that source's streams for the
                // kind, in backing-file order.
                var careAboutData = ExtractNonNullData(dr);

                // The checks run in the order IMU, INS state, GPE, and a record is filed under the
                // first one that matches. A record that matches none is dropped.
                if (CheckIfVnimuPacket(dr, data.DataStreams))
                {
                    #region OutputToImu Backing File

                    // Single() throws unless the backing file has exactly one OnBoardTimer stream.
                    var onBoardTimerStreamInImu = imuBackingFiles[sensorSourceForDataRecord].DataStreams
                        .Where(x => x.Name == "OnBoardTimer").Single();
                    var indexInImu =
                        imuBackingFiles[sensorSourceForDataRecord].DataStreams.ToList().IndexOf(onBoardTimerStreamInImu);
                    // Unboxing to int throws InvalidCastException unless the value is a boxed int.
                    var currentOnBoardTime = (int)careAboutData[indexInImu];

                    // Records that arrive before the first GPE record of their source get a null
                    // aligned time.
                    if (!alignmentInformation.ContainsKey(sensorSourceForDataRecord))
                    {
                        careAboutData.Add(null);
                    }
                    else
                    {
                        careAboutData.Add(ComputeAlignedTime(currentOnBoardTime,
                            alignmentInformation[sensorSourceForDataRecord].Item1,
                            alignmentInformation[sensorSourceForDataRecord].Item2));
                    }

                    var recordForCurrentData = new DataRecord(dr.Timestamp, careAboutData.ToArray());
                    imuBackingFiles[sensorSourceForDataRecord].AppendRecord(recordForCurrentData);

                    #endregion
                }
                else if (CheckIfVnInsStatePacket(dr, data.DataStreams))
                {
                    #region OutputToInsState Backing File

                    var onBoardTimerStreamInInsState = insBackingFiles[sensorSourceForDataRecord].DataStreams
                        .Where(x => x.Name == "OnBoardTimer").Single();
                    var indexInIns =
                        insBackingFiles[sensorSourceForDataRecord].DataStreams.ToList().IndexOf(onBoardTimerStreamInInsState);
                    // Uses the same alignment rule as the IMU branch: null until a GPE record of
                    // this source has been seen.
                    var currentOnBoardTime = (int) careAboutData[indexInIns];

                    if (!alignmentInformation.ContainsKey(sensorSourceForDataRecord))
                    {
                        careAboutData.Add(null);
                    }
                    else
                    {
                        careAboutData.Add(ComputeAlignedTime(currentOnBoardTime,
                            alignmentInformation[sensorSourceForDataRecord].Item1,
                            alignmentInformation[sensorSourceForDataRecord].Item2));
                    }

                    var recordForCurrentData = new DataRecord(dr.Timestamp, careAboutData.ToArray());
                    insBackingFiles[sensorSourceForDataRecord].AppendRecord(recordForCurrentData);

                    #endregion
                }
                else if (CheckIfVngpePacket(dr, data.DataStreams))
                {
                    #region OutputToGpe Backing File

                    var onBoardTimerStreamInGps = gpeBackingFiles[sensorSourceForDataRecord].DataStreams
                        .Where(x => x.Name == "OnBoardTimer").Single();
                    var indexInGps =
                        gpeBackingFiles[sensorSourceForDataRecord].DataStreams.ToList().IndexOf(onBoardTimerStreamInGps);
                    // These unboxings require the values to be exactly int, double and ushort.
                    var syncedOnBoardTime = (int)careAboutData[indexInGps];

                    var gpsTowDataStreamInGps = gpeBackingFiles[sensorSourceForDataRecord].DataStreams
                        .Where(x => x.Name == "GpsTow").Single();
                    var indexInGpsTow =
                        gpeBackingFiles[sensorSourceForDataRecord].DataStreams.ToList().IndexOf(gpsTowDataStreamInGps);
                    var gpsTow = (double)careAboutData[indexInGpsTow];

                    var gpsWeekDataStreamInGps = gpeBackingFiles[sensorSourceForDataRecord].DataStreams
                        .Where(x => x.Name == "GpsWeek").Single();
                    var indexInGpsWeek =
                        gpeBackingFiles[sensorSourceForDataRecord].DataStreams.ToList().IndexOf(gpsWeekDataStreamInGps);
                    var gpsWeek = (ushort)careAboutData[indexInGpsWeek];

                    // Overwrites the reference, so later IMU and INS state records use the latest
                    // GPE record of their source.
                    alignmentInformation[sensorSourceForDataRecord] = new Tuple<int, DateTime>(syncedOnBoardTime,
                        ConvertGpsTimeWeekToLocalTime(gpsTow, gpsWeek));

                    // Here the offset is zero, so the aligned time equals the GPS-derived local
                    // time itself.
                    careAboutData.Add(ComputeAlignedTime(syncedOnBoardTime,
                        alignmentInformation[sensorSourceForDataRecord].Item1,
                        alignmentInformation[sensorSourceForDataRecord].Item2));

                    var recordForCurrentData = new DataRecord(dr.Timestamp, careAboutData.ToArray());
                    gpeBackingFiles[sensorSourceForDataRecord].AppendRecord(recordForCurrentData);

                    #endregion
                }
            }

            // Finalized before WriteOutToFinalExportFile enumerates them.
            insBackingFiles.ToList().ForEach(x => x.Value.FinalizeRecording());
            imuBackingFiles.ToList().ForEach(x => x.Value.FinalizeRecording());
            gpeBackingFiles.ToList().ForEach(x => x.Value.FinalizeRecording());

            // The list order IMU, INS state, GPE matches the order of the writers list in
            // ExportImuInsGpeDataToStreams.
            return new[] {imuBackingFiles, insBackingFiles, gpeBackingFiles}.ToList();
        }

        /// <summary>
        /// Keeps only the non-null values, in their original order. For example, [null, 3, null, 5]
        /// becomes [3, 5].
        /// </summary>
        private static List<object> ExtractNonNullData(DataRecord dr)
        {
            var careAboutData = new List<object>();
            foreach (var dc in dr.Data)
            {
                if (dc != null)
                {
                    careAboutData.Add(dc);
                }
            }

            return careAboutData;
        }

        /// <summary>
        /// Uses the same first-non-null rule as DeterminePacketSensorSource, but takes an array and
        /// throws a plain Exception when every value is null.
        /// </summary>
        private static string DetermineSourceIdForDataRecord(DataRecord dr, DataStream[] dataSetDataStreams)
        {
            for (var i = 0; i < dr.Data.Length; i++)
            {
                if (dr.Data[i] != null)
                {
                    return dataSetDataStreams[i].SourceId;
                }
            }

            throw new Exception();
        }

        /// <summary>
        /// Method to write the un-interleaved exports to a single final export file.
        /// </summary>
        /// <returns>Whether a message box was already displayed as opposed to cancel export process</returns>
        private bool WriteOutToFinalExportFile(StreamWriter sw,
            Dictionary<string, FileBackedDataSet_v0_1_3> backingFiles, string[] sourceIdOrdering, bool shouldFlattenData,
            bool numericValues)
        {
            // Each row of output holds one record from every source in sourceIdOrdering, side by
            // side, and rows keep coming until every source has run out.
            var backingFileEnumerators = new Dictionary<string, IEnumerator<DataRecord>>();

            foreach (var sourceId in sourceIdOrdering)
            {
                backingFileEnumerators.Add(sourceId, backingFiles[sourceId].GetEnumerator());
                // Each enumerator stays one record ahead, so a source is finished once its last
                // record is written.
                backingFileEnumerators[sourceId].MoveNext();
            }

            // finishedDueToAFile[i] is true once source i has no more records, or once its backing
            // file turned out to be empty.
            var finishedDueToAFile = new bool[sourceIdOrdering.Length];

            var alreadyDisplayedMessageBox = false;

            // For example, if source A has 3 records and B has 1, row 1 holds A1 and B1, rows 2
            // and 3 hold A2 and A3 with B padded, and then the loop stops after 3 rows.
            while (!finishedDueToAFile.All(x => x))
            {
                for (var i = 0; i < sourceIdOrdering.Length; i++)
                {
                    var backingFileEnumerator = backingFileEnumerators[sourceIdOrdering[i]];

                    // A finished source still writes a cell for each of its streams, using the
                    // output for a null value, so the columns of the sources to its right stay in
                    // place.
                    if (finishedDueToAFile[i])
                    {
                        sw.Write("\t");

                        foreach (var ds in backingFiles[sourceIdOrdering[i]].DataStreams)
                        {
                            var outputForThisStream =
                                DetermineOutputForDataStream(null, shouldFlattenData, numericValues, ds, true);

                            foreach (var output in outputForThisStream)
                            {
                                sw.Write(output);

                                // A tab follows each output value except the very last value of
                                // the last source's last stream, so lines do not end with a tab.
                                if (outputForThisStream.Last() != output || (i + 1) != sourceIdOrdering.Length ||
                                    backingFiles[sourceIdOrdering[i]].DataStreams.Last() != ds)
                                {
                                    sw.Write("\t");
                                }
                            }
                        }
                    }
                    else
                    {
                        // Current is read before the enumerator moves on, so the record that was
                        // pre-fetched is the one written.
                        var currentDataRecord = backingFileEnumerator.Current;
                        finishedDueToAFile[i] = !backingFileEnumerator.MoveNext();

                        // Current is null only when this sensor gave no packets of this kind. The
                        // source is marked finished and the user is told once per occurrence.
                        if (currentDataRecord == null)
                        {
                            finishedDueToAFile[i] = true;

                            KryptonMessageBox.Show("At least one of the sensors appears to not have been configured to output asynchronous data type 'INS State and IMU/GPS Measurements'. Please make sure you have configured all sensors to output this data type before using the export option 'INS State/IMU/GPE'.",
                                "Invalid Async Output Type Detected", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            alreadyDisplayedMessageBox = true;
                            continue;
                        }
                        
                        // TimeStampOutputFormat formats the timestamp column.
                        sw.Write(currentDataRecord.Timestamp.ToString(TimeStampOutputFormat) + "\t");

                        foreach (var ds in backingFiles[sourceIdOrdering[i]].DataStreams)
                        {
                            // Each value is found by the stream's index in the backing file, which
                            // is where SortIntoBackingFiles placed it.
                            var backingFileStreams = new List<DataStream>(backingFiles[sourceIdOrdering[i]].DataStreams);
                            var dataStreamIndex = backingFileStreams.IndexOf(ds);
                            var dataForDataStream = currentDataRecord.Data[dataStreamIndex];

                            var outputForThisStream = DetermineOutputForDataStream(dataForDataStream,
                                shouldFlattenData, numericValues, ds, true);

                            for (var j = 0; j < outputForThisStream.Length; j++)
                            {
                                var output = outputForThisStream[j];

                                sw.Write(output);

                                // Uses the same separator rule as the padding branch, here keyed
                                // on the output index j.
                                if (j != (outputForThisStream.Length - 1) || (i + 1) != sourceIdOrdering.Length ||
                                    backingFiles[sourceIdOrdering[i]].DataStreams.Last() != ds)
                                {
                                    sw.Write("\t");
                                }
                            }
                        }
                    }

                    // An extra tab separates one source's column group from the next.
                    if (i != sourceIdOrdering.Length - 1)
                    {
                        sw.Write("\t");
                    }
                }

                sw.WriteLine();
            }

            // A true result makes the caller skip the remaining tables.
            return alreadyDisplayedMessageBox;
        }

        /// <summary>
        /// The 1e-6 factor maps one timer tick to a microsecond. A current value below the
        /// reference is taken as a single wrap of 1,000,000 ticks. For example, reference 999,000
        /// and current 1,000 give 1,001,000 − 999,000 = 2,000 ticks, which adds 0.002 s to the GPS
        /// local time. Only one wrap is accounted for.
        /// </summary>
        private static DateTime ComputeAlignedTime(int currentOnBoardTime, int gpsAlignedOnBoardTime,
            DateTime gpsLocalTime)
        {
            if (currentOnBoardTime < gpsAlignedOnBoardTime)
            {
                currentOnBoardTime += (int) 1e6;
            }

            return gpsLocalTime.AddSeconds((currentOnBoardTime - gpsAlignedOnBoardTime) * 1e-6);
        }

        /// <summary>
        /// Writes headers, sorts records into backing files, then writes the IMU, INS state and GPE
        /// tables in that order and deletes the backing files.
        /// </summary>
        private void ExportImuInsGpeDataToStreams(IDataSet data, Stream imuStream, Stream insStateStream,
            Stream gpeStream, IProgram program, ISensorSystem sensorSystem, Action<double> progressUpdate,
            Dictionary<string, object> exportOptions)
        {
            if (progressUpdate != null)
            {
                progressUpdate(0);
            }

            // The writers are never disposed, so the underlying streams stay open for the caller;
            // they are flushed at the end.
            var imuStreamWriter = new StreamWriter(imuStream);
            var insStateStreamWriter = new StreamWriter(insStateStream);
            var gpeStreamWriter = new StreamWriter(gpeStream);

            // Both options must be present and hold boxed bools, or the indexer or cast throws.
            var shouldFlattenData = (bool)exportOptions["FlattenValues"];
            var numericValue = (bool)exportOptions["NumericValues"];

            // Streams are picked by name alone. A stream whose name is in two lists, such as
            // OnBoardTimer, appears in both tables.
            var imuDataStreams = data.DataStreams.Where(ds => DataStreamNamesForImuPackets.Contains(ds.Name)).ToList();
            var insStateDataStreams = data.DataStreams
                .Where(ds => DataStreamNamesForInsStatePackets.Contains(ds.Name)).ToList();
            var gpsDataStreams = data.DataStreams.Where(ds => DataStreamNamesForGpePackets.Contains(ds.Name)).ToList();

            // GroupBy keeps the order in which each source first appears among the streams.
            var groupedImuDataStreams = imuDataStreams.GroupBy(x => x.SourceId).ToList();
            var imuDataStreamsCopy = new List<DataStream>();

            groupedImuDataStreams.ForEach(imuDataStreamsCopy.AddRange);

            var groupedInsStateDataStreams = insStateDataStreams.GroupBy(x => x.SourceId).ToList();
            var insStateDataStreamsCopy = new List<DataStream>();

            groupedInsStateDataStreams.ForEach(insStateDataStreamsCopy.AddRange);

            var groupedGpeDataStreams = gpsDataStreams.GroupBy(x => x.SourceId).ToList();
            var gpeDataStreamsCopy = new List<DataStream>();

            groupedGpeDataStreams.ForEach(gpeDataStreamsCopy.AddRange);

            // The IMU grouping fixes the order of source column groups in the data rows of all
            // three tables.
            var sourceIdOrdering = groupedImuDataStreams.Select(x => x.Key).ToList();

            // Headers are written before any data, each from its own table's grouping.
            WriteOutGroupedHeaders(imuStreamWriter, groupedImuDataStreams, shouldFlattenData, sensorSystem);
            WriteOutGroupedHeaders(insStateStreamWriter, groupedInsStateDataStreams, shouldFlattenData, sensorSystem);
            WriteOutGroupedHeaders(gpeStreamWriter, groupedGpeDataStreams, shouldFlattenData, sensorSystem);

            // Runs a single full pass over the data set and builds every backing file before
            // anything is written.
            var backingFilesList = SortIntoBackingFiles(data, groupedImuDataStreams, imuDataStreams,
                insStateDataStreams, gpsDataStreams);

            var writers = new List<StreamWriter> {imuStreamWriter, insStateStreamWriter, gpeStreamWriter};

            try
            {
                for (var i = 0; i < backingFilesList.Count; i++)
                {
                    var backingFileSet = backingFilesList[i];

                    var activeWriter = writers[i];

                    // Pairs backing-file set i with writer i, so the IMU, INS state and GPE order
                    // must match SortIntoBackingFiles.
                    var alreadyDisplayedMessageBox = WriteOutToFinalExportFile(activeWriter, backingFileSet,
                        sourceIdOrdering.ToArray(), shouldFlattenData, numericValue);

                    // Once a message box has been shown, the remaining tables keep only their
                    // header lines.
                    if (alreadyDisplayedMessageBox)
                    {
                        break;
                    }
                }
            }
            finally
            {
                // Deletes every backing file from all three sets, also when writing throws.
                backingFilesList.SelectMany(x => x.Values).ToList().ForEach(x => x.Delete());
            }

            // Flushing pushes buffered text into the streams; without it, text left in the writer
            // buffers would never reach them, because the writers are not disposed.
            imuStreamWriter.Flush();
            insStateStreamWriter.Flush();
            gpeStreamWriter.Flush();
        }
    }
}
