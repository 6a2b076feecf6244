/*
 * Writes a plain-text snapshot of a connected sensor's settings, with one "label: value" line per
 * setting, followed by a log of the serial traffic that produced them. The public SensorConfig
 * class holds the labels and forwards each save to the versioned writer. That writer opens the
 * file and writes a header stamped with its format version. It then attaches handlers that copy
 * every sent and received chunk on the device's stream into one static queue, and queries each
 * setting in a fixed order. Finally it detaches the handlers, appends the queued traffic as a
 * transaction log and closes the file. VN-100 output depends on the device's Supports flags, while
 * VN-200 output is an unconditional list.
 */
using System;
using TorteDex.Common;
using TorteDex.Communication;
using TorteDex.Devices;
using TorteDex.Maths.LinearAlgebra;
using TorteDex.SensorExplorer.Model.Tools.Terminal;

namespace TorteDex.SensorExplorer.Model.SensorConfigs
{
    #region SensorConfig

    /// <summary>
    /// Labels shared by the writer. Each written line is a label immediately followed by its value
    /// with nothing added between them, so the trailing ": " inside each constant is the only
    /// separator in the file.
    /// </summary>
    public class SensorConfig
    {
        public const string HeaderText = "Sensor Configuration - v";
        public const string ModelNumberField = "Model Number: ";
        public const string FirmwareVersionField = "Firmware Version: ";
        public const string HardwareRevisionField = "Hardware Revision: ";
        public const string SerialNumberField = "Serial Number: ";
        public const string UserTagField = "User Tag: ";
        public const string ComPortField = "COM Port: ";
        public const string SerialBaudrateField = "Serial Baudrate: ";
        /// <summary>
        /// The Serial 1 and Serial 2 labels are used instead of the plain label when the device
        /// reports multiple serial ports, so a given file carries one style or the other for each
        /// setting.
        /// </summary>
        public const string SerialBaudRateFieldSerial1 = "Serial Baudrate (Serial 1): ";
        public const string SerialBaudRateFieldSerial2 = "Serial Baudrate (Serial 2): ";
        public const string BasicAsyncDataOutputType = "Async Data Output Type: ";
        public const string AsyncDataOutputTypeSerial1 = "Async Data Output Type (Serial 1): ";
        public const string AsyncDataOutputTypeSerial2 = "Async Data Output Type (Serial 2): ";
        public const string BasicAsyncDataOutputFreq = "Async Data Output Frequency: ";
        public const string AsyncDataOutputFreqSerial1 = "Async Data Output Frequency (Serial 1): ";
        public const string AsyncDataOutputFreqSerial2 = "Async Data Output Frequency (Serial 2): ";
        public const string MagneticAndGravityReferenceVectorsField = "Magnetic and Gravity Reference Vectors: ";
        public const string FilterMeasurementsVarianceParametersField = "Filter Measuremenets Variance Parameters: ";
        public const string MagneticHardSoftIronCompensationParametersField = "Magnetic Hard/Soft Iron Compensation Parameters: ";
        public const string FilterActiveTuningParametersField = "Filter Active Tuning Parameters: ";
        public const string AccelerometerCompensationField = "Accelerometer Compensation: ";
        public const string ReferenceFrameRotationField = "Reference Frame Rotation: ";
        public const string AccelerometerGainField = "Accelerometer Gain: ";
        public const string CommunicationProtocolControlField = "Communication Protocol Control: ";
        public const string SynchronizationControlField = "Synchronization Control: ";
        public const string FilterBasicControlField = "Filter Basic Control: ";
        public const string VpeBasicControlField = "VPE Basic Control: ";
        public const string VpeMagnetometerBasicTuningField = "VPE Magnetometer Basic Tuning: ";
        public const string VpeMagnetometerAdvancedTuningField = "VPE Magnetometer Advanced Tuning: ";
        public const string VpeAccelerometerBasicTuningField = "VPE Accelerometer Basic Tuning: ";
        public const string VpeAccelerometerAdvancedTuningField = "VPE Accelerometer Advanced Tuning: ";
        public const string VpeGyroBasicTuningField = "VPE Gyro Basic Tuning: ";
        public const string FilterStartupGyroBiasField = "Filter Startup Gyro Bias: ";
        public const string MagnetometerBasicCalibrationControlField = "Magnetometer Basic Calibration Control: ";
        public const string IndoorHeadingModeControlField = "Indoor Heading Mode Control: ";
        public const string GpsConfigurationField = "GPS Configuration: ";
        public const string GpsAntennaOffsetField = "GPS Antenna Offset: ";

        /// <summary>
        /// Delegate type for percent complete callback.
        /// </summary>
        /// <remarks>
        /// Returns a value between 0 and 1.
        /// </remarks>
        public delegate double PercentCompleteCallback();

        /// <summary>
        /// Write out a sensor configuration file in regards to the current configuration parameters of a VN-100.
        /// </summary>
        /// <param name="vn100">The VN-100 to grab the configuration parameters of.</param>
        /// <param name="filename">The filename of the file to save to.</param>
        /// <param name="percentCompleteCallback">Optional callback function to report progress.</param>
        public static void SaveSensorConfiguration(Vn100 vn100, string filename, PercentCompleteCallback percentCompleteCallback = null)
        {
            SensorConfig_v0_1_0_0.SaveSensorConfiguration(vn100, filename);
        }

        /// <summary>
        /// Write out a sensor configuration file in regards to the current configuration parameters of a VN-200.
        /// </summary>
        /// <param name="vn200">The VN-200 to grab the configuration parameters of.</param>
        /// <param name="filename">The filename of the file to save to.</param>
        /// <param name="percentCompleteCallback">Optional callback function to report progress.</param>
        public static void SaveSensorConfiguration(Vn200 vn200, string filename, PercentCompleteCallback percentCompleteCallback = null)
        {
            // Same delegation for the VN-200, which goes through the writer's VN-200 overload with
            // its own field list.
            SensorConfig_v0_1_0_0.SaveSensorConfiguration(vn200, filename);
        }
    }

    #endregion

    #region SensorConfig v0.1.0.0

    /// <summary>
    /// Has no access modifier, so it is internal to the assembly. All its members are static, and
    /// the capture queue is shared by both device overloads.
    /// </summary>
    class SensorConfig_v0_1_0_0
    {
        /// <summary>
        /// Written into the header line by OpenAndWriteOutHeader, so a reader can tell which field
        /// layout follows.
        /// </summary>
        public static readonly Version FileVersion = new Version(0, 1, 0, 0);

        #region Save VN-100

        /// <summary>
        /// Write out a sensor configuration file in regards to the current configuration parameters of a VN-100.
        /// </summary>
        /// <param name="vn100">The VN-100 to grab the configuration parameters of.</param>
        /// <param name="filename">The filename of the file to save to.</param>
        /// <param name="percentCompleteCallback">Optional callback function to report progress.</param>
        public static void SaveSensorConfiguration(Vn100 vn100, string filename, SensorConfig.PercentCompleteCallback percentCompleteCallback = null)
        {
            // Empties the shared capture queue before this run starts, so the transaction log
            // covers only traffic from this save.
            _sentReceiveDataQueue.Clear();
            // The file is created, or overwritten, before any device query runs. If a later query
            // throws, the handlers are still detached and the writer closed, after the traffic so far.
            var sw = OpenAndWriteOutHeader(filename);
            // Handlers are attached only after the file has opened. If creating the file throws,
            // no handler is ever attached and nothing is left subscribed on the stream.
            vn100.AssociatedSafeSimpleStream.DataReceived += AssociatedSafeSimpleStreamDataReceived;
            vn100.AssociatedSafeSimpleStream.DataSent += AssociatedSafeSimpleStreamDataSent;

            // The try begins after both handlers are attached, so the finally block always has
            // exactly these subscriptions to remove.
            try
            {
                WriteOutModelNumber(sw, vn100);
                WriteOutFirmwareVersion(sw, vn100);
                WriteOutHardwareRevision(sw, vn100);
                WriteOutSerialNumber(sw, vn100);

                // An unsupported optional setting is skipped entirely, so its line is absent from
                // the file rather than written with an empty value.
                if (vn100.SupportsUserTag)
                {
                    WriteOutUserTag(sw, vn100);
                }

                WriteOutComPort(sw, vn100);

                // Baud rate is written either as two port-specific lines, for serial 1 then serial
                // 2, or as one plain line, depending on the device flag.
                if (vn100.SupportsMultipleSerialPortsForBaudRate)
                {
                    WriteOutComBaudrateAllPorts(sw, vn100);
                }
                else
                {
                    WriteOutBasicComBaudrate(sw, vn100);
                }

                // The output type and the output frequency below are both chosen by this same
                // async-output flag, so the two settings always use the same labelling style.
                if (vn100.SupportsMultipleSerialPortsForAsyncDataOutput)
                {
                    WriteOutAsyncDataOutputTypeAllPorts(sw, vn100);
                }
                else
                {
                    WriteOutAsyncDataOutputTypeBasic(sw, vn100);
                }

                if (vn100.SupportsMultipleSerialPortsForAsyncDataOutput)
                {
                    WriteOutAsyncDataOutputFrequencyAllPorts(sw, vn100);
                }
                else
                {
                    WriteOutAsyncDataOutputFrequencyBasic(sw, vn100);
                }

                // From here through accelerometer gain, every setting is written without any
                // Supports check.
                WriteOutMagneticAndGravityReferenceVectors(sw, vn100);
                WriteOutFilterMeasurementsVarianceParameters(sw, vn100);
                WriteOutMagneticHardSoftIronCompensationParameters(sw, vn100);
                WriteOutFilterActiveTuningParameters(sw, vn100);
                WriteOutAccelerometerCompensation(sw, vn100);
                WriteOutReferenceFrameRotation(sw, vn100);
                WriteOutAccelerometerGain(sw, vn100);

                if (vn100.SupportsCommunicationProtocolControl)
                {
                    WriteOutCommunicationProtocolControl(sw, vn100);
                }

                if (vn100.SupportsSynchronizationControl)
                {
                    WriteOutSynchronizationControl(sw, vn100);
                }

                if (vn100.SupportsFilterBasicControl)
                {
                    WriteOutFilterBasicControl(sw, vn100);
                }

                if (vn100.SupportsVpeBasicControl)
                {
                    WriteOutVpeBasicControl(sw, vn100);
                }

                if (vn100.SupportsVpeMagnetometerBasicTuning)
                {
                    WriteOutVpeMagnetometerBasicTuning(sw, vn100);
                }

                if (vn100.SupportsVpeMagnetometerAdvancedTuning)
                {
                    WriteOutVpeMagnetometerAdvancedTuning(sw, vn100);
                }

                if (vn100.SupportsVpeAccelerometerBasicTuning)
                {
                    WriteOutVpeAccelerometerBasicTuning(sw, vn100);
                }

                if (vn100.SupportsVpeAccelerometerAdvancedTuning)
                {
                    WriteOutVpeAccelerometerAdvancedTuning(sw, vn100);
                }

                if (vn100.SupportsVpeGyroBasicTuning)
                {
                    WriteOutVpeGyroBasicTuning(sw, vn100);
                }

                if (vn100.SupportsFilterStartupGyroBias)
                {
                    WriteOutFilterStartupGyroBias(sw, vn100);
                }

                if (vn100.SupportsMagnetometerCalibrationControl)
                {
                    WriteOutMagnetometerBasicCalibrationControl(sw, vn100);
                }

                if (vn100.SupportsIndoorHeadingModeControl)
                {
                    WriteOutIndoorHeadingModeControl(sw, vn100);
                }
            }
            finally
            {
                // Handlers are detached before the log is written, so no traffic arriving later can be
                // added while the queue is drained. This runs when a query throws too.
                vn100.AssociatedSafeSimpleStream.DataReceived -= AssociatedSafeSimpleStreamDataReceived;
                vn100.AssociatedSafeSimpleStream.DataSent -= AssociatedSafeSimpleStreamDataSent;
                // Called after all fields have been written, so the log always sits at the end of
                // the file, after the last setting line.
                WriteOutTransactionLog(sw);

                // In the finally block, so the file is released even when a query throws. The
                // exception then reaches the caller, leaving a file with the settings read so far
                // and their traffic log.
                sw.Close();
            }
        }

        /// <summary>
        /// Write out any collected transaction log data captured while the sensor configuration was being saved.
        /// </summary>
        private static void WriteOutTransactionLog(System.IO.TextWriter tw)
        {
            // Records are copied out so formatting works on a fixed snapshot rather than on the
            // live queue.
            TerminalSystem.SentReceiveData[] sentReceiveDataRecords;
            // Uses the same lock as both handlers, so an enqueue still in progress cannot
            // interleave with the copy and clear.
            lock (_sentReceiveDataQueue)
            {
                sentReceiveDataRecords = _sentReceiveDataQueue.ToArray();
                // Cleared after copying, so the queue does not hold this run's traffic once the
                // log has been written.
                _sentReceiveDataQueue.Clear();
            }

            // Write out terminal display of captured data.
            tw.WriteLine();
            // Write rather than WriteLine, so the converted display text continues directly after
            // this heading text.
            tw.Write("[Transaction Log]");
            bool? lastWasReceived;
            bool twoOrThreeDigits;
            // The two out values are required by the call and are not read afterwards. The log is
            // built from the snapshot in the order the records were queued.
            var terminalDisplay = TerminalSystem.ConvertToTerminalDisplay(sentReceiveDataRecords, null, out lastWasReceived, false, out twoOrThreeDigits);
            tw.WriteLine(terminalDisplay);
        }

        /// <summary>
        /// The false flag marks data sent to the device, which lets ConvertToTerminalDisplay tell
        /// outgoing traffic from incoming.
        /// </summary>
        private static void AssociatedSafeSimpleStreamDataSent(object sender, StreamDataEventArgs e)
        {
            // The lock pairs with the one in WriteOutTransactionLog, which reads and clears the
            // same queue.
            lock (_sentReceiveDataQueue)
            {
                _sentReceiveDataQueue.Enqueue(new TerminalSystem.SentReceiveData(e.TimeStamp, e.Data, false));
            }
        }

        /// <summary>
        /// The true flag marks data received from the device. The time stamp comes from the event
        /// arguments, so records keep the stream's own timing.
        /// </summary>
        private static void AssociatedSafeSimpleStreamDataReceived(object sender, StreamDataEventArgs e)
        {
            lock (_sentReceiveDataQueue)
            {
                _sentReceiveDataQueue.Enqueue(new TerminalSystem.SentReceiveData(e.TimeStamp, e.Data, true));
            }
        }

        /// <summary>
        /// Data sent to and received from the sensor while the sensor configuration file is being saved.
        /// </summary>
        private static readonly System.Collections.Generic.Queue<TerminalSystem.SentReceiveData> _sentReceiveDataQueue = new System.Collections.Generic.Queue<TerminalSystem.SentReceiveData>();

        /// <summary>
        /// Takes the base VnDevice type, so both the VN-100 and VN-200 saves share it. The rotation
        /// value is written with ToString(true), the same conversion used for every matrix and
        /// vector in the file.
        /// </summary>
        private static void WriteOutReferenceFrameRotation(System.IO.TextWriter tw, VnDevice vnDevice)
        {
            WriteField(tw, SensorConfig.ReferenceFrameRotationField, vnDevice.GetReferenceFrameRotation().ToString(true));
        }

        /// <summary>
        /// VN-200 only, and called only from the VN-200 save, where it is the last setting written.
        /// </summary>
        private static void WriteOutGpsAntennaOffset(System.IO.TextWriter tw, Vn200 vn200)
        {
            WriteField(tw, SensorConfig.GpsAntennaOffsetField, vn200.GetGpsAntennaOffset().ToString(true));
        }

        private static void WriteOutAccelerometerCompensation(System.IO.TextWriter tw, Vn100 vn100)
        {
            Matrix C;
            Vector3 b;
            // The getter fills a matrix C and a vector b, which are written in that order
            // separated by one space.
            vn100.GetAccelerationCompensation(out C, out b);

            WriteField(tw, SensorConfig.AccelerometerCompensationField, string.Format("{0} {1}", C.ToString(true), b.ToString(true)));
        }

        private static void WriteOutFilterActiveTuningParameters(System.IO.TextWriter tw, Vn100 vn100)
        {
            float DynamicCovarianceScaler;
            float MinimumHeadingCovariance;
            float MinimumPitchCovariance;
            float MinimumYawCovariance;
            vn100.GetFilterActiveTuningParameters(out DynamicCovarianceScaler, out MinimumHeadingCovariance, out MinimumPitchCovariance, out MinimumYawCovariance);

            // Four floats, written space separated in the getter's order: scaler, heading, pitch
            // and yaw. Each is formatted through ToSensorString.
            WriteField(tw, SensorConfig.FilterActiveTuningParametersField, string.Format("{0} {1} {2} {3}", DynamicCovarianceScaler.ToSensorString(), MinimumHeadingCovariance.ToSensorString(),
                                                                            MinimumPitchCovariance.ToSensorString(), MinimumYawCovariance.ToSensorString()));
        }

        private static void WriteOutMagneticHardSoftIronCompensationParameters(System.IO.TextWriter tw, Vn100 vn100)
        {
            Matrix C;
            Vector b;
            // Same pattern as accelerometer compensation, matrix then vector, but b is declared as
            // Vector rather than Vector3.
            vn100.GetMagnetometerCompensation(out C, out b);
            WriteField(tw, SensorConfig.MagneticHardSoftIronCompensationParametersField, string.Format("{0} {1}", C.ToString(true), b.ToString(true)));
        }

        private static void WriteOutFilterMeasurementsVarianceParameters(System.IO.TextWriter tw, Vn100 vn100)
        {
            float accelMeasurementVariance;
            Vector3 gyroMeasurementVariance, magnetometerMeasurementVariance, accelerometerMeasurementVariance;
            vn100.GetFilterMeasurementsVarianceParameters(out accelMeasurementVariance, out gyroMeasurementVariance, out magnetometerMeasurementVariance, out accelerometerMeasurementVariance);
            // The scalar is cast to double before ToSensorString. It is followed by three vectors
            // in the getter's order: gyro, magnetometer, accelerometer.
            WriteField(tw, SensorConfig.FilterMeasurementsVarianceParametersField, string.Format("{0} {1} {2} {3}", ((double)accelMeasurementVariance).ToSensorString(),
                                                                                    gyroMeasurementVariance.ToString(true), magnetometerMeasurementVariance.ToString(true), accelerometerMeasurementVariance.ToString(true)));
        }

        private static void WriteOutModelNumber(System.IO.TextWriter tw, VnDevice vnDevice)
        {
            // The model number is written as returned by the device, with no reformatting.
            WriteField(tw, SensorConfig.ModelNumberField, vnDevice.GetModelNumber());
        }

        private static void WriteOutFirmwareVersion(System.IO.TextWriter tw, VnDevice vnDevice)
        {
            WriteField(tw, SensorConfig.FirmwareVersionField, vnDevice.GetFirmwareVersion());
        }

        private static void WriteOutHardwareRevision(System.IO.TextWriter tw, VnDevice vnDevice)
        {
            WriteField(tw, SensorConfig.HardwareRevisionField, vnDevice.GetHardwareRevision());
        }

        private static void WriteOutSerialNumber(System.IO.TextWriter tw, VnDevice vnDevice)
        {
            WriteField(tw, SensorConfig.SerialNumberField, vnDevice.GetSerialNumber());
        }

        /// <summary>
        /// Called only when the VN-100 reports SupportsUserTag, but unconditionally by the VN-200
        /// save.
        /// </summary>
        private static void WriteOutUserTag(System.IO.TextWriter tw, VnDevice vnDevice)
        {
            WriteField(tw, SensorConfig.UserTagField, vnDevice.GetUserTag());
        }

        private static void WriteOutComPort(System.IO.TextWriter tw, VnDevice vnDevice)
        {
            // Read from the device object's SerialPortName property rather than through a Get call
            // like the other fields.
            WriteField(tw, SensorConfig.ComPortField, vnDevice.SerialPortName);
        }

        private static void WriteOutComBaudrateAllPorts(System.IO.TextWriter tw, VnDevice vnDevice)
        {
            // Ports are numbered 1 and 2 and queried in that order, giving two consecutive lines.
            WriteField(tw, SensorConfig.SerialBaudRateFieldSerial1, vnDevice.GetSerialBaudrate(1));
            WriteField(tw, SensorConfig.SerialBaudRateFieldSerial2, vnDevice.GetSerialBaudrate(2));
        }

        private static void WriteOutBasicComBaudrate(System.IO.TextWriter tw, VnDevice vnDevice)
        {
            WriteField(tw, SensorConfig.SerialBaudrateField, vnDevice.GetSerialBaudrate());
        }

        private static void WriteOutAsyncDataOutputTypeAllPorts(System.IO.TextWriter tw, VnDevice vnDevice)
        {
            var port1OutputType = vnDevice.GetAsyncDataOutputType(1);
            // An enum is written as its integer followed by its description. For example, a value
            // of 3 whose GetDescription returns D gives "Async Data Output Type (Serial 1): 3
            // (D)".
            WriteField(tw, SensorConfig.AsyncDataOutputTypeSerial1, string.Format("{0} ({1})", (int)port1OutputType, port1OutputType.GetDescription()));

            var port2OutputType = vnDevice.GetAsyncDataOutputType(2);
            WriteField(tw, SensorConfig.AsyncDataOutputTypeSerial2, string.Format("{0} ({1})", (int)port2OutputType, port2OutputType.GetDescription()));
        }

        private static void WriteOutAsyncDataOutputTypeBasic(System.IO.TextWriter tw, VnDevice vnDevice)
        {
            var outputType = vnDevice.GetAsyncDataOutputType();
            // Same "number (description)" form as the per-port version, under the plain label.
            WriteField(tw, SensorConfig.BasicAsyncDataOutputType, string.Format("{0} ({1})", (int)outputType, outputType.GetDescription()));
        }

        private static void WriteOutAsyncDataOutputFrequencyAllPorts(System.IO.TextWriter tw, VnDevice vnDevice)
        {
            // The frequency values are passed to WriteField as returned, so their text is whatever
            // their ToString produces.
            WriteField(tw, SensorConfig.AsyncDataOutputFreqSerial1, vnDevice.GetAsyncDataOutputFrequency(1));

            WriteField(tw, SensorConfig.AsyncDataOutputFreqSerial2, vnDevice.GetAsyncDataOutputFrequency(2));
        }

        private static void WriteOutAsyncDataOutputFrequencyBasic(System.IO.TextWriter tw, VnDevice vnDevice)
        {
            WriteField(tw, SensorConfig.BasicAsyncDataOutputFreq, vnDevice.GetAsyncDataOutputFrequency());
        }

        private static void WriteOutMagneticAndGravityReferenceVectors(System.IO.TextWriter tw, VnDevice vnDevice)
        {
            Vector3 magneticReferenceCarth, gravityReferenceCarth;
            vnDevice.GetMagneticAndGravityReferenceVectors(out magneticReferenceCarth, out gravityReferenceCarth);
            // Magnetic reference first, then gravity reference, each a vector written with
            // ToString(true).
            WriteField(tw, SensorConfig.MagneticAndGravityReferenceVectorsField, string.Format("{0} {1}", magneticReferenceCarth.ToString(true), gravityReferenceCarth.ToString(true)));
        }

        private static void WriteOutGpsConfiguration(System.IO.TextWriter tw, Vn200 vn200)
        {
            Vn200.GpsMode_PreFirmware1_0 gpsMode;
            Vn200.NmeaGpsPackets nmeaMessagesSerial1, nmeaMessagesSerial2;
            byte RESERVED;
            // Uses the PreFirmware1_0 getter, so the output follows that form of the GPS
            // configuration.
            vn200.GetGpsConfiguration_PreFirmware1_0(out gpsMode, out nmeaMessagesSerial1, out nmeaMessagesSerial2, out RESERVED);

            // The three enums are each written as "integer (name)". For example, a gpsMode of
            // value 1 named M gives "1 (M)". The reserved byte follows last as a bare number.
            WriteField(tw, SensorConfig.GpsConfigurationField,
                       string.Format("{0} ({1}) {2} ({3}) {4} ({5}) {6}",
                                     (int)gpsMode, gpsMode,
                                     (int)nmeaMessagesSerial1, nmeaMessagesSerial1,
                                     (int)nmeaMessagesSerial2, nmeaMessagesSerial2,
                                     RESERVED));
        }

        #endregion // Save VN-100

        #region Save VN-200

        /// <summary>
        /// Write out a sensor configuration file in regards to the current configuration parameters of a VN-200.
        /// </summary>
        public static void SaveSensorConfiguration(Vn200 vn200, string filename, SensorConfig.PercentCompleteCallback percentCompleteCallback = null)
        {
            // Same preparation as the VN-100 save: empty the queue, create the file and write the
            // header, then attach both capture handlers.
            _sentReceiveDataQueue.Clear();
            var sw = OpenAndWriteOutHeader(filename);
            vn200.AssociatedSafeSimpleStream.DataReceived += AssociatedSafeSimpleStreamDataReceived;
            vn200.AssociatedSafeSimpleStream.DataSent += AssociatedSafeSimpleStreamDataSent;

            try
            {
                // General info.
                WriteOutModelNumber(sw, vn200);
                WriteOutFirmwareVersion(sw, vn200);
                WriteOutHardwareRevision(sw, vn200);
                WriteOutSerialNumber(sw, vn200);
                // The VN-200 save checks no Supports flags, so every listed setting is queried and
                // any failing query ends the save in the finally block.
                WriteOutUserTag(sw, vn200);

                // Serial ports.
                WriteOutComPort(sw, vn200);
                // Always the two-port forms for baud rate, output type and output frequency.
                WriteOutComBaudrateAllPorts(sw, vn200);
                WriteOutAsyncDataOutputTypeAllPorts(sw, vn200);
                WriteOutAsyncDataOutputFrequencyAllPorts(sw, vn200);

                // Other settings.
                WriteOutMagneticAndGravityReferenceVectors(sw, vn200);
                WriteOutReferenceFrameRotation(sw, vn200);
                WriteOutCommunicationProtocolControl(sw, vn200);
                WriteOutSynchronizationControl(sw, vn200);
                // The GPS settings are the only VN-200-specific fields, and they are written after
                // the shared synchronization setting.
                WriteOutGpsConfiguration(sw, vn200);
                WriteOutGpsAntennaOffset(sw, vn200);
            }
            finally
            {
                // Detached before the log is drained, in the same order as the VN-100 save, also when
                // a query throws.
                vn200.AssociatedSafeSimpleStream.DataReceived -= AssociatedSafeSimpleStreamDataReceived;
                vn200.AssociatedSafeSimpleStream.DataSent -= AssociatedSafeSimpleStreamDataSent;
                // Written after detaching, so the log ends at the last query's traffic.
                WriteOutTransactionLog(sw);

                // Closing here releases the file even when a query above threw.
                sw.Close();
            }
        }

        #endregion // Save VN-200

        #region Save VN-100 and VN-200

        private static void WriteOutIndoorHeadingModeControl(System.IO.TextWriter tw, Vn100 vn100)
        {
            // A single float, formatted with ToSensorString like the other scalar settings.
            float desiredHeadingAngle = vn100.GetIndoorHeadingModeControl();

            WriteField(tw, SensorConfig.IndoorHeadingModeControlField, desiredHeadingAngle.ToSensorString());
        }

        private static void WriteOutMagnetometerBasicCalibrationControl(System.IO.TextWriter tw, VnDevice vnDevice)
        {
            VnDevice.HsiMode hsiMode;
            VnDevice.HsiOutput hsiOutput;
            byte HsiSteadyState;
            vnDevice.GetMagnetometerBasicCalibrationControl(out hsiMode, out hsiOutput, out HsiSteadyState);

            // Two enums are each written as "integer (name)", followed by HsiSteadyState as a bare
            // byte value.
            WriteField(tw, SensorConfig.MagnetometerBasicCalibrationControlField,
                       string.Format("{0} ({1}) {2} ({3}) {4}",
                                     (int)hsiMode, hsiMode,
                                     (int)hsiOutput, hsiOutput,
                                     HsiSteadyState));
        }

        private static void WriteOutFilterStartupGyroBias(System.IO.TextWriter tw, Vn100 vn100)
        {
            // A single vector is written with ToString(true).
            Vector3 gyroBias = vn100.GetFilterStartupGyroBias();
            WriteField(tw, SensorConfig.FilterStartupGyroBiasField, gyroBias.ToString(true));
        }

        private static void WriteOutVpeGyroBasicTuning(System.IO.TextWriter tw, Vn100 vn100)
        {
            Vector3 angularWalkVariance, biasVariance, biasProcessNoiseVariance;
            vn100.GetVpeGyroBasicTuning(out angularWalkVariance, out biasVariance, out biasProcessNoiseVariance);

            // Three vectors in the getter's order: angular walk, bias, bias process noise.
            WriteField(tw, SensorConfig.VpeGyroBasicTuningField, string.Format("{0} {1} {2}", angularWalkVariance.ToString(true), biasVariance.ToString(true), biasProcessNoiseVariance.ToString(true)));
        }

        private static void WriteOutVpeAccelerometerAdvancedTuning(System.IO.TextWriter tw, Vn100 vn100)
        {
            Vector3 AdaptiveFilteringConfigBitField;
            Vector3 AdaptiveFilteringConfigThresholds;
            double basicTuningWindowSize;
            double adaptiveTuningWindowSize;
            double adaptiveFilteringWindowSize;
            vn100.GetVpeAccelerometerAdvancedTuning(out AdaptiveFilteringConfigBitField, out AdaptiveFilteringConfigThresholds, out basicTuningWindowSize, out adaptiveTuningWindowSize, out adaptiveFilteringWindowSize);

            // Two vectors followed by three doubles, each double through ToSensorString, all space
            // separated in the getter's order.
            WriteField(tw, SensorConfig.VpeAccelerometerAdvancedTuningField, string.Format("{0} {1} {2} {3} {4}", AdaptiveFilteringConfigBitField.ToString(true), AdaptiveFilteringConfigThresholds.ToString(true), basicTuningWindowSize.ToSensorString(), adaptiveTuningWindowSize.ToSensorString(), adaptiveFilteringWindowSize.ToSensorString()));
        }

        private static void WriteOutVpeAccelerometerBasicTuning(System.IO.TextWriter tw, Vn100 vn100)
        {
            Vector3 accelerometerVariance;
            Vector3 adaptiveFilteringWindowSizes;
            Vector3 minimumAdaptivePerformance;

            vn100.GetVpeAccelerometerBasicTuning(out accelerometerVariance, out adaptiveFilteringWindowSizes, out minimumAdaptivePerformance);

            // Three vectors in the getter's order: variance, window sizes, minimum adaptive
            // performance.
            WriteField(tw, SensorConfig.VpeAccelerometerBasicTuningField, string.Format("{0} {1} {2}", accelerometerVariance.ToString(true), adaptiveFilteringWindowSizes.ToString(true), minimumAdaptivePerformance.ToString(true)));
        }

        private static void WriteOutVpeMagnetometerAdvancedTuning(System.IO.TextWriter tw, Vn100 vn100)
        {
            Vector3 bitfield;
            Vector3 thresholds;
            double basicWindowSize;
            double adaptiveTuningWindowSize;
            double adaptiveFilteringWindowSize;

            vn100.GetVpeMagnetometerAdvancedTuning(out bitfield, out thresholds, out basicWindowSize, out adaptiveTuningWindowSize, out adaptiveFilteringWindowSize);

            // Same five-value layout as the accelerometer advanced tuning: two vectors, then three
            // doubles.
            WriteField(tw, SensorConfig.VpeMagnetometerAdvancedTuningField, string.Format("{0} {1} {2} {3} {4}", bitfield.ToString(true), thresholds.ToString(true), basicWindowSize.ToSensorString(), adaptiveTuningWindowSize.ToSensorString(), adaptiveFilteringWindowSize.ToSensorString()));
        }

        private static void WriteOutVpeMagnetometerBasicTuning(System.IO.TextWriter tw, Vn100 vn100)
        {
            Vector3 baseTuning;
            Vector3 adaptiveFiltering;
            Vector3 adaptiveTuning;

            vn100.GetVpeMagnetometerBasicTuning(out baseTuning, out adaptiveFiltering, out adaptiveTuning);

            // Three vectors in the getter's order: base tuning, adaptive filtering, adaptive
            // tuning.
            WriteField(tw, SensorConfig.VpeMagnetometerBasicTuningField, string.Format("{0} {1} {2}", baseTuning.ToString(true), adaptiveFiltering.ToString(true), adaptiveTuning.ToString(true)));
        }

        private static void WriteOutVpeBasicControl(System.IO.TextWriter tw, Vn100 vn100)
        {
            bool enable;
            VnDevice.HeadingMode headingMode;
            VnDevice.FilteringMode filteringMode;
            VnDevice.TuningMode tuningMode;

            vn100.GetVpeBasicControl(out enable, out headingMode, out filteringMode, out tuningMode);

            // The flag is written as the character '1' or '0' followed by the bool's own text, so
            // true gives "1 (True)". The three enums follow in the "integer (name)" form.
            WriteField(tw, SensorConfig.VpeBasicControlField, string.Format("{0} ({1}) {2} ({3}) {4} ({5}) {6} ({7})",
                                                               enable ? '1' : '0', enable,
                                                               (int)headingMode, headingMode,
                                                               (int)filteringMode, filteringMode,
                                                               (int)tuningMode, tuningMode));
        }

        private static void WriteOutFilterBasicControl(System.IO.TextWriter tw, Vn100 vn100)
        {
            VnDevice.MagneticMode magneticMode;
            VnDevice.ExternalSensorMode externalMagneticMode, externalPressureMode, externalTemperatureMode;
            Vector3 GpsAngularPositionOfVnFrameWrtNedFrame;

            vn100.GetFilterBasicControl(out magneticMode, out externalMagneticMode, out externalPressureMode, out externalTemperatureMode, out GpsAngularPositionOfVnFrameWrtNedFrame);

            // Four enums in "integer (name)" form, then the vector last, giving nine
            // space-separated parts.
            WriteField(tw, SensorConfig.FilterBasicControlField, string.Format("{0} ({1}) {2} ({3}) {4} ({5}) {6} ({7}) {8}",
                       (int)magneticMode, magneticMode,
                       (int)externalMagneticMode, externalMagneticMode,
                       (int)externalPressureMode, externalPressureMode,
                       (int)externalTemperatureMode, externalTemperatureMode,
                       GpsAngularPositionOfVnFrameWrtNedFrame.ToString(true)));
        }

        private static void WriteOutSynchronizationControl(System.IO.TextWriter tw, VnDevice vnDevice)
        {
            VnDevice.SyncInMode syncInMode;
            VnDevice.SyncInEdge syncInEdge;
            ushort syncInSkipFactor, syncInTimeStamp;
            uint syncInStartup;

            VnDevice.SyncOutMode syncOutMode;
            VnDevice.SyncOutPolarity syncOutPolarity;

            // The eleven placeholders follow the getter's out order. The three enums appear as
            // "integer (name)", and the skip factor, timestamp and startup values appear as bare
            // numbers.
            vnDevice.GetSynchronizationControl(out syncInMode, out syncInEdge, out syncInSkipFactor, out syncOutMode, out syncOutPolarity, out syncInTimeStamp, out syncInStartup);
            WriteField(tw, SensorConfig.SynchronizationControlField, string.Format("{0} ({1}) {2} ({3}) {4} {5} ({6}) {7} ({8}) {9} {10}", (int)syncInMode, syncInMode, (int)syncInEdge, syncInEdge, syncInSkipFactor, (int)syncOutMode, syncOutMode, (int)syncOutPolarity, syncOutPolarity, syncInTimeStamp, syncInStartup));
        }

        private static void WriteOutAccelerometerGain(System.IO.TextWriter sw, Vn100 vn100)
        {
            /* Implementation specific to Vn100 due to this command missing in Vn200. */
            Vn100.AccelGain accelGain = vn100.GetAccelerometerGain();
            // The gain enum is written as "integer (name)".
            WriteField(sw, SensorConfig.AccelerometerGainField, string.Format("{0} ({1})", (int)accelGain, accelGain));
        }

        private static void WriteOutCommunicationProtocolControl(System.IO.TextWriter tw, VnDevice vnDevice)
        {
            VnDevice.CountMode serialCount, serial2Count;
            VnDevice.StatusMode serialStatus, serial2Status;
            VnDevice.ChecksumMode serialChecksum, serial2Checksum;
            VnDevice.ErrorMode errorMode;

            // The values are written in the getter's out order: serial 1 count and status, serial
            // 2 count and status, the two checksum modes, then error mode. Each is written as
            // "integer (name)", giving fourteen placeholders.
            vnDevice.GetCommunicationProtocolControl(out serialCount, out serialStatus, out serial2Count, out serial2Status, out serialChecksum, out serial2Checksum, out errorMode);
            WriteField(tw, SensorConfig.CommunicationProtocolControlField, string.Format("{0} ({1}) {2} ({3}) {4} ({5}) {6} ({7}) {8} ({9}) {10} ({11}) {12} ({13})",
                                                                  (int)serialCount, serialCount,
                                                                  (int)serialStatus, serialStatus,
                                                                  (int)serial2Count, serial2Count,
                                                                  (int)serial2Status, serial2Status,
                                                                  (int)serialChecksum, serialChecksum,
                                                                  (int)serial2Checksum, serial2Checksum,
                                                                  (int)errorMode, errorMode));
        }

        /// <summary>
        /// Open output stream to file for saving a sensor configuration file.
        /// </summary>
        /// <param name="filename">The filename of the file to save to.</param>
        /// <returns>A StreamWriter to write to.</returns>
        private static System.IO.StreamWriter OpenAndWriteOutHeader(string filename)
        {
            // StreamWriter(string) creates the file or overwrites an existing one. The caller owns
            // the returned writer and must close it, as both saves do in their finally blocks.
            var sw = new System.IO.StreamWriter(filename);
            sw.WriteLine(string.Format("{0}{1}", SensorConfig.HeaderText, FileVersion));
            // The blank line separates the header from the fields, so the first setting is always
            // on the third line.
            sw.WriteLine();
            return sw;
        }

        #endregion // Save VN-100 and VN-200

        #region Helper Functions

        /// <summary>
        /// Joins label and value with no separator. string.Format writes a null value as empty
        /// text, leaving just the label. For example, ("COM Port: ", "COM3") writes "COM Port:
        /// COM3".
        /// </summary>
        private static void WriteField(System.IO.TextWriter sw, string field, object value)
        {
            sw.WriteLine(string.Format("{0}{1}", field, value));
        }

        #endregion
    }

    #endregion // SensorConfig v0.1.0.0
}
