using System;
using System.Collections.Generic;
using System.IO;
using csmatio.io;
using TorteDex.Maths.LinearAlgebra;
using TorteDex.SensorExplorer.Model.ProgramSystem;
using TorteDex.SensorExplorer.Model.Systems;
using csmatio.types;

namespace TorteDex.SensorExplorer.Model.Data.Export
{
    /// <summary>
    /// Writes a data set as a series of MATLAB files, each holding a header cell array and a cell
    /// array of at most a size-bounded number of records.
    /// </summary>
    public class MatlabFileDataExporter : DataExporter 
    {
        /// <summary>
        /// Target size per split file; the record count for each file is derived from this budget
        /// rather than from measured output.
        /// </summary>
        private const long MaximumComputedDataSetSizeForExportToSplitMatlabFile = 2500000; // 2.5 MB

        private long _runningOutputFileSize;

        #region Overrides of DataExporter

        /// <summary>
        /// True if the specified exporter supports generating data samples that can be used to
        /// display a preview of the format of the export's contents.
        /// </summary>
        public override bool SupportsDataPreview
        {
            get { return false; }
        }

        /// <summary>
        /// The file named in "SaveLocation" is never written itself; each split is saved beside it
        /// as name-000.mat, name-001.mat and so on.
        /// </summary>
        public override void ExportDataLog(IDataSet data, Dictionary<string, object> exportOptions, IProgram program,
                                           ISensorSystem sensorSystem, Action<double> progressUpdate = null)
        {
            var filename = (string) exportOptions["SaveLocation"];
            var fi = new FileInfo(filename);
            // The comparison is case-sensitive, so ".MAT" is rejected.
            if (fi.Extension != ".mat") { throw new ArgumentException("The specified file does not have an extension of '.mat'."); }

            // Prepare the MATLAB data header cell array
            var headerCellArray = new MLCell("se_data_descriptions", new[] {DetermineNumberOfColumnsRequiredForFlattenedDataStreams(data.DataStreams) + 1, 1});
            // Column 0 of every record holds the timestamp text, so stream columns start at 1.
            headerCellArray[0] = new MLChar(null, "Timestamp");
            var col = 1;
            foreach (var ds in data.DataStreams)
            {
                string units;
                var headerNames = GetHeaderNamesAndUnits(ds, out units, true);
                foreach (var hn in headerNames)
                {
                    // Each flattened component gets its own label, all sharing the stream's units.
                    headerCellArray[col] = new MLChar(null, hn + " (" + units + ")");
                    col++;
                }
            }

            //*******************************************************************************
            //This section implements determining the size of the data being serialized, and
            //updating the number of records to serialize at once based on this knowledge
            //*******************************************************************************
            var dataStreamOrder = new List<DataStream>(data.DataStreams);
            // Records are read in step with the loop count, so the loop must call MoveNext exactly
            // once per record.
            var dataRecordEnumerator = data.GetEnumerator();
            double[] flattenedData;
            var splitFilesWritten = 0;
            MLCell dataCellArray = null;
            // One column more than the flattened streams need, for the timestamp.
            var columnCount = DetermineNumberOfColumnsRequiredForFlattenedDataStreams(data.DataStreams) + 1;
            var dataRecordElementIndex = 0;

            for (var dataRecordCount = 0; dataRecordCount < (long)(data.RecordCount); dataRecordCount++)
            {
                // Allocate the cell array
                if (dataCellArray == null)
                {
                    // Records per file is the byte budget over an estimated record width: 8 bytes
                    // a column, plus the timestamp text length. With 20 columns and a 23-character
                    // timestamp that is 2500000 / 183 = 13661 records.
                    var recordsPerFile = (ulong)(MaximumComputedDataSetSizeForExportToSplitMatlabFile / (columnCount * 8 + DateTime.Now.ToString(TimeStampOutputFormat).Length));
                    var recordsLeftToWrite = data.RecordCount - (ulong)dataRecordCount;
                    // The last file is sized to the remaining records so that its cell array is
                    // completely filled.
                    if (recordsLeftToWrite < recordsPerFile) { recordsPerFile = recordsLeftToWrite; }
                    // A new array is allocated only after the previous one was written and
                    // cleared.
                    dataCellArray = new MLCell("se_data", new[] { columnCount, (int)recordsPerFile });
                    dataRecordElementIndex = 0;
                        // Reset this element index for the next file
                }

                // Write out the current data record
                dataRecordEnumerator.MoveNext();
                var dataRecord = dataRecordEnumerator.Current;
                // Timestamps are stored as text in the agreed format, not as MATLAB date numbers.
                dataCellArray[0, dataRecordElementIndex] = new MLChar(null, dataRecord.Timestamp.ToString(TimeStampOutputFormat));

                col = 1; // We start at 1 b/c the first column is just the timestamp
                foreach (var ds in data.DataStreams)
                {
                    // Data values are matched to streams by their position in the data set's
                    // stream list.
                    var streamValue = dataRecord.Data[dataStreamOrder.IndexOf(ds)];
                    // A missing stream value is padded with zeros across all its expected columns,
                    // so later streams stay in their own columns.
                    if (streamValue == null)
                    {
                        var expectedColumnsForThisStream = DetermineNumberOfColumnsRequiredForFlattenedDataStream(ds);
                        for (var i = 0; i < expectedColumnsForThisStream; i++)
                        {
                            dataCellArray[col, dataRecordElementIndex] = new MLDouble(null, new[] {new double[] {0}});
                            col++;
                        }
                    }
                    else
                    {
                        flattenedData = GetFlattenedValues(dataRecord.Data[dataStreamOrder.IndexOf(ds)], ds);
                        foreach (var df in flattenedData)
                        {
                            dataCellArray[col, dataRecordElementIndex] = new MLDouble(null, new[] { new[] { df } });
                            col++;
                        }
                    }
                }

                dataRecordElementIndex++;
                // The file is written only when the array is full; because the last array is sized
                // to the remaining records, every record reaches disk.
                if (dataRecordElementIndex == dataCellArray.N)
                {
                    //Time to write to disk
                    var mlList = new List<MLArray> {headerCellArray, dataCellArray};

                    // The suffix counts files, not records, and is zero-padded to three digits.
                    string currentFileSplitFilename = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(filename) ?? "",
                                                           System.IO.Path.GetFileNameWithoutExtension(filename) + "-" + splitFilesWritten.ToString("D3") + ".mat");
                    // The writer saves the file as part of construction; its instance is not used
                    // afterwards.
                    var mfw = new MatFileWriter(currentFileSplitFilename, mlList, true);
                    dataCellArray = null;
                    splitFilesWritten++;
                }
            }
        }

        /// <summary>
        /// Adds the flattened byte size of every stream to the running tally; the record itself
        /// does not affect the amount.
        /// </summary>
        private void AddRecordToRunningOutputFileSizeTally(DataRecord dataRecord, IEnumerable<DataStream> dataStreams)
        {
            foreach (var stream in dataStreams)
            {
                _runningOutputFileSize += GetNumberOfBytesRequiredForStoringFlattenedData(stream);
            }
        }

        private void ResetOutputFileSizeTally()
        {
            _runningOutputFileSize = 0;
        }

        private bool NeedToWriteOutFile()
        {
            return true;
        }
        #endregion
    }
}
