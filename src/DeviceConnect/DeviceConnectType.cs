using System.Drawing;
using System.Windows.Forms;

namespace TorteDex.SensorExplorer.Model.DeviceConnect
{
    /// <summary>
    /// Class which stores information about types of Sensor Connections.
    /// </summary>
    public class DeviceConnectType
    {
        /// <summary>
        /// The displayable name of the connection type (e.g. USB, Serial Port, etc.)
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// An image associated with the connection type.
        /// </summary>
        public Image Image { get; set; }

        /// <summary>
        /// Control which describes the connection parameters associated with the Sensor connection.
        /// </summary>
        public Control ConnectionParameters { get; set; }
    }
}
