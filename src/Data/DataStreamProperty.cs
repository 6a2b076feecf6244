/*
 * Pairs a DataStream with a property name string; both are fixed once the constructor sets them.
 */
namespace TorteDex.SensorExplorer.Model.Data
{
    public class DataStreamProperty
    {
        public DataStream DataStream { get; private set; }
        public string PropertyName { get; private set; }

        public DataStreamProperty(DataStream dataStream, string propertyName)
        {
            DataStream = dataStream;
            PropertyName = propertyName;
        }
    }
}
