/*
 * Stores a sensor data set in one file: a fixed 1024-byte header of null-terminated ASCII text
 * fields and binary integers, then one tab-separated line of stream names, then one text line per
 * record. CreateNew zero-fills a fresh header and leaves the file open for appending, while Load
 * checks the header, caches its values, rebuilds the stream list from the names line and closes
 * the file again. Property setters write their header field before caching the value, and
 * AppendRecord writes the names line on the first record, raises the header count and appends a
 * line at the end of the file. Enumeration hands the reading to a background thread through two
 * AutoResetEvents: the thread rewinds the file, parses lines into a bounded queue and refills it
 * on request, and the enumerator dequeues from that queue. Positioned file access goes through one
 * shared FileStream under a lock, and raw sensor bytes are logged to side files named after the
 * set and each sensor's serial number.
 */
using System;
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
	/// <summary>
	/// Always use the constructed version of this class. Results from using the parameterless constructor version are undefined.
	/// </summary>
	public class FileBackedDataSet_v0_1_3 : IDataSet
	{
		#region Header Layout
		///<summary>
		///Position in File: 0
		///Length (bytes): 100
		///Default Value: FileBackedDataSet
		///</summary>
		private const int FileTypeIdentifierOffset = 0;
		/// <summary>
		/// The length includes the terminating zero byte, so the identifier may hold at most 99
		/// characters; SetFileTypeIdentifier enforces this.
		/// </summary>
		private const int FileTypeIdentifierLength = 100;

		///<summary>
		///Position in File: 100
		///Length (bytes): 16
		///Default Value: 0
		///</summary>
		private const int FileVersionOffset = 100;

		///<summary>
		///Position in File: 116
		///Length (bytes): 200
		///Default Value: N/A
		///</summary>
		private const int DataSetNameOffset = 116;
		/// <summary>
		/// Includes the terminating zero byte, so SetDataSetName accepts at most 199 characters.
		/// </summary>
		private const int DataSetNameLength = 200;
		
		///<summary>
		///Position in File: 316
		///Length (bytes): 40
		///Default Value: N/A
		///</summary>
		private const int DataSetStartTimeOffset = 316;
		/// <summary>
		/// Includes the terminating zero byte, leaving 39 characters; TimeStampOutputFormat
		/// produces 23, so a start time always fits.
		/// </summary>
		private const int DataSetStartTimeLength = 40;
		
		///<summary>
		///Position in File: 356
		///Length (bytes): 40
		///Default Value: N/A
		///</summary>
		private const int DataSetDurationOffset = 356;
		/// <summary>
		/// Includes the terminating zero byte, leaving 39 characters for the duration text.
		/// </summary>
		private const int DataSetDurationLength = 40;
		
		///<summary>
		///Position in File: 396
		///Length (bytes): 8
		///Default Value: 0
		///</summary>
		private const int NumberOfRecordsOffset = 396;

		///<summary>
		///Position in File: 0
		///Length (bytes): 1024
		///Default Value: 0
		///</summary>
		private const int HeaderBlockLength = 1024;
		#endregion

		/// <summary>
		/// Written at offset 0 by CreateNew and compared exactly by Load, which rejects any other
		/// text.
		/// </summary>
		private const string FileTypeIdentifier = "FileBackedDataSet";
		/// <summary>
		/// Fixed-width pattern of 23 characters with literal separators, used for the header start
		/// time, the first column of each record line and DateTime cells.
		/// </summary>
		private const string TimeStampOutputFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff";

		/// <summary>
		/// Upper bound on the queue that PrefetchMoreData fills in one run.
		/// </summary>
		private const int MaximumNumberOfRecordsToPrefetch = 1000;
		/// <summary>
		/// With a limit of 1000 this is 500: the enumerator asks for a refill once fewer than 500
		/// records are queued, so reading stays ahead of consumption.
		/// </summary>
		private const int PrefetchRecordNumberToTriggerMorePrefetching = MaximumNumberOfRecordsToPrefetch / 2;

		/// <summary>
		/// The only version Load accepts; SetFileVersion stores its four components as four Int32
		/// values filling the 16-byte version field.
		/// </summary>
		private readonly Version SupportedFileVersion = new Version("0.1.3.0");

		/// <summary>
		/// Cached header values. Each setter writes the file first and caches second, so a write
		/// that throws leaves the cache unchanged and in step with the file.
		/// </summary>
		private ulong _inSyncRecordCount;

		private DateTime _inSyncStartTime;
		private TimeSpan _inSyncDuration;
		private string _inSyncName;
		/// <summary>
		/// Column order of this array matches the cell order after the timestamp in every record
		/// line.
		/// </summary>
		private DataStream[] _dataStreams;

		/// <summary>
		/// Used for all header strings; one byte per character keeps string length equal to stored
		/// byte count.
		/// </summary>
		private readonly ASCIIEncoding _asciiEncoding = new ASCIIEncoding();
		private readonly UTF8Encoding _utf8Encoder = new UTF8Encoding();
		/// <summary>
		/// Maps each logged port to the writer of its side file. Guarded by a lock on the
		/// dictionary itself, because the DataReceived handler, StartLoggingRawSensorData and the
		/// delayed close in StopLoggingRawSensorData touch it from different threads.
		/// </summary>
		private readonly Dictionary<VnSerialPort, BinaryWriter> _rawDataStreamWriters = new Dictionary<VnSerialPort, BinaryWriter>();

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// As an iterator, nothing below runs until the first MoveNext. The prefetch thread is
		/// started on the first enumeration only and reused afterwards; each enumeration sends it a
		/// Reset so reading starts again from the first record.
		/// </summary>
		public IEnumerator<DataRecord> GetEnumerator()
		{
			if (_dataPrefetchThread == null)
			{
				_dataPrefetchThread = new Thread(DataPrefetcherThread);
				_dataPrefetchThread.Start();
			}

			// The task field is written before the event is set, so the thread reads the new task
			// once it wakes.
			_dataPrefetcherThreadTask = DataPrefetcherThreadTasks.Reset;
			_dataPrefetchThreadWaitEvent.Set();

			// bulk prefetch data once
			_dataPrefetchThreadReceivedTask.WaitOne();

			int numInQueue;
			lock (_prefetchedData)
				numInQueue = _prefetchedData.Count;

			// An empty set yields nothing. Otherwise the loop runs while lines may remain unread
			// or records are still queued.
			while (RecordCount != 0 && (!_allDataHasBeenPrefetched || numInQueue != 0))
			{
				// fetch more data in background
				if (!_allDataHasBeenPrefetched && numInQueue < PrefetchRecordNumberToTriggerMorePrefetching)
				{
					_dataPrefetcherThreadTask = DataPrefetcherThreadTasks.FetchMoreData;
					_dataPrefetchThreadWaitEvent.Set();

					// Non-Reset tasks are acknowledged before the work starts, so this returns at
					// once and the refill runs alongside this loop.
					_dataPrefetchThreadReceivedTask.WaitOne();
				}

				// wait for data to be available
				while (numInQueue == 0)
				{
					// The flag is read before the count. The prefetcher sets it only after its
					// last enqueue, so if it was already set and the count is still zero
					// afterwards, no more records can arrive and enumeration ends.
					bool allPrefetched = _allDataHasBeenPrefetched;
					// Polls every 5 ms while the queue is empty.
					Thread.Sleep(5);
					lock (_prefetchedData)
						numInQueue = _prefetchedData.Count;
					if (numInQueue == 0 && allPrefetched)
						yield break;
				}

				// yield return DataRecord!
				DataRecord returnRecord;
				lock (_prefetchedData)
				{
					// Dequeue under the same lock the prefetcher uses for Enqueue, since Queue is
					// not thread-aware.
					returnRecord = _prefetchedData.Dequeue();
				}
				// The lock is released before yielding, so the prefetcher is not blocked while the
				// caller handles the record.
				yield return returnRecord;

				lock (_prefetchedData)
					numInQueue = _prefetchedData.Count;
			}
		}

		/// <summary>
		/// Non-generic form forwards to the generic iterator.
		/// </summary>
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// The setter writes the count into the header at offset 396 before caching it. It raises
		/// no PropertyChanged.
		/// </summary>
		public ulong RecordCount
		{
			get { return _inSyncRecordCount; }
			private set
			{
				SetNumberOfRecords(value);
				_inSyncRecordCount = value;
			}
		}

		/// <summary>
		/// Stored as text in TimeStampOutputFormat, so only milliseconds survive a save and reload.
		/// </summary>
		public DateTime StartTime
		{
			get { return _inSyncStartTime; }
			set
			{
				SetDataSetStartTime(value);
				_inSyncStartTime = value;
				OnPropertyChanged("StartTime");
			}
		}

		/// <summary>
		/// Stored as the TimeSpan's default text, which is at most 26 characters, well under the 39
		/// allowed.
		/// </summary>
		public TimeSpan Duration
		{
			get { return _inSyncDuration; }
			set
			{
				SetDataSetDuration(value);
				_inSyncDuration = value;
				OnPropertyChanged("Duration");
			}
		}

		/// <summary>
		/// SetDataSetName throws for names over 199 characters before anything is cached or raised.
		/// </summary>
		public string Name
		{
			get { return _inSyncName; }
			set
			{
				SetDataSetName(value);
				_inSyncName = value;
				OnPropertyChanged("Name");
			}
		}

		/// <summary>
		/// Returns the held array itself, not a copy.
		/// </summary>
		public DataStream[] DataStreams { get { return _dataStreams; } }
		/// <summary>
		/// Raw logging writes side files next to the set file, so this set always supports it.
		/// </summary>
		public bool SupportsSensorRawDataLogging { get { return true; } }

		#region Misc
		/// <summary>
		/// Creates a new set. The file is emptied and zero-filled to exactly the 1024-byte header,
		/// so any records and header fields in an existing file of that name are dropped.
		/// </summary>
		private FileBackedDataSet_v0_1_3(DataStream[] dataStreams, string filename)
		{
			// The given streams are kept as they are; their Source is not set here, unlike the
			// streams built when loading.
			_dataStreams = dataStreams;
			FileName = filename;
			// OpenOrCreate creates the file if it is missing. The stream stays open after
			// construction so AppendRecord can write; FinalizeRecording or Delete closes it.
			OpenFile();

			_fs.SetLength(0);
			_fs.SetLength(HeaderBlockLength);

			// Identifier and version go first so the file is recognisable to Load even before any
			// record is written.
			SetFileTypeIdentifier(FileTypeIdentifier);
			SetFileVersion(SupportedFileVersion);
			// Going through the setters writes both header fields; each formatted value fits
			// within its limit.
			StartTime = DateTime.MinValue;
			Duration = TimeSpan.MinValue;
			// Reads the count back from the header. After the SetLength calls the header is
			// zero-filled, so it gives 0.
			RecordCount = GetNumberOfRecords();
		}

		/// <summary>
		/// Validates the header and caches its values, then reads the names line to rebuild
		/// DataStreams. The file is closed before returning, so later reads and writes reopen it on
		/// demand.
		/// </summary>
		private FileBackedDataSet_v0_1_3(string filename)
		{
			FileName = filename;
			// Only an existing file is opened; a missing path is not created.
			_fs = File.Open(FileName, FileMode.Open, FileAccess.ReadWrite);
			try
			{
				// verify and read header details
				string typeIdentifier = GetFileTypeIdentifier();
				// A mismatch throws ArgumentException; the finally block still closes the file.
				if (typeIdentifier != FileTypeIdentifier)
					throw new ArgumentException("The specified file does not appear to be a DataSet file.");

				Version fileVersion = GetFileVersion();
				if (fileVersion != SupportedFileVersion)
					throw new ArgumentException(String.Format("The specified file is an invalid version. Allowed version: v{0}. Found version: v{1}.",
															  SupportedFileVersion, fileVersion));

				// Assigned straight to the fields so loading neither writes the header back nor
				// raises PropertyChanged.
				_inSyncName = GetDataSetName();
				_inSyncStartTime = GetDataSetStartTime();
				_inSyncDuration = GetDataSetDuration();
				_inSyncRecordCount = GetNumberOfRecords();

				// The names line begins right after the header block.
				_fs.Seek(HeaderBlockLength, SeekOrigin.Begin);
				// The reader is not disposed, since that would close the shared stream; CloseFile
				// in the finally block does it.
				StreamReader sr = new StreamReader(_fs);

				// read data field names
				string line = sr.ReadLine();
				// AppendRecord writes the names line only with the first record, so a set saved
				// without records reloads with no data streams.
				if (!string.IsNullOrEmpty(line))
				{
					DetermineDataStreamsInFile(line);
				}
				else
				{
					_dataStreams = new DataStream[0];
				}
			}
			finally
			{
				// Runs on success and on failure alike, so a rejected file is never left open.
				CloseFile();
			}
		}

		/// <summary>
		/// Raised from the prefetch thread when a record line fails to parse, so handlers run on
		/// that thread.
		/// </summary>
		public event EventHandler DataSetIsCorreupt;
		private void OnDataSetIsCorrupt()
		{
			if (DataSetIsCorreupt != null)
				DataSetIsCorreupt(this, EventArgs.Empty);
		}

		/// <summary>
		/// Rebuilds DataStreams from the names line that AppendRecord writes from each stream's
		/// text form.
		/// </summary>
		private void DetermineDataStreamsInFile(string headersLine)
		{
			string[] dataStreamsString = headersLine.Split(new string[] { "\t" }, StringSplitOptions.RemoveEmptyEntries);
			List<DataStream> dataStreams = new List<DataStream>();
			// Starts at 1 to skip the Timestamp column.
			for (int i = 1; i < dataStreamsString.Length; i++)
			{
				// Splitting on braces, commas and spaces gives the parts used below: piece 0
				// selects the type, pieces 2 and 4 are passed as text and piece 3 as an integer;
				// piece 1 is not used. A non-integer piece 3 makes Int32.Parse throw
				// FormatException.
				string[] pieces = dataStreamsString[i].Split(new string[] { "{", "}", ",", " " }, StringSplitOptions.RemoveEmptyEntries);

				DataStream stream = null;
				// Each name fixes the Type that PrefetchMoreData later uses to parse that column;
				// several names share a type such as Vector3 or double.
				switch (pieces[0])
				{
					case "Attitude":
						stream = new DataStream("Attitude", typeof (Attitude), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "YawPitchRoll":
						stream = new DataStream("YawPitchRoll", typeof (YawPitchRoll), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "Quaternion":
						stream = new DataStream("Quaternion", typeof (Quaternion), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "DirectionCosineMatrix":
						stream = new DataStream("DirectionCosineMatrix", typeof (Dcm), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "Acceleration":
						stream = new DataStream("Acceleration", typeof (Vector3), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "Magnetic":
						stream = new DataStream("Magnetic", typeof (Vector3), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "AngularRate":
						stream = new DataStream("AngularRate", typeof (Vector3), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "UncompensatedAngularRate":
						stream = new DataStream("UncompensatedAngularRate", typeof (Vector3), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "Position":
						stream = new DataStream("Position", typeof (Location), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "GpsTow":
						stream = new DataStream("GpsTow", typeof (double), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "GpsWeek":
						stream = new DataStream("GpsWeek", typeof (ushort), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "InsStatus":
						stream = new DataStream("InsStatus", typeof (InsStatus), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "Temperature":
						stream = new DataStream("Temperature", typeof (double), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "Pressure":
						stream = new DataStream("Pressure", typeof (double), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "GpsFix":
						stream = new DataStream("GpsFix", typeof(GpsFixType), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "NumberOfSatellites":
						stream = new DataStream("NumberOfSatellites", typeof (byte), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "OnBoardTimer":
						stream = new DataStream("OnBoardTimer", typeof (int), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "LocalTimeAlignedToGps":
						stream = new DataStream("LocalTimeAlignedToGps", typeof (DateTime), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "TimeStartup":
						stream = new DataStream("TimeStartup", typeof (UInt64), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "TimeSyncIn":
						stream = new DataStream("TimeSyncIn", typeof (UInt64), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "DeltaTime":
						stream = new DataStream("DeltaTime", typeof (float), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "DeltaTheta":
						stream = new DataStream("DeltaTheta", typeof (Vector3), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "DeltaVelocity":
						stream = new DataStream("DeltaVelocity", typeof (Vector3), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "VpeStatus":
						stream = new DataStream("VpeStatus", typeof (ushort), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "SyncInCount":
						stream = new DataStream("SyncInCount", typeof (uint), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "ImuStatus":
						stream = new DataStream("ImuStatus", typeof (ushort), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "UncompensatedAcceleration":
						stream = new DataStream("UncompensatedAcceleration", typeof (Vector3), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "UncompensatedMagnetic":
						stream = new DataStream("UncompensatedMagnetic", typeof (Vector3), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "SensorSaturation":
						stream = new DataStream("SensorSaturation", typeof(SensorSaturation), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "AccelerationNed":
						stream = new DataStream("AccelerationNed", typeof (Vector3), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "LinearAccelerationBody":
						stream = new DataStream("LinearAccelerationBody", typeof (Vector3), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "LinearAccelerationNed":
						stream = new DataStream("LinearAccelerationNed", typeof (Vector3), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "TimeGps":
						stream = new DataStream("TimeGps", typeof (UInt64), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "TimeGpsPps":
						stream = new DataStream("TimeGpsPps", typeof (UInt64), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "TimeUtc":
						stream = new DataStream("TimeUtc", typeof (DateTime), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "GpsPositionLla":
						stream = new DataStream("GpsPositionLla", typeof (Vector3), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "GpsPositionEcef":
						stream = new DataStream("GpsPositionEcef", typeof (Vector3), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "GpsVelocityNed":
						stream = new DataStream("GpsVelocityNed", typeof (Vector3), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "GpsVelocityEcef":
						stream = new DataStream("GpsVelocityEcef", typeof (Vector3), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "GpsPositionUncertainty":
						stream = new DataStream("GpsPositionUncertainty", typeof (Vector3), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "GpsVelocityUncertainty":
						stream = new DataStream("GpsVelocityUncertainty", typeof (float), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "GpsTimeUncertainty":
						stream = new DataStream("GpsTimeUncertainty", typeof (float), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "YawPitchRollUncertainty":
						stream = new DataStream("YawPitchRollUncertainty", typeof (Vector3), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "EstimatedPositionLla":
						stream = new DataStream("EstimatedPositionLla", typeof (Vector3), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "EstimatedPositionEcef":
						stream = new DataStream("EstimatedPositionEcef", typeof (Vector3), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "EstimatedVelocityBody":
						stream = new DataStream("EstimatedVelocityBody", typeof (Vector3), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "EstimatedVelocityNed":
						stream = new DataStream("EstimatedVelocityNed", typeof (Vector3), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "EstimatedVelocityEcef":
						stream = new DataStream("EstimatedVelocityEcef", typeof (Vector3), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "MagneticNed":
						stream = new DataStream("MagneticNed", typeof (Vector3), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "AccelerationEcef":
						stream = new DataStream("AccelerationEcef", typeof (Vector3), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "LinearAccelerationEcef":
						stream = new DataStream("LinearAccelerationEcef", typeof (Vector3), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "EstimatedPositionUncertainty":
						stream = new DataStream("EstimatedPositionUncertainty", typeof (float), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "EstimatedVelocityUncertainty":
						stream = new DataStream("EstimatedVelocityUncertainty", typeof (float), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "GpsPositionAccuracyEcef":
						stream = new DataStream("GpsPositionAccuracyEcef", typeof (Vector3), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "GpsTowNs":
						stream = new DataStream("GpsTowNs", typeof (UInt64), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "MagneticEcef":
						stream = new DataStream("MagneticEcef", typeof (Vector3), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					case "EstimatedAttitudeUncertainty":
						stream = new DataStream("EstimatedAttitudeUncertainty", typeof (float), pieces[2], pieces[4], Int32.Parse(pieces[3]));
						break;
					default:
						// An unknown name makes Load throw NotSupportedException after the finally
						// block has closed the file.
						throw new NotSupportedException();
				}

				if (stream != null)
				{
					// Streams built on load point back to this set.
					stream.Source = this;
					dataStreams.Add(stream);
				}
			}
			// The array order follows the column order of the file.
			_dataStreams = dataStreams.ToArray();
		}
		#endregion

		#region File Access House-Keeping
		/// <summary>
		/// Checks to make sure the file is ready to be accessed.
		/// </summary>
		private void SafeReadyFile(int filePosition, Action callbackWhenReady)
		{
			// Tracks whether this call opened the file, so it closes only what it opened.
			bool isOpened = false;
			if (!IsFileOpen())
			{
				OpenFile();
				isOpened = true;
			}

			long oldFileStreamPosition;
			// The lock is shared with AppendRecord and the prefetch thread, which use the same
			// stream and its position.
			lock (_fs)
			{
				// change file stream position
				oldFileStreamPosition = _fs.Position;
				// Offsets are absolute from the start of the file.
				_fs.Seek(filePosition, SeekOrigin.Begin);

				// let calling method use the file
				callbackWhenReady();

				// revert file stream position
				_fs.Seek(oldFileStreamPosition, SeekOrigin.Begin);
			}

			// A file already held open by CreateNew, AppendRecord or the prefetch thread stays
			// open.
			if (isOpened)
				CloseFile();
		}
		#endregion

		#region NullTerminatedStringAccess
		/// <summary>
		/// Retrieves a Null Terminated String at a specified location in the file
		/// </summary>
		/// <param name="stringPosition">Position in the file in bytes</param>
		/// <returns></returns>
		private string SafeGetFileNullTerminatedString(int stringPosition)
		{
			// Assigned inside the callback, which SafeReadyFile runs before this method returns.
			string retrievedString = null;
			Action accessBeforeClose = delegate
			                           	{
			                           		// The buffered wrapper may read past the terminator
			                           		// and move the stream position, which does no harm
			                           		// because SafeReadyFile seeks back afterwards. It is
			                           		// not disposed, since that would close the shared
			                           		// stream.
			                           		BinaryReader br = new BinaryReader(new BufferedStream(_fs));

			                           		// get string data from file
			                           		List<byte> currentString = new List<byte>();
			                           		// Reading stops only at a zero byte, not at the field
			                           		// length; reaching the end of the file first makes
			                           		// ReadByte throw EndOfStreamException.
			                           		while (true)
			                           		{
			                           			byte c = br.ReadByte();

			                           			if (c == '\0')
			                           				break;

			                           			currentString.Add(c);
			                           		}
			                           		// ASCII decoding turns any byte above 127 into '?'.
			                           		retrievedString = _asciiEncoding.GetString(currentString.ToArray());
			                           	};
			SafeReadyFile(stringPosition, accessBeforeClose);

			return retrievedString;
		}

		/// <summary>
		/// Stores a Null Terminated String at a specified location in the file
		/// </summary>
		/// <param name="stringPosition">Position in the file in bytes</param>
		/// <param name="stringToWrite">String to Write</param>
		/// <returns></returns>
		private void SafeSetFileNullTerminatedString(int stringPosition, string stringToWrite)
		{
			Action accessBeforeClose = delegate
			                           	{
			                           		// Characters outside ASCII are stored as '?'.
			                           		byte[] stringToWriteInBytes = _asciiEncoding.GetBytes(stringToWrite);

			                           		// Not disposed, since that would close the shared
			                           		// stream.
			                           		BinaryWriter bw = new BinaryWriter(_fs);
			                           		bw.Write(stringToWriteInBytes);
			                           		// BinaryWriter.Write(char) encodes with UTF-8 by
			                           		// default, so the terminator is a single zero byte.
			                           		bw.Write('\0');
			                           		// Flushes so the bytes reach the stream before
			                           		// SafeReadyFile restores the position.
			                           		bw.Flush();
			                           	};
			SafeReadyFile(stringPosition, accessBeforeClose);
		}
		#endregion

		#region FileType
		private string GetFileTypeIdentifier()
		{
			return SafeGetFileNullTerminatedString(FileTypeIdentifierOffset);
		}

		private void SetFileTypeIdentifier(string fileTypeIdentifier)
		{
			// One byte is kept for the terminator: the 100-byte field holds at most 99 characters.
			if (fileTypeIdentifier.Length > FileTypeIdentifierLength - 1)
				throw new ArgumentException(String.Format("Provided fileTypeIdentifier is too long. Maximum length is {0}. Provided string is {1} long.",
				                                          FileTypeIdentifierLength - 1, fileTypeIdentifier.Length), "fileTypeIdentifier");

			// The zero-filled header beyond the terminator is left as it is.
			SafeSetFileNullTerminatedString(FileTypeIdentifierOffset, fileTypeIdentifier);
		}
		#endregion

		#region FileVersion
		/// <summary>
		/// Writes four little-endian Int32 values, 16 bytes in all, exactly the size of the version
		/// field.
		/// </summary>
		private void SetFileVersion(Version fileVersion)
		{
			Action accessBeforeClose = delegate
			                           	{
			                           		BinaryWriter versionWriter = new BinaryWriter(_fs);

			                           		// Version components left unspecified are -1;
			                           		// SupportedFileVersion sets all four.
			                           		versionWriter.Write(fileVersion.Major);
			                           		versionWriter.Write(fileVersion.Minor);
			                           		versionWriter.Write(fileVersion.Build);
			                           		versionWriter.Write(fileVersion.Revision);
			                           		versionWriter.Flush();
			                           	};
			SafeReadyFile(FileVersionOffset, accessBeforeClose);
		}

		private Version GetFileVersion()
		{
			// Placeholder that the callback replaces with the version read from the file.
			Version fileVersion = new Version();
			Action accessBeforeClose = delegate
			                           	{
			                           		BinaryReader versionReader = new BinaryReader(_fs);

			                           		int major = versionReader.ReadInt32();
			                           		int minor = versionReader.ReadInt32();
			                           		int build = versionReader.ReadInt32();
			                           		int revision = versionReader.ReadInt32();
			                           		// Negative components make the Version constructor
			                           		// throw ArgumentOutOfRangeException, so a damaged
			                           		// field fails here instead of at the comparison in
			                           		// Load.
			                           		fileVersion = new Version(major, minor, build, revision);
			                           	};
			SafeReadyFile(FileVersionOffset, accessBeforeClose);

			return fileVersion;
		}
		#endregion

		#region DataSet Name
		private string GetDataSetName()
		{
			return SafeGetFileNullTerminatedString(DataSetNameOffset);
		}

		private void SetDataSetName(string dataSetName)
		{
			// The 200-byte field leaves 199 characters plus the terminator.
			if (dataSetName.Length > DataSetNameLength - 1)
				throw new ArgumentException(String.Format("Provided dataSetName is too long. Maximum length is {0}. Provided string is {1} long.",
				                                          DataSetNameLength - 1, dataSetName.Length), "dataSetName");

			SafeSetFileNullTerminatedString(DataSetNameOffset, dataSetName);
		}
		#endregion

		#region DataSet Start Time
		private DateTime GetDataSetStartTime()
		{
			string startTimeString = SafeGetFileNullTerminatedString(DataSetStartTimeOffset);

			// Text that cannot be parsed throws FormatException, which makes Load fail.
			return DateTime.Parse(startTimeString);
		}

		private void SetDataSetStartTime(DateTime dataSetStartTime)
		{
			// The fixed format always gives 23 characters, so this check does not reject any
			// DateTime.
			string startTimeString = dataSetStartTime.ToString(TimeStampOutputFormat);
			if (startTimeString.Length > DataSetStartTimeLength - 1)
				throw new ArgumentException(String.Format("Provided dataSetStartTime is too long to be stored. Maximum length is {0}. Provided string is {1} long.",
				                                          DataSetStartTimeLength - 1, startTimeString.Length), "dataSetStartTime");

			SafeSetFileNullTerminatedString(DataSetStartTimeOffset, startTimeString);
		}
		#endregion

		#region DataSet Duration
		private TimeSpan GetDataSetDuration()
		{
			string datasetDurationString = SafeGetFileNullTerminatedString(DataSetDurationOffset);

			// Parses the text written by SetDataSetDuration; unparseable text throws
			// FormatException.
			return TimeSpan.Parse(datasetDurationString);
		}

		private void SetDataSetDuration(TimeSpan dataSetDuration)
		{
			// The default TimeSpan format gives at most 26 characters, within the 39 allowed.
			string datasetDurationString = dataSetDuration.ToString();
			if (datasetDurationString.Length > DataSetDurationLength - 1)
				throw new ArgumentException(String.Format("Provided dataSetDuration is too long to be stored. Maximum length is {0}. Provided string is {1} long.",
				                                          DataSetDurationLength - 1, datasetDurationString.Length), "dataSetDuration");

			SafeSetFileNullTerminatedString(DataSetDurationOffset, datasetDurationString);
		}
		#endregion

		#region "NumberOfRecords" Access
		private ulong GetNumberOfRecords()
		{
			ulong numberOfRecords = 0;
			Action accessBeforeClose = delegate
			                           	{
			                           		BinaryReader numberOfRecordsReader = new BinaryReader(_fs);
			                           		// Eight little-endian bytes at offsets 396 to 403,
			                           		// inside the header block.
			                           		numberOfRecords = numberOfRecordsReader.ReadUInt64();
			                           	};
			SafeReadyFile(NumberOfRecordsOffset, accessBeforeClose);

			return numberOfRecords;
		}

		/// <summary>
		/// Called through the RecordCount setter on every AppendRecord, so the header always
		/// carries the latest count.
		/// </summary>
		private void SetNumberOfRecords(ulong numberOfRecords)
		{
			Action accessBeforeClose = delegate
			                           	{
			                           		BinaryWriter numberOfRecordsWriter = new BinaryWriter(_fs);
			                           		numberOfRecordsWriter.Write(numberOfRecords);
			                           		numberOfRecordsWriter.Flush();
			                           	};

			SafeReadyFile(NumberOfRecordsOffset, accessBeforeClose);
		}
		#endregion

		#region Set Access
		/// <summary>
		/// Removes the set file and its raw side files. The prefetch thread is only told to exit;
		/// this method does not wait for it.
		/// </summary>
		public void Delete()
		{
			// close the file
			if (IsFileOpen())
				CloseFile();

			// Queues the Exit task for the prefetch thread.
			ProgramIsExiting();

			List<string> rawSensors = GetRawDataSensorSerialNumbers();
			// Directory and base name are taken before deletion; the side files are matched
			// against them below.
			string directory = Path.GetDirectoryName(FileName);
			string baseFileNameWithoutExtension = Path.GetFileNameWithoutExtension(FileName);


			// delete the file
			File.Delete(FileName);

			// delete raw sensor data files
			string[] filesInDirectory = Directory.GetFiles(directory);
			string file;
			foreach (string filename in filesInDirectory)
			{
				file = Path.GetFileNameWithoutExtension(filename);
				// Only the raw side files, whose names begin with the set's base name and a dot,
				// are deleted.
				if (file.StartsWith(baseFileNameWithoutExtension + "."))
				{
					File.Delete(filename);
				}
			}
		}

		/// <summary>
		/// Checks the record, writes the names line if this is the first record, raises the header
		/// count and appends one tab-separated line at the end of the file.
		/// </summary>
		public void AppendRecord(DataRecord newRecord)
		{
			// Each value must pair with one data stream, because columns are matched to streams by
			// position on load.
			if (newRecord.Data.Length != DataStreams.Length)
				throw new
					ArgumentException(String.Format("The number of values ({0}) provided in the data record does not match the number ({1}) of DataStreams.",
					                                newRecord.Data.Length, DataStreams.Length), "newRecord");

			// Equal timestamps are allowed. _lastRecordTimestamp is set only here, so after Load
			// the first appended record is compared with DateTime.MinValue and always passes.
			if (RecordCount != 0 && newRecord.Timestamp < _lastRecordTimestamp)
				throw new ArgumentException(String.Format("The provided DataRecord's timestamp ({0}) is less than the last DataRecord's timestamp ({1}) in the Records collection.",
				                                          newRecord.Timestamp, _lastRecordTimestamp), "newRecord");

			StreamWriter sw;
			// The file stays open after appending.
			if (!IsFileOpen())
				OpenFile();

			lock (_fs)
			{
				// A new writer is made for each call and never disposed, since that would close
				// the shared stream.
				sw = new StreamWriter(_fs);
			}

			// add field names on first write
			lock (_fs)
			{
				// Must run before the increment below, while RecordCount is still zero, so the
				// names line is written exactly once and ahead of the first record.
				if (RecordCount == 0)
				{
					// The names line starts right after the header block, where Load and the Reset
					// task expect it.
					_fs.Seek(HeaderBlockLength, SeekOrigin.Begin);
					sw.Write("Timestamp\t");
					foreach (DataStream stream in DataStreams)
					{
						// Each stream's text form is what DetermineDataStreamsInFile splits when
						// the set is loaded.
						sw.Write(stream);
						// Compares against the last array element so tabs go only between names.
						if (stream != DataStreams.Last())
							sw.Write("\t");
					}
					sw.WriteLine();
					sw.Flush();
				}
			}

			// The setter writes the new count to the header right away.
			RecordCount += 1;
			_lastRecordTimestamp = newRecord.Timestamp;

			lock (_fs)
			{
				// write new line to file
				StringBuilder newFileLine = new StringBuilder();
				// The timestamp is always the first cell; PrefetchMoreData parses it with
				// DateTime.Parse.
				newFileLine.Append(newRecord.Timestamp.ToString(TimeStampOutputFormat) + "\t");
				for (int i = 0; i < newRecord.Data.Length; i++)
				{
					object record = newRecord.Data[i];

					// A null value leaves an empty cell, which PrefetchMoreData reads back as
					// null.
					if (record != null)
					{
						Location value = record as Location;
						if (value != null)
						{
							// A Location is stored as its Lla text; on load it is parsed as a
							// Vector3 and rebuilt with CreateFromLla.
							newFileLine.Append(value.Lla);
						}
						else if (record is DateTime)
						{
							// DateTime cells use the same fixed format as the timestamp column.
							newFileLine.Append(((DateTime)record).ToString(TimeStampOutputFormat));
						}
						else
						{
							// Any other value is written as its ToString text and parsed back with
							// its type's Parse method.
							newFileLine.Append(record);
						}
					}

					// No tab after the last cell, so a line has exactly one more cell than there
					// are streams.
					if (i != newRecord.Data.Length - 1)
						newFileLine.Append("\t");
				}

				// New records always go at the end of the file, whatever position the header
				// writes or reads left behind. The old position is restored afterwards, so a
				// running prefetch reads on from there.
				long oldFileStreamPosition = _fs.Position;
				_fs.Seek(0, SeekOrigin.End);
				sw.WriteLine(newFileLine);
				sw.Flush();
				_fs.Seek(oldFileStreamPosition, SeekOrigin.Begin);
			}
		}



		/// <summary>
		/// Opens or extends one side file per sensor and routes that sensor's received bytes into
		/// it until StopLoggingRawSensorData.
		/// </summary>
		public void StartLoggingRawSensorData(IEnumerable<VnDevice> sensors)
		{
			// The set's directory, base name and extension are reused to build each side file
			// name.
			string directory = Path.GetDirectoryName(FileName);
			string filename = Path.GetFileNameWithoutExtension(FileName);
			string extension = Path.GetExtension(FileName);

			foreach (VnDevice sensor in sensors)
			{
				// Side files are named as base name, serial number and extension, for example
				// "run.12345.dat" for "run.dat". FileMode.Append creates the file, or goes on at its
				// end when logging starts again for the same sensor.
				string sensorFileName = Path.Combine(directory, filename);
				sensorFileName += "." + sensor.GetSerialNumber() + extension;
				BinaryWriter stream = new BinaryWriter(File.Open(sensorFileName, FileMode.Append));

				// The map is keyed by the stream cast to VnSerialPort. The as cast gives null for
				// a stream of any other type. A writer of an earlier logging on the port that is
				// still waiting to be closed is replaced.
				lock (_rawDataStreamWriters)
					_rawDataStreamWriters[sensor.AssociatedSafeSimpleStream as VnSerialPort] = stream;

				// All sensors share one handler, which finds the right writer by the sender.
				sensor.AssociatedSafeSimpleStream.DataReceived += AssociatedSafeSimpleStreamOnDataReceived;
			}
		}

		/// <summary>
		/// Runs on whatever thread raises DataReceived. The writer is looked up under the lock and
		/// written outside it; a sender with no entry makes the indexer throw KeyNotFoundException.
		/// </summary>
		void AssociatedSafeSimpleStreamOnDataReceived(object sender,
		                                              StreamDataEventArgs streamDataEventArgs)
		{
			BinaryWriter stream;
			lock (_rawDataStreamWriters)
				stream = _rawDataStreamWriters[sender as VnSerialPort];

			stream.Write(streamDataEventArgs.Data);
		}

		/// <summary>
		/// Detaches the handlers at once and closes the side files one second later on a pool
		/// thread; the method itself returns immediately.
		/// </summary>
		public void StopLoggingRawSensorData()
		{
			IEnumerable<VnSerialPort> ports;
			IEnumerable<BinaryWriter> streams;
			lock (_rawDataStreamWriters)
			{
				// Snapshots taken under the lock, so the delayed task closes exactly the writers
				// present now.
				ports = _rawDataStreamWriters.Keys.ToList();
				streams = _rawDataStreamWriters.Values.ToList();
			}

			foreach (VnSerialPort sensor in ports)
			{
				// After this no new DataReceived calls reach the handler for these ports.
				sensor.DataReceived -= AssociatedSafeSimpleStreamOnDataReceived;
			}

			// The writers stay open for one more second before being flushed and closed.
			ThreadPool.QueueUserWorkItem(
				delegate
					{
						Thread.Sleep(1000);

						foreach (BinaryWriter streamToClose in streams)
						{
							streamToClose.Flush();
							streamToClose.Close();
						}

						// The closed writers leave the map, so logging can start again on their ports.
						lock (_rawDataStreamWriters)
							foreach (KeyValuePair<VnSerialPort, BinaryWriter> closed in _rawDataStreamWriters.Where(x => streams.Contains(x.Value)).ToList())
								_rawDataStreamWriters.Remove(closed.Key);
					}, this);
		}

		/// <summary>
		/// Lists the serial numbers of the raw side files found next to the set file.
		/// </summary>
		public List<string> GetRawDataSensorSerialNumbers()
		{
			string directory = Path.GetDirectoryName(FileName);
			string baseFileNameWithoutExtension = Path.GetFileNameWithoutExtension(FileName);

			string[] filesInDirectory = Directory.GetFiles(directory);
			List<string> list = new List<string>();

			string file;
			string[] fileSplit;
			foreach (string filename in filesInDirectory)
			{
				// Example: for FileName run.dat and side file run.12345.dat, file is run.12345,
				// which splits into run and 12345; the base name run has one token, so index 1
				// gives 12345.
				file = Path.GetFileNameWithoutExtension(filename);
				if (file.StartsWith(baseFileNameWithoutExtension + "."))
				{
					if (file.Contains("."))
					{
						// The dot-separated token after those of the base name is taken as the
						// serial number. This matches the naming in StartLoggingRawSensorData.
						fileSplit = file.Split(new[] { '.' });
						list.Add(fileSplit[baseFileNameWithoutExtension.Split('.').Length]);
					}
				}
			}

			return list;
		}

		/// <summary>
		/// Builds the same path that StartLoggingRawSensorData uses; it does not check that the
		/// file exists.
		/// </summary>
		public string GetFileLocationForSensorRawData(string serialNumber)
		{
			string directory = Path.GetDirectoryName(FileName);
			string filename = Path.GetFileNameWithoutExtension(FileName);
			string extension = Path.GetExtension(FileName);
			return Path.Combine(directory, filename) + "." + serialNumber + extension;
		}
		#endregion

		#region Create/Load
		/// <summary>
		/// Replaces the contents of any existing file at this path with a fresh header.
		/// </summary>
		public static FileBackedDataSet_v0_1_3 CreateNew(DataStream[] dataStreams, string filename)
		{
			return new FileBackedDataSet_v0_1_3(dataStreams, filename);
		}

		/// <summary>
		/// Throws if the file is missing, not a data set file, of another version or has an unknown
		/// stream name.
		/// </summary>
		public static FileBackedDataSet_v0_1_3 Load(string filename)
		{
			return new FileBackedDataSet_v0_1_3(filename);
		}
		#endregion

		/// <summary>
		/// Raised synchronously on the thread that ran the setter.
		/// </summary>
		private void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		#region Data Prefetching
		/// <summary>
		/// Hand-off buffer between the prefetch thread and the enumerator; every access is under a
		/// lock on the queue.
		/// </summary>
		private readonly Queue<DataRecord> _prefetchedData = new Queue<DataRecord>();
		/// <summary>
		/// Set by ApplicationExit; the prefetch thread checks it on each 200 ms timeout and exits
		/// even without a signal.
		/// </summary>
		private bool _reallyShouldQuitNow;
		/// <summary>
		/// Last appended timestamp, used only to keep appended records in order.
		/// </summary>
		private DateTime _lastRecordTimestamp;

		private readonly AutoResetEvent _dataAvailableToWriteToFile = new AutoResetEvent(false);
		/// <summary>
		/// Set by the prefetch thread only after its last enqueue for the pass, and cleared by
		/// Reset.
		/// </summary>
		private bool _allDataHasBeenPrefetched;

		/// <summary>
		/// The enumerator sets this after writing the task field; the prefetch thread waits on it.
		/// </summary>
		private readonly AutoResetEvent _dataPrefetchThreadWaitEvent = new AutoResetEvent(false);
		/// <summary>
		/// Set by the prefetch thread to acknowledge a task, as described at the enumerator's
		/// waits.
		/// </summary>
		private readonly AutoResetEvent _dataPrefetchThreadReceivedTask = new AutoResetEvent(false);

		private enum DataPrefetcherThreadTasks
		{
			Reset,
			FetchMoreData,
			Exit
		}
		/// <summary>
		/// Written by callers before setting the wait event, and read by the thread after it wakes.
		/// </summary>
		private DataPrefetcherThreadTasks _dataPrefetcherThreadTask;

		/// <summary>
		/// Created once on the first enumeration.
		/// </summary>
		private Thread _dataPrefetchThread;
		/// <summary>
		/// The single stream shared by header access, appends and the prefetch reader; null while
		/// closed. Every seek and read or write is done under a lock on it.
		/// </summary>
		private FileStream _fs;

		/// <summary>
		/// Reads and parses lines until the queue reaches MaximumNumberOfRecordsToPrefetch or the
		/// file ends. A parse error or unknown type raises DataSetIsCorrupt, and reading stops as
		/// at the end of the file. Once the end is marked, nothing more is read until a Reset.
		/// </summary>
		private void PrefetchMoreData(StreamReader sr)
		{
			// Once the end of the data is reached, nothing more is read until a Reset clears the
			// flag.
			if (_allDataHasBeenPrefetched)
				return;

			try
			{
				int numInQueue;
				do
				{
					string line;
					// The reader shares the stream with AppendRecord and header access, which also
					// move its position under this lock.
					lock (_fs)
						line = sr.ReadLine();

					// End of the file: the pass is marked complete after every record has been
					// enqueued.
					if (line == null)
					{
						_allDataHasBeenPrefetched = true;
						return;
					}

					// Empty entries are kept so that an empty cell keeps its column position.
					string[] splitLine = line.Split(new[] { '\t' });

					DataRecord newRecord = new DataRecord();
					// The first cell is the record timestamp.
					newRecord.Timestamp = DateTime.Parse(splitLine[0]);

					List<object> data = new List<object>();

					for (int i = 1; i < splitLine.Length; i++)
					{
						string element = splitLine[i];

						// An empty cell stands for a null value in AppendRecord.
						if (String.IsNullOrEmpty(element))
						{
							data.Add(null);
							continue;
						}

						// Cell i belongs to DataStreams[i - 1]. A line with more cells than
						// streams throws IndexOutOfRangeException, which the catch below reports
						// as corruption.
						Type type = DataStreams[i - 1].Type;

						if (type == typeof(Attitude))
						{
							// Attitude cells hold YawPitchRoll text and are rebuilt from it.
							data.Add(new Attitude(YawPitchRoll.Parse(element)));
							continue;
						}

						if (type == typeof(YawPitchRoll))
						{
							data.Add(YawPitchRoll.Parse(element));
							continue;
						}

						if (type == typeof(Quaternion))
						{
							data.Add(Quaternion.Parse(element));
							continue;
						}

						if (type == typeof(Vector3))
						{
							data.Add(Vector3.Parse(element));
							continue;
						}

						if (type == typeof(Location))
						{
							Vector3 v = Vector3.Parse(element);
							// The three parsed components are passed as latitude, longitude and
							// altitude, matching the Lla text written on append.
							data.Add(Location.CreateFromLla(v[0], v[1], v[2]));
							continue;
						}

						if (type == typeof(double))
						{
							data.Add(Double.Parse(element));
							continue;
						}

						if (type == typeof(ushort))
						{
							data.Add(UInt16.Parse(element));
							continue;
						}

						if (type == typeof(InsStatus))
						{
							data.Add(InsStatus.Parse(element));
							continue;
						}

						if (type == typeof(GpsFixType))
						{
							// Enum cells hold the member name written by ToString.
							data.Add(Enum.Parse(typeof(GpsFixType), element));
							continue;
						}

						if (type == typeof(byte))
						{
							data.Add(Byte.Parse(element));
							continue;
						}

						if (type == typeof(int))
						{
							data.Add(Int32.Parse(element));
							continue;
						}

						if (type == typeof(DateTime))
						{
							data.Add(DateTime.Parse(element));
							continue;
						}

						if (type == typeof(Dcm))
						{
							data.Add(Dcm.Parse(element));
							continue;
						}

						// Covers the ulong streams such as TimeStartup, TimeGps and GpsTowNs.
						if (type == typeof(UInt64))
						{
							data.Add(UInt64.Parse(element));
							continue;
						}

						if (type == typeof(float))
						{
							data.Add(Single.Parse(element));
							continue;
						}

						// Covers the uint SyncInCount stream.
						if (type == typeof(UInt32))
						{
							data.Add(UInt32.Parse(element));
							continue;
						}

						if (type == typeof(SensorSaturation))
						{
							data.Add((SensorSaturation) Enum.Parse(typeof (SensorSaturation), element));
							continue;
						}

						// A column type with no parser here is reported as corruption by the catch
						// below.
						throw new NotSupportedException();
					}

					newRecord.Data = data.ToArray();

					lock (_prefetchedData)
					{
						// The count is taken under the same lock that guards the enqueue.
						_prefetchedData.Enqueue(newRecord);
						numInQueue = _prefetchedData.Count;
					}
				} while (numInQueue < MaximumNumberOfRecordsToPrefetch);
			}
			catch (Exception)
			{
				// Records parsed before the failure stay queued and are still returned by the
				// enumerator; the rest of the file is skipped.
				OnDataSetIsCorrupt();
				_allDataHasBeenPrefetched = true;
			}
		}

		/// <summary>
		/// Body of the prefetch thread: it waits for tasks from the enumerator and handles them
		/// until Exit or the application exits.
		/// </summary>
		private void DataPrefetcherThread()
		{
			// Lets application shutdown stop this thread through _reallyShouldQuitNow.
			Application.ApplicationExit += ApplicationOnApplicationExit;

			// Records whether this thread opened the file, so it closes only a file it opened.
			bool shouldReleaseFile = false;
			if (!IsFileOpen())
			{
				OpenFile();
				shouldReleaseFile = true;
			}

			StreamReader sr;
			lock (_fs)
			{
				// One reader serves the whole life of the thread; Reset rewinds it instead of
				// making a new one.
				sr = new StreamReader(_fs);
				_fs.Seek(HeaderBlockLength, SeekOrigin.Begin);
			}

			while (true)
			{
				// The 200 ms timeout lets the loop notice the shutdown flag even when no task
				// arrives.
				bool gotNewCommand = _dataPrefetchThreadWaitEvent.WaitOne(200);
				if (!gotNewCommand && !_reallyShouldQuitNow)
					continue;

				// The task is read once, so a later write to the field does not change work
				// already chosen.
				DataPrefetcherThreadTasks task = _dataPrefetcherThreadTask;

				// Shutdown overrides whatever task was written.
				if (_reallyShouldQuitNow)
					task = DataPrefetcherThreadTasks.Exit;

				// signal that the thread received the command
				if (task != DataPrefetcherThreadTasks.Reset)
					_dataPrefetchThreadReceivedTask.Set();

				// Exit has no case; it falls through to the break below.
				switch (task)
				{
					case DataPrefetcherThreadTasks.Reset:
						// reset record pointer
						lock (_fs)
						{
							// Seek, then discard the reader's buffer, then skip the names line:
							// without the discard, text buffered from the old position would be
							// returned.
							_fs.Seek(HeaderBlockLength, SeekOrigin.Begin);
							sr.DiscardBufferedData();
							sr.ReadLine();
						}
						// Clearing the flag lets PrefetchMoreData read again after an earlier pass
						// reached the end.
						_allDataHasBeenPrefetched = false;
						lock (_prefetchedData)
							_prefetchedData.Clear();
						// Acknowledged after the rewind and clear, so the enumerator starts with
						// an empty queue and no stale records.
						_dataPrefetchThreadReceivedTask.Set();
						PrefetchMoreData(sr);
						break;

					case DataPrefetcherThreadTasks.FetchMoreData:
						// Refills the queue up to the limit, or does nothing if the pass has
						// already ended.
						PrefetchMoreData(sr);
						break;
				}

				if (task == DataPrefetcherThreadTasks.Exit)
					break;
			}

			// A file that was already open when the thread started is left for its owner to close.
			if (shouldReleaseFile && IsFileOpen())
				CloseFile();

			Application.ApplicationExit -= ApplicationOnApplicationExit;
		}

		/// <summary>
		/// Only sets the flag; the thread sees it within 200 ms.
		/// </summary>
		private void ApplicationOnApplicationExit(object sender, EventArgs eventArgs)
		{
			_reallyShouldQuitNow = true;
		}

		/// <summary>
		/// Open state is tracked only by whether the stream field is null.
		/// </summary>
		private bool IsFileOpen()
		{
			return _fs != null;
		}

		private void OpenFile()
		{
			// Opens for reading and writing; a missing file is created empty.
			_fs = File.Open(FileName, FileMode.OpenOrCreate, FileAccess.ReadWrite);
		}

		private void CloseFile()
		{
			// The field is cleared after closing so IsFileOpen reports false and the next access
			// opens the file again.
			_fs.Close();
			_fs = null;
		}

		public string FileName { get; private set; }

		/// <summary>
		/// Returns without waiting. The AutoResetEvent stays set until the thread consumes it, so
		/// the Exit is not lost if the thread is busy.
		/// </summary>
		public void ProgramIsExiting()
		{
			_dataPrefetcherThreadTask = DataPrefetcherThreadTasks.Exit;
			_dataPrefetchThreadWaitEvent.Set();
		}

		/// <summary>
		/// Sends the same Exit task, so the prefetch thread stops when the set is finalized.
		/// </summary>
		~FileBackedDataSet_v0_1_3()
		{
			_dataPrefetcherThreadTask = DataPrefetcherThreadTasks.Exit;
			_dataPrefetchThreadWaitEvent.Set();
		}
		#endregion

		/// <summary>
		/// Closes the shared stream; later reads or appends reopen the file on demand.
		/// </summary>
		public void FinalizeRecording()
		{
			CloseFile();
		}
	}
}
