// Stand-in for the maker's TorteDex.Communication library (not available): a serial port to a sensor, with no
// hardware behind it. Its user hands it the bytes that arrive (Receive) and the device sends through it (Send);
// each raises the matching event with the port as sender.
using System;

namespace TorteDex.Communication
{
    public class VnSerialPort
    {
        public VnSerialPort(string portName)
        {
            PortName = portName;
        }

        public string PortName { get; }

        public event EventHandler<StreamDataEventArgs> DataReceived;
        public event EventHandler<StreamDataEventArgs> DataSent;

        /// <summary>
        /// Takes bytes as if they had arrived on the port: raises DataReceived with them.
        /// </summary>
        public void Receive(byte[] data)
        {
            DataReceived?.Invoke(this, new StreamDataEventArgs(data, DateTime.Now));
        }

        /// <summary>
        /// Sends bytes out of the port: raises DataSent with them.
        /// </summary>
        public void Send(byte[] data)
        {
            DataSent?.Invoke(this, new StreamDataEventArgs(data, DateTime.Now));
        }
    }

    public class StreamDataEventArgs : EventArgs
    {
        internal StreamDataEventArgs(byte[] data, DateTime timeStamp)
        {
            Data = data;
            TimeStamp = timeStamp;
        }

        public byte[] Data { get; }
        public DateTime TimeStamp { get; }
    }
}
