/*
 * Holds a stream's DataStreamType and whether a user created it; both are set by the constructor
 * and stay settable.
 */
namespace TorteDex.SensorExplorer.Model.Data
{
    public class DataStreamExtraInformation
    {
        public DataStreamType Type { get; set; }
        public bool IsUserCreated { get; set; }

        public DataStreamExtraInformation(DataStreamType type, bool isUserCreated)
        {
            Type = type;
            IsUserCreated = isUserCreated;            
        }
    }
}
