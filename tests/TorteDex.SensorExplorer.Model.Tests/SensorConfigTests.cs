/*
 * Tests SensorConfig.SaveSensorConfiguration on VN-100 and VN-200 devices whose registers are
 * preset with SetRegister. The file must hold a header line and a blank line, then one "label:
 * value" line per field, two blank lines, and a "[Transaction Log]" section. That section must
 * equal the terminal rendering of the traffic the port carried during the save. The "Supports…"
 * flags on Vn100 decide which fields appear, and some flags swap single-port fields for per-port
 * ones. Save captures the traffic and checks this frame, then returns the field lines for
 * comparison. SaveFails checks that a save which throws releases its file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorteDex.Common;
using TorteDex.Communication;
using TorteDex.Devices;
using TorteDex.Maths.LinearAlgebra;
using TorteDex.SensorExplorer.Model.SensorConfigs;
using TorteDex.SensorExplorer.Model.Tools.Terminal;
using Xunit;
using static TorteDex.Devices.VnDevice;

namespace TorteDex.SensorExplorer.Model.Tests
{
    public class SensorConfigTests
    {
        /// <summary>
        /// One fixed matrix serves both as the value written into every matrix register and as the
        /// expected text, through Text.
        /// </summary>
        private static readonly Matrix Rotation = new Matrix(new double[,] { { 1, 0, 0 }, { 0, 0, -1 }, { 0, 1, 0 } });

        /// <summary>
        /// Each n gives a distinct vector: V(14) is (14, 14.25, -14), so a value showing up in the
        /// wrong field is caught, and the fractional part exercises the number formatting.
        /// </summary>
        private static Vector3 V(double n) => new Vector3(n, n + 0.25, -n);

        /// <summary>
        /// Builds expected field text the way the file shows it: vectors and matrices through
        /// ToString(true), everything else through ToString, joined by single spaces.
        /// </summary>
        private static string Text(params object[] values) =>
            string.Join(" ", values.Select(v => v is Vector ? ((Vector)v).ToString(true) : v is Matrix ? ((Matrix)v).ToString(true) : v.ToString()));

        [Fact]
        public void Vn100FileHoldsEveryFieldItSupportsAndTheTraffic()
        {
            // True turns on every capability flag, so this file has the largest set of fields.
            var vn100 = NewVn100(true);
            // A string put into a float register makes the save throw; the valid value set next
            // lets the following save succeed on the same device and port.
            vn100.SetRegister("IndoorHeadingModeControl", "unreadable");
            SaveFails(vn100, SensorConfig.SaveSensorConfiguration);
            vn100.SetRegister("IndoorHeadingModeControl", 45.5f);

            var fields = Save(vn100, SensorConfig.SaveSensorConfiguration);

            // Expected order: the identification block, per-port serial fields, the common VN-100
            // fields, then the capability fields ending with indoor heading. Enum values read as
            // the number followed by the name in parentheses.
            Assert.Equal(FirstLines("VN-100", true)
                .Concat(new[]
                {
                    SensorConfig.SerialBaudRateFieldSerial1 + "115200", SensorConfig.SerialBaudRateFieldSerial2 + "921600",
                    SensorConfig.AsyncDataOutputTypeSerial1 + "1 (Yaw, Pitch, Roll)", SensorConfig.AsyncDataOutputTypeSerial2 + "4 (INS Solution)",
                    SensorConfig.AsyncDataOutputFreqSerial1 + "40", SensorConfig.AsyncDataOutputFreqSerial2 + "200"
                })
                .Concat(Vn100CommonLines())
                .Concat(new[]
                {
                    SensorConfig.CommunicationProtocolControlField + ProtocolText, SensorConfig.SynchronizationControlField + SyncText,
                    SensorConfig.FilterBasicControlField + "1 (ThreeDimensional) 1 (External) 0 (Internal) 1 (External) " + Text(V(14)),
                    SensorConfig.VpeBasicControlField + "1 (True) 1 (Relative) 1 (On) 0 (Off)",
                    SensorConfig.VpeMagnetometerBasicTuningField + Text(V(15), V(16), V(17)),
                    SensorConfig.VpeMagnetometerAdvancedTuningField + Text(V(18), V(19), 5.0.ToSensorString(), 6.0.ToSensorString(), 7.0.ToSensorString()),
                    SensorConfig.VpeAccelerometerBasicTuningField + Text(V(20), V(21), V(22)),
                    SensorConfig.VpeAccelerometerAdvancedTuningField + Text(V(23), V(24), 8.0.ToSensorString(), 9.0.ToSensorString(), 10.0.ToSensorString()),
                    SensorConfig.VpeGyroBasicTuningField + Text(V(25), V(26), V(27)),
                    SensorConfig.FilterStartupGyroBiasField + Text(V(28)),
                    SensorConfig.MagnetometerBasicCalibrationControlField + "1 (Run) 1 (UseCompensation) 5",
                    SensorConfig.IndoorHeadingModeControlField + 45.5f.ToSensorString()
                }), fields);
        }

        [Fact]
        public void Vn200FileHoldsItsFieldsOnceAndTheTraffic()
        {
            // No capability flags are set on this device.
            var vn200 = new Vn200(new VnSerialPort("COM3"));
            SetCommonRegisters(vn200, "VN-200");
            vn200.SetRegister("GpsConfiguration_PreFirmware1_0", Vn200.GpsMode_PreFirmware1_0.External, Vn200.NmeaGpsPackets.Rmc,
                              Vn200.NmeaGpsPackets.RmcAndGga, (byte)0);
            // GpsAntennaOffset is not yet set, and the save throws; setting it below is the only
            // change before the successful save.
            SaveFails(vn200, SensorConfig.SaveSensorConfiguration);
            vn200.SetRegister("GpsAntennaOffset", V(30));

            var fields = Save(vn200, SensorConfig.SaveSensorConfiguration);

            // Besides the shared registers, only the GPS fields follow. None of the VN-100 filter
            // or tuning fields appear, and no field is written twice.
            Assert.Equal(FirstLines("VN-200", true).Concat(new[]
            {
                SensorConfig.SerialBaudRateFieldSerial1 + "115200", SensorConfig.SerialBaudRateFieldSerial2 + "921600",
                SensorConfig.AsyncDataOutputTypeSerial1 + "1 (Yaw, Pitch, Roll)", SensorConfig.AsyncDataOutputTypeSerial2 + "4 (INS Solution)",
                SensorConfig.AsyncDataOutputFreqSerial1 + "40", SensorConfig.AsyncDataOutputFreqSerial2 + "200",
                SensorConfig.MagneticAndGravityReferenceVectorsField + Text(V(1), V(2)),
                SensorConfig.ReferenceFrameRotationField + Text(Rotation),
                SensorConfig.CommunicationProtocolControlField + ProtocolText, SensorConfig.SynchronizationControlField + SyncText,
                SensorConfig.GpsConfigurationField + "1 (External) 1 (Rmc) 3 (RmcAndGga) 0",
                SensorConfig.GpsAntennaOffsetField + Text(V(30))
            }), fields);
        }

        [Fact]
        public void Vn100WithoutCapabilitiesHasTheBasicFieldsForOneSerialPort()
        {
            // With all flags off, there is no user tag line, and single-port fields stand in for
            // the Serial1/Serial2 pairs.
            var fields = Save(NewVn100(false), SensorConfig.SaveSensorConfiguration);

            Assert.Equal(FirstLines("VN-100", false)
                .Concat(new[]
                {
                    SensorConfig.SerialBaudrateField + "115200", SensorConfig.BasicAsyncDataOutputType + "1 (Yaw, Pitch, Roll)",
                    SensorConfig.BasicAsyncDataOutputFreq + "40"
                })
                .Concat(Vn100CommonLines()), fields);
        }

        /// <summary>
        /// Each row names a flag, the labels that turning only that flag on adds, and the labels it
        /// removes, separated by "|"; null means the flag removes nothing.
        /// </summary>
        [Theory]
        [InlineData("SupportsUserTag", SensorConfig.UserTagField, null)]
        [InlineData("SupportsMultipleSerialPortsForBaudRate", SensorConfig.SerialBaudRateFieldSerial1 + "|" + SensorConfig.SerialBaudRateFieldSerial2,
                    SensorConfig.SerialBaudrateField)]
        [InlineData("SupportsMultipleSerialPortsForAsyncDataOutput",
                    SensorConfig.AsyncDataOutputTypeSerial1 + "|" + SensorConfig.AsyncDataOutputTypeSerial2 + "|" +
                    SensorConfig.AsyncDataOutputFreqSerial1 + "|" + SensorConfig.AsyncDataOutputFreqSerial2,
                    SensorConfig.BasicAsyncDataOutputType + "|" + SensorConfig.BasicAsyncDataOutputFreq)]
        [InlineData("SupportsCommunicationProtocolControl", SensorConfig.CommunicationProtocolControlField, null)]
        [InlineData("SupportsSynchronizationControl", SensorConfig.SynchronizationControlField, null)]
        [InlineData("SupportsFilterBasicControl", SensorConfig.FilterBasicControlField, null)]
        [InlineData("SupportsVpeBasicControl", SensorConfig.VpeBasicControlField, null)]
        [InlineData("SupportsVpeMagnetometerBasicTuning", SensorConfig.VpeMagnetometerBasicTuningField, null)]
        [InlineData("SupportsVpeMagnetometerAdvancedTuning", SensorConfig.VpeMagnetometerAdvancedTuningField, null)]
        [InlineData("SupportsVpeAccelerometerBasicTuning", SensorConfig.VpeAccelerometerBasicTuningField, null)]
        [InlineData("SupportsVpeAccelerometerAdvancedTuning", SensorConfig.VpeAccelerometerAdvancedTuningField, null)]
        [InlineData("SupportsVpeGyroBasicTuning", SensorConfig.VpeGyroBasicTuningField, null)]
        [InlineData("SupportsFilterStartupGyroBias", SensorConfig.FilterStartupGyroBiasField, null)]
        [InlineData("SupportsMagnetometerCalibrationControl", SensorConfig.MagnetometerBasicCalibrationControlField, null)]
        [InlineData("SupportsIndoorHeadingModeControl", SensorConfig.IndoorHeadingModeControlField, null)]
        public void EachCapabilityFlagSelectsItsOwnFields(string flag, string added, string replaced)
        {
            // The baseline is a save with every flag off; the second device differs by just the
            // one flag, set through reflection.
            var without = Labels(Save(NewVn100(false), SensorConfig.SaveSensorConfiguration));
            var vn100 = NewVn100(false);
            typeof(Vn100).GetProperty(flag).SetValue(vn100, true);
            var with = Labels(Save(vn100, SensorConfig.SaveSensorConfiguration));

            // Except keeps the order of the first sequence, so the added labels must appear in the
            // file in the order listed in the row.
            Assert.Equal(added.Split('|'), with.Except(without));
            Assert.Equal(replaced?.Split('|') ?? new string[0], without.Except(with));
        }

        /// <summary>
        /// Expected renderings of the protocol and synchronization registers set in
        /// SetCommonRegisters: each enum becomes "number (name)" and plain integers stay as they
        /// are, so SyncInEdge.Falling reads "1 (Falling)" and the count 3 reads "3".
        /// </summary>
        private const string ProtocolText = "1 (SyncInCount) 2 (InsStatus) 3 (SyncOutCount) 1 (VpeStatus) 2 (Crc16) 1 (Checksum8) 1 (SendError)";
        private const string SyncText = "1 (Imu) 1 (Falling) 3 2 (ImuReady) 1 (Positive) 7 8";

        /// <summary>
        /// The identification block every file starts with; the user tag line appears only when
        /// that capability is on, and the COM port comes last.
        /// </summary>
        private static IEnumerable<string> FirstLines(string model, bool userTag) =>
            new[] { SensorConfig.ModelNumberField + model, SensorConfig.FirmwareVersionField + "2.1.0.0", SensorConfig.HardwareRevisionField + "3",
                    SensorConfig.SerialNumberField + "0100123456" }
                .Concat(userTag ? new[] { SensorConfig.UserTagField + "bench" } : new string[0])
                .Concat(new[] { SensorConfig.ComPortField + "COM3" });

        /// <summary>
        /// Fields written for every VN-100 whatever its flags, in file order. The
        /// MagnetometerCompensation and AccelerationCompensation registers land in the hard/soft
        /// iron and accelerometer compensation fields.
        /// </summary>
        private static IEnumerable<string> Vn100CommonLines() => new[]
        {
            SensorConfig.MagneticAndGravityReferenceVectorsField + Text(V(1), V(2)),
            SensorConfig.FilterMeasurementsVarianceParametersField + Text(0.5.ToSensorString(), V(10), V(11), V(12)),
            SensorConfig.MagneticHardSoftIronCompensationParametersField + Text(Rotation, new Vector(new[] { 1.0, 2.0, 3.0 })),
            SensorConfig.FilterActiveTuningParametersField + Text(1.5f.ToSensorString(), 2.5f.ToSensorString(), 3.5f.ToSensorString(), 4.5f.ToSensorString()),
            SensorConfig.AccelerometerCompensationField + Text(Rotation, V(13)),
            SensorConfig.ReferenceFrameRotationField + Text(Rotation),
            SensorConfig.AccelerometerGainField + "1 (SixG)"
        };

        /// <summary>
        /// Registers both models share. Baud rate, output type and frequency each take two values,
        /// one per serial port; depending on the flags the file shows both or only the first.
        /// </summary>
        private static void SetCommonRegisters(VnDevice device, string model)
        {
            device.SetRegister("ModelNumber", model);
            device.SetRegister("FirmwareVersion", "2.1.0.0");
            device.SetRegister("HardwareRevision", "3");
            device.SetRegister("SerialNumber", "0100123456");
            device.SetRegister("UserTag", "bench");
            device.SetRegister("SerialBaudrate", 115200, 921600);
            device.SetRegister("AsyncDataOutputType", AsyncDataOutputType.YawPitchRoll, AsyncDataOutputType.InsSolution);
            device.SetRegister("AsyncDataOutputFrequency", 40, 200);
            device.SetRegister("MagneticAndGravityReferenceVectors", V(1), V(2));
            device.SetRegister("ReferenceFrameRotation", Rotation);
            device.SetRegister("CommunicationProtocolControl", CountMode.SyncInCount, StatusMode.InsStatus, CountMode.SyncOutCount,
                               StatusMode.VpeStatus, ChecksumMode.Crc16, ChecksumMode.Checksum8, ErrorMode.SendError);
            device.SetRegister("SynchronizationControl", SyncInMode.Imu, SyncInEdge.Falling, 3, SyncOutMode.ImuReady, SyncOutPolarity.Positive, 7, 8);
        }

        /// <summary>
        /// Every public property whose name starts with "Supports" is set through reflection, so a
        /// newly added flag is covered without changing the tests.
        /// </summary>
        private static Vn100 NewVn100(bool supportsAll)
        {
            var vn100 = new Vn100(new VnSerialPort("COM3"));
            foreach (var flag in typeof(Vn100).GetProperties().Where(p => p.Name.StartsWith("Supports")))
            {
                flag.SetValue(vn100, supportsAll);
            }

            SetCommonRegisters(vn100, "VN-100");
            vn100.SetRegister("FilterMeasurementsVarianceParameters", 0.5f, V(10), V(11), V(12));
            vn100.SetRegister("MagnetometerCompensation", Rotation, new Vector(new[] { 1.0, 2.0, 3.0 }));
            vn100.SetRegister("FilterActiveTuningParameters", 1.5f, 2.5f, 3.5f, 4.5f);
            vn100.SetRegister("AccelerationCompensation", Rotation, V(13));
            vn100.SetRegister("AccelerometerGain", Vn100.AccelGain.SixG);
            vn100.SetRegister("FilterBasicControl", MagneticMode.ThreeDimensional, ExternalSensorMode.External, ExternalSensorMode.Internal,
                              ExternalSensorMode.External, V(14));
            vn100.SetRegister("VpeBasicControl", true, HeadingMode.Relative, FilteringMode.On, TuningMode.Off);
            vn100.SetRegister("VpeMagnetometerBasicTuning", V(15), V(16), V(17));
            vn100.SetRegister("VpeMagnetometerAdvancedTuning", V(18), V(19), 5.0, 6.0, 7.0);
            vn100.SetRegister("VpeAccelerometerBasicTuning", V(20), V(21), V(22));
            vn100.SetRegister("VpeAccelerometerAdvancedTuning", V(23), V(24), 8.0, 9.0, 10.0);
            vn100.SetRegister("VpeGyroBasicTuning", V(25), V(26), V(27));
            vn100.SetRegister("FilterStartupGyroBias", V(28));
            vn100.SetRegister("MagnetometerBasicCalibrationControl", HsiMode.Run, HsiOutput.UseCompensation, 5);
            vn100.SetRegister("IndoorHeadingModeControl", 45.5f);
            return vn100;
        }

        /// <summary>
        /// Keeps each line's label through ": ", so "X: 5" becomes "X: "; the theory compares these
        /// prefixes so that values do not matter.
        /// </summary>
        private static IEnumerable<string> Labels(IEnumerable<string> fields) => fields.Select(f => f.Substring(0, f.IndexOf(": ") + 2)).ToList();

        /// <summary>
        /// A save whose device query throws closes its file and leaves no handler on the port, so a later save logs the
        /// traffic once.
        /// </summary>
        private static void SaveFails<T>(T device, Action<T, string, SensorConfig.PercentCompleteCallback> save) where T : VnDevice
        {
            // GetTempFileName creates the file, so the save writes over an existing file.
            var file = Path.GetTempFileName();
            // Any exception type counts; null is passed for the progress callback.
            Assert.ThrowsAny<Exception>(() => save(device, file, null));
            // Opening with FileShare.None succeeds only if no handle on the file is still open,
            // which proves the failed save closed it.
            using (File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
            }

            File.Delete(file);
        }

        /// <summary>
        /// Saves the device's file and checks its frame: the header, and the transaction log, which must be the traffic
        /// the port carried, as the terminal renders it, one request per field read. Returns the field lines.
        /// </summary>
        private static string[] Save<T>(T device, Action<T, string, SensorConfig.PercentCompleteCallback> save) where T : VnDevice
        {
            var traffic = new List<TerminalSystem.SentReceiveData>();
            // The handlers are attached before saving so that every chunk sent and received is
            // kept in order, with its time stamp and direction.
            device.AssociatedSafeSimpleStream.DataSent += (s, e) => traffic.Add(new TerminalSystem.SentReceiveData(e.TimeStamp, e.Data, false));
            device.AssociatedSafeSimpleStream.DataReceived += (s, e) => traffic.Add(new TerminalSystem.SentReceiveData(e.TimeStamp, e.Data, true));
            // A fresh folder per save; the finally block deletes it even when an assertion fails.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            try
            {
                var file = Path.Combine(folder, "sensor.txt");
                save(device, file, null);
                var text = File.ReadAllText(file);
                var logStart = text.IndexOf("[Transaction Log]");
                // Only the text before the log is split; the log itself is compared as a whole
                // below.
                var lines = text.Substring(0, logStart).Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                // Drops the two header lines and the two trailing blank lines: 24 lines give 20
                // fields.
                var fields = lines.Skip(2).Take(lines.Length - 4).ToArray();

                Assert.Equal(new[] { SensorConfig.HeaderText + "0.1.0.0", "" }, lines.Take(2));
                Assert.Equal(new[] { "", "" }, lines.Skip(lines.Length - 2));
                // There is one send fewer than there are field lines, so 20 fields must come with
                // 19 sent chunks.
                Assert.Equal(fields.Length - 1, traffic.Count(t => !t.WasReceived));
                bool? lastWasReceived;
                bool inReturnControl;
                // The out values are not used; the log must equal the heading plus the rendering
                // of the captured traffic, ending with one newline.
                Assert.Equal("[Transaction Log]" + TerminalSystem.ConvertToTerminalDisplay(traffic, null, out lastWasReceived, false, out inReturnControl) +
                             Environment.NewLine, text.Substring(logStart));
                return fields;
            }
            finally
            {
                // A recursive delete, so the saved file goes with the folder.
                Directory.Delete(folder, true);
            }
        }
    }
}
