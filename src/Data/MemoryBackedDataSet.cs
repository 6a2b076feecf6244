/*
 * Keeps DataRecords in memory in an observable collection, behind the IDataSet interface.
 * AppendRecord checks each record's length against the streams and its timestamp against the last
 * record. It then adds the record and updates RecordCount, StartTime and Duration. Enumeration
 * walks Records in append order. The raw sensor logging members throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TorteDex.ComponentModel;
using TorteDex.Devices;

namespace TorteDex.SensorExplorer.Model.Data
{
    public class MemoryBackedDataSet : IDataSet
    {
        public IEnumerator<DataRecord> GetEnumerator()
        {
            return Records.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Goes up by one for each record that AppendRecord accepts.
        /// </summary>
        public ulong RecordCount { get; private set; }

        public DateTime StartTime { get; set; }

        public TimeSpan Duration { get; set; }

        public string Name { get; set; }

        public DataStream[] DataStreams { get { return _dataStreams; } }

        /// <summary>
        /// We do not support raw data logging. Always false.
        /// </summary>
        public bool SupportsSensorRawDataLogging { get { return false; } }

        public event EventHandler DataSetIsCorreupt;

        public IObservableCollection<DataRecord> Records { get { return _records; } }

        private readonly DataStream[] _dataStreams; 
        private readonly EnhancedObservableCollection<DataRecord> _records = new EnhancedObservableCollection<DataRecord>(true, false);
        /// <summary>
        /// Timestamp of the latest appended record; Duration is measured from StartTime to it.
        /// </summary>
        private DateTime _lastRecordTimestamp;  

        public MemoryBackedDataSet(DataStream[] dataStreams)
        {
            _dataStreams = dataStreams;
            Name = "DataSet";            
        }
        
        public void AppendRecord(DataRecord newRecord)
        {
            // Example: with three streams, a record carrying two values is rejected here, before
            // anything changes.
            if(newRecord.Data.Length != DataStreams.Length)
            {
                throw new ArgumentException(string.Format("The number of values ({0}) provided in the data record does not match the number ({1}) of DataStreams.", newRecord.Data.Length, DataStreams.Length), "newRecord");
            }

            // Equal timestamps are accepted; only a record earlier than the current last one is
            // rejected, which keeps Records in non-decreasing time order.
            if(Records.Count != 0)
            {
                if (newRecord.Timestamp < Records.Last().Timestamp)
                {
                    throw new ArgumentException(string.Format("The provided DataRecord's timestamp ({0}) is less than the last DataRecord's timestamp ({1}) in the Records collection.", newRecord.Timestamp, Records.Last().Timestamp), "newRecord");
                }
            }

            _records.DelayNotificationsAndEnableModifying();
            _records.Add(newRecord);
            _records.PushNotificationsAndDisableModifying();
            RecordCount++;
            _lastRecordTimestamp = newRecord.Timestamp;

            // A StartTime still at DateTime.MinValue marks an empty set, and the first record then
            // sets it. Duration is then zero until a second record arrives.
            if (StartTime == DateTime.MinValue)
            {
                StartTime = _lastRecordTimestamp;
                Duration = TimeSpan.Zero;
            }
            else
            {
                // This branch is also reached on the first append when a caller set StartTime
                // beforehand; e.g. StartTime 10:00:00 and a first record at 10:00:03 give 3
                // seconds.
                Duration = _lastRecordTimestamp - StartTime;
            }
        }

        /// <summary>
        /// Every raw data member throws, in line with SupportsSensorRawDataLogging returning false.
        /// </summary>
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
        
        private void OnPropertyChanged(string propertyName)
        {
            // Raises PropertyChanged only when a handler is attached.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
