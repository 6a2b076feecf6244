using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TorteDex.Common;
using TorteDex.Devices;
using TorteDex.Devices.CompositeData;
using TorteDex.Maths.Kinematics;
using TorteDex.Maths.LinearAlgebra;
using TorteDex.Maths.Navigation;

namespace TorteDex.SensorExplorer.Model.Data
{
    /// <summary>
    /// Represents a potentially large snapshot or stream of data taken from a sensor or group of sensors. This snapshot may be saved and recalled from the disk as necessary.
    /// </summary>
    /// <remarks>
    /// <para>The following version history has applied to the file since its creation:</para>
    /// <list type="table">
    ///   <listheader><term>Version</term><description>Differences</description></listheader>
    ///   <item><term>0.1.0</term><description>Initial Version</description></item>
    ///   <item><term>0.1.1</term><description>Added footer to hold acquisition start time, duration, and number of records.</description></item>
    /// </list>
    /// <para>The file format is as follows:</para>
    /// <code lang="text">
    /// Start | Length |  Type  | Name              | Description
    /// File Header information (1024 bytes long)
    ///     0 |    100 | string | FileTypeID        | Used to ensure that the file was written by the same type of an object (useful when people change file extensions by hand)
    ///   100 |     16 | Int32  | Version number    | All fields are four bytes with the Major, Minor, Build, Revision (useful in determining which type of deserializer to use)
    ///   116 |    200 | string | Captured name     | Name assigned to identify the DataSet as some meaningful name
    ///   316 |     40 | string | Start time        | Start time of DataSet as a full date and time
    ///   356 |     40 | string | Duration          | Duration of the DataSet from start to last record
    ///   396 |      8 | UInt64 | Record Count      | Used to determine the number of records without iterating over the entire data set
    ///   404 |    620 | NA     | Unused            | Set aside in case there is some future use for these bytes
    ///  1024 |   line | text   | Headers           | "Timestamp" followed by each data stream, tab-delimited.
    ///   n/a |   line | text   | Records           | Each line is a data record: the timestamp followed by each value, tab-delimited.
    /// </code>
    /// <para>Timestamps are written as yyyy-MM-ddTHH:mm:ss.fff.</para>
    /// </remarks>
    public class FileBackedDataSet_v0_1_1 : IDataSet, INotifyPropertyChanged, IEnumerable<DataRecord>
    {
        #region Class constants

        /// <summary>
        /// Offset from the beginning of the file at which the file type identifier begins.
        /// </summary>
        private const int FileTypeIdentifierOffset = 0;

        /// <summary>
        /// Length in number of bytes that the file type identifier is. 0-terminated string.
        /// </summary>
        private const int FileTypeIdentifierLength = 100;

        /// <summary>
        /// Offset from the beginning of the file at which the file version begins.
        /// </summary>
        private const int FileVersionOffset = 100;

        /// <summary>
        /// Offset from the beginning of the file at which the data set name begins.
        /// </summary>
        private const int DataSetNameOffset = 116;

        /// <summary>
        /// Length in number of bytes that the data set name is. 0-terminated string.
        /// </summary>
        private const int DataSetNameLength = 200;

        /// <summary>
        /// Offset from the beginning of the file at which the data set start time begins.
        /// </summary>
        private const int DataSetStartTimeOffset = 316;

        /// <summary>
        /// Length in number of bytes that the data set start time is. 0-terminated string.
        /// </summary>
        private const int DataSetStartTimeLength = 40;

        /// <summary>
        /// Offset from the beginning of the file at which the data set duration begins.
        /// </summary>
        private const int DataSetDurationOffset = 356;

        /// <summary>
        /// Length in number of bytes that the data set duration is. 0-terminated string.
        /// </summary>
        private const int DataSetDurationLength = 40;

        /// <summary>
        /// Offset from the beginning of the file at which the record count begins.
        /// </summary>
        private const int NumberOfRecordsOffset = 396;

        /// <summary>
        /// Length of the header block of the file.
        /// </summary>
        private const int HeaderBlockLength = 1024;

        /// <summary>
        /// Version of the file that this instance supports. (File version //Major/Minor/Build/Revision/)
        /// </summary>
        private readonly Version SupportedFileVersion = new Version(0, 1, 1, 0);

        /// <summary>
        /// File type identifier.
        /// </summary>
        private const string FileTypeIdentifier = "FileBackedDataSet";

        /// <summary>
        /// Defines the time format that must be used when writing timestamps.
        /// </summary>
        private const string TimeStampOutputFormat = @"yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff";

        /// <summary>
        /// Maximum number of records to prefetch from the file. Prefetching is limited to lower the memory overhead.
        /// </summary>
        private const int MaximumNumberOfRecordsToPrefetch = 1000;

        /// <summary>
        /// The pre-fetcher thread will start pre-fetching additional data when the number of records the consumer has not yet requested drops below this value.
        /// </summary>
        private const int PrefetchRecordNumberToTriggerMorePrefetching = 500;
        #endregion

        /// <summary>
        /// Task to be performed by the data pre-fetcher thread.
        /// </summary>
        private enum DataPrefetcherThreadTasks
        {
            /// <summary>
            /// Rewind the file and discard all prefetched data.
            /// </summary>
            Reset,

            /// <summary>
            /// Fetch more data from the file.
            /// </summary>
            FetchMoreData,

            /// <summary>
            /// Shut down the thread.
            /// </summary>
            Exit,
        }

        #region INotifyPropertyChanged Members

        /// <summary>
        /// <seealso cref="INotifyPropertyChanged.PropertyChanged"/>
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region IEnumerable<DataRecord> Members

        /// <summary>
        /// <seealso cref="IEnumerable{T}.GetEnumerator"/>
        /// </summary>
        public IEnumerator<DataRecord> GetEnumerator()
        {
            // Critical: This routine is responsible for pre-fetching the appropriate
            // amount of data from disk.
            // Thread handling design notes:
            //   The _prefetchedData queue is protected throughout this routine by locks on itself.

            // If the pre-fetch thread doesn't exist yet, create it.
            if (_dataPrefetchThread == null)
            {
                // Create the pre-fetcher thread.
                _dataPrefetchThread = new Thread(DataPrefetcherThread);
                // The thread opens the file itself only if no stream is open, so whether it closes
                // the stream on exit depends on the file state at this moment.
                _dataPrefetchThread.Start();
            }
            
            // Clear any data that may be in the _prefetchedData array.
            _dataPrefetcherThreadTask = DataPrefetcherThreadTasks.Reset;
            // Reset is handshaked: the prefetcher signals _dataPrefetchThreadReceivedTask only
            // after the seek, buffer discard and queue clear, so no record from an earlier pass
            // can be dequeued after this wait returns.
            _dataPrefetchThreadWaitEvent.Set();
            // Blocks until the reset is done; the prefetcher then fills the queue from the start
            // of the records with no further request.
            _dataPrefetchThreadReceivedTask.WaitOne();

            // Iterate through the collection...
            while (true)
            {
                // Record the current number of records.
                int queueLength;
                lock (_prefetchedData)
                {
                    queueLength = _prefetchedData.Count;
                }

                // As long as records were recorded, we continue on...
                // If we've gotten all available values and the queue is empty, then we can quit...
                if (RecordCount < 1 || (_allDataHasBeenPrefetched && queueLength == 0))
                {
                    // A zero record count ends the enumeration at once, without waiting for the
                    // prefetcher to report the end of the file.
                    yield break;
                }

                // Trigger additional pre-fetching
                if (!_allDataHasBeenPrefetched && queueLength < PrefetchRecordNumberToTriggerMorePrefetching)
                {
                    // Asking while fewer than 500 records are queued, against a 1000-record cap,
                    // lets the prefetcher refill while the consumer drains the rest, so memory
                    // stays bounded near 1000 records.
                    _dataPrefetcherThreadTask = DataPrefetcherThreadTasks.FetchMoreData;
                    _dataPrefetchThreadWaitEvent.Set();
                    // Waits only for the acknowledgement, which the prefetcher gives before it
                    // starts reading, so the queue may still be empty here.
                    _dataPrefetchThreadReceivedTask.WaitOne();
                }

                // Wait while the pre-fetcher catches up, if necessary...
                while (queueLength == 0)
                {
                    // Polls every 5 ms until the prefetcher enqueues a record; the count is read
                    // under the queue lock because the prefetcher thread changes it.
                    var allPrefetched = _allDataHasBeenPrefetched;
                    Thread.Sleep(5);
                    lock (_prefetchedData)
                    {
                        queueLength = _prefetchedData.Count;
                    }
                    if (queueLength == 0 && allPrefetched)
                    {
                        yield break;
                    }
                }

                // Retrieve a record.
                DataRecord currentRecord;
                lock (_prefetchedData)
                {
                    // Dequeued under the same lock the prefetcher takes to enqueue, since Queue<T>
                    // is not thread-safe.
                    currentRecord = _prefetchedData.Dequeue();
                }

                // Return the record...
                yield return currentRecord;
            }
        }

        /// <summary>
        /// <seealso cref="IEnumerable.GetEnumerator"/>
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion

        #region IDataSet

        /// <summary>
        /// <seealso cref="IDataSet.RecordCount"/>
        /// </summary>
        public ulong RecordCount
        {
            get
            {
                return _inSyncRecordCount;
            }
            private set
            {
                // The count is written to the header first and cached after, so if the write
                // throws, the cache still matches the file.
                SetNumberOfRecords(value);
                _inSyncRecordCount = value;
            }
        }

        /// <summary>
        /// <seealso cref="IDataSet.StartTime"/>
        /// </summary>
        public DateTime StartTime
        {
            get
            {
                return _inSyncStartTime;
            }
            set
            {
                // Persisted before caching, so the getter only returns values that were written to
                // the header block.
                SetDataSetStartTime(value);
                _inSyncStartTime = value;

                // Raised only after a successful write, so bound views never show a value that is
                // not in the file.
                OnPropertyChanged("StartTime"); // Gui update
            }
        }

        /// <summary>
        /// <seealso cref="IDataSet.Duration"/>
        /// </summary>
        public TimeSpan Duration
        {
            get
            {
                return _inSyncDuration;
            }
            set
            {
                SetDataSetDuration(value);
                // Cached only after SetDataSetDuration accepts the value; its text form must fit
                // in 39 bytes.
                _inSyncDuration = value;

                OnPropertyChanged("Duration"); // Gui update
            }
        }

        /// <summary>
        /// <seealso cref="IDataSet.Name"/>
        /// </summary>
        public string Name
        {
            get
            {
                return _inSyncName;
            }
            set
            {
                // Throws ArgumentException for names longer than 199 characters, before the cached
                // value changes.
                SetDataSetName(value);
                _inSyncName = value;

                OnPropertyChanged("Name"); // Gui update
            }
        }

        /// <summary>
        /// <seealso cref="IDataSet.DataStreams"/>
        /// </summary>
        public DataStream[] DataStreams
        {
            get
            {
                return _dataStreams;
            }
        }

        /// <summary>
        /// <seealso cref="IDataSet.SupportsSensorRawDataLogging"/>
        /// </summary>
        public bool SupportsSensorRawDataLogging
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// <seealso cref="IDataSet.DataSetIsCorreupt"/>
        /// </summary>
        public event EventHandler DataSetIsCorreupt;

        /// <summary>
        /// <seealso cref="IDataSet.FileName"/>
        /// </summary>
        public string FileName { get; private set; }
        #endregion

        #region Instance variables

        /// <summary>
        /// Record count as last written to the file.
        /// </summary>
        private ulong _inSyncRecordCount;

        /// <summary>
        /// Start time as last written to the file.
        /// </summary>
        private DateTime _inSyncStartTime;

        /// <summary>
        /// Duration as last written to the file.
        /// </summary>
        private TimeSpan _inSyncDuration;

        /// <summary>
        /// Data set name as last written to the file.
        /// </summary>
        private string _inSyncName;

        /// <summary>
        /// Encoding used for the null-terminated strings in the header block.
        /// </summary>
        private readonly ASCIIEncoding _asciiEncoding = new ASCIIEncoding();

        /// <summary>
        /// Information about the data.
        /// </summary>
        private DataStream[] _dataStreams;

        /// <summary>
        /// Set if the pre-fetcher thread should run to completion.
        /// </summary>
        private bool _reallyShouldQuitNow;

        /// <summary>
        /// Timestamp of the last record written to the file. Prohibits recording of data out-of-order.
        /// </summary>
        private DateTime _lastRecordTimestamp;
        #endregion

        #region Lock-protected instance variables

        /// <summary>
        /// Prefetched data.
        /// </summary>
        private readonly Queue<DataRecord> _prefetchedData = new Queue<DataRecord>();

        /// <summary>
        /// True if all data has been prefetched - and hence the _prefetchedData queue can run empty and the routine quit.
        /// </summary>
        private bool _allDataHasBeenPrefetched;

        /// <summary>
        /// Task for the data prefetcher thread to perform. After setting _dataPrefetcherThreadTask, _dataPrefetchThreadWaitEvent should be signaled.
        /// </summary>
        private DataPrefetcherThreadTasks _dataPrefetcherThreadTask;
        #endregion

        #region File access members

        /// <summary>
        /// Instantiated as soon as the thread is started. It is alive while the app runs, but transitions to the task: DataPrefetcherThreadTasks.Exit prior to app exit.
        /// </summary>
        private Thread _dataPrefetchThread;

        /// <summary>
        /// Handle to the data file.
        /// </summary>
        private FileStream _fs;

        /// <summary>
        /// Signals to the pre-fetch thread that new data is available to be written to the file.
        /// </summary>
        private readonly AutoResetEvent _dataAvailableToWriteToFile = new AutoResetEvent(false);

        /// <summary>
        /// If this is signaled, the pre-fetcher thread has been requested to perform a task.
        /// </summary>
        private readonly AutoResetEvent _dataPrefetchThreadWaitEvent = new AutoResetEvent(false);

        /// <summary>
        /// Received when the thread has received a task and is responding to it.
        /// </summary>
        private readonly AutoResetEvent _dataPrefetchThreadReceivedTask = new AutoResetEvent(false);
        #endregion

        #region Internal-use private constructor

        /// <summary>
        /// Constructor to build a DataSet with no records. The specified filename will be created if it does not already exist.
        /// </summary>
        /// <param name="dataStreams">List of data streams that the DataSet will contain.</param>
        /// <param name="filename">File name that this DataSet will be loaded from and backed by. If not already existing, it will be created.</param>
        private FileBackedDataSet_v0_1_1(DataStream[] dataStreams, string filename)
        {
            _dataStreams = dataStreams;
            FileName = filename;

            OpenFile();

            // Empty any existing file, then zero-fill it to the header block.
            _fs.SetLength(0);
            _fs.SetLength(HeaderBlockLength);

            // Identifier and version are written first; the loading constructor checks them in
            // this order before reading anything else.
            SetFileTypeIdentifier(FileTypeIdentifier);
            SetFileVersion(SupportedFileVersion);

            // New files haven't been started yet.
            StartTime = DateTime.MinValue;
            // TimeSpan.MinValue's text form is short enough for the 40-byte duration field, so the
            // setter accepts it.
            Duration = TimeSpan.MinValue;
            // Reads the count field back instead of writing zero; after the SetLength calls those
            // bytes read as zero.
            RecordCount = GetNumberOfRecords();
        }


        /// <summary>
        /// Constructor to build a DataSet by opening an existing file.
        /// </summary>
        /// <param name="filename">File name that this DataSet will be loaded from and backed by.</param>
        /// <exception cref="ArgumentException">Exception thrown if the specified file could not be read because it is not a DataSet file or is an unsupported version.</exception>
        private FileBackedDataSet_v0_1_1(string filename)
        {
            FileName = filename;

            // The stream is opened only to read the header and closed in the finally block; later
            // access reopens it on demand. Only an existing file is opened; a missing path is not
            // created.
            _fs = File.Open(FileName, FileMode.Open, FileAccess.ReadWrite);

            try
            {
                // Try reading out the file type ID and version...
                var fileTypeId = GetFileTypeIdentifier();
                // Checked before the version so a file of another kind is reported as such, not as
                // a bad version.
                if (fileTypeId != FileTypeIdentifier)
                {
                    throw new ArgumentException("The specified file does not appear to be a DataSet file.");
                }

                // THEN check the version...
                var fileVersion = GetFileVersion();
                if (fileVersion != SupportedFileVersion)
                {
                    throw new ArgumentException(string.Format("The specified file is an invalid version. Allowed version: v{0}. Found version: v{1}.", SupportedFileVersion, fileVersion));
                }

                // Read out the footer information...
                _inSyncName = GetDataSetName();
                // Fields are read straight into the cache, not through the property setters, which
                // would write them back to the file and raise change events.
                _inSyncStartTime = GetDataSetStartTime();
                _inSyncDuration = GetDataSetDuration();
                _inSyncRecordCount = GetNumberOfRecords();

                // Seek to the second line and read the headers...
                _fs.Seek(HeaderBlockLength, SeekOrigin.Begin);
                // The StreamReader stays undisposed on purpose; disposing it would close _fs
                // before the finally block's CloseFile.
                var sr = new StreamReader(_fs);
                var headersLine = sr.ReadLine();

                // Process the headers.
                if (!string.IsNullOrEmpty(headersLine))
                {
                    // An empty or missing header line means the file has no records and so no data
                    // streams.
                    DetermineDataStreamsInFile(headersLine);
                }
                else
                {
                    // No data.
                    _dataStreams = new DataStream[] {};
                }
            }
            finally
            {
                CloseFile();
            }
        }

        /// <summary>
        /// Called when this instance was unable to retrieve data from a data set when it should have been able to.
        /// </summary>
        private void OnDataSetIsCorrupt()
        {
            if (DataSetIsCorreupt != null)
            {
                DataSetIsCorreupt(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Reads the first line from the file (the header), and determines the data streams that the reader will return for each record. (See initial comments in the class to see the file format.)
        /// </summary>
        /// <param name="headersLine">Header line to read from the file.</param>
        private void DetermineDataStreamsInFile(string headersLine)
        {
            // The first entry is always "Timestamp", so the loop starting at 1 maps entry i to
            // stream i-1, which the prefetcher relies on.
            var headers = headersLine.Split(new[] { "\t" }, StringSplitOptions.RemoveEmptyEntries);
            var streamsInFile = new List<DataStream>();

            // Encoded information looks like: headerName{...}, split on braces, commas and spaces.
            for (int i = 1; i < headers.Length; i++)
            {
                // Example: "Acceleration{Vector3, a, 3, b}" splits into [Acceleration, Vector3, a, 3, b];
                // indices 2, 3 and 4 supply the arguments, so each header needs at least five
                // components.
                var headerComponents = headers[i].Split(new[] { "{", "}", ",", " " }, StringSplitOptions.RemoveEmptyEntries);
                DataStream newDataStream = null;
                switch (headerComponents[0])
                {
                    case "Attitude":
                        // Component 3 must parse as int or Int32.Parse throws and the whole load
                        // fails.
                        newDataStream = new DataStream("Attitude", typeof(Attitude), headerComponents[2], headerComponents[4], int.Parse(headerComponents[3]));
                        break;
                    case "YawPitchRoll":
                        newDataStream = new DataStream("YawPitchRoll", typeof(YawPitchRoll), headerComponents[2], headerComponents[4], int.Parse(headerComponents[3]));
                        break;
                    case "Quaternion":
                        newDataStream = new DataStream("Quaternion", typeof(Quaternion), headerComponents[2], headerComponents[4], int.Parse(headerComponents[3]));
                        break;
                    case "DirectionCosineMatrix":
                        newDataStream = new DataStream("DirectionCosineMatrix", typeof(Dcm), headerComponents[2], headerComponents[4], int.Parse(headerComponents[3]));
                        break;
                    case "Acceleration":
                        newDataStream = new DataStream("Acceleration", typeof(Vector3), headerComponents[2], headerComponents[4], int.Parse(headerComponents[3]));
                        break;
                    case "Magnetic":
                        newDataStream = new DataStream("Magnetic", typeof(Vector3), headerComponents[2], headerComponents[4], int.Parse(headerComponents[3]));
                        break;
                    case "AngularRate":
                        newDataStream = new DataStream("AngularRate", typeof(Vector3), headerComponents[2], headerComponents[4], int.Parse(headerComponents[3]));
                        break;
                    case "UncompensatedAngularRate":
                        newDataStream = new DataStream("UncompensatedAngularRate", typeof(Vector3), headerComponents[2], headerComponents[4], int.Parse(headerComponents[3]));
                        break;
                    case "Location":
                        // Several file names map to different stream names (Location becomes
                        // Position, and so on); the prefetcher parses values by Type, not by name.
                        newDataStream = new DataStream("Position", typeof(Location), headerComponents[2], headerComponents[4], int.Parse(headerComponents[3]));
                        break;
                    case "LatitudeLongitudeAltitude":
                        newDataStream = new DataStream("EstimatedPositionLla", typeof(Vector3), headerComponents[2], headerComponents[4], int.Parse(headerComponents[3]));
                        break;
                    case "Velocity":
                        newDataStream = new DataStream("EstimatedVelocityNed", typeof(Vector3), headerComponents[2], headerComponents[4], int.Parse(headerComponents[3]));
                        break;
                    case "AttitudeAccuracy":
                        newDataStream = new DataStream("EstimatedAttitudeUncertainty", typeof(float), headerComponents[2], headerComponents[4], int.Parse(headerComponents[3]));
                        break;
                    case "PositionAccuracy":
                        newDataStream = new DataStream("EstimatedPositionUncertainty", typeof(float), headerComponents[2], headerComponents[4], int.Parse(headerComponents[3]));
                        break;
                    case "VelocityAccuracy":
                        newDataStream = new DataStream("EstimatedVelocityUncertainty", typeof(float), headerComponents[2], headerComponents[4], int.Parse(headerComponents[3]));
                        break;
                    case "TimeAccuracy":
                        newDataStream = new DataStream("GpsTimeUncertainty", typeof(float), headerComponents[2], headerComponents[4], int.Parse(headerComponents[3]));
                        break;
                    case "GpsTime":
                        newDataStream = new DataStream("GpsTow", typeof(double), headerComponents[2], headerComponents[4], int.Parse(headerComponents[3]));
                        break;
                    case "GpsWeek":
                        newDataStream = new DataStream("GpsWeek", typeof(ushort), headerComponents[2], headerComponents[4], int.Parse(headerComponents[3]));
                        break;
                    case "GpsFix":
                        newDataStream = new DataStream("GpsFix", typeof(GpsFixType), headerComponents[2], headerComponents[4], int.Parse(headerComponents[3]));
                        break;
                    case "NumberOfSatellites":
                        newDataStream = new DataStream("NumberOfSatellites", typeof(byte), headerComponents[2], headerComponents[4], int.Parse(headerComponents[3]));
                        break;
                    case "InsFilterStatus":
                        newDataStream = new DataStream("InsStatus", typeof(InsStatus), headerComponents[2], headerComponents[4], int.Parse(headerComponents[3]));
                        break;
                    case "Pressure":
                        newDataStream = new DataStream("Pressure", typeof(double), headerComponents[2], headerComponents[4], int.Parse(headerComponents[3]));
                        break;
                    case "Temperature":
                        newDataStream = new DataStream("Temperature", typeof(double), headerComponents[2], headerComponents[4], int.Parse(headerComponents[3]));
                        break;
                    case "EcefPosition":
                        newDataStream = new DataStream("EstimatedPositionEcef", typeof(Vector3), headerComponents[2], headerComponents[4], int.Parse(headerComponents[3]));
                        break;
                    case "EcefVelocity":
                        newDataStream = new DataStream("EstimatedVelocityEcef", typeof(Vector3), headerComponents[2], headerComponents[4], int.Parse(headerComponents[3]));
                        break;
                    case "OnBoardTimer":
                        newDataStream = new DataStream("OnBoardTimer", typeof(int), headerComponents[2], headerComponents[4], int.Parse(headerComponents[3]));
                        break;
                    case "LocalTimeAlignedToGps":
                        newDataStream = new DataStream("LocalTimeAlignedToGps", typeof(DateTime), headerComponents[2], headerComponents[4], int.Parse(headerComponents[3]));
                        break;
                    case "EcefPositionAccuracy":
                        newDataStream = new DataStream("GpsPositionAccuracyEcef", typeof(Vector3), headerComponents[2], headerComponents[4], int.Parse(headerComponents[3]));
                        break;
                    default:
                        // An unknown stream name aborts the load, since the columns after it could
                        // no longer be matched to types.
                        throw new NotSupportedException();
                }
                if (newDataStream != null)
                {
                    // Each stream points back to this data set as its source.
                    newDataStream.Source = this;
                    streamsInFile.Add(newDataStream);
                }
            }

            _dataStreams = streamsInFile.ToArray();
        }
        #endregion

        #region File access routines

        /// <summary>
        /// Obtains the file stream lock, and ready's the file to be accessed at the specified position. Hold onto the appropriate lock while executing code that works with the file.
        /// </summary>
        /// <param name="filePosition">Position to ready for access.</param>
        /// <param name="callbackWhenReady">Routine to be executed when the file is available.</param>
        private void SafeReadyFile(int filePosition, Action callbackWhenReady)
        {
            var closeAfterwards = false;
            // Any caller may run with the file closed; a stream opened here is closed again before
            // returning.
            if (!IsFileOpen())
            {
                OpenFile();
                closeAfterwards = true;
            }

            long filePositionBefore;
            // Seeking, running the callback and restoring the position all happen under one lock,
            // so the prefetcher's read position is unchanged after a header access.
            lock (_fs)
            {
                filePositionBefore = _fs.Position;
                _fs.Seek(filePosition, SeekOrigin.Begin);
                callbackWhenReady();
                // Restoring the position lets header updates during recording or reading leave the
                // record cursor alone.
                _fs.Seek(filePositionBefore, SeekOrigin.Begin);
            }

            if (closeAfterwards)
            {
                CloseFile();
            }
        }

        /// <summary>
        /// <para>Safely obtains the file stream lock, retrieves the null-terminated string at the specified position, and releases the lock.</para>
        /// </summary>
        /// <param name="stringPosition">Position of the null-terminated string to retrieve.</param>
        /// <returns>The string that was read from the file.</returns>
        private string SafeGetFileNullTerminatedString(int stringPosition)
        {
            string retrievedString = null;
            Action retrieveString = () =>
            {
                // Read out the contents.
                BinaryReader br = new BinaryReader(new BufferedStream(_fs));
                var charstring = new List<byte>();
                while (true)
                {
                    // Reads until a zero byte; without one, ReadByte throws EndOfStreamException
                    // at end of file.
                    var currentchar = br.ReadByte();
                    if (currentchar == 0)
                    {
                        // Null terminator
                        break;
                    }
                    charstring.Add(currentchar);
                }

                // ASCII encoding turns any character above 127 into '?'.
                retrievedString = _asciiEncoding.GetString(charstring.ToArray());
            };

            SafeReadyFile(stringPosition, retrieveString);

            return retrievedString;
        }

        /// <summary>
        /// <para>Safely obtains the file stream lock, stores the null-terminated string at the specified position, flushes the changes to disk, and releases the lock.</para>
        /// </summary>
        /// <param name="stringPosition">Position of the null-terminated string to store.</param>
        /// <param name="stringToWrite">String to store.</param>
        private void SafeSetFileNullTerminatedString(int stringPosition, string stringToWrite)
        {
            // Writers are not disposed, since disposing them would close the shared _fs.
            Action storeString = () =>
            {
                // Do the write...
                var asBytes = _asciiEncoding.GetBytes(stringToWrite);
                BinaryWriter bw = new BinaryWriter(_fs);
                bw.Write(asBytes);
                // A char cast from 0 is written by BinaryWriter as one byte in UTF-8, giving the
                // single zero terminator the reader expects.
                bw.Write((char)0);
                bw.Flush();
            };

            SafeReadyFile(stringPosition, storeString);
        }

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
        /// <param name="fileTypeIdentifier">File type identifier to store in the file. Must be less than 100 bytes.</param>
        private void SetFileTypeIdentifier(string fileTypeIdentifier)
        {
            // One byte is kept for the terminator, so the most that fits is 99 characters.
            if (fileTypeIdentifier.Length > FileTypeIdentifierLength - 1)
            {
                throw new ArgumentException(
                    string.Format("Provided fileTypeIdentifier is too long. Maximum length is {0}. Provided string is {1} long.", FileTypeIdentifierLength - 1, fileTypeIdentifier.Length), "fileTypeIdentifier");
            }

            SafeSetFileNullTerminatedString(FileTypeIdentifierOffset, fileTypeIdentifier);
        }

        /// <summary>
        /// Sets the file version identifier.
        /// </summary>
        private void SetFileVersion(Version fileVersion)
        {
            Action storeVersion = () =>
            {
                BinaryWriter bw = new BinaryWriter(_fs);
                // Four Int32 values in little-endian order fill the 16 bytes at offset 100.
                bw.Write(fileVersion.Major);
                bw.Write(fileVersion.Minor);
                bw.Write(fileVersion.Build);
                bw.Write(fileVersion.Revision);
                bw.Flush();
            };

            SafeReadyFile(FileVersionOffset, storeVersion);
        }

        /// <summary>
        /// Gets the file version identifier.
        /// </summary>
        private Version GetFileVersion()
        {
            Version fileVersion = new Version();
            Action retrieveVersion = () =>
            {
                BinaryReader br = new BinaryReader(_fs);

                int Major = br.ReadInt32();
                int Minor = br.ReadInt32();
                int Build = br.ReadInt32();
                int Revision = br.ReadInt32();

                fileVersion = new Version(Major, Minor, Build, Revision);
            };

            SafeReadyFile(FileVersionOffset, retrieveVersion);

            return fileVersion;
        }

        /// <summary>
        /// Gets the data set name.
        /// </summary>
        private string GetDataSetName()
        {
            return SafeGetFileNullTerminatedString(DataSetNameOffset);
        }

        /// <summary>
        /// Sets the data set name.
        /// </summary>
        private void SetDataSetName(string dataSetName)
        {
            // 199 characters at most, leaving room for the terminator in the 200-byte field.
            if (dataSetName.Length > DataSetNameLength - 1)
            {
                throw new ArgumentException(
                    string.Format("Provided dataSetName is too long. Maximum length is {0}. Provided string is {1} long.", DataSetNameLength - 1, dataSetName.Length), "dataSetName");
            }

            SafeSetFileNullTerminatedString(DataSetNameOffset, dataSetName);
        }

        /// <summary>
        /// Gets the data set start time.
        /// </summary>
        private DateTime GetDataSetStartTime()
        {
            var nullTerminatedTimeString = SafeGetFileNullTerminatedString(DataSetStartTimeOffset);
            // The parse is culture-sensitive; the stored form is the fixed format written by
            // SetDataSetStartTime.
            return DateTime.Parse(nullTerminatedTimeString);
        }

        /// <summary>
        /// Sets the data set start time.
        /// </summary>
        private void SetDataSetStartTime(DateTime dataSetStartTime)
        {
            // 2012-07-09T02:08:44.529 is an example date.
            var timestampString = dataSetStartTime.ToString(TimeStampOutputFormat);
            if (timestampString.Length > DataSetStartTimeLength - 1)
            {
                throw new ArgumentException(
                    string.Format("Provided dataSetStartTime is too long to be stored. Maximum length is {0}. Provided string is {1} long.", DataSetStartTimeLength - 1, timestampString.Length), "dataSetStartTime");
            }

            SafeSetFileNullTerminatedString(DataSetStartTimeOffset, timestampString);
        }

        /// <summary>
        /// Gets the data set duration.
        /// </summary>
        private TimeSpan GetDataSetDuration()
        {
            var nullTerminatedTimeSpanString = SafeGetFileNullTerminatedString(DataSetDurationOffset);
            return TimeSpan.Parse(nullTerminatedTimeSpanString);
        }

        /// <summary>
        /// Sets the data set duration.
        /// </summary>
        private void SetDataSetDuration(TimeSpan dataSetDuration)
        {
            // Example: TimeSpan.MinValue gives "-10675199.02:48:05.4775808", 26 characters, which
            // fits within 39.
            var timeSpanString = dataSetDuration.ToString();
            if (timeSpanString.Length > DataSetDurationLength - 1)
            {
                throw new ArgumentException(
                    string.Format("Provided dataSetDuration is too long to be stored. Maximum length is {0}. Provided string is {1} long.", DataSetDurationLength - 1, timeSpanString.Length), "dataSetDuration");
            }

            SafeSetFileNullTerminatedString(DataSetDurationOffset, timeSpanString);
        }

        /// <summary>
        /// Gets the number of records in the file.
        /// </summary>
        private ulong GetNumberOfRecords()
        {
            var numberOfRecords = 0UL;
            Action retrieveNumberOfRecords = () =>
            {
                BinaryReader br = new BinaryReader(_fs);
                // Eight bytes at offset 396; in a newly truncated file these are zero.
                numberOfRecords = br.ReadUInt64();
            };

            SafeReadyFile(NumberOfRecordsOffset, retrieveNumberOfRecords);

            return numberOfRecords;
        }

        /// <summary>
        /// Sets the number of records in the file.
        /// </summary>
        /// <param name="numberOfRecords">Number of records.</param>
        private void SetNumberOfRecords(ulong numberOfRecords)
        {
            Action storeNumberOfRecords = () =>
            {
                BinaryWriter bw = new BinaryWriter(_fs);
                bw.Write(numberOfRecords);
                bw.Flush();
            };

            SafeReadyFile(NumberOfRecordsOffset, storeNumberOfRecords);
        }
        #endregion

        #region IDataSet routines

        /// <summary>
        /// <seealso cref="IDataSet.Delete"/>
        /// </summary>
        public void Delete()
        {
            if (IsFileOpen())
            {
                CloseFile();
            }

            // Sends Exit to the prefetcher before the file is deleted.
            ProgramIsExiting();
            File.Delete(FileName);
        }

        /// <summary>
        /// <seealso cref="IDataSet.AppendRecord"/>
        /// </summary>
        public void AppendRecord(DataRecord newRecord)
        {
            if (newRecord.Data.Length != DataStreams.Length)
            {
                throw new ArgumentException(
                    string.Format("The number of values ({0}) provided in the data record does not match the number ({1}) of DataStreams.", newRecord.Data.Length, DataStreams.Length), "newRecord");
            }

            // Records may share a timestamp but never go backwards; the first record is never
            // checked.
            if (RecordCount != 0 && newRecord.Timestamp < _lastRecordTimestamp)
            {
                throw new ArgumentException(string.Format("The provided DataRecord's timestamp ({0}) is less than the last DataRecord's timestamp ({1}) in the Records collection.", newRecord.Timestamp, _lastRecordTimestamp), "newRecord");
            }

            if (!IsFileOpen())
            {
                OpenFile();
            }

            StreamWriter sw;
            lock (_fs)
            {
                // A new writer is made for each call, so nothing is buffered between calls.
                sw = new StreamWriter(_fs);
            }

            // Write the headers if this is the first data being recorded.
            // We assume that this will ONLY happen the first time because discrepancies
            // in columns between records will confuse things.
            if (RecordCount == 0)
            {
                // Headers go in only while the count is zero; any later change to DataStreams is
                // not reflected in the file.
                lock (_fs)
                {
                    _fs.Seek(HeaderBlockLength, SeekOrigin.Begin);
                    sw.Write("Timestamp\t");
                    foreach (var item in DataStreams)
                    {
                        // The line holds each stream's ToString(); the loading side expects the
                        // name{a,b,c} form handled in DetermineDataStreamsInFile.
                        sw.Write(item);

                        // If this isn't the last item that we're going to print, print a delimiter...
                        if (item != DataStreams.Last())
                        {
                            sw.Write("\t");
                        }
                    }
                    sw.WriteLine();
                    sw.Flush();
                }
            }

            // The count is written to the header before the line, so a failed line write leaves
            // the count one too high.
            RecordCount++;
            _lastRecordTimestamp = newRecord.Timestamp;

            var recordBuilder = new StringBuilder();

            // The timestamp, then each item the calling code appended (and terminated by CRLF)
            recordBuilder.Append(newRecord.Timestamp.ToString(TimeStampOutputFormat) + "\t");
            for (int i = 0; i < newRecord.Data.Length; i++)
            {
                var item = newRecord.Data[i];

                // Nothing is written for a null item.
                // We'll still put a tab afterwards, though.
                if (item != null)
                {
                    var location = item as Location;
                    if (location != null)
                    {
                        // Record in lat/lon/alt.
                        recordBuilder.Append(location.Lla);
                    }
                    else if (item is DateTime)
                    {
                        // DateTime - in the timestamp format.
                        recordBuilder.Append(((DateTime)item).ToString(TimeStampOutputFormat));
                    }
                    else
                    {
                        recordBuilder.Append(item);
                    }
                }

                // Print a tab if we're not at the last field
                if (i != newRecord.Data.Length - 1)
                {
                    // A null field leaves an empty column, which the reader turns back into null;
                    // the count of tabs stays fixed.
                    recordBuilder.Append("\t");
                }
            }
            // Then terminate the line
            lock (_fs)
            {
                // Seeking to the end each time lets header writes and reads run between appends;
                // the position is restored after, so a running prefetch reads on from there.
                var position = _fs.Position;
                _fs.Seek(0, SeekOrigin.End); // Go to end of file and write there.
                sw.WriteLine(recordBuilder);
                sw.Flush();
                _fs.Seek(position, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// <seealso cref="IDataSet.StartLoggingRawSensorData"/>
        /// </summary>
        public void StartLoggingRawSensorData(IEnumerable<VnDevice> sensors)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// <seealso cref="IDataSet.StopLoggingRawSensorData"/>
        /// </summary>
        public void StopLoggingRawSensorData()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// <seealso cref="IDataSet.GetRawDataSensorSerialNumbers"/>
        /// </summary>
        public List<string> GetRawDataSensorSerialNumbers()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// <seealso cref="IDataSet.GetFileLocationForSensorRawData"/>
        /// </summary>
        public string GetFileLocationForSensorRawData(string serialNumber)
        {
            throw new NotSupportedException();
        }
        #endregion

        #region Factory

        /// <summary>
        /// Given an existing dataset file, this routine will return an instance of this interface.
        /// </summary>
        /// <param name="filename">File to retrieve the data from.</param>
        /// <returns>A DataSet backed by the file.</returns>
        /// <exception cref="ArgumentException">Exception thrown if the specified file could not be read because it is not a DataSet file or is an unsupported version.</exception>
        public static FileBackedDataSet_v0_1_1 Load(string filename)
        {
            return new FileBackedDataSet_v0_1_1(filename);
        }
        #endregion

        #region Utilities

        /// <summary>
        /// Reports to event subscribers that the data set has changed.
        /// </summary>
        /// <param name="propertyName">Property that has changed.</param>
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        #region Data prefetcher thread

        /// <summary>
        /// Prefetches more data, stopping once MaximumNumberOfRecordsToPrefetch records are queued or the file ends.
        /// Once the end of the data is marked, nothing more is read until a Reset.
        /// </summary>
        /// <param name="sr">Stream reader</param>
        private void PrefetchMoreData(StreamReader sr)
        {
            if (_allDataHasBeenPrefetched)
            {
                return;
            }

            try
            {
                // Pre-fetch data from the disk into the queue...
                int queueLength;
                while (true)
                {
                    string line;
                    lock (_fs)
                    {
                        // Only this call is locked; a header access in between restores the
                        // position but leaves the reader's buffer as it was.
                        line = sr.ReadLine();
                    }

                    if (line == null)
                    {
                        // No more data available...
                        _allDataHasBeenPrefetched = true;
                        break;
                    }

                    // Read in the timestamp.
                    var recordComponents = line.Split('\t');
                    var newRecord = new DataRecord();
                    // The timestamp is parsed in the current culture, which the fixed ISO-like
                    // format is meant to suit.
                    newRecord.Timestamp = DateTime.Parse(recordComponents[0]);

                    // Read in each component of the record (all subsequent strings).
                    var data = new List<object>();
                    for (int i = 1; i < recordComponents.Length; i++)
                    {
                        var rawData = recordComponents[i];

                        // If blank string, assume null. (See inverse operation in AppendRecord)
                        if (string.IsNullOrEmpty(rawData))
                        {
                            data.Add(null);
                            continue;
                        }

                        // Correspond to component i in the data record...
                        var expectedDataType = DataStreams[i - 1].Type;

                        if (expectedDataType == typeof (Attitude))
                        {
                            data.Add(new Attitude(YawPitchRoll.Parse(rawData)));
                        }
                        else if (expectedDataType == typeof (YawPitchRoll))
                        {
                            data.Add(YawPitchRoll.Parse(rawData));
                        }
                        else if (expectedDataType == typeof (Quaternion))
                        {
                            data.Add(Quaternion.Parse(rawData));
                        }
                        else if (expectedDataType == typeof (Vector3))
                        {
                            data.Add(Vector3.Parse(rawData));
                        }
                        else if (expectedDataType == typeof (Location))
                        {
                            var lla = Vector3.Parse(rawData);
                            data.Add(Location.CreateFromLla(lla[0], lla[1], lla[2]));
                        }
                        else if (expectedDataType == typeof (double))
                        {
                            data.Add(double.Parse(rawData));
                        }
                        else if (expectedDataType == typeof (float))
                        {
                            data.Add(float.Parse(rawData));
                        }
                        else if (expectedDataType == typeof (ushort))
                        {
                            data.Add(ushort.Parse(rawData));
                        }
                        else if (expectedDataType == typeof (InsStatus))
                        {
                            data.Add(InsStatus.Parse(rawData));
                        }
                        else if (expectedDataType == typeof (GpsFixType))
                        {
                            data.Add(Enum.Parse(typeof (GpsFixType), rawData));
                        }
                        else if (expectedDataType == typeof (byte))
                        {
                            data.Add(byte.Parse(rawData));
                        }
                        else if (expectedDataType == typeof (int))
                        {
                            data.Add(int.Parse(rawData));
                        }
                        else if (expectedDataType == typeof (DateTime))
                        {
                            data.Add(DateTime.Parse(rawData));
                        }
                        else if (expectedDataType == typeof (Dcm))
                        {
                            data.Add(Dcm.Parse(rawData));
                        }
                        else
                        {
                            throw new NotSupportedException();
                        }
                    }

                    newRecord.Data = data.ToArray();

                    // Push it onto the queue.
                    lock (_prefetchedData)
                    {
                        _prefetchedData.Enqueue(newRecord);
                        queueLength = _prefetchedData.Count;
                    }

                    // We've prefetched all the desired records now.
                    if (queueLength >= MaximumNumberOfRecordsToPrefetch)
                    {
                        // Stops at 1000 queued records; the rest of the file waits for the next
                        // FetchMoreData.
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // Any failure to parse or read becomes a corruption event, and the remaining
                // records are never queued, so reading stops as at the end of the file.
                OnDataSetIsCorrupt();
                _allDataHasBeenPrefetched = true;
            }
        }

        /// <summary>
        /// Code executed by the pre-fetcher thread.
        /// </summary>
        private void DataPrefetcherThread()
        {
            // Be sure to exit this thread gracefully when the application exits.
            Application.ApplicationExit += ApplicationOnApplicationExit;

            var closeAfterwards = false;
            if (!IsFileOpen())
            {
                OpenFile();
                closeAfterwards = true;
            }

            StreamReader sr;
            lock (_fs)
            {
                // The StreamReader shares _fs; Reset later discards its buffer after seeking so
                // the two stay in step.
                sr = new StreamReader(_fs);
                _fs.Seek(HeaderBlockLength, SeekOrigin.Begin);
            }

            // Loop until told to exit... waiting on notification... 
            while (true)
            {
                // Keep waiting unless we should quit.
                if (!_dataPrefetchThreadWaitEvent.WaitOne(200) && !_reallyShouldQuitNow)
                {
                    continue;
                }

                // Take the requested task; a pending application exit overrides it.
                var currentThreadTask = _dataPrefetcherThreadTask;
                if (_reallyShouldQuitNow)
                {
                    // An application exit overrides any pending task.
                    currentThreadTask = DataPrefetcherThreadTasks.Exit;
                }

                // A reset is acknowledged once performed; every other task is acknowledged right away.
                if (currentThreadTask != DataPrefetcherThreadTasks.Reset)
                {
                    // Other tasks are acknowledged before the work begins, so the consumer only
                    // waits for the hand-off.
                    _dataPrefetchThreadReceivedTask.Set(); // Tell that we're responding to task
                }

                switch (currentThreadTask)
                {
                    case DataPrefetcherThreadTasks.Reset:
                        lock (_fs)
                        {
                            _fs.Seek(HeaderBlockLength, SeekOrigin.Begin);
                            sr.DiscardBufferedData();
                            // The header line is read and dropped so the next ReadLine returns the
                            // first record.
                            sr.ReadLine(); // Read past the headers...
                        }

                        // We have no data consumed
                        _allDataHasBeenPrefetched = false;
                        lock (_prefetchedData)
                        {
                            _prefetchedData.Clear();
                        }

                        // Tell our caller that we have performed the reset.
                        _dataPrefetchThreadReceivedTask.Set();

                        // Pre-fetch data.
                        PrefetchMoreData(sr);

                        break;
                    // Pre-fetch more data.
                    case DataPrefetcherThreadTasks.FetchMoreData:
                        // Continues from where the StreamReader stopped last time.
                        PrefetchMoreData(sr);
                        break;
                    case DataPrefetcherThreadTasks.Exit:
                    default:
                        break;
                }

                // Quit the infinite loop if we're supposed to...
                if (currentThreadTask == DataPrefetcherThreadTasks.Exit)
                {
                    break;
                }
            }

            if (closeAfterwards && IsFileOpen())
            {
                CloseFile();
            }

            // This event handler has served its purpose.
            Application.ApplicationExit -= ApplicationOnApplicationExit;
        }

        /// <summary>
        /// Executed when the application exits. This thread should exit gracefully.
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="eventArgs">Event args</param>
        private void ApplicationOnApplicationExit(object sender, EventArgs eventArgs)
        {
            // Only a flag; the prefetcher notices it within about 200 ms through its timed wait.
            _reallyShouldQuitNow = true;
        }
        #endregion

        #region File key routines (like our forms)

        /// <summary>
        /// <para>Returns true if the file is already open.</para>
        /// </summary>
        /// <returns>Returns true if the data file is already open. False if it is not.</returns>
        private bool IsFileOpen()
        {
            return _fs != null;
        }

        /// <summary>
        /// <para>Opens the file.</para>
        /// </summary>
        private void OpenFile()
        {
            // OpenOrCreate lets the same call both create a new file and open an existing one.
            _fs = File.Open(FileName, FileMode.OpenOrCreate, FileAccess.ReadWrite);
        }

        /// <summary>
        /// <para>Closes the file.</para>
        /// </summary>
        private void CloseFile()
        {
            _fs.Close();
            // Nulling the field is how IsFileOpen tells that the file is closed.
            _fs = null;
        }

        /// <summary>
        /// Irrevocably shuts down the data prefetching thread.
        /// </summary>
        public void ProgramIsExiting()
        {
            _dataPrefetcherThreadTask = DataPrefetcherThreadTasks.Exit;
            // Only a request; this does not wait for the thread to end.
            _dataPrefetchThreadWaitEvent.Set();
        }

        /// <summary>
        /// <para>Called by the garbage collector; asks the pre-fetcher thread to exit.</para>
        /// </summary>
        ~FileBackedDataSet_v0_1_1()
        {
            // No thread may exist; the event is set anyway and nothing waits on it.
            _dataPrefetcherThreadTask = DataPrefetcherThreadTasks.Exit;
            _dataPrefetchThreadWaitEvent.Set();
        }

        /// <summary>
        /// Called by the client when an external event logger has been disconnected from the associated VnSensor.  This is called to insure
        /// that all data is written to disk and the file is closed properly.
        /// </summary>
        public void FinalizeRecording()
        {
            // Throws NullReferenceException if the file is not open.
            CloseFile();
        }
        #endregion
    }
}
