/*
 * Stores a time-stamped multi-stream data set in one file. The file starts with a fixed 1024-byte
 * binary header holding an ASCII identifier, a four-part version, the name, the start time, the
 * duration and a record count. After the header comes tab-separated text: one column-header line
 * naming the streams, then one line per record. Creating a file writes every header field, while
 * Load checks the identifier and version, caches the fields and rebuilds the streams from the
 * column-header line. AppendRecord adds lines at the end and keeps the stored count in step.
 * Enumeration hands commands to a background prefetch thread through a shared task field and two
 * AutoResetEvents, then drains the record queue that thread fills. Raw sensor bytes go to sidecar
 * files named after the data file plus each sensor's serial number.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TorteDex.Communication;
using TorteDex.Devices;
using TorteDex.Devices.CompositeData;
using TorteDex.Maths.Kinematics;
using TorteDex.Maths.LinearAlgebra;
using TorteDex.Maths.Navigation;

namespace TorteDex.SensorExplorer.Model.Data
{
    public class FileBackedDataSet_v0_1_2 : IDataSet, INotifyPropertyChanged, IEnumerable<DataRecord>
    {
        #region Private Members

        /// <summary>
        /// Header layout: identifier at 0 (100 bytes), version as four Int32 at 100 (16 bytes),
        /// name at 116 (200 bytes), start time text at 316 (40 bytes), duration text at 356 (40
        /// bytes) and the UInt64 record count at 396. Each offset is the previous one plus its
        /// length, for example 116 + 200 = 316. The count ends at byte 404, well inside the block.
        /// Every string field is null-terminated ASCII, so it holds at most length minus one
        /// characters.
        /// </summary>
        private const Int32 FileTypeIdentifierOffset = 0x00;
        private const Int32 FileTypeIdentifierLength = 100;

        private const Int32 FileVersionOffset = 100;

        private const Int32 DataSetNameOffset = 116;
        private const Int32 DataSetNameLength = 200;

        private const Int32 DataSetStartTimeOffset = 316;
        private const Int32 DataSetStartTimeLength = 40;

        private const Int32 DataSetDurationOffset = 356;
        private const Int32 DataSetDurationLength = 40;

        private const Int32 NumberOfRecordsOffset = 396;

        /// <summary>
        /// Record text always starts at this byte. The bytes between the end of the count and 1024
        /// stay zero.
        /// </summary>
        private const Int32 HeaderBlockLength = 1024;

        private const String FileTypeIdentifier = "FileBackedDataSet";
        /// <summary>
        /// Always yields 23 characters with no time-zone designator, within the 39-character limit
        /// of the start-time field. DateTime.Parse reads this shape back in any culture.
        /// </summary>
        private const String TimeStampOutputFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff";

        /// <summary>
        /// Version equality compares all four components, so Load accepts only files stamped
        /// exactly 0.1.2.0.
        /// </summary>
        private readonly Version SupportedFileVersion = new Version(0, 1, 2, 0);

        /// <summary>
        /// Filled by the prefetch thread and drained by the enumerator. Every access takes a lock
        /// on the queue itself.
        /// </summary>
        private readonly Queue<DataRecord> _prefetchedData = new Queue<DataRecord>();
        /// <summary>
        /// A fill stops once the queue holds 1000 records. The enumerator asks for another fill
        /// once fewer than 500 are left.
        /// </summary>
        private const Int32 MaximumNumberOfRecordsToPrefetch = 1000;
        private const Int32 PrefetchRecordNumberToTriggerMorePrefetching = 500;

        private readonly AutoResetEvent _dataAvailableToWriteToFile = new AutoResetEvent(false);
        /// <summary>
        /// Set after _dataPrefetcherThreadTask has been written, so the woken thread reads the new
        /// task.
        /// </summary>
        private readonly AutoResetEvent _dataPrefetchThreadWaitEvent = new AutoResetEvent(false);
        /// <summary>
        /// Set by the prefetch thread once it has taken a task. For a Reset, it is set only after
        /// the queue is cleared, so the caller never sees stale records.
        /// </summary>
        private readonly AutoResetEvent _dataPrefetchThreadReceivedTask = new AutoResetEvent(false);

        private readonly ASCIIEncoding _asciiEncoding = new ASCIIEncoding();
        /// <summary>
        /// Holds one writer per serial port for the raw-data sidecar files. It is read and changed
        /// only under a lock on itself.
        /// </summary>
        private readonly Dictionary<VnSerialPort, StreamWriter> _rawDataStreamWriters = new Dictionary<VnSerialPort, StreamWriter>();

        /// <summary>
        /// The _inSync fields cache the header values. Each setter writes to the file first and
        /// updates the cache only if that succeeds, so the getters never touch the file.
        /// </summary>
        private UInt64 _inSyncRecordCount;
        private DateTime _inSyncStartTime;
        private TimeSpan _inSyncDuration;
        private String _inSyncName;
        private DataStream[] _dataStreams;
        /// <summary>
        /// Set when the application exits. The prefetch thread sees it on its next wake-up or 200
        /// ms timeout and exits.
        /// </summary>
        private Boolean _reallyShouldQuitNow;
        /// <summary>
        /// Set only by AppendRecord on this instance. Until then it holds DateTime's default value,
        /// so the ordering check accepts any timestamp.
        /// </summary>
        private DateTime _lastRecordTimestamp;
        /// <summary>
        /// Set when the reader reaches the end of the file or a line fails to parse. Only a Reset
        /// task clears it.
        /// </summary>
        private Boolean _allDataHasBeenPrefetched;
        private DataPrefetcherThreadTasks _dataPrefetcherThreadTask;
        private Thread _dataPrefetchThread;
        /// <summary>
        /// Null while the file is closed, which is what IsFileOpen tests. Position-sensitive work
        /// locks on this stream, so the shared position is never moved by two threads at once.
        /// </summary>
        private FileStream _fs;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised on the prefetch thread when a record line cannot be parsed.
        /// </summary>
        public event EventHandler DataSetIsCorreupt;

        /// <summary>
        /// Creates a new file: it is emptied and zero-filled to the 1024-byte header block, which
        /// drops any records and header fields already there, then every header field is written
        /// once so a later Load can read them back.
        /// </summary>
        private FileBackedDataSet_v0_1_2(DataStream[] dataStreams, String filename)
        {
            _dataStreams = dataStreams;
            FileName = filename;

            OpenFile();
            // Growing the file from zero to 1024 bytes zero-fills it. Every string field then
            // reads as empty and the count reads 0 until written.
            _fs.SetLength(0);
            _fs.SetLength(HeaderBlockLength);

            // The 17-character identifier fits the 99-character limit.
            SetFileTypeIdentifier(FileTypeIdentifier);
            SetFileVersion(SupportedFileVersion);
            StartTime = DateTime.MinValue; // This forces the _inSyncStartTime to get updated.
            // TimeSpan.MinValue prints as 26 characters, inside the 39-character duration limit.
            Duration = TimeSpan.MinValue; // This forces the _inSyncDuration to get updated.
            // Reads 0 from the zeroed header and writes it back through the setter, so the file
            // and the cache agree. The name is never written here, so Name returns null until it
            // is set.
            RecordCount = GetNumberOfRecords();
        }

        private FileBackedDataSet_v0_1_2(String filename)
        {
            FileName = filename;
            // Only an existing file is opened; a missing path is not created.
            _fs = File.Open(FileName, FileMode.Open, FileAccess.ReadWrite);

            // The finally block closes the file whether or not validation throws. A loaded
            // instance therefore starts with _fs null, and each later header or record access
            // reopens the file.
            try
            {
                // Read header information
                var fileTypeIdentifier = GetFileTypeIdentifier();
                // The compare is exact and case-sensitive. A zeroed or foreign header reads as a
                // different string and is rejected.
                if (fileTypeIdentifier != FileTypeIdentifier)
                {
                    throw new ArgumentException("The specified file does not appear to be a DataSet file.");
                }

                var versionOfFile = GetFileVersion();
                if (versionOfFile != SupportedFileVersion)
                {
                    throw new ArgumentException(String.Format("The specified file is an invalid version. Allowed version: v{0}. Found version: v{1}.", SupportedFileVersion, versionOfFile));
                }
                // The stream is already open here, so SafeReadyFile neither reopens nor closes it
                // between these reads. An empty start-time or duration field makes its Parse throw
                // FormatException, which propagates out of Load.
                _inSyncName = GetDataSetName();
                _inSyncStartTime = GetDataSetStartTime();
                _inSyncDuration = GetDataSetDuration();
                _inSyncRecordCount = GetNumberOfRecords();		    

                // Determine DataStreams. Parse first record line to determine what to do the streams.
                var sr = new StreamReader(_fs);
                // The reader has not buffered anything yet, so its first ReadLine starts at the
                // record area.
                _fs.Seek(HeaderBlockLength, SeekOrigin.Begin);
                var headersLine = sr.ReadLine();
                // A file with no records has no column-header line, so it loads with zero streams.
                if (!String.IsNullOrEmpty(headersLine))
                {
                    DetermineDataStreamsInFile(headersLine);
                }
                else
                {
                    _dataStreams = new DataStream[0];
                }
            }
            finally
            {
                CloseFile();
            }
        }

        private void OnDataSetIsCorrupt()
        {
            var ev = DataSetIsCorreupt;
            if (ev != null)
            {
                ev(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Parses the line AppendRecord writes for the first record: "Timestamp", a tab, then each
        /// stream's text form separated by tabs. Column i here becomes DataStreams[i - 1], which
        /// PrefetchMoreData relies on to pick the parser for each data column.
        /// </summary>
        private void DetermineDataStreamsInFile(String headersLine)
        {
            // Split apart the headerRecord based on the tab character.
            var columns = headersLine.Split(new[] { "\t" }, StringSplitOptions.RemoveEmptyEntries);
            var dataStreams = new List<DataStream>();

            // Store the number of headers, dropping the first "Timestamp" header.
            for (Int32 i = 1; i < columns.Length; ++i)
            {
                // Split this header based on spaces. This is because the new header format is "HeaderName {HeaderPeriod, HeaderOffset}"
                var headerColumns = columns[i].Split(new[] { "{", "}", ",", " " }, StringSplitOptions.RemoveEmptyEntries);

                DataStream newDataStream = null;
                // Several file names map to different stream names, for example "Location" to
                // "Position" and "Velocity" to "EstimatedVelocityNed". The Type chosen here
                // decides how PrefetchMoreData parses that column.
                switch (headerColumns[0])
                {
                    case "Attitude":
                        newDataStream = new DataStream("Attitude", typeof(Attitude), headerColumns[2], headerColumns[4], Int32.Parse(headerColumns[3]));
                        break;

                    case "YawPitchRoll":
                        newDataStream = new DataStream("YawPitchRoll", typeof(YawPitchRoll), headerColumns[2], headerColumns[4], Int32.Parse(headerColumns[3]));
                        break;
                                            
                    case "Quaternion":
                        newDataStream = new DataStream("Quaternion", typeof(Quaternion), headerColumns[2], headerColumns[4], Int32.Parse(headerColumns[3]));
                        break;

                    case "DirectionCosineMatrix":
                        newDataStream = new DataStream("DirectionCosineMatrix", typeof(Dcm), headerColumns[2], headerColumns[4], Int32.Parse(headerColumns[3]));
                        break;

                    case "Acceleration":
                        newDataStream = new DataStream("Acceleration", typeof(Vector3), headerColumns[2], headerColumns[4], Int32.Parse(headerColumns[3]));
                        break;

                    case "Magnetic":
                        newDataStream = new DataStream("Magnetic", typeof(Vector3), headerColumns[2], headerColumns[4], Int32.Parse(headerColumns[3]));
                        break;

                    case "AngularRate":
                        newDataStream = new DataStream("AngularRate", typeof(Vector3), headerColumns[2], headerColumns[4], Int32.Parse(headerColumns[3]));
                        break;

                    case "UncompensatedAngularRate":
                        newDataStream = new DataStream("UncompensatedAngularRate", typeof(Vector3), headerColumns[2], headerColumns[4], Int32.Parse(headerColumns[3]));
                        break;

                    case "Temperature":
                        newDataStream = new DataStream("Temperature", typeof(Double), headerColumns[2], headerColumns[4], Int32.Parse(headerColumns[3]));
                        break;

					case "OnBoardTimer":
						newDataStream = new DataStream("OnBoardTimer", typeof(Int32), headerColumns[2], headerColumns[4], Int32.Parse(headerColumns[3]));
						break;

				    case "Location":
                        newDataStream = new DataStream("Position", typeof(Location), headerColumns[2], headerColumns[4], Int32.Parse(headerColumns[3]));
                        break;

                    case "LatitudeLongitudeAltitude":
                        newDataStream = new DataStream("EstimatedPositionLla", typeof(Vector3), headerColumns[2], headerColumns[4], Int32.Parse(headerColumns[3]));
                        break;

                    case "Velocity":
                        newDataStream = new DataStream("EstimatedVelocityNed", typeof(Vector3), headerColumns[2], headerColumns[4], Int32.Parse(headerColumns[3]));
                        break;

                    case "AttitudeAccuracy":
                        newDataStream = new DataStream("EstimatedAttitudeUncertainty", typeof(Single), headerColumns[2], headerColumns[4], Int32.Parse(headerColumns[3]));
                        break;

                    case "PositionAccuracy":
                        newDataStream = new DataStream("EstimatedPositionUncertainty", typeof(Single), headerColumns[2], headerColumns[4], Int32.Parse(headerColumns[3]));
                        break;

                    case "VelocityAccuracy":
                        newDataStream = new DataStream("EstimatedVelocityUncertainty", typeof(Single), headerColumns[2], headerColumns[4], Int32.Parse(headerColumns[3]));
                        break;

                    case "TimeAccuracy":
                        newDataStream = new DataStream("GpsTimeUncertainty", typeof(Single), headerColumns[2], headerColumns[4], Int32.Parse(headerColumns[3]));
                        break;

                    case "GpsTime":
                        newDataStream = new DataStream("GpsTow", typeof(Double), headerColumns[2], headerColumns[4], Int32.Parse(headerColumns[3]));
                        break;

                    case "GpsWeek":
                        newDataStream = new DataStream("GpsWeek", typeof(UInt16), headerColumns[2], headerColumns[4], Int32.Parse(headerColumns[3]));
                        break;

                    case "GpsFix":
                        newDataStream = new DataStream("GpsFix", typeof(GpsFixType), headerColumns[2], headerColumns[4], Int32.Parse(headerColumns[3]));
                        break;

                    case "NumberOfSatellites":
                        newDataStream = new DataStream("NumberOfSatellites", typeof(Byte), headerColumns[2], headerColumns[4], Int32.Parse(headerColumns[3]));
                        break;

                    case "InsFilterStatus":
                        newDataStream = new DataStream("InsStatus", typeof(InsStatus), headerColumns[2], headerColumns[4], Int32.Parse(headerColumns[3]));
                        break;

                    case "Pressure":
                        newDataStream = new DataStream("Pressure", typeof(Double), headerColumns[2], headerColumns[4], Int32.Parse(headerColumns[3]));
                        break;

                    case "EcefPosition":
                        newDataStream = new DataStream("EstimatedPositionEcef", typeof(Vector3), headerColumns[2], headerColumns[4], Int32.Parse(headerColumns[3]));
                        break;

                    case "EcefVelocity":
                        newDataStream = new DataStream("EstimatedVelocityEcef", typeof(Vector3), headerColumns[2], headerColumns[4], Int32.Parse(headerColumns[3]));
                        break;

                    case "LocalTimeAlignedToGps":
                        newDataStream = new DataStream("LocalTimeAlignedToGps", typeof(DateTime), headerColumns[2], headerColumns[4], Int32.Parse(headerColumns[3]));
                        break;

                    case "EcefPositionAccuracy":
                        newDataStream = new DataStream("GpsPositionAccuracyEcef", typeof(Vector3), headerColumns[2], headerColumns[4], Int32.Parse(headerColumns[3]));
                        break;

                    // An unknown header name aborts the whole parse. Inside Load, the exception
                    // leaves the constructor after the file is closed.
                    default:
                        throw new NotSupportedException();
                }
                if (newDataStream != null)
                {
                    // Do not change this to no longer be set on initialization, or the entire data set will be ruined.
                    // Many existing datasets will stop working properly because the values will not match any more with
                    // the new concept of the data.
                    newDataStream.Source = this;
                    dataStreams.Add(newDataStream);
                }
            }

            // The array order matches the column order of every record line.
            _dataStreams = dataStreams.ToArray();
        }

        /// <summary>
        /// Runs a callback with _fs positioned at filePosition. If the file was closed, it is
        /// opened for the call and closed again afterwards. The old position is restored under the
        /// lock, so a prefetch reader or append in progress carries on from where it was.
        /// </summary>
        private void SafeReadyFile(Int32 filePosition, Action callbackWhenReady)
        {
            Boolean changedFileState = false;
            if (!IsFileOpen())
            {
                OpenFile();
                changedFileState = true;
            }

            lock (_fs)
            {
                // Store position
                var originalFilePosition = _fs.Position;

                // Seek to specified position
                _fs.Seek(filePosition, SeekOrigin.Begin);

                callbackWhenReady();

                // Seek back to stored position
                _fs.Seek(originalFilePosition, SeekOrigin.Begin);
            }

            if (changedFileState)
            {
                CloseFile();
            }
        }

        /// <summary>
        /// Reads bytes from the given offset up to the first zero byte and decodes them as ASCII. A
        /// zeroed field therefore reads as an empty string. A field with no zero byte before end of
        /// file makes ReadByte throw EndOfStreamException.
        /// </summary>
        private String SafeGetFileNullTerminatedString(Int32 stringPosition)
        {
            String retrievedString = null;
            Action callbackWhenReady = () =>
                {
                    // The BufferedStream may read past the terminator. SafeReadyFile then seeks
                    // back to the saved position, so the extra read does no harm.
                    var binaryReader = new BinaryReader(new BufferedStream(_fs));
                    var bytesRead = new List<Byte>();
                    while (true)
                    {
                        var newByteRead = binaryReader.ReadByte();
                        if (newByteRead == 0x00)
                        {
                            break;
                        }
                        bytesRead.Add(newByteRead);
                    }
                    // ASCIIEncoding decodes any byte above 127 as '?'.
                    retrievedString = _asciiEncoding.GetString(bytesRead.ToArray());
                };
            SafeReadyFile(stringPosition, callbackWhenReady);
            return retrievedString;
        }

        /// <summary>
        /// Writes the ASCII bytes and then one zero byte. Older, longer text beyond the terminator
        /// is left in place but is never read, because reads stop at the first zero. Callers check
        /// the length first so the text and terminator fit the field.
        /// </summary>
        private void SafeSetFileNullTerminatedString(Int32 stringPosition, String stringToWrite)
        {
            Action callbackWhenReady = () =>
                {
                    // Characters outside ASCII are encoded as '?', one byte per character, so the
                    // caller's character-count check matches the byte count.
                    var encodedString = _asciiEncoding.GetBytes(stringToWrite);
                    var binaryWriter = new BinaryWriter(_fs);
                    binaryWriter.Write(encodedString);
                    // BinaryWriter's default UTF-8 encoding writes '\0' as a single zero byte.
                    binaryWriter.Write('\0');
                    binaryWriter.Flush();
                };
            SafeReadyFile(stringPosition, callbackWhenReady);
        }

        private String GetFileTypeIdentifier()
        {
            return SafeGetFileNullTerminatedString(FileTypeIdentifierOffset);
        }


        private void SetFileTypeIdentifier(String fileTypeIdentifier)
        {
            // At most 99 characters are allowed, so the text plus its terminator fits the 100-byte
            // field.
            if (fileTypeIdentifier.Length > (FileTypeIdentifierLength - 1))
            {
                throw new ArgumentException(String.Format("Provided fileTypeIdentifier is too long. Maximum length is {0}. Provided string is {1} long.", FileTypeIdentifierLength - 1, fileTypeIdentifier.Length), "fileTypeIdentifier");
            }
            SafeSetFileNullTerminatedString(FileTypeIdentifierOffset, fileTypeIdentifier);
        }

        /// <summary>
        /// Writes Major, Minor, Build and Revision as four little-endian Int32 values, bytes 100 to
        /// 115. A Version created without Build or Revision would store -1 for them.
        /// </summary>
        private void SetFileVersion(Version fileVersion)
        {
            Action callbackWhenReady = () =>
                {
                    var binaryWriter = new BinaryWriter(_fs);
                    binaryWriter.Write(fileVersion.Major);
                    binaryWriter.Write(fileVersion.Minor);
                    binaryWriter.Write(fileVersion.Build);
                    binaryWriter.Write(fileVersion.Revision);
                    binaryWriter.Flush();
                };
            SafeReadyFile(FileVersionOffset, callbackWhenReady);
        }

        private Version GetFileVersion()
        {
            var fileVersion = new Version();
            Action callbackWhenReady = () =>
                {
                    var binaryReader = new BinaryReader(_fs);
                    var major = binaryReader.ReadInt32();
                    var minor = binaryReader.ReadInt32();
                    var build = binaryReader.ReadInt32();
                    var revision = binaryReader.ReadInt32();
                    fileVersion = new Version(major, minor, build, revision);
                };
            SafeReadyFile(FileVersionOffset, callbackWhenReady);
            return fileVersion;
        }
            
        private String GetDataSetName()
        {
            return SafeGetFileNullTerminatedString(DataSetNameOffset);
        }

        /// <summary>
        /// A null name throws NullReferenceException at the length check, before anything is
        /// written.
        /// </summary>
        private void SetDataSetName(String dataSetName)
        {
            // Need to check for dataSetName.Length+1 to account for the fact that storing a null at the end
            // terminates the string early. This will not overflow the buffer though due to the null removal.
            if (dataSetName.Length > (DataSetNameLength - 1))
            {
                throw new ArgumentException(String.Format("Provided dataSetName is too long. Maximum length is {0}. Provided string is {1} long.", DataSetNameLength - 1, dataSetName.Length), "dataSetName");
            }
            SafeSetFileNullTerminatedString(DataSetNameOffset, dataSetName);
        }

        private DateTime GetDataSetStartTime()
        {
            var dateTimeAsString = SafeGetFileNullTerminatedString(DataSetStartTimeOffset);
            // A value written by SetDataSetStartTime parses back with DateTimeKind.Unspecified and
            // millisecond precision.
            return DateTime.Parse(dateTimeAsString);
        }

        private void SetDataSetStartTime(DateTime dataSetStartTime)
        {
            // The format always yields 23 characters, so this check only guards the field size.
            var stringifiedTime = dataSetStartTime.ToString(TimeStampOutputFormat);
            if (stringifiedTime.Length > (DataSetStartTimeLength - 1))
            {
                throw new ArgumentException(String.Format("Provided dataSetStartTime is too long to be stored. Maximum length is {0}. Provided string is {1} long.", DataSetStartTimeLength - 1, stringifiedTime.Length), "dataSetStartTime");
            }
            SafeSetFileNullTerminatedString(DataSetStartTimeOffset, stringifiedTime);
        }

        private TimeSpan GetDataSetDuration()
        {
            var timeSpanAsString = SafeGetFileNullTerminatedString(DataSetDurationOffset);
            // Reads the constant "[-][d.]hh:mm:ss[.fffffff]" form that SetDataSetDuration writes.
            return TimeSpan.Parse(timeSpanAsString);
        }

        private void SetDataSetDuration(TimeSpan dataSetDuration)
        {
            // The longest possible result is TimeSpan.MinValue at 26 characters, so the limit of
            // 39 always holds.
            var stringifiedTimeSpan = dataSetDuration.ToString();
            if (stringifiedTimeSpan.Length > (DataSetDurationLength - 1))
            {
                throw new ArgumentException(String.Format("Provided dataSetDuration is too long to be stored. Maximum length is {0}. Provided string is {1} long.", DataSetDurationLength - 1, stringifiedTimeSpan.Length), "dataSetDuration");
            }
            SafeSetFileNullTerminatedString(DataSetDurationOffset, stringifiedTimeSpan);
        }

        /// <summary>
        /// Reads the 8-byte little-endian count at bytes 396 to 403. A zeroed header gives 0.
        /// </summary>
        private UInt64 GetNumberOfRecords()
        {
            UInt64 numberOfRecords = 0;
            Action callbackWhenReady = () =>
                {
                    var binaryReader = new BinaryReader(_fs);
                    numberOfRecords = binaryReader.ReadUInt64();
                };
            SafeReadyFile(NumberOfRecordsOffset, callbackWhenReady);
            return numberOfRecords;
        }

        private void SetNumberOfRecords(UInt64 numberOfRecords)
        {
            Action callbackWhenReady = () =>
                {
                    var binaryWriter = new BinaryWriter(_fs);
                    binaryWriter.Write(numberOfRecords);
                    binaryWriter.Flush();
                };
            SafeReadyFile(NumberOfRecordsOffset, callbackWhenReady);
        }

        private void OnPropertyChanged(String propertyName)
        {
            // The handler is copied to a local first, so an unsubscribe on another thread between
            // the null test and the call cannot cause a null call.
            var ev = PropertyChanged;
            if (ev != null)
            {
                ev(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Reads and parses lines until the shared queue reaches MaximumNumberOfRecordsToPrefetch
        /// or the file ends. Only the ReadLine is done under the _fs lock so appends and header
        /// access can interleave between lines. Any parse error raises DataSetIsCorrupt and marks
        /// all data prefetched; once it is marked, nothing more is read until a Reset.
        /// </summary>
        private void PrefetchMoreData(StreamReader sr)
        {
            if (_allDataHasBeenPrefetched)
            {
                return;
            }

            try
            {
                Int32 numPrefetchedData;
                do
                {
                    // Grab next record
                    string curLine;
                    lock (_fs)
                    {
                        // The reader keeps its own buffer and reads ahead of _fs.Position.
                        // AppendRecord restores that position after writing, so the next buffer
                        // refill continues from here.
                        curLine = sr.ReadLine();
                    }
                    // End of file stops all reading until the next Reset. Records appended after
                    // this point are only returned by a new enumeration.
                    if (curLine == null)
                    {
                        _allDataHasBeenPrefetched = true;
                        return;
                    }
                    // Empty columns are kept so column i always lines up with stream i - 1. For
                    // example, "t\t\t1.5" gives [null, 1.5] for two streams.
                    var columns = curLine.Split(new char[] { '\t' });
                    var dr = new DataRecord();
                    dr.Timestamp = DateTime.Parse(columns[0]);

                    var data = new List<Object>();
                    for (var i = 1; i < columns.Length; ++i)
                    {
                        var stringValue = columns[i];
                        if (String.IsNullOrEmpty(stringValue))
                        {
                            data.Add(null);
                        }
                        else
                        {
                            // A line with more columns than streams throws
                            // IndexOutOfRangeException here. The catch below treats that as
                            // corruption.
                            var type = DataStreams[i - 1].Type;
                            if (type == typeof(Attitude))
                            {
                                // Attitude columns are stored as yaw, pitch and roll text and
                                // wrapped on load.
                                data.Add(new Attitude(YawPitchRoll.Parse(stringValue)));
                            }
                            else if (type == typeof(YawPitchRoll))
                            {
                                data.Add(YawPitchRoll.Parse(stringValue));
                            }
                            else if (type == typeof(Quaternion))
                            {
                                data.Add(Quaternion.Parse(stringValue));
                            }
                            else if (type == typeof(Vector3))
                            {
                                data.Add(Vector3.Parse(stringValue));
                            }
                            else if (type == typeof(Location))
                            {
                                // Location columns hold the Lla vector that AppendRecord writes,
                                // and the location is rebuilt from its three components.
                                var lla = Vector3.Parse(stringValue);
                                data.Add(Location.CreateFromLla(lla[0], lla[1], lla[2]));
                            }
                            else if (type == typeof(Double))
                            {
                                data.Add(Double.Parse(stringValue));
                            }
                            else if (type == typeof(Single))
                            {
                                data.Add(Single.Parse(stringValue));
                            }
                            else if (type == typeof(UInt16))
                            {
                                data.Add(UInt16.Parse(stringValue));
                            }
                            else if (type == typeof(InsStatus))
                            {
                                data.Add(InsStatus.Parse(stringValue));
                            }
                            else if (type == typeof(GpsFixType))
                            {
                                // Enum.Parse accepts either the member name or its numeric text.
                                data.Add(Enum.Parse(typeof(GpsFixType), stringValue));
                            }
                            else if (type == typeof(Byte))
                            {
                                data.Add(Byte.Parse(stringValue));
                            }
                            else if (type == typeof(Int32))
                            {
                                data.Add(Int32.Parse(stringValue));
                            }
                            else if (type == typeof (DateTime))
                            {
                                data.Add(DateTime.Parse(stringValue));
                            }
							else if (type == typeof(Dcm))
							{
								data.Add(Dcm.Parse(stringValue));
							}
                            else
                            {
                                throw new NotSupportedException();
                            }
                        }
                    }
                    dr.Data = data.ToArray();

                    lock (_prefetchedData)
                    {
                        _prefetchedData.Enqueue(dr);
                        numPrefetchedData = _prefetchedData.Count;
                    }
                } while (numPrefetchedData < MaximumNumberOfRecordsToPrefetch);
            }
            catch (Exception)
            {
                // Records queued before the failing line stay in the queue and are still returned.
                // The enumeration then ends.
                OnDataSetIsCorrupt();
                _allDataHasBeenPrefetched = true;
            }
        }
        
        void ApplicationOnApplicationExit(object sender, EventArgs eventArgs)
        {
            _reallyShouldQuitNow = true;
        }

        private bool IsFileOpen()
        {
            return _fs != null;
        }

        private void OpenFile()
        {
            // This overload opens with no sharing, so a second open of the same path while this
            // one is held fails with IOException. A missing file is created empty.
            _fs = File.Open(FileName, FileMode.OpenOrCreate, FileAccess.ReadWrite);
        }

        private void CloseFile()
        {
            // Setting _fs to null marks the file closed, so the next SafeReadyFile or AppendRecord
            // reopens it.
            _fs.Close();
            _fs = null;
        }
        #endregion

        #region Public Members

        /// <summary>
        /// This is an iterator, so nothing here runs until the first MoveNext. The prefetch thread
        /// is created once per instance, and each enumeration starts with a Reset that rewinds the
        /// reader past the column-header line.
        /// </summary>
        public IEnumerator<DataRecord> GetEnumerator()
        {
            if (_dataPrefetchThread == null)
            {
                _dataPrefetchThread = new Thread(DataPrefetcherThread);
                _dataPrefetchThread.Start();
            }
            _dataPrefetcherThreadTask = DataPrefetcherThreadTasks.Reset;
            _dataPrefetchThreadWaitEvent.Set();
            // Waits until the thread has cleared the queue and the end flag, so no record from an
            // earlier enumeration is yielded.
            _dataPrefetchThreadReceivedTask.WaitOne();
            
            while (true)
            {
                Int32 numberOfPrefetchedRecordsToRead;
                lock (_prefetchedData)
                {
				    numberOfPrefetchedRecordsToRead = _prefetchedData.Count;
                }
                
                // If all of the records in the file have been read, then stop returning records.
				if ((RecordCount == 0) || (_allDataHasBeenPrefetched && numberOfPrefetchedRecordsToRead == 0))
				{
					break;
				}

                // If the number of prefetched records is dropping below the maximum and there are more to be read, prefetch more
                if (!_allDataHasBeenPrefetched && numberOfPrefetchedRecordsToRead < PrefetchRecordNumberToTriggerMorePrefetching)
                {
                    _dataPrefetcherThreadTask = DataPrefetcherThreadTasks.FetchMoreData;
                    _dataPrefetchThreadWaitEvent.Set();
                    // This waits only until the thread takes the task, not until the data arrives.
                    // The polling loop below covers the gap.
                    _dataPrefetchThreadReceivedTask.WaitOne();
                }

                // If there isn't any data here yet, keep waiting.
                while (numberOfPrefetchedRecordsToRead == 0)
                {
                    // The end flag is read before the sleep and the count after it. Since the
                    // thread sets the flag only after its last enqueue, an empty queue with the
                    // flag already set means nothing more will arrive.
                    var allPrefetched = _allDataHasBeenPrefetched;
                    Thread.Sleep(5);
                    lock (_prefetchedData)
                    {
                        numberOfPrefetchedRecordsToRead = _prefetchedData.Count;
                    }
                    if (numberOfPrefetchedRecordsToRead == 0 && allPrefetched)
                    {
                        yield break;
                    }
                }

                DataRecord outputDataRecord;
                lock (_prefetchedData)
                {
                    outputDataRecord = _prefetchedData.Dequeue();
                }
                yield return outputDataRecord;
            }
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
            return GetEnumerator();
		}

        public UInt64 RecordCount
        {
            get
            {
                return _inSyncRecordCount;
            }
            // Writes the header count before updating the cache. A failed write leaves the cached
            // value unchanged.
            private set
            {
                SetNumberOfRecords(value);
                _inSyncRecordCount = value;
            }
        }

	    public TimeSpan Duration
	    {
	        get {
				return _inSyncDuration;
	        }

            // A value whose text exceeds 39 characters throws before the cache changes or
            // PropertyChanged is raised.
            set
            {
                SetDataSetDuration(value);
                _inSyncDuration = value;
                OnPropertyChanged("Duration");
            }
	    }

        public DateTime StartTime
        {
            get
            {
                return _inSyncStartTime;
            }

            // The same file-first order as Duration. Only millisecond precision survives a later
            // Load.
            set
            {
                SetDataSetStartTime(value);
                _inSyncStartTime = value;
                OnPropertyChanged("StartTime");
            }
        }

        public String Name
        {
            get {
                return _inSyncName;
            }
            // A name over 199 characters throws ArgumentException and a null name throws
            // NullReferenceException. In both cases the cache and listeners are unchanged.
            set
            {
                SetDataSetName(value);
                _inSyncName = value;
                OnPropertyChanged("Name");
            }
        }

        public DataStream[] DataStreams
        {
            // Returns the array itself, so callers share it with the parser.
            get { return _dataStreams; }
        }

        public bool SupportsSensorRawDataLogging
        {
            get { return true; }
        }

        /// <summary>
        /// Closes the file, signals the prefetch thread to exit, deletes the data file, then
        /// deletes its raw-data sidecars.
        /// </summary>
        public void Delete()
        {
            if (IsFileOpen())
            {
                CloseFile();
            }
            // This only signals the thread and does not wait for it to finish.
            ProgramIsExiting();

            GetRawDataSensorSerialNumbers(); // Call this to recalculate the files associated with this IDataSet.

            var baseFileDirectory = Path.GetDirectoryName(FileName);
            var baseFileNameWithoutExtension = Path.GetFileNameWithoutExtension(FileName);
            File.Delete(FileName);

            // Delete all the raw data log files
            var testFiles = Directory.GetFiles(baseFileDirectory);
            foreach (var file in testFiles)
            {
                var filename = Path.GetFileNameWithoutExtension(file);
                // Any file in the directory whose extension-stripped name starts with the base
                // name plus a dot is deleted, whatever its extension. For example, "run.12345.log"
                // goes along with "run.12345.dat".
                if (filename.StartsWith(baseFileNameWithoutExtension + "."))
                {
                    File.Delete(file);
                }
            }
        }

        /// <summary>
        /// Appends one record line at the end of the file. The first record also writes the
        /// column-header line. The stored count is raised before the line is written.
        /// </summary>
        public void AppendRecord(DataRecord newRecord)
        {
            // Each record needs exactly one value per stream, null allowed, so the columns line up
            // with the header.
            if (newRecord.Data.Length != DataStreams.Length)
            {
                throw new ArgumentException(String.Format("The number of values ({0}) provided in the data record does not match the number ({1}) of DataStreams.", newRecord.Data.Length, DataStreams.Length), "newRecord");
            }

            // Error out if the timestamp of the record being added is less than the last record.
            if ((RecordCount != 0) && (newRecord.Timestamp < _lastRecordTimestamp))
            {
                throw new ArgumentException(String.Format("The provided DataRecord's timestamp ({0}) is less than the last DataRecord's timestamp ({1}) in the Records collection.", newRecord.Timestamp, _lastRecordTimestamp), "newRecord");
            }

            // _fs is null while the file is closed, so the open is guarded by the set itself.
            lock (this)
            {
                if (!IsFileOpen())
                {
                    OpenFile();
                }
            }
            StreamWriter sw;
            lock (_fs)
            {
                // StreamWriter(Stream) uses UTF-8 without a byte-order mark, so no preamble is
                // inserted in the middle of the file.
                sw = new StreamWriter(_fs);
            }

            // Pseudo-add a header line.
            if (RecordCount == 0)
            {
                // Seeks to the start of the record area so the column-header line sits right after
                // the header block. DetermineDataStreamsInFile later parses each stream's text
                // written here.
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
            // The count in the header is updated before the record line is written.
            RecordCount = RecordCount + 1;
            _lastRecordTimestamp = newRecord.Timestamp;

            var sb = new StringBuilder();
            sb.Append(newRecord.Timestamp.ToString(TimeStampOutputFormat) + "\t");
            for (var i = 0; i < newRecord.Data.Length; ++i)
            {
                var data = newRecord.Data[i];
                if (data != null)
                {
                    var storedDataAsLocation = data as Location;
                    if (storedDataAsLocation != null)
                    {
                        // A Location is written as its Lla vector, which PrefetchMoreData parses
                        // back with Vector3.Parse.
                        sb.Append(storedDataAsLocation.Lla);
                    }
                    else if (data is DateTime)
                    {
                        // Uses the same 23-character format as the record timestamp.
                        sb.Append(((DateTime)data).ToString(TimeStampOutputFormat));
                    }
                    else
                    {
                        // Other values are written through their text form, which PrefetchMoreData
                        // reads back with the matching Parse. A null value leaves an empty column.
                        sb.Append(data);
                    }
                }
                // No tab follows the last value, so a record with N streams has exactly N tabs
                // after the timestamp is included.
                if (i != (newRecord.Data.Length - 1))
                {
                    sb.Append("\t");
                }
            }

            lock (_fs)
            {
                // The shared position is restored after the append, so a running prefetch reads on
                // from there.
                var originalFilePosition = _fs.Position;
                // Always appends at the end, whatever position the column-header write left.
                _fs.Seek(0, SeekOrigin.End);
                sw.WriteLine(sb);
                sw.Flush();
                _fs.Seek(originalFilePosition, SeekOrigin.Begin);
            }
        }

        // Raw Sensor Data is stored in it's own file (named the parent file + the sensor's serial number). Allowing it to be stored
        // in both the parent data file and the sidecar file is a bad idea, as the file cannot grow and shrink cleanly to contain all
        // possible situations.
        public void StartLoggingRawSensorData(IEnumerable<VnDevice> sensors)
        {
            // Determine filename that raw data will be saved into.
            var baseFileDirectory = Path.GetDirectoryName(FileName);
            var baseFileNameWithoutExtension = Path.GetFileNameWithoutExtension(FileName);
            var baseFileExtension = Path.GetExtension(FileName);

            foreach (var sensor in sensors)
            {
                var baseFilenameWithDirectory = Path.Combine(baseFileDirectory, baseFileNameWithoutExtension);
                // The sidecar sits beside the data file with the serial number inserted before the
                // extension. GetFileLocationForSensorRawData builds the same path.
                var rawDataFilename = baseFilenameWithDirectory + "." + sensor.GetSerialNumber() + baseFileExtension;
                // A restart for the same sensor goes on at the end of its file, and replaces a
                // writer of the earlier logging on the port that is still waiting to be closed.
                var swForRawData = new StreamWriter(rawDataFilename, true);
                lock (_rawDataStreamWriters)
	            {
                    // The key is the sensor's stream cast to VnSerialPort. Any other stream type
                    // casts to null, and Dictionary throws ArgumentNullException on a null key.
                    _rawDataStreamWriters[sensor.AssociatedSafeSimpleStream as VnSerialPort] = swForRawData;
	            }

                sensor.AssociatedSafeSimpleStream.DataReceived += AssociatedSafeSimpleStreamOnDataReceived;
            }
        }

        /// <summary>
        /// Runs on whatever thread raises DataReceived and picks the sidecar writer by the sending
        /// port.
        /// </summary>
        private void AssociatedSafeSimpleStreamOnDataReceived(object sender, StreamDataEventArgs streamDataEventArgs)
        {
            StreamWriter sw;
            lock (_rawDataStreamWriters)
            {
                sw = _rawDataStreamWriters[sender as VnSerialPort];
            }

            // The raw bytes go to the file as they came, past the writer's text encoding.
            sw.BaseStream.Write(streamDataEventArgs.Data, 0, streamDataEventArgs.Data.Length);
        }

        public void StopLoggingRawSensorData()
        {
            IEnumerable<VnSerialPort> keys;
            IEnumerable<StreamWriter> streamWriters;
            lock (_rawDataStreamWriters)
            {
                // The keys and writers are copied under the lock so the unsubscribe and the
                // delayed close work on a fixed set.
                keys = _rawDataStreamWriters.Keys.ToList();
                streamWriters = _rawDataStreamWriters.Values.ToList();
            }
            foreach (var key in keys)
            {
                key.DataReceived -= AssociatedSafeSimpleStreamOnDataReceived;
            }

            // Handlers are removed first; the writers are flushed and closed after a one-second
            // delay so handler calls already running can still finish writing. The closed writers
            // then leave the dictionary, so logging can start again on their ports.
            ThreadPool.QueueUserWorkItem(x =>
            {
                Thread.Sleep(1000);
                foreach (var streamWriter in streamWriters)
                {
                    streamWriter.Flush();
                    streamWriter.Close();
                }
                lock (_rawDataStreamWriters)
                {
                    // Removes only the entries that still hold one of the closed writers. A port
                    // that was restarted during the delay keeps its new writer.
                    foreach (var closed in _rawDataStreamWriters.Where(y => streamWriters.Contains(y.Value)).ToList())
                    {
                        _rawDataStreamWriters.Remove(closed.Key);
                    }
                }
            }, this);
        }

        public List<String> GetRawDataSensorSerialNumbers()
        {
            var baseFileDirectory = Path.GetDirectoryName(FileName);
            var baseFileNameWithoutExtension = Path.GetFileNameWithoutExtension(FileName);

            // All the associated files have the parent file's name as the first part of the filename.
            var testFiles = Directory.GetFiles(baseFileDirectory);
            var serialNumbers = new List<String>();
            foreach (var file in testFiles)
            {
                var filename = Path.GetFileNameWithoutExtension(file);
                // The serial number is the dot-separated token after those of the base name in the
                // name without extension, for example "run.12345.dat" yields "12345".
                if (filename.StartsWith(baseFileNameWithoutExtension + ".") && filename.Contains("."))
                {
                    var filenameComponents = filename.Split('.');
                    // The serial number's index equals the number of dot tokens in the base name.
                    // For example, base "run.v2" has two tokens, so "run.v2.12345" gives index 2,
                    // "12345".
                    serialNumbers.Add(filenameComponents[baseFileNameWithoutExtension.Split('.').Length]);
                }
            }

            return serialNumbers;
        }

        public String GetFileLocationForSensorRawData(String serialNumber)
        {
            var baseFileDirectory = Path.GetDirectoryName(FileName);
            var baseFileNameWithoutExtension = Path.GetFileNameWithoutExtension(FileName);
            var baseFileExtension = Path.GetExtension(FileName);

            // This matches the naming in StartLoggingRawSensorData, so the path returned is the
            // one raw data was written to.
            var baseFilenameWithDirectory = Path.Combine(baseFileDirectory, baseFileNameWithoutExtension);
            return baseFilenameWithDirectory + "." + serialNumber + baseFileExtension;
        }

        public static FileBackedDataSet_v0_1_2 Load(String filename)
        {
            // The constructor closes the file before returning, and bad identifiers, versions or
            // headers surface as exceptions.
            return new FileBackedDataSet_v0_1_2(filename);
        }

        public String FileName
        {
            get;
            private set;
        }

        enum DataPrefetcherThreadTasks
        {
            /// <summary>Seeks to the beginning of the header line and begins loading data into memory.</summary>
            Reset,

            /// <summary>Loads the next MaximumNumberOfRecordsToPrefetch records from file. Stores new records in _prefetchedData.</summary>
            FetchMoreData,

            /// <summary>Frees any acquired resources, closes files, and quits the thread.</summary>
            Exit,
        }

        private void DataPrefetcherThread()
        {
            // Subscribes here so that an application exit sets the quit flag even while the thread
            // is idle.
            Application.ApplicationExit += ApplicationOnApplicationExit;

            var shouldReleaseFile = false;
            // The thread opens the file only if no one else has, and closes it on exit only in
            // that case.
            if (!IsFileOpen())
            {
                OpenFile();
                shouldReleaseFile = true;
            }
            StreamReader sr;
            lock (_fs)
            {
                // One reader serves the thread's whole life. Reset discards its buffer instead of
                // creating a new one.
                sr = new StreamReader(_fs);
                _fs.Seek(HeaderBlockLength, SeekOrigin.Begin);
            }

            while (true)
            {
                // Don't actually block forever so that the thread can clean up if required.
                if (!_dataPrefetchThreadWaitEvent.WaitOne(200))
                {
                    if (!_reallyShouldQuitNow)
                    {
                        continue;
                    }
                }
                
                // Pull the task here, since it's possible that it will get reset while this thread is processing.
                var task = _dataPrefetcherThreadTask;
                if (_reallyShouldQuitNow)
                {
                    task = DataPrefetcherThreadTasks.Exit;
                }

                // A reset task signals receipt only once the prefetched data has been cleared.
                if (task != DataPrefetcherThreadTasks.Reset)
                {
                    _dataPrefetchThreadReceivedTask.Set();
                }

                switch (task)
                {
                    case DataPrefetcherThreadTasks.Reset:
                        // Seek to the header position
                        lock (_fs)
                        {
                            _fs.Seek(HeaderBlockLength, SeekOrigin.Begin);
                            // Buffered bytes belong to the old position, so they must be dropped
                            // after the seek or the next ReadLine would return stale text.
                            sr.DiscardBufferedData();

                            // Read in the header line
                            sr.ReadLine();
                        }

                        _allDataHasBeenPrefetched = false;
                        lock (_prefetchedData)
                        {
                            _prefetchedData.Clear();
                        }

                        // Releases GetEnumerator only now that the queue and the end flag are
                        // cleared.
                        _dataPrefetchThreadReceivedTask.Set();

                        // Begin loading data
                        PrefetchMoreData(sr);
                        break;
                    case DataPrefetcherThreadTasks.FetchMoreData:
                        PrefetchMoreData(sr);
                        break;
                }
                // Exit has no case in the switch; it only ends the loop, after which the file and
                // the exit handler are released.
                if (task == DataPrefetcherThreadTasks.Exit)
                {
                    break;
                }
            }
            if (shouldReleaseFile && IsFileOpen())
            {
                CloseFile();
            }

            Application.ApplicationExit -= ApplicationOnApplicationExit;
        }

        public void ProgramIsExiting()
        {
            // The task is written before the signal, so the thread reads Exit when it wakes.
            // Nothing waits for receipt, so this returns at once.
            _dataPrefetcherThreadTask = DataPrefetcherThreadTasks.Exit;
            _dataPrefetchThreadWaitEvent.Set();
        }

        ~FileBackedDataSet_v0_1_2()
        {
            // Sends the same Exit signal as ProgramIsExiting, so a running prefetch thread stops
            // on its next wake-up.
            _dataPrefetcherThreadTask = DataPrefetcherThreadTasks.Exit;
            _dataPrefetchThreadWaitEvent.Set();
        }
        #endregion

        public double[] OldVectorParsing(string oldVectorStringStyle)
        {
            throw new NotSupportedException();
        }

        public void FinalizeRecording()
        {
            // Later appends or header accesses reopen the file through OpenFile or SafeReadyFile.
            CloseFile();
        }
    }
}
