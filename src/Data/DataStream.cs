using System;

namespace TorteDex.SensorExplorer.Model.Data
{
    /// <summary>
    /// One named stream of values from one source. Streams are compared by reference, since two
    /// sensors may give streams of the same name, type, units and source id.
    /// </summary>
    public class DataStream
    {
        public string Name { get; private set; }
        public Type Type { get; private set; }
        public string Units { get; private set; }
        public string SourceId { get; private set; }
        public int Index { get; private set; }

        /// <summary>
        /// The data set that holds the stream's values.
        /// </summary>
        public IDataSet Source { get; set; }

        public DataStream(string name, Type type, string units, string sourceId, int index)
        {
            Name = name;
            Type = type;
            Units = units;
            SourceId = sourceId;
            Index = index;
        }

        /// <summary>
        /// The column header that the data set files store and read back: Name{Type, Units, Index, SourceId}.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}{{{1}, {2}, {3}, {4}}}", Name, Type.Name, Units, Index, SourceId);
        }
    }
}
