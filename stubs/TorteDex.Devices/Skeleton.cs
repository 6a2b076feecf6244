// PLACEHOLDER skeleton, to be replaced by the real stand-in.
using System;
using System.Collections.Generic;

namespace TorteDex.Devices
{
    using TorteDex.Communication; using TorteDex.Maths.LinearAlgebra;
    public class VnDevice
    {
        public class AsyncDataReceivedEventArgs : EventArgs { }
        public enum HsiMode { } public enum HsiOutput { } public enum HeadingMode { } public enum FilteringMode { } public enum TuningMode { }
        public enum MagneticMode { } public enum ExternalSensorMode { } public enum SyncInMode { } public enum SyncInEdge { }
        public enum SyncOutMode { } public enum SyncOutPolarity { } public enum CountMode { } public enum StatusMode { }
        public enum ChecksumMode { } public enum ErrorMode { } public enum AsyncDataOutputType { }
        public ISafeSimpleStream AssociatedSafeSimpleStream => throw null;
        public string SerialPortName => throw null;
        public string GetSerialNumber() => throw null; public string GetModelNumber() => throw null;
        public string GetFirmwareVersion() => throw null; public string GetHardwareRevision() => throw null; public string GetUserTag() => throw null;
        public int GetSerialBaudrate() => throw null; public int GetSerialBaudrate(int port) => throw null;
        public AsyncDataOutputType GetAsyncDataOutputType() => throw null; public AsyncDataOutputType GetAsyncDataOutputType(int port) => throw null;
        public int GetAsyncDataOutputFrequency() => throw null; public int GetAsyncDataOutputFrequency(int port) => throw null;
        public void GetMagneticAndGravityReferenceVectors(out Vector3 magnetic, out Vector3 gravity) => throw null;
        public Matrix GetReferenceFrameRotation() => throw null;
        public void GetMagnetometerBasicCalibrationControl(out HsiMode mode, out HsiOutput output, out byte convergeRate) => throw null;
        public void GetSynchronizationControl(out SyncInMode inMode, out SyncInEdge inEdge, out ushort inSkipFactor,
            out SyncOutMode outMode, out SyncOutPolarity outPolarity, out ushort inTimeStamp, out uint inStartup) => throw null;
        public void GetCommunicationProtocolControl(out CountMode serialCount, out StatusMode serialStatus, out CountMode serial2Count,
            out StatusMode serial2Status, out ChecksumMode serialChecksum, out ChecksumMode serial2Checksum, out ErrorMode errorMode) => throw null;
    }
    public class Vn100 : VnDevice
    {
        public enum AccelGain { }
        public bool SupportsUserTag => throw null; public bool SupportsMultipleSerialPortsForBaudRate => throw null;
        public bool SupportsMultipleSerialPortsForAsyncDataOutput => throw null; public bool SupportsCommunicationProtocolControl => throw null;
        public bool SupportsSynchronizationControl => throw null; public bool SupportsFilterBasicControl => throw null;
        public bool SupportsVpeBasicControl => throw null; public bool SupportsVpeMagnetometerBasicTuning => throw null;
        public bool SupportsVpeMagnetometerAdvancedTuning => throw null; public bool SupportsVpeAccelerometerBasicTuning => throw null;
        public bool SupportsVpeAccelerometerAdvancedTuning => throw null; public bool SupportsVpeGyroBasicTuning => throw null;
        public bool SupportsFilterStartupGyroBias => throw null; public bool SupportsMagnetometerCalibrationControl => throw null;
        public bool SupportsIndoorHeadingModeControl => throw null;
        public void GetAccelerationCompensation(out Matrix c, out Vector3 b) => throw null;
        public void GetFilterActiveTuningParameters(out float a, out float b, out float c, out float d) => throw null;
        public void GetMagnetometerCompensation(out Matrix c, out Vector b) => throw null;
        public void GetFilterMeasurementsVarianceParameters(out float accel, out Vector3 gyro, out Vector3 mag, out Vector3 acc) => throw null;
        public float GetIndoorHeadingModeControl() => throw null;
        public Vector3 GetFilterStartupGyroBias() => throw null;
        public void GetVpeGyroBasicTuning(out Vector3 a, out Vector3 b, out Vector3 c) => throw null;
        public void GetVpeAccelerometerAdvancedTuning(out Vector3 a, out Vector3 b, out double c, out double d, out double e) => throw null;
        public void GetVpeAccelerometerBasicTuning(out Vector3 a, out Vector3 b, out Vector3 c) => throw null;
        public void GetVpeMagnetometerAdvancedTuning(out Vector3 a, out Vector3 b, out double c, out double d, out double e) => throw null;
        public void GetVpeMagnetometerBasicTuning(out Vector3 a, out Vector3 b, out Vector3 c) => throw null;
        public void GetVpeBasicControl(out bool enable, out HeadingMode h, out FilteringMode f, out TuningMode t) => throw null;
        public void GetFilterBasicControl(out MagneticMode m, out ExternalSensorMode extMag, out ExternalSensorMode extPres,
            out ExternalSensorMode extTemp, out Vector3 gpsAngularPosition) => throw null;
        public AccelGain GetAccelerometerGain() => throw null;
    }
    public class Vn200 : VnDevice
    {
        public enum GpsMode_PreFirmware1_0 { } public enum NmeaGpsPackets { }
        public Vector3 GetGpsAntennaOffset() => throw null;
        public void GetGpsConfiguration_PreFirmware1_0(out GpsMode_PreFirmware1_0 mode, out NmeaGpsPackets nmeaSerial1,
            out NmeaGpsPackets nmeaSerial2, out byte reserved) => throw null;
    }
    public class InsStatus
    {
        public enum InsMode { } public enum InsError { }
        public InsMode Mode { get; set; } public bool GpsFix { get; set; } public InsError Error { get; set; }
        public static InsStatus Parse(string s) => throw null;
    }
    public enum GpsFixType : byte { }
    public enum SensorSaturation { }
}

namespace TorteDex.Devices.CompositeData { public class CompositeData { } }
