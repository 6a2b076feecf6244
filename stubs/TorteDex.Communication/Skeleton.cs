// PLACEHOLDER skeleton, to be replaced by the real stand-in.
using System;
using System.Collections.Generic;

namespace TorteDex.Communication
{
    public interface ISafeSimpleStream
    {
        event EventHandler<StreamDataEventArgs> DataReceived;
        event EventHandler<StreamDataEventArgs> DataSent;
    }
    public class VnSerialPort : ISafeSimpleStream
    {
        public event EventHandler<StreamDataEventArgs> DataReceived;
        public event EventHandler<StreamDataEventArgs> DataSent;
    }
    public class StreamDataEventArgs : EventArgs { public byte[] Data => throw null; public DateTime TimeStamp => throw null; }
}
