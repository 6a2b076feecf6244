/*
 * Pairs a timestamp with an object array holding one value per data stream; a null slot means no
 * value.
 */
using System;

namespace TorteDex.SensorExplorer.Model.Data
{
    public class DataRecord
    {
        public DateTime Timestamp { get; set; }

        public object[] Data { get; set; }

        public DataRecord()
        {
            
        }

        public DataRecord(DateTime timestamp, object[] data)
        {
            Timestamp = timestamp;
            Data = data;
        }
    }
}
