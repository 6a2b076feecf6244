// Stand-in for the maker's TorteDex.Devices library (not available): VN-100 and VN-200 sensors with no hardware
// behind them. A device holds the register values its user gives it (SetRegister) and each Get… read returns them,
// after sending an ASCII read request ("$VNRRG,<register>*<checksum>\r\n") through its serial port and receiving
// the reply that carries the values, so listeners on the port see the traffic. Also the data types the recordings
// hold (InsStatus, GpsFixType, SensorSaturation) and the CompositeData type.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace TorteDex.Devices
{
    using TorteDex.Communication;
    using TorteDex.Maths.LinearAlgebra;

    public class VnDevice
    {
        public class AsyncDataReceivedEventArgs : EventArgs { }

        public enum HsiMode { Off, Run, Reset }
        public enum HsiOutput { NoCompensation, UseCompensation }
        public enum HeadingMode { Absolute, Relative, Indoor }
        public enum FilteringMode { Off, On }
        public enum TuningMode { Off, On }
        public enum MagneticMode { TwoDimensional, ThreeDimensional }
        public enum ExternalSensorMode { Internal, External }
        public enum SyncInMode { Count, Imu, Async }
        public enum SyncInEdge { Rising, Falling }
        public enum SyncOutMode { None, ImuStart, ImuReady, Attitude }
        public enum SyncOutPolarity { Negative, Positive }
        public enum CountMode { None, SyncInCount, SyncInTime, SyncOutCount }
        public enum StatusMode { Off, VpeStatus, InsStatus }
        public enum ChecksumMode { Off, Checksum8, Crc16 }
        public enum ErrorMode { Ignore, SendError, AsyncOff }

        public enum AsyncDataOutputType
        {
            [Description("Off")] Off,
            [Description("Yaw, Pitch, Roll")] YawPitchRoll,
            [Description("Quaternion")] Quaternion,
            [Description("Magnetic, Acceleration, Angular Rate")] MagneticAccelerationAngularRate,
            [Description("INS Solution")] InsSolution
        }

        private readonly Dictionary<string, object[]> _registers = new Dictionary<string, object[]>();

        public VnDevice(VnSerialPort port)
        {
            AssociatedSafeSimpleStream = port;
        }

        public VnSerialPort AssociatedSafeSimpleStream { get; }

        public string SerialPortName => AssociatedSafeSimpleStream.PortName;

        /// <summary>
        /// Gives the device a register's values. The register is named as its Get… method without "Get"
        /// (e.g. "SerialNumber", "VpeGyroBasicTuning"); the values are in the order of that method's out parameters.
        /// Per-port registers (SerialBaudrate, AsyncDataOutputType, AsyncDataOutputFrequency) take one value per port.
        /// </summary>
        public void SetRegister(string register, params object[] values)
        {
            _registers[register] = values;
        }

        /// <summary>
        /// Reads a register through the port: sends the request, receives the reply with the values, returns them.
        /// Port 0 reads the whole register; port n reads the n-th port's value.
        /// </summary>
        protected object[] Read(int port = 0, [CallerMemberName] string getter = null)
        {
            var register = getter.Substring("Get".Length);
            var values = _registers[register];
            var request = "VNRRG," + register + (port > 0 ? "," + port : "");
            if (port > 0)
            {
                values = new[] { values[port - 1] };
            }

            AssociatedSafeSimpleStream.Send(Frame(request));
            AssociatedSafeSimpleStream.Receive(Frame(request + "," + string.Join(",", values.Select(Format))));
            return values;
        }

        private static byte[] Frame(string body)
        {
            var checksum = body.Aggregate(0, (sum, c) => sum ^ c);
            return Encoding.ASCII.GetBytes("$" + body + "*" + checksum.ToString("X2") + "\r\n");
        }

        private static string Format(object value)
        {
            if (value is Vector)
            {
                return ((Vector)value).ToString(true);
            }

            if (value is Matrix)
            {
                return ((Matrix)value).ToString(true);
            }

            if (value is Enum || value is bool)
            {
                return Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture);
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public string GetSerialNumber() => (string)Read()[0];
        public string GetModelNumber() => (string)Read()[0];
        public string GetFirmwareVersion() => (string)Read()[0];
        public string GetHardwareRevision() => (string)Read()[0];
        public string GetUserTag() => (string)Read()[0];
        public int GetSerialBaudrate() => Convert.ToInt32(Read()[0]);
        public int GetSerialBaudrate(int port) => Convert.ToInt32(Read(port)[0]);
        public AsyncDataOutputType GetAsyncDataOutputType() => (AsyncDataOutputType)Read()[0];
        public AsyncDataOutputType GetAsyncDataOutputType(int port) => (AsyncDataOutputType)Read(port)[0];
        public int GetAsyncDataOutputFrequency() => Convert.ToInt32(Read()[0]);
        public int GetAsyncDataOutputFrequency(int port) => Convert.ToInt32(Read(port)[0]);
        public Matrix GetReferenceFrameRotation() => (Matrix)Read()[0];

        public void GetMagneticAndGravityReferenceVectors(out Vector3 magnetic, out Vector3 gravity)
        {
            var v = Read();
            magnetic = (Vector3)v[0];
            gravity = (Vector3)v[1];
        }

        public void GetMagnetometerBasicCalibrationControl(out HsiMode mode, out HsiOutput output, out byte convergeRate)
        {
            var v = Read();
            mode = (HsiMode)v[0];
            output = (HsiOutput)v[1];
            convergeRate = Convert.ToByte(v[2]);
        }

        public void GetSynchronizationControl(out SyncInMode inMode, out SyncInEdge inEdge, out ushort inSkipFactor,
            out SyncOutMode outMode, out SyncOutPolarity outPolarity, out ushort inTimeStamp, out uint inStartup)
        {
            var v = Read();
            inMode = (SyncInMode)v[0];
            inEdge = (SyncInEdge)v[1];
            inSkipFactor = Convert.ToUInt16(v[2]);
            outMode = (SyncOutMode)v[3];
            outPolarity = (SyncOutPolarity)v[4];
            inTimeStamp = Convert.ToUInt16(v[5]);
            inStartup = Convert.ToUInt32(v[6]);
        }

        public void GetCommunicationProtocolControl(out CountMode serialCount, out StatusMode serialStatus, out CountMode serial2Count,
            out StatusMode serial2Status, out ChecksumMode serialChecksum, out ChecksumMode serial2Checksum, out ErrorMode errorMode)
        {
            var v = Read();
            serialCount = (CountMode)v[0];
            serialStatus = (StatusMode)v[1];
            serial2Count = (CountMode)v[2];
            serial2Status = (StatusMode)v[3];
            serialChecksum = (ChecksumMode)v[4];
            serial2Checksum = (ChecksumMode)v[5];
            errorMode = (ErrorMode)v[6];
        }
    }

    public class Vn100 : VnDevice
    {
        public enum AccelGain { TwoG, SixG }

        public Vn100(VnSerialPort port) : base(port) { }

        public bool SupportsUserTag { get; set; }
        public bool SupportsMultipleSerialPortsForBaudRate { get; set; }
        public bool SupportsMultipleSerialPortsForAsyncDataOutput { get; set; }
        public bool SupportsCommunicationProtocolControl { get; set; }
        public bool SupportsSynchronizationControl { get; set; }
        public bool SupportsFilterBasicControl { get; set; }
        public bool SupportsVpeBasicControl { get; set; }
        public bool SupportsVpeMagnetometerBasicTuning { get; set; }
        public bool SupportsVpeMagnetometerAdvancedTuning { get; set; }
        public bool SupportsVpeAccelerometerBasicTuning { get; set; }
        public bool SupportsVpeAccelerometerAdvancedTuning { get; set; }
        public bool SupportsVpeGyroBasicTuning { get; set; }
        public bool SupportsFilterStartupGyroBias { get; set; }
        public bool SupportsMagnetometerCalibrationControl { get; set; }
        public bool SupportsIndoorHeadingModeControl { get; set; }

        public float GetIndoorHeadingModeControl() => Convert.ToSingle(Read()[0]);
        public Vector3 GetFilterStartupGyroBias() => (Vector3)Read()[0];
        public AccelGain GetAccelerometerGain() => (AccelGain)Read()[0];

        public void GetAccelerationCompensation(out Matrix c, out Vector3 b)
        {
            var v = Read();
            c = (Matrix)v[0];
            b = (Vector3)v[1];
        }

        public void GetMagnetometerCompensation(out Matrix c, out Vector b)
        {
            var v = Read();
            c = (Matrix)v[0];
            b = (Vector)v[1];
        }

        public void GetFilterActiveTuningParameters(out float a, out float b, out float c, out float d)
        {
            var v = Read();
            a = Convert.ToSingle(v[0]);
            b = Convert.ToSingle(v[1]);
            c = Convert.ToSingle(v[2]);
            d = Convert.ToSingle(v[3]);
        }

        public void GetFilterMeasurementsVarianceParameters(out float accel, out Vector3 gyro, out Vector3 mag, out Vector3 acc)
        {
            var v = Read();
            accel = Convert.ToSingle(v[0]);
            gyro = (Vector3)v[1];
            mag = (Vector3)v[2];
            acc = (Vector3)v[3];
        }

        public void GetVpeGyroBasicTuning(out Vector3 a, out Vector3 b, out Vector3 c) => ReadThreeVectors(out a, out b, out c);
        public void GetVpeAccelerometerBasicTuning(out Vector3 a, out Vector3 b, out Vector3 c) => ReadThreeVectors(out a, out b, out c);
        public void GetVpeMagnetometerBasicTuning(out Vector3 a, out Vector3 b, out Vector3 c) => ReadThreeVectors(out a, out b, out c);

        public void GetVpeAccelerometerAdvancedTuning(out Vector3 a, out Vector3 b, out double c, out double d, out double e) =>
            ReadAdvancedTuning(out a, out b, out c, out d, out e);

        public void GetVpeMagnetometerAdvancedTuning(out Vector3 a, out Vector3 b, out double c, out double d, out double e) =>
            ReadAdvancedTuning(out a, out b, out c, out d, out e);

        public void GetVpeBasicControl(out bool enable, out HeadingMode h, out FilteringMode f, out TuningMode t)
        {
            var v = Read();
            enable = (bool)v[0];
            h = (HeadingMode)v[1];
            f = (FilteringMode)v[2];
            t = (TuningMode)v[3];
        }

        public void GetFilterBasicControl(out MagneticMode m, out ExternalSensorMode extMag, out ExternalSensorMode extPres,
            out ExternalSensorMode extTemp, out Vector3 gpsAngularPosition)
        {
            var v = Read();
            m = (MagneticMode)v[0];
            extMag = (ExternalSensorMode)v[1];
            extPres = (ExternalSensorMode)v[2];
            extTemp = (ExternalSensorMode)v[3];
            gpsAngularPosition = (Vector3)v[4];
        }

        private void ReadThreeVectors(out Vector3 a, out Vector3 b, out Vector3 c, [CallerMemberName] string getter = null)
        {
            var v = Read(0, getter);
            a = (Vector3)v[0];
            b = (Vector3)v[1];
            c = (Vector3)v[2];
        }

        private void ReadAdvancedTuning(out Vector3 a, out Vector3 b, out double c, out double d, out double e,
            [CallerMemberName] string getter = null)
        {
            var v = Read(0, getter);
            a = (Vector3)v[0];
            b = (Vector3)v[1];
            c = Convert.ToDouble(v[2]);
            d = Convert.ToDouble(v[3]);
            e = Convert.ToDouble(v[4]);
        }
    }

    public class Vn200 : VnDevice
    {
        public enum GpsMode_PreFirmware1_0 { OnBoard, External, Passthrough }
        public enum NmeaGpsPackets { None, Rmc, Gga, RmcAndGga }

        public Vn200(VnSerialPort port) : base(port) { }

        public Vector3 GetGpsAntennaOffset() => (Vector3)Read()[0];

        public void GetGpsConfiguration_PreFirmware1_0(out GpsMode_PreFirmware1_0 mode, out NmeaGpsPackets nmeaSerial1,
            out NmeaGpsPackets nmeaSerial2, out byte reserved)
        {
            var v = Read();
            mode = (GpsMode_PreFirmware1_0)v[0];
            nmeaSerial1 = (NmeaGpsPackets)v[1];
            nmeaSerial2 = (NmeaGpsPackets)v[2];
            reserved = Convert.ToByte(v[3]);
        }
    }

    /// <summary>
    /// The INS filter's status. Written as "Mode | GpsFix | Error" (names, True/False); Parse also reads the numeric
    /// form ("2 | 1 | 0").
    /// </summary>
    public class InsStatus
    {
        public enum InsMode { NotTracking, Aligning, Tracking, GpsLost }
        public enum InsError { None, TimeError, ImuError, GpsError }

        public InsMode Mode { get; set; }
        public bool GpsFix { get; set; }
        public InsError Error { get; set; }

        public static InsStatus Parse(string s)
        {
            var parts = s.Split('|').Select(p => p.Trim()).ToArray();
            if (parts.Length != 3)
            {
                throw new FormatException("An INS status has three parts: " + s);
            }

            return new InsStatus
            {
                Mode = (InsMode)Enum.Parse(typeof(InsMode), parts[0]),
                GpsFix = parts[1] == "1" || (parts[1] != "0" && bool.Parse(parts[1])),
                Error = (InsError)Enum.Parse(typeof(InsError), parts[2])
            };
        }

        public override string ToString()
        {
            return string.Format("{0} | {1} | {2}", Mode, GpsFix, Error);
        }
    }

    public enum GpsFixType : byte { NoFix, TimeOnly, Fix2D, Fix3D }

    [Flags]
    public enum SensorSaturation
    {
        None = 0,
        Magnetometer = 1,
        Accelerometer = 2,
        Gyro = 4,
        Pressure = 8
    }
}

namespace TorteDex.Devices.CompositeData
{
    public class CompositeData { }
}
