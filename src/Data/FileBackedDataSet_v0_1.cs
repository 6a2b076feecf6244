using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.ComponentModel;

using TorteDex.Devices;
using TorteDex.Maths.Kinematics;
using TorteDex.Maths.LinearAlgebra;
using TorteDex.Maths.Navigation;

namespace TorteDex.SensorExplorer.Model.Data
{
    /// <summary>
    /// Version 0.1 of the file-backed DataSet.
    /// </summary>
    public class FileBackedDataSet_v0_1 : IDataSet, INotifyPropertyChanged, IEnumerable<DataRecord>
    {
        /// <summary>
        /// The position in the file type identifier.
        /// </summary>
        private const int FileTypeIdentifierOffset = 0;
        /// <summary>
        /// The file type identifier length.
        /// </summary>
        private const int FileTypeIdentifierLength = 100;

        /// <summary>
        /// The file version position.
        /// </summary>
        private const int FileVersionOffset = FileTypeIdentifierOffset + FileTypeIdentifierLength;
        /// <summary>
        /// The file version length = 16 bytes
        /// </summary>
        private const int FileVersionLength = sizeof(int) * 4;

        /// <summary>
        /// DataSet name offset position.
        /// </summary>
        private const int DataSetNameOffset = FileVersionOffset + FileVersionLength;
        /// <summary>
        /// DataSet name length.
        /// </summary>
        private const int DataSetNameLength = 200;

        /// <summary>
        /// DataSet start time offset position.
        /// </summary>
        private const int DataSetStartTimeOffset = DataSetNameOffset + DataSetNameLength;
        /// <summary>
        /// DataSet start time length.
        /// </summary>
        private const int DataSetStartTimeLength = 40;

        /// <summary>
        /// DataSet duration offset position.
        /// </summary>
        private const int DataSetDurationOffset = DataSetStartTimeOffset + DataSetStartTimeLength;
        /// <summary>
        /// DataSet duration length.
        /// </summary>
        private const int DataSetDurationLength = 40;

        /// <summary>
        /// Number of records position.
        /// </summary>
        private const int NumberOfRecordsOffset = DataSetDurationOffset + DataSetDurationLength;

        /// <summary>
        /// The fixed header is laid out as follows: identifier at 0 (100 bytes), version at 100 (16
        /// bytes), name at 116 (200), start time at 316 (40), duration at 356 (40) and record count
        /// at 396 (8 bytes, to 404). Text records begin at byte 1024.
        /// </summary>
        private const int HeaderBlockLength = 1024;

        /// <summary>
        /// The file type identifier used to verify the file.
        /// </summary>
        private const string FileTypeIdentifier = "FileBackedDataSet";

        /// <summary>
        /// The timestamp is written with literal separators and millisecond precision, so
        /// sub-millisecond parts are dropped when it is stored.
        /// </summary>
        private const string TimeStampOutputFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff";

        private const int MaximumNumberOfRecordsToPrefetch = 1000;
        private const int PrefetchRecordNumberToTriggerMorePrefetching = 500;

        private readonly Version SupportedFileVersion = new Version(0, 1, 0, 0);

        private readonly Queue<DataRecord> _prefetchedData = new Queue<DataRecord>();

        private readonly AutoResetEvent _dataAvailableToWriteToFile = new AutoResetEvent(false);

        private readonly AutoResetEvent _dataPrefetchThreadWaitEvent = new AutoResetEvent(false);
        private readonly AutoResetEvent _dataPrefetchThreadReceivedTask = new AutoResetEvent(false);

        private readonly ASCIIEncoding _asciiEncoding = new ASCIIEncoding();

        private FileStream _fs;

        public event PropertyChangedEventHandler PropertyChanged;

        private ulong _inSyncRecordCount;
        private DateTime _inSyncStartTime;
        private TimeSpan _inSyncDuration;
        private string _inSyncName;

        /// <summary>
        /// The setter writes the count to the header before updating the cached field. If the write
        /// throws, the property keeps its last stored value.
        /// </summary>
        public ulong RecordCount
        {
            get
            {
                return _inSyncRecordCount;
            }
            private set
            {
                SetNumberOfRecords(value);
                _inSyncRecordCount = value;
            }
        }

        public DateTime StartTime
        {
            get
            {
                return _inSyncStartTime;
            }
            // Each public setter writes the header field first, so a value that is too long throws
            // before the cached copy or PropertyChanged is touched.
            set
            {
                SetDataSetStartTime(value);
                _inSyncStartTime = value;
                OnPropertyChanged("StartTime");
            }
        }

        public TimeSpan Duration
        {
            get
            {
                return _inSyncDuration;
            }
            set
            {
                SetDataSetDuration(value);
                _inSyncDuration = value;
                OnPropertyChanged("Duration");
            }
        }

        public string Name
        {
            get
            {
                return _inSyncName;
            }
            set
            {
                SetDataSetName(value);
                _inSyncName = value;
                OnPropertyChanged("Name");
            }
        }

        private DataStream[] _dataStreams;
        public DataStream[] DataStreams
        {
            get
            {
                return _dataStreams;
            }
        }

        public bool SupportsSensorRawDataLogging
        {
            get
            {
                return false;
            }
        }

        private DateTime _lastRecordTimestamp; // used to validate additional records as they are added

        private bool _allDataHasBeenPrefetched;
        private DataPrefetcherThreadTasks _dataPrefetcherThreadTask;
        private Thread _dataPrefetchThread;

        public string FileName { get; private set; }
        

        public IEnumerator<DataRecord> GetEnumerator()
        {
            // We need to keep enough Records cached locally to support two operations:
            // 1) Stream at full speed (backing store should not be a bottleneck)
            // 2) Binary search methods to the previous/next seconds epoch
            // we will have a background thread keep up this requirement and then all
            // IEnumerator calls will load Records out of that cache

            // start the file prefetch thread if not already started
            if (_dataPrefetchThread == null)
            {
                // The thread is started once per instance, the first time the set is enumerated,
                // and it lives until it receives Exit.
                _dataPrefetchThread = new Thread(DataPrefetcherThread);
                _dataPrefetchThread.Start();
            }
            

            // ask the thread to reset lest an exception canceled the last enumerations
            _dataPrefetcherThreadTask = DataPrefetcherThreadTasks.Reset;
            _dataPrefetchThreadWaitEvent.Set();
            _dataPrefetchThreadReceivedTask.WaitOne();

            int dataQueueLength;
            lock (_prefetchedData)
            {
                dataQueueLength = _prefetchedData.Count;
            }

            // Stops at once for an empty set. Otherwise it keeps going while records are queued or
            // the background thread still has file left to read.
            while (RecordCount != 0 // only iterate over the data if we actually have some to iterate over
                && !(_allDataHasBeenPrefetched && dataQueueLength == 0)) // while we have data or there is more data for the fetcher thread to get
            {
                // this approach allows for double-buffering
                // we will always have a chunk of data cached locally as we sleep
                // while the thread populates the other chunk
                if (!_allDataHasBeenPrefetched && dataQueueLength < PrefetchRecordNumberToTriggerMorePrefetching)
                {
                    _dataPrefetcherThreadTask = DataPrefetcherThreadTasks.FetchMoreData;
                    _dataPrefetchThreadWaitEvent.Set();
                    // Waits only for the acknowledgement, not for the fetch itself. Fetching goes
                    // on in parallel with the polling below.
                    _dataPrefetchThreadReceivedTask.WaitOne();
                }

                // we don't let the queue drain below zero -> this block of code
                // sleeps until we have more data to return
                while (dataQueueLength == 0)
                {
                    // Polls every 5 ms instead of waiting on an event, because the background
                    // thread gives no signal when a record is queued. The end mark is read before
                    // the sleep, so a record queued just before it is still returned.
                    bool allDataHasBeenPrefetched = _allDataHasBeenPrefetched;
                    Thread.Sleep(5);

                    lock (_prefetchedData)
                    {
                        dataQueueLength = _prefetchedData.Count;
                    }

                    // the data ended with nothing queued -> the enumeration ends
                    if (allDataHasBeenPrefetched && dataQueueLength == 0)
                    {
                        yield break;
                    }
                }

                // now that we guaranteed that there is more data -> return a record
                // of course, we want to lock the queue as we check length and dequeue
                DataRecord retVal;
                lock (_prefetchedData)
                {
                    retVal = _prefetchedData.Dequeue();
                }

                yield return retVal;

                lock (_prefetchedData)
                {
                    dataQueueLength = _prefetchedData.Count;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private FileBackedDataSet_v0_1(DataStream[] dataStreams, string filename)
        {
            _dataStreams = dataStreams;
            FileName = filename;

            OpenFile();

            // Empties the file and zero-fills it to exactly the header block. The records and
            // header fields of any earlier set at this path are dropped, so the count read back
            // below is zero.
            _fs.SetLength(0);
            _fs.SetLength(HeaderBlockLength);

            // Write the header info
            // Setup call all setup the directories and basic file format
            SetFileTypeIdentifier(FileTypeIdentifier);
            SetFileVersion(SupportedFileVersion);
            StartTime = DateTime.MinValue;
            Duration = TimeSpan.MinValue;
            // The count is read back from the header rather than set to zero, so the cached value
            // matches whatever the header bytes now hold.
            RecordCount = GetNumberOfRecords();
        }

        public event EventHandler DataSetIsCorreupt;

        private FileBackedDataSet_v0_1(string filename)
        {
            FileName = filename;

            // Only an existing file is opened; a missing path is not created.
            _fs = File.Open(FileName, FileMode.Open, FileAccess.ReadWrite);

            try
            {
                // Don't quite know the correct way to read/access this static field from this non-static context,
                // so we'll just read it straight out of the file

                string fileTypeIdentifier = GetFileTypeIdentifier();
                if (fileTypeIdentifier != FileTypeIdentifier)
                {
                    throw new ArgumentException("The specified file does not appear to be a DataSet file.");
                }

                Version fileVersion = GetFileVersion();
                if (fileVersion != SupportedFileVersion)
                {
                    throw new ArgumentException(string.Format("The specified file is an invalid version. Allowed version: v{0}. Found version: v{1}.", SupportedFileVersion, fileVersion));
                }

                // These are private properties because we want to
                // ensure immutablility for the external interface 
                // and they are set on DataSet creation/save.

                _inSyncName = GetDataSetName();
                _inSyncStartTime = GetDataSetStartTime();
                _inSyncDuration = GetDataSetDuration();
                _inSyncRecordCount = GetNumberOfRecords();

                // The first text line after the header lists the columns. An empty or missing line
                // means no records have been appended, so there are no streams.
                _fs.Seek(HeaderBlockLength, SeekOrigin.Begin);

                var sr = new StreamReader(_fs);
                string line = sr.ReadLine();
                if (!string.IsNullOrEmpty(line))
                {
                    DetermineDataStreamsInFile(line);
                }
                else
                {
                    _dataStreams = new DataStream[] { };
                }
            }
            finally
            {
                // close the file immediately, also when a check or a read throws
                CloseFile();
            }
        }

        /// <summary>
        /// Rebuilds the DataStreams from the column header line that AppendRecord writes. The first
        /// column is the timestamp, so it is skipped.
        /// </summary>
        private void DetermineDataStreamsInFile(string headersLine)
        {
            // Split header line into individual columns
            string[] columns = headersLine.Split(new[] {"\t"},
                                                 StringSplitOptions.RemoveEmptyEntries);

            // create new list of data streams
            var dataStreamList = new List<DataStream>();

            // skip the time column
            for (int i = 1; i < columns.Length; ++i)
            {
                // split up the token
                string[] splat = columns[i].Split(new[] {"{", "}", ",", " "},
                                                  StringSplitOptions.RemoveEmptyEntries);


                // create by switch on name
                DataStream ds = null;
                switch (splat[0])
                {
                    case "Attitude":
                        {
                            ds = new DataStream("Attitude",
                                                typeof (Attitude),
                                                splat[2],
                                                splat[4],
                                                int.Parse(splat[3]));
                        }
                        break;
                    case "YawPitchRoll":
                        {
                            ds = new DataStream("YawPitchRoll",
                                                typeof(YawPitchRoll),
                                                splat[2],
                                                splat[4],
                                                int.Parse(splat[3]));
                        }
                        break;
                    case "Quaternion":
                        {
                            ds = new DataStream("Quaternion",
                                                typeof(Quaternion),
                                                splat[2],
                                                splat[4],
                                                int.Parse(splat[3]));
                        }
                        break;
                    case "DirectionCosineMatrix":
                        {
                            ds = new DataStream("DirectionCosineMatrix",
                                                typeof(Dcm),
                                                splat[2],
                                                splat[4],
                                                int.Parse(splat[3]));
                        }
                        break;
                    case "Acceleration":
                        {
                            ds = new DataStream("Acceleration",
                                                typeof(Vector3),
                                                splat[2],
                                                splat[4],
                                                int.Parse(splat[3]));
                        }
                        break;
                    case "Magnetic":
                        {
                            ds = new DataStream("Magnetic",
                                                typeof(Vector3),
                                                splat[2],
                                                splat[4],
                                                int.Parse(splat[3]));
                        }
                        break;
                    case "AngularRate":
                        {
                            ds = new DataStream("AngularRate",
                                                typeof(Vector3),
                                                splat[2],
                                                splat[4],
                                                int.Parse(splat[3]));
                        }
                        break;
                    case "UncompensatedAngularRate":
                        {
                            ds = new DataStream("UncompensatedAngularRate",
                                                typeof(Vector3),
                                                splat[2],
                                                splat[4],
                                                int.Parse(splat[3]));
                        }
                        break;
                    case "Location":
                        {
                            // For some kinds, the name given to the stream differs from the token
                            // in the file, so a later rewrite of the header writes the new name.
                            ds = new DataStream("Position",
                                                typeof(Location),
                                                splat[2],
                                                splat[4],
                                                int.Parse(splat[3]));
                        }
                        break;
                    case "LatitudeLongitudeAltitude":
                        {
                            ds = new DataStream("EstimatedPositionLla",
                                                typeof(Vector3),
                                                splat[2],
                                                splat[4],
                                                int.Parse(splat[3]));
                        }
                        break;
                    case "Velocity":
                        {
                            ds = new DataStream("EstimatedVelocityNed",
                                                typeof(Vector3),
                                                splat[2],
                                                splat[4],
                                                int.Parse(splat[3]));
                        }
                        break;
                    case "AttitudeAccuracy":
                        {
                            ds = new DataStream("EstimatedAttitudeUncertainty",
                                                typeof(float),
                                                splat[2],
                                                splat[4],
                                                int.Parse(splat[3]));
                        }
                        break;
                    case "PositionAccuracy":
                        {
                            ds = new DataStream("EstimatedPositionUncertainty",
                                                typeof(float),
                                                splat[2],
                                                splat[4],
                                                int.Parse(splat[3]));
                        }
                        break;
                    case "VelocityAccuracy":
                        {
                            ds = new DataStream("EstimatedVelocityUncertainty",
                                                typeof(float),
                                                splat[2],
                                                splat[4],
                                                int.Parse(splat[3]));
                        }
                        break;
                    case "GpsTime":
                        {
                            ds = new DataStream("GpsTow", // changed to be consistent with recording
                                                typeof(double),
                                                splat[2],
                                                splat[4],
                                                int.Parse(splat[3]));
                        }
                        break;
                    case "GpsWeek":
                        {
                            ds = new DataStream("GpsWeek",
                                                typeof(UInt16),
                                                splat[2],
                                                splat[4],
                                                int.Parse(splat[3]));
                        }
                        break;
                    case "InsFilterStatus":
                        {
                            ds = new DataStream("InsStatus", // changed to be consistent with recording
                                                typeof(InsStatus),
                                                splat[2],
                                                splat[4],
                                                int.Parse(splat[3]));
                        }
                        break;
                    case "Pressure":
                        {
                            ds = new DataStream("Pressure",
                                                typeof(double),
                                                splat[2],
                                                splat[4],
                                                int.Parse(splat[3]));
                        }
                        break;
                    case "Temperature":
                        {
                            ds = new DataStream("Temperature",
                                                typeof(double),
                                                splat[2],
                                                splat[4],
                                                int.Parse(splat[3]));
                        }
                        break;
                    default:
                        {
                            // An unknown stream kind aborts the load, since the columns after it could
                            // no longer be matched to types.
                            throw new NotSupportedException();
                        }

                }

                // Every known kind gives a stream; an unknown one has thrown above.
                if (ds != null)
                {
                    ds.Source = this;
                    dataStreamList.Add(ds);
                }
            }

            _dataStreams = dataStreamList.ToArray();
        }

        #region Generic File-Backed-DataSet Helpers

        /// <summary>
        /// Seeks to filePosition, runs the callback and then restores the previous stream position,
        /// all under the stream lock. This keeps header reads and writes from disturbing the
        /// prefetcher's or the appender's position. If no file is open, it opens one just for this
        /// call and closes it afterwards.
        /// </summary>
        private void SafeReadyFile(int filePosition, Action callbackWhenReady)
        {
            bool needToCloseFile = false;
            if (!IsFileOpen())
            {
                OpenFile();
                needToCloseFile = true;
            }


            long existingFilePosition;
            
            lock (_fs)
            {
                existingFilePosition = _fs.Position;

                _fs.Seek(filePosition, SeekOrigin.Begin);
                callbackWhenReady();

                // Restoring the position also undoes any read-ahead done by a BufferedStream or
                // BinaryReader inside the callback.
                _fs.Seek(existingFilePosition, SeekOrigin.Begin);
            }

            if (needToCloseFile)
            {
                CloseFile();
            }
        }

        private string SafeGetFileNullTerminatedString(int stringPosition)
        {
            string retrievedString = null;
            Action callback = () =>
            {
                // Reads byte by byte up to the first zero byte. The string's length therefore
                // comes only from the terminator, never from the field's fixed size.
                var br = new BinaryReader(new BufferedStream(_fs));
                var readString = new List<byte>();

                while (true)
                {
                    byte readByte = br.ReadByte();
                    if (readByte == '\0')
                    {
                        break;
                    }

                    readString.Add(readByte);
                }

                // Bytes are decoded as ASCII, so the header fields round-trip only characters in
                // that range.
                retrievedString = _asciiEncoding.GetString(readString.ToArray());
            };

            SafeReadyFile(stringPosition, callback);

            return retrievedString;
        }

        private void SafeSetFileNullTerminatedString(int stringPosition, string stringToWrite)
        {
            Action callback = () =>
            {
                byte[] stringAsBytes = _asciiEncoding.GetBytes(stringToWrite);

                var bw = new BinaryWriter(_fs);
                bw.Write(stringAsBytes);
                // This writes a char through the writer's default UTF-8 encoding, which is a
                // single zero byte that ends the string for the reader above.
                bw.Write('\0');
                bw.Flush();
            };

            SafeReadyFile(stringPosition, callback);
        }

        #endregion // Generic File-Backed-DataSet Helpers

        #region File Type
        

        /// <summary>
        /// Gets the file type identifier.
        /// </summary>
        private string GetFileTypeIdentifier()
        {
            return SafeGetFileNullTerminatedString(FileTypeIdentifierOffset);
        }


        /// <summary>
        /// Sets the file type identifier.
        /// </summary>
        private void SetFileTypeIdentifier(string fileTypeIdentifier)
        {
            // The limit is one less than the field size so the terminator still fits. For example,
            // the identifier may be at most 99 characters in its 100-byte slot.
            if (fileTypeIdentifier.Length > (FileTypeIdentifierLength - 1))
            {
                throw new ArgumentException(string.Format("Provided fileTypeIdentifier is too long. Maximum length is {0}. Provided string is {1} long.", FileTypeIdentifierLength - 1, fileTypeIdentifier.Length), "fileTypeIdentifier");
            }

            SafeSetFileNullTerminatedString(FileTypeIdentifierOffset, fileTypeIdentifier);
        }

        private void SetFileVersion(Version fileVersion)
        {
            Action callback = () =>
            {
                var bw = new BinaryWriter(_fs);
                bw.Write(fileVersion.Major);
                bw.Write(fileVersion.Minor);
                bw.Write(fileVersion.Build);
                bw.Write(fileVersion.Revision);
                bw.Flush();
            };

            SafeReadyFile(FileVersionOffset, callback);
        }

        private Version GetFileVersion()
        {
            Version fileVersion = new Version();
            Action callback = () =>
            {
                var br = new BinaryReader(_fs);

                int major = br.ReadInt32();
                int minor = br.ReadInt32();
                int build = br.ReadInt32();
                int revision = br.ReadInt32();

                fileVersion = new Version(major, minor, build, revision);
            };

            SafeReadyFile(FileVersionOffset, callback);

            return fileVersion;
        }

        #endregion // File Type

        #region DataSet Name

        private string GetDataSetName()
        {
            return SafeGetFileNullTerminatedString(DataSetNameOffset);
        }


        private void SetDataSetName(string dataSetName)
        {
            // A name may be at most 199 characters, because the 200th byte is kept for the
            // terminator.
            if (dataSetName.Length > (DataSetNameLength - 1))
            {
                throw new ArgumentException(string.Format("Provided dataSetName is too long. Maximum length is {0}. Provided string is {1} long.", DataSetNameLength - 1, dataSetName.Length), "dataSetName");
            }

            SafeSetFileNullTerminatedString(DataSetNameOffset, dataSetName);
        }

        #endregion //DataSet Name

        #region DataSet Start Time

        private DateTime GetDataSetStartTime()
        {
            return DateTime.Parse(SafeGetFileNullTerminatedString(DataSetStartTimeOffset));
        }

        private void SetDataSetStartTime(DateTime dataSetStartTime)
        {
            // The value is written with the current culture's default format and read back with
            // DateTime.Parse in the current culture. Round-tripping therefore assumes the same
            // culture on both sides.
            string startTimeString = dataSetStartTime.ToString();
            if (startTimeString.Length > (DataSetStartTimeLength - 1))
            {
                throw new ArgumentException(string.Format("Provided dataSetStartTime is too long to be stored. Maximum length is {0}. Provided string is {1} long.", DataSetStartTimeLength - 1, startTimeString.Length), "dataSetStartTime");
            }

            SafeSetFileNullTerminatedString(DataSetStartTimeOffset, startTimeString);
        }
        #endregion

        #region DataSet Duration

        private TimeSpan GetDataSetDuration()
        {
            return TimeSpan.Parse(SafeGetFileNullTerminatedString(DataSetDurationOffset));
        }


        private void SetDataSetDuration(TimeSpan dataSetDuration)
        {
            // TimeSpan.MinValue, which the create constructor writes, formats as a 26-character
            // string. That fits the 39-character limit.
            string durationString = dataSetDuration.ToString();
            if (durationString.Length > (DataSetDurationLength - 1))
            {
                throw new ArgumentException(
                    string.Format("Provided dataSetDuration is too long to be stored. Maximum length is {0}. Provided string is {1} long.",
                    DataSetDurationLength - 1, durationString.Length),
                    "dataSetDuration");
            }

            SafeSetFileNullTerminatedString(DataSetDurationOffset, durationString);
        }

        #endregion //DataSet Duration

        #region Number of Records
        private ulong GetNumberOfRecords()
        {
            ulong numberOfRecords = 0;

            Action callback = () =>
            {
                var br = new BinaryReader(_fs);
                numberOfRecords = br.ReadUInt64();
            };

            SafeReadyFile(NumberOfRecordsOffset, callback);

            return numberOfRecords;
        }

        private void SetNumberOfRecords(ulong numberOfRecords)
        {
            Action callback = () =>
            {
                var bw = new BinaryWriter(_fs);
                bw.Write(numberOfRecords);
                bw.Flush();
            };

            SafeReadyFile(NumberOfRecordsOffset, callback);
        }
        #endregion //Number of Records

        public void Delete()
        {
            // close the file if it is open
            if (IsFileOpen())
            {
                CloseFile();
            }

            // Tells the prefetch thread to exit before the file is removed. The file is closed
            // first so that the delete is not blocked by this instance's own handle.
            ProgramIsExiting();

            // remove the file from the file system
            System.IO.File.Delete(FileName);
        }

        /// <summary>
        /// Appends the record to file.
        /// 
        /// It is the caller's responsibility to add DataRecords to the DataSet in order.
        /// Otherwise, an exception will be thrown.
        /// </summary>
        /// <param name="newRecord">The new record.</param>
        public void AppendRecord(DataRecord newRecord)
        {
            #region ValidateNewRecord

            // Each record must hold exactly one value per stream, because columns are matched to
            // streams by position.
            if (newRecord.Data.Length != DataStreams.Length)
            {
                throw new ArgumentException(string.Format("The number of values ({0}) provided in the data record does not match the number ({1}) of DataStreams.", newRecord.Data.Length, DataStreams.Length), "newRecord");
            }

            // Timestamps may repeat but must not go backwards. The first record is exempt because
            // there is nothing to compare it with yet.
            if (RecordCount != 0 && newRecord.Timestamp < _lastRecordTimestamp)
            {
                throw new ArgumentException(string.Format("The provided DataRecord's timestamp ({0}) is less than the last DataRecord's timestamp ({1}) in the Records collection.", newRecord.Timestamp, _lastRecordTimestamp), "newRecord");
            }


            #endregion // ValidateNewRecord

            if (!IsFileOpen())
            {
                OpenFile();
            }

            StreamWriter sw;
            lock (_fs)
            {
                sw = new StreamWriter(_fs);
            }

            // The column header line is written only before the first record, directly after the
            // header block. Its format must be one DetermineDataStreamsInFile can parse.
            if (RecordCount == 0)
            {
                lock (_fs)
                {
                    _fs.Seek(HeaderBlockLength, SeekOrigin.Begin);
                    
                    sw.Write("Timestamp\t");
                    foreach (var dataStream in DataStreams)
                    {
                        sw.Write(dataStream);
                        if (dataStream != DataStreams.Last())
                        {
                            sw.Write("\t");
                        }
                    }

                    sw.WriteLine();
                    sw.Flush();
                }
            }

            // Set internal parameters
            RecordCount += 1;
            _lastRecordTimestamp = newRecord.Timestamp;

            // Build output string
            var toOutput = new StringBuilder();
            toOutput.Append(newRecord.Timestamp.ToString(TimeStampOutputFormat) + "\t");

            for (int i = 0; i < newRecord.Data.Length; ++i)
            {
                object item = newRecord.Data[i];
                // A null value leaves an empty field between tabs, which the reader turns back
                // into null.
                if (item != null)
                {
                    var location = item as Location;
                    if (location != null)
                    {
                        // A Location is written as its Lla vector, which is the form the
                        // prefetcher rebuilds with CreateFromLla.
                        toOutput.Append(location.Lla);
                    }
                    else
                    {
                        toOutput.Append(item);
                    }

                }
                if (i != newRecord.Data.Length - 1)
                {
                    toOutput.Append("\t");
                }
            }

            lock (_fs)
            {
                // Every record is appended at the end of the file, whatever position the shared
                // stream was left at by header access or by the prefetcher. That position is
                // restored afterwards, so the prefetcher reads on from where it was.
                long position = _fs.Position;
                _fs.Seek(0, SeekOrigin.End);
                sw.WriteLine(toOutput);
                sw.Flush();
                _fs.Seek(position, SeekOrigin.Begin);
            }
        }

        #region DataSet interface - IDataSet

        public void StartLoggingRawSensorData(IEnumerable<VnDevice> sensors)
        {
            throw new NotSupportedException();
        }

        public void StopLoggingRawSensorData()
        {
            throw new NotSupportedException();
        }

        public List<string> GetRawDataSensorSerialNumbers()
        {
            throw new NotSupportedException();
        }

        public string GetFileLocationForSensorRawData(string serialNumber)
        {
            throw new NotSupportedException();
        }

        #endregion

        public static FileBackedDataSet_v0_1 Load(string filename)
        {
            return new FileBackedDataSet_v0_1(filename);
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #region Data Prefetching

        private enum DataPrefetcherThreadTasks
        {
            Reset = 0,
            FetchMoreData = 1,
            Exit = 2,
        }

        /// <summary>
        /// Parses lines into DataRecords and queues them until the queue holds
        /// MaximumNumberOfRecordsToPrefetch (1000) or the file ends. The queue count is read under
        /// the queue lock after each enqueue, so the enumerator's dequeues are counted too.
        /// </summary>
        private void PrefetchMoreData(StreamReader sr)
        {
            // Once the end of the data is marked, nothing more is read until a Reset.
            if (_allDataHasBeenPrefetched)
            {
                return;
            }

            try
            {
                // If we don't already have some cached the output file, lets cache some.
                int dataQueueLength;

                // lock the queue only long enough to check its length
                do
                {
                    string record;
                    // Reads share _fs with the header accessors and with AppendRecord, so every line
                    // read happens under the stream lock.
                    lock (_fs)
                    {
                        record = sr.ReadLine();
                    }

                    // if we are at the end of the stream, let the cache know we don't 
                    // have any more data to add to it
                    if (record == null)
                    {
                        // A null line means end of file. The enumerator stops once this flag is set
                        // and the queue is empty.
                        _allDataHasBeenPrefetched = true;
                        return;
                    }

                    // split the record and start parsing
                    var splat = record.Split('\t');

                    var dr = new DataRecord();
                    // The first column is the timestamp written with TimeStampOutputFormat. Column i
                    // (from 1) maps to DataStreams[i - 1].
                    dr.Timestamp = DateTime.Parse(splat[0]);

                    // place holder for the data tokens
                    var componentDatas = new List<object>();

                    // store expected types
                    for (int i = 1; i < splat.Length; ++i)
                    {
                        string componentDataString = splat[i];

                        // An empty field is the form AppendRecord writes for a null value, so it comes
                        // back as null.
                        if (string.IsNullOrEmpty(componentDataString))
                        {
                            componentDatas.Add(null);
                        }
                        else
                        {
                            Type expectedType = DataStreams[i - 1].Type;

                            if (expectedType == typeof(Attitude))
                            {
                                componentDatas.Add(
                                    new Attitude(
                                        new YawPitchRoll(
                                            OldVectorParsing(componentDataString))));
                            }
                            else if (expectedType == typeof(YawPitchRoll))
                            {
                                componentDatas.Add(
                                    new YawPitchRoll(
                                        OldVectorParsing(componentDataString)
                                        ));
                            }
                            else if (expectedType == typeof(Quaternion))
                            {
                                componentDatas.Add(
                                    new Quaternion(
                                        OldVectorParsing(componentDataString)
                                        ));
                            }
                            else if (expectedType == typeof(Vector3))
                            {
                                componentDatas.Add(
                                    new Vector3(
                                        OldVectorParsing(componentDataString)
                                        ));
                            }
                            else if (expectedType == typeof(Location))
                            {
                                // A Location is stored as its Lla vector, so it is rebuilt from the
                                // three components in that order.
                                Vector3 lla = new Vector3(
                                        OldVectorParsing(componentDataString));

                                componentDatas.Add(Location.CreateFromLla(lla[0], lla[1], lla[2]));
                            }
                            else if (expectedType == typeof(double))
                            {
                                componentDatas.Add(double.Parse(componentDataString));
                            }
                            else if (expectedType == typeof(float))
                            {
                                componentDatas.Add(float.Parse(componentDataString));
                            }
                            else if (expectedType == typeof (UInt16))
                            {
                                componentDatas.Add(UInt16.Parse(componentDataString));
                            }
                            else if (expectedType == typeof(InsStatus))
                            {
                                componentDatas.Add(InsStatus.Parse(componentDataString));
                            }
                            else
                            {
                                // Any stream type without a branch here cannot be read back, so a new
                                // type must be added here as well as in DetermineDataStreamsInFile.
                                throw new NotSupportedException();
                            }
                        }


                    }

                    // now that we are done processing the data, put it back into the record data for storage
                    dr.Data = componentDatas.ToArray();

                    lock (_prefetchedData)
                    {
                        _prefetchedData.Enqueue(dr);
                        dataQueueLength = _prefetchedData.Count;
                    }
                } while (dataQueueLength < MaximumNumberOfRecordsToPrefetch);
            }
            catch (Exception)
            {
                // A line that cannot be parsed raises DataSetIsCorreupt and ends the reading there,
                // as at the end of the file.
                if (DataSetIsCorreupt != null)
                {
                    DataSetIsCorreupt(this, EventArgs.Empty);
                }
                _allDataHasBeenPrefetched = true;
            }
        }

        private void DataPrefetcherThread()
        {
            // If the file is not open, open it and we're sure to close it when we're done
            bool needToCloseFile = false;
            if (!IsFileOpen())
            {
                OpenFile();
                needToCloseFile = true;
            }

            StreamReader sr;
            lock (_fs)
            {
                sr = new StreamReader(_fs);
                _fs.Seek(HeaderBlockLength, SeekOrigin.Begin);
            }

            DataPrefetcherThreadTasks task;
            do
            {
                // Blocks until the enumerator, ProgramIsExiting or the finalizer posts a task. The
                // task field is written before the wait event is set, so it is already in place
                // when this wakes.
                _dataPrefetchThreadWaitEvent.WaitOne();

                // read task so that we don't cause a race condition in our reading method
                task = _dataPrefetcherThreadTask;

                // ack the task right away, except a reset which is acknowledged once the queue is cleared
                if (task != DataPrefetcherThreadTasks.Reset)
                {
                    _dataPrefetchThreadReceivedTask.Set();
                }

                // switch on the task types
                switch (task)
                {
                    // A Reset rewinds the reader to the first record so that a new enumeration
                    // starts from the top, whatever an earlier or abandoned enumeration left
                    // behind.
                    case DataPrefetcherThreadTasks.Reset:
                        // seek to the beginning of the file
                        lock (_fs) {
                            _fs.Seek(HeaderBlockLength, SeekOrigin.Begin);
                            // The StreamReader keeps its own read-ahead buffer. After the seek
                            // that buffer is stale, so it must be dropped or ReadLine would go on
                            // returning text from the old position.
                            sr.DiscardBufferedData();

                            // burn up the header line
                            sr.ReadLine();
                        }
                        // This is cleared before the acknowledgement, so the enumerator never sees
                        // a leftover end-of-data flag from an earlier pass.
                        _allDataHasBeenPrefetched = false;

                        // necessary to address a two-chunk race condition
                        lock (_prefetchedData)
                        {
                            // Records queued by the previous pass are cleared before the
                            // acknowledgement. Otherwise the new enumeration could dequeue stale
                            // records, which is the two-chunk race.
                            _prefetchedData.Clear();
                        }

                        // ack the enumerator
                        _dataPrefetchThreadReceivedTask.Set();

                        // The first chunk is fetched right after the acknowledgement, so the
                        // enumerator is already waiting on the queue and polling while this fills
                        // it.
                        PrefetchMoreData(sr);

                        break;
                    case DataPrefetcherThreadTasks.FetchMoreData:
                        PrefetchMoreData(sr);
                        break;
                }
            } while (task != DataPrefetcherThreadTasks.Exit);

            // The file is closed only if this thread opened it. A stream that was already open
            // belongs to whoever opened it.
            if (needToCloseFile && IsFileOpen())
            {
                CloseFile();
            }
        }

        private bool IsFileOpen()
        {
            return _fs != null;
        }

        private void OpenFile()
        {
            // OpenOrCreate with read/write access creates the file of a new set. Loading opens
            // only an existing file.
            _fs = File.Open(FileName, FileMode.OpenOrCreate, FileAccess.ReadWrite);
        }

        private void CloseFile()
        {
            _fs.Close();
            _fs = null;
        }

        public void ProgramIsExiting()
        {
            // The thread acts on this only when it next returns to its wait. A fetch already in
            // progress finishes first.
            _dataPrefetcherThreadTask = DataPrefetcherThreadTasks.Exit;
            _dataPrefetchThreadWaitEvent.Set();
        }

        ~FileBackedDataSet_v0_1()
        {
            // The finalizer also asks the prefetch thread to exit, so the thread does not stay
            // parked on its wait after the set is collected.
            _dataPrefetcherThreadTask = DataPrefetcherThreadTasks.Exit;
            _dataPrefetchThreadWaitEvent.Set();
        }

        #endregion // Data Prefetching

        /// <summary>
        /// Splits text such as "(1.5, 2, 3)" on the parentheses and the component separator, giving
        /// [1.5, 2, 3]. Any number of components is accepted, and each one is parsed in the current
        /// culture.
        /// </summary>
        public double[] OldVectorParsing(string oldVectorStringStyle)
        {
            string[] valuesAsStrings = oldVectorStringStyle.Split(
                                            new[]  {"(", 
                                                    ")", 
                                                    GetComponentSeperator() + " ",
                                                    GetComponentSeperator()
                                                   },
                                            StringSplitOptions.RemoveEmptyEntries);

            double[] retVal = new double[valuesAsStrings.Length];

            for (int i = 0; i < retVal.Length; ++i)
            {
                retVal[i] = double.Parse(valuesAsStrings[i]);
            }

            return retVal;
        }

        private static string GetComponentSeperator()
        {
            // When the decimal separator is not a dot, components are separated by ';' instead of
            // ',', so that a value like "1,5" is not split in two.
            if (CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator != ".")
            {
                return @";";
            }

            return @",";
        }

        /// <summary>
        /// Prepares / trims the file and whatever else we need to do
        /// be a good citizen.
        /// </summary>
        public void FinalizeRecording()
        {
            CloseFile();
        }
    }
}
