/*
 * Defines the data contracts. A logger starts and stops recordings that are exposed as IDataSet.
 * Each data set enumerates DataRecord items and can also log raw sensor data per serial number. A
 * data system registers DataStreams and their extra information, and takes incoming values through
 * ReceiveDataStreamData. It lets callers attach listeners identified by an object listen id, and
 * switches between live and playback modes. Two listener delegate shapes exist, one with a
 * timestamp and one without.
 */
namespace TorteDex.SensorExplorer.Model.Data
{
    /// <summary>
    /// Zero is NotRecording, so a default-initialized field reads as not recording.
    /// </summary>
    public enum DataLoggingMode
    {
        NotRecording = 0,
        Recording = 1,
    }
    /// <summary>
    /// This is the callback shape accepted by IDataSystem.AddDataStreamListener. listenId has the
    /// same object type as the id given at registration, and the values arrive as an untyped object
    /// array.
    /// </summary>
    public delegate void DataStreamListener(object listenId, object[] newValues);
    /// <summary>
    /// This is the same as DataStreamListener plus a DateTime. Each delegate type has its own
    /// AddDataStreamListener and RemoveDataStreamListener overload in IDataSystem.
    /// </summary>
    public delegate void DataStreamTimeStampedListener(object listenId, object[] newValues, System.DateTime timestamp);
    /// <summary>
    /// Zero is Raw, so an unassigned field reads as Raw.
    /// </summary>
    public enum DataStreamType
    {
        Raw = 0,
        Derived = 1,
    }
    /// <summary>
    /// Recording state is exposed through read-only properties plus PropertyChanged.
    /// StartNewRecording returns an IDataSet, the same type as CurrentRecordingSession.
    /// </summary>
    public interface IDataLogger : System.ComponentModel.INotifyPropertyChanged
    {
        TorteDex.SensorExplorer.Model.Data.IDataSet CurrentRecordingSession {get;}
        TorteDex.SensorExplorer.Model.Data.DataLoggingMode CurrentMode {get;}
        System.DateTime CurrentRecordingStartTime {get;}
        /// <summary>
        /// This is typed as int, so the largest count it can report is 2,147,483,647 bytes.
        /// </summary>
        int CurrentRecordingNumberOfBytesCollected {get;}
        TorteDex.SensorExplorer.Model.Data.IDataSet StartNewRecording();
        void StopRecording();
        void Reset();
        void LoadDataSet(TorteDex.SensorExplorer.Model.Data.IDataSet dataSet);
    }
    /// <summary>
    /// A data set is enumerable as DataRecord items. Its name, start time and duration are
    /// settable, while its record count and streams are read-only.
    /// </summary>
    public interface IDataSet : System.ComponentModel.INotifyPropertyChanged, System.Collections.Generic.IEnumerable<TorteDex.SensorExplorer.Model.Data.DataRecord>, System.Collections.IEnumerable
    {
        string Name {get; set;}
        /// <summary>
        /// This is unsigned 64-bit, so it can never be negative.
        /// </summary>
        ulong RecordCount {get;}
        System.DateTime StartTime {get; set;}
        System.TimeSpan Duration {get; set;}
        TorteDex.SensorExplorer.Model.Data.DataStream[] DataStreams {get;}
        bool SupportsSensorRawDataLogging {get;}
        /// <summary>
        /// It has the same event name and EventHandler type as the one on IDataExporter, so one
        /// handler method can subscribe to both.
        /// </summary>
        event System.EventHandler DataSetIsCorreupt;
        void AppendRecord(TorteDex.SensorExplorer.Model.Data.DataRecord newRecord);
        void StartLoggingRawSensorData(System.Collections.Generic.IEnumerable<TorteDex.Devices.VnDevice> sensors);
        void StopLoggingRawSensorData();
        /// <summary>
        /// Each serial-number string returned here is the argument type that
        /// GetFileLocationForSensorRawData takes to produce a location string.
        /// </summary>
        System.Collections.Generic.List<string> GetRawDataSensorSerialNumbers();
        string GetFileLocationForSensorRawData(string serialNumber);
    }
    public interface IDataSystem : System.ComponentModel.INotifyPropertyChanged
    {
        bool IsDataSetRenameValid(TorteDex.SensorExplorer.Model.Data.IDataSet dataSetBeingRenamed, string suggestedNewName);
        TorteDex.ComponentModel.IObservableCollection<TorteDex.SensorExplorer.Model.Data.DataStream> DataStreams {get;}
        void RegisterDataStreams(System.Collections.Generic.IEnumerable<TorteDex.SensorExplorer.Model.Data.DataStream> dataStreams);
        void RegisterDataStreams(TorteDex.SensorExplorer.Model.Data.DataStream[] dataStreams, TorteDex.SensorExplorer.Model.Data.DataStreamExtraInformation[] extraInformation);
        void UnregisterDataStreams(System.Collections.Generic.IEnumerable<TorteDex.SensorExplorer.Model.Data.DataStream> dataStreams);
        /// <summary>
        /// Extra information is registered against a DataStream and retrieved by passing a
        /// DataStream, so the stream acts as the key.
        /// </summary>
        void RegisterDataStreamExtraInformation(TorteDex.SensorExplorer.Model.Data.DataStream associatedDataStream, TorteDex.SensorExplorer.Model.Data.DataStreamExtraInformation information);
        TorteDex.SensorExplorer.Model.Data.DataStreamExtraInformation RetrieveDataStreamExtraInformation(TorteDex.SensorExplorer.Model.Data.DataStream dataStream);
        /// <summary>
        /// Registration takes the delegate, a listen id and the requested streams. Removal takes
        /// only the delegate and the listen id.
        /// </summary>
        void AddDataStreamListener(TorteDex.SensorExplorer.Model.Data.DataStreamListener dataStreamListener, object listenId, System.Collections.Generic.IEnumerable<TorteDex.SensorExplorer.Model.Data.DataStream> requestedDataStreams);
        void AddDataStreamListener(TorteDex.SensorExplorer.Model.Data.DataStreamTimeStampedListener dataStreamListener, object listenId, System.Collections.Generic.IEnumerable<TorteDex.SensorExplorer.Model.Data.DataStream> requestedDataStreams);
        void RemoveDataStreamListener(TorteDex.SensorExplorer.Model.Data.DataStreamListener dataStreamListener, object listenId);
        void RemoveDataStreamListener(TorteDex.SensorExplorer.Model.Data.DataStreamTimeStampedListener dataStreamListener, object listenId);
        /// <summary>
        /// The streams and the values arrive as two separate enumerations, of DataStream and of
        /// object.
        /// </summary>
        void ReceiveDataStreamData(System.Collections.Generic.IEnumerable<TorteDex.SensorExplorer.Model.Data.DataStream> dataStreams, System.Collections.Generic.IEnumerable<object> data);
        TorteDex.ComponentModel.IObservableCollection<TorteDex.SensorExplorer.Model.Data.IBuiltInFunction> BuiltInFunctions {get;}
        /// <summary>
        /// DataMode is read-only here and changes only through ChangeDataMode. IsLiveDataPaused is
        /// likewise read-only and is paired with PauseLiveData and ResumeLiveData.
        /// </summary>
        TorteDex.SensorExplorer.Model.ProgramSystem.DataMode DataMode {get;}
        bool IsLiveDataPaused {get;}
        void PauseLiveData();
        void ResumeLiveData();
        void ChangeDataMode(TorteDex.SensorExplorer.Model.ProgramSystem.DataMode newMode);
        void RemoveDataSet(TorteDex.SensorExplorer.Model.Data.IDataSet dataSet);
        void LoadDataSet(TorteDex.SensorExplorer.Model.Data.IDataSet dataSet);
        /// <summary>
        /// This overload also supplies a DataStream-to-source-name dictionary. GetSourceName and
        /// HasSourceName take a DataStream.
        /// </summary>
        void LoadDataSet(TorteDex.SensorExplorer.Model.Data.IDataSet dataSet, System.Collections.Generic.Dictionary<TorteDex.SensorExplorer.Model.Data.DataStream, string> dataStreamToSourceName);
        string GetSourceName(TorteDex.SensorExplorer.Model.Data.DataStream dataStream);
        bool HasSourceName(TorteDex.SensorExplorer.Model.Data.DataStream dataStream);
        void ExportDataRecording(TorteDex.SensorExplorer.Model.Data.IDataSet data);
        void AddBuiltInFunction(TorteDex.SensorExplorer.Model.Data.IBuiltInFunction builtInFunction);
        void RemoveBuiltInFunction(TorteDex.SensorExplorer.Model.Data.IBuiltInFunction builtInFunction);
    }
    /// <summary>
    /// Only two read-only flags plus PropertyChanged are exposed. IsLiveDataPaused shares its name
    /// and type with the property on IDataSystem.
    /// </summary>
    public interface ILiveData : System.ComponentModel.INotifyPropertyChanged
    {
        bool IsInLiveDataMode {get;}
        bool IsLiveDataPaused {get;}
    }
}
