/*
 * Imports sensor logs and filter-state exports into data sets and checks what they hold.
 * Tab-separated logs go through DataLogFile.Load, and their sensor names, streams and records are
 * checked against values built from the shared Start, Ypr, Rate and Place fields.
 * Vn200FilterStateFile reads text and MATLAB files at a given rate. Each test writes its input
 * into a TempFolder, reads every record through ReadAndEnd, which deletes the set after reading,
 * and compares values as type-name text through Describe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using csmatio.io;
using csmatio.types;
using TorteDex.Devices;
using TorteDex.Maths.Kinematics;
using TorteDex.Maths.LinearAlgebra;
using TorteDex.Maths.Navigation;
using TorteDex.SensorExplorer.Model.Data;
using Xunit;

namespace TorteDex.SensorExplorer.Model.Tests
{
    public class ImportTests
    {
        /// <summary>
        /// Base time of every log row; Time offsets it by seconds, so record timestamps can be
        /// checked as seconds from here.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2026, 3, 2, 10, 0, 0);
        private static readonly YawPitchRoll Ypr = YawPitchRoll.CreateFromDegs(10.5, -2.25, 3);
        /// <summary>
        /// Angular rate as logs write it, in degrees per second. RateInRads is the same rate in
        /// radians (90 → π/2, −45 → −π/4, 180 → π), the form the import yields.
        /// </summary>
        private static readonly Vector3 Rate = new Vector3(90, -45, 180);
        private static readonly Vector3 RateInRads = new Vector3(Math.PI / 2, -Math.PI / 4, Math.PI);
        private static readonly Location Place = Location.CreateFromLla(37.5, -122.25, 100.5);

        /// <summary>
        /// Joins cells with tabs into one log line; each cell goes through its own ToString, so
        /// Vector3 and YawPitchRoll values appear in their text forms.
        /// </summary>
        private static string Row(params object[] cells) => string.Join("\t", cells);

        /// <summary>
        /// Timestamp text to the millisecond, in the form the import reads back in these tests.
        /// </summary>
        private static string Time(double seconds) => Start.AddSeconds(seconds).ToString("yyyy-MM-ddTHH:mm:ss.fff");

        /// <summary>
        /// Turns a value into its type name and text so values of different kinds compare as
        /// strings. A Location is shown by its Lla vector, and null stays null so empty cells
        /// compare equal.
        /// </summary>
        private static string Describe(object value)
        {
            var location = value as Location;
            return value == null ? null : value.GetType().Name + " " + (location != null ? location.Lla.ToString() : value.ToString());
        }

        /// <summary>
        /// Cell of the record for the first stream with the given name; stream order and record
        /// data order share one index.
        /// </summary>
        private static object Value(IDataSet data, DataRecord record, string streamName) =>
            record.Data[Array.FindIndex(data.DataStreams, s => s.Name == streamName)];

        /// <summary>Reads every record, then ends the set's reader thread as the program does.</summary>
        private static List<DataRecord> ReadAndEnd(IDataSet data)
        {
            // The finally deletes the set even when reading throws.
            try
            {
                return data.ToList();
            }
            finally
            {
                (data as FileBackedDataSet_v0_1_3).Delete();
            }
        }

        [Fact]
        public void LogWithTwoSensorsIsImportedInTimeOrder()
        {
            using (var folder = new TempFolder())
            {
                var file = folder.File("log.txt");
                // Each sensor has its own Timestamp column followed by its values, so one row
                // carries one reading per sensor.
                File.WriteAllLines(file, new[]
                {
                    Row("Timestamp", "INS - YawPitchRoll (degs)", "INS - Acceleration (m/s^2)", "INS - UncompensatedAngularRate (deg/s)",
                        "INS - Temperature (C)", "INS - InsFilterStatus (n/a)", "Timestamp", "GPS - Attitude.YawPitchRoll (degs)",
                        "GPS - Position (lla)", "GPS - TimeAccuracy (s)", "GPS - GpsWeek (week)", "GPS - GpsTimestampLocalTime (n/a)", "GPS - GpsFix (n/a)", "GPS - NumberOfSatellites (n/a)"),
                    Row(Time(1), Ypr, new Vector3(1, 2, 3), Rate, 25.5, "Tracking | True | None",
                        Time(0.5), Ypr, Place.Lla, 0.125, 2400, Time(3 * 3600), "Fix3D", 9),
                    // The old "a, b, c" text, empty cells, and times that the import puts in order.
                    Row(Time(0), "", "4, 5, 6", "", "", "", Time(2), "", "", "", "", "", "", ""),
                });

                // The second argument is the folder the import is given alongside the log path.
                var result = DataLogFile.Load(file, folder.Path);
                var records = ReadAndEnd(result.Data);

                // The import closed the log.
                File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None).Dispose();
                // Sensor names follow first appearance in the header. Stream names drop the sensor
                // prefix and units: InsFilterStatus becomes InsStatus, Attitude.YawPitchRoll
                // becomes Attitude, and TimeAccuracy becomes GpsTimeUncertainty. Neither Timestamp
                // column nor GpsTimestampLocalTime gives a stream, so 14 columns give 11 streams.
                Assert.Equal(new[] { "INS", "GPS" }, result.SensorNames);
                Assert.Equal(new[]
                {
                    "YawPitchRoll INS", "Acceleration INS", "UncompensatedAngularRate INS", "Temperature INS", "InsStatus INS",
                    "Attitude GPS", "Position GPS", "GpsTimeUncertainty GPS", "GpsWeek GPS", "GpsFix GPS", "NumberOfSatellites GPS"
                }, result.Data.DataStreams.Select(s => s.Name + " " + result.DataStreamToSensorNameMap[s]));
                // Index 7 is GpsTimeUncertainty, read as float from the plain text 0.125.
                Assert.Equal(typeof(float), result.Data.DataStreams[7].Type);
                Assert.Equal(Start, result.Data.StartTime);
                // The rows hold times 1, 0.5, 0 and 2 s. Each sensor's timestamp makes its own
                // record, so sorting gives 0, 0.5, 1, 2 and a duration of 2 s from first to last.
                Assert.Equal(TimeSpan.FromSeconds(2), result.Data.Duration);
                Assert.Equal(new[] { 0, 0.5, 1, 2 }, records.Select(r => (r.Timestamp - Start).TotalSeconds));

                // Five nulls stand for the INS streams, which come first; the six GPS streams
                // follow them.
                var none = new object[5];
                // Expected INS values: angular rate in radians, temperature 25.5 °C as 298.65 K,
                // and the status text parsed into mode and GPS fix.
                var insRow = new object[] { Ypr, new Vector3(1, 2, 3), RateInRads, 25.5 + 273.15, new InsStatus { Mode = InsStatus.InsMode.Tracking, GpsFix = true } };
                // Expected GPS values, each numeric cell in its stream's type: float, ushort and
                // byte.
                var gpsRow = new object[] { new Attitude(Ypr), Place, 0.125f, (ushort)2400, GpsFixType.Fix3D, (byte)9 };
                // Record 0 is the INS half of the second row, at 0 s; only the comma text gives a
                // value.
                Assert.Equal(new object[] { null, new Vector3(4, 5, 6), null, null, null }.Concat(new object[6]).Select(Describe), records[0].Data.Select(Describe));
                Assert.Equal(none.Concat(gpsRow).Select(Describe), records[1].Data.Select(Describe));
                Assert.Equal(insRow.Concat(new object[6]).Select(Describe), records[2].Data.Select(Describe));
                // The GPS half of the second row, at 2 s, has only empty cells and still gives a
                // record, all of nulls.
                Assert.All(records[3].Data, Assert.Null);
            }
        }

        [Fact]
        public void SplitColumnsSwitchTheLogToOneNumberPerColumn()
        {
            using (var folder = new TempFolder())
            {
                var file = folder.File("split.txt");
                // Each value is split into one column per part: yaw, pitch, roll; latitude,
                // longitude, altitude; mode, fix, error; and X, Y, Z.
                File.WriteAllLines(file, new[]
                {
                    Row("Timestamp", "GPS - Attitude.YawPitchRoll.Yaw (degs)", "GPS - Attitude.YawPitchRoll.Pitch (degs)", "GPS - Attitude.YawPitchRoll.Roll (degs)",
                        "GPS - Position.Latitude (deg)", "GPS - Position.Longitude (deg)", "GPS - Position.Altitude (m)",
                        "GPS - InsFilterStatus.Mode (n/a)", "GPS - InsFilterStatus.GpsFix (n/a)", "GPS - InsFilterStatus.Error (n/a)",
                        "GPS - UncompensatedAngularRate.X (deg/s)", "GPS - UncompensatedAngularRate.Y (deg/s)", "GPS - UncompensatedAngularRate.Z (deg/s)"),
                    Row(Time(0), 10.5, -2.25, 3, 37.5, -122.25, 100.5, 2, 1, 0, 90, -45, 180),
                });

                var result = DataLogFile.Load(file, folder.Path);
                var record = ReadAndEnd(result.Data).Single();

                // With a GPS yaw column present, the split yaw, pitch and roll come back as an
                // Attitude, not a bare YawPitchRoll.
                Assert.Equal(Describe(new Attitude(Ypr)), Describe(Value(result.Data, record, "Attitude")));
                Assert.Equal(Describe(Place), Describe(Value(result.Data, record, "Position")));
                // Split status columns hold numbers: mode 2, fix 1 and error 0 read back as
                // Tracking, True and None.
                Assert.Equal("Tracking | True | None", Value(result.Data, record, "InsStatus").ToString());
                Assert.Equal(Describe(RateInRads), Describe(Value(result.Data, record, "UncompensatedAngularRate")));
                // Each group of split columns makes one stream, named without its part suffix.
                Assert.Equal(new[] { "Attitude", "Position", "InsStatus", "UncompensatedAngularRate" }, result.Data.DataStreams.Select(s => s.Name));

                // With no GPS yaw column, the first column of any split value switches the log.
                file = folder.File("ins.txt");
                File.WriteAllLines(file, new[]
                {
                    Row("Timestamp", "INS - YawPitchRoll.Yaw (degs)", "INS - YawPitchRoll.Pitch (degs)", "INS - YawPitchRoll.Roll (degs)",
                        "INS - AngularRate.X (deg/s)", "INS - AngularRate.Y (deg/s)", "INS - AngularRate.Z (deg/s)"),
                    Row(Time(0), 10.5, -2.25, 3, 90, -45, 180),
                });
                result = DataLogFile.Load(file, folder.Path);
                record = ReadAndEnd(result.Data).Single();
                // Here the yaw, pitch and roll columns give a plain YawPitchRoll, and the rate
                // columns give radians.
                Assert.Equal(new object[] { Ypr, RateInRads }.Select(Describe), record.Data.Select(Describe));
            }
        }

        /// <summary>WGS-84 geodetic to ECEF metres.</summary>
        private static double[] Ecef(Location place)
        {
            // e² = f(2 − f) is the squared eccentricity derived from the flattening.
            const double a = 6378137.0, f = 1 / 298.257223563, e2 = f * (2 - f);
            double lat = place.Lla.X * Math.PI / 180, lon = place.Lla.Y * Math.PI / 180, h = place.Lla.Z;
            // n is the prime vertical radius at this latitude; the height adds along the normal,
            // and z uses n(1 − e²) because the ellipsoid is flattened at the poles.
            double n = a / Math.Sqrt(1 - e2 * Math.Sin(lat) * Math.Sin(lat));
            return new[] { (n + h) * Math.Cos(lat) * Math.Cos(lon), (n + h) * Math.Cos(lat) * Math.Sin(lon), (n * (1 - e2) + h) * Math.Sin(lat) };
        }

        private static void AssertClose(Vector3 expected, Vector3 actual, int digits)
        {
            // The third argument of Assert.Equal rounds both values to that many decimal places
            // before comparing.
            Assert.Equal(expected.X, actual.X, digits);
            Assert.Equal(expected.Y, actual.Y, digits);
            Assert.Equal(expected.Z, actual.Z, digits);
        }

        /// <summary>The set starts at its first record, which the file keeps to the millisecond.</summary>
        private static void AssertStartAndDuration(IDataSet data, List<DataRecord> records, TimeSpan duration)
        {
            // Ticks must fall in 0 to TicksPerMillisecond − 1, so the start lies at most just
            // under a millisecond after the first record and never before it.
            Assert.InRange((data.StartTime - records[0].Timestamp).Ticks, 0, TimeSpan.TicksPerMillisecond - 1);
            Assert.Equal(duration, data.Duration);
        }

        [Fact]
        public void FilterStateTextFileGivesAttitudeAndPositionFromItsColumns()
        {
            using (var folder = new TempFolder())
            {
                // s = √½, so (0, 0, s, s) is a quarter turn and (0, 0, 0, 1) is no turn; the
                // attitudes asserted below show these as yaw 90 and 0.
                var s = Math.Sqrt(0.5);
                // Each row's last three cells are Place in ECEF metres. Negating z in the later
                // rows mirrors it across the equator, giving latitude −37.5 with longitude and
                // height unchanged.
                var ecef = Ecef(Place);
                var file = folder.File("state.txt");
                File.WriteAllLines(file, new[]
                {
                    Row(0, 0, s, s, 9, 9, 9, ecef[0], ecef[1], ecef[2]),
                    Row(0, 0, 0, 1, 9, 9, 9, ecef[0], ecef[1], -ecef[2]),
                    Row(0, 0, 0, 1, 9, 9, 9, ecef[0], ecef[1], -ecef[2]),
                });

                // The rate of 400 passed below sets the spacing of the generated timestamps.
                var import = new Vn200FilterStateFile();
                import.LoadFromTextFile(file, folder.Path, 400);
                var records = ReadAndEnd(import.Data);
                // Opening with FileShare.None succeeds only if no other handle is open, so this
                // shows the loader closed the text file.
                File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None).Dispose();

                // Progress has moved past zero by the time loading returns.
                Assert.True(import.LongOperationPercentStatus > 0);
                Assert.Equal(new[] { "Attitude", "Position", "Quaternion" }, import.Data.DataStreams.Select(x => x.Name));
                // 400 Hz: 2.5 ms apart, with no rounding that adds up.
                Assert.Equal(TimeSpan.FromMilliseconds(5), records[2].Timestamp - records[0].Timestamp);
                AssertStartAndDuration(import.Data, records, TimeSpan.FromMilliseconds(5));
                AssertClose(new Vector3(90, 0, 0), ((Attitude)records[0].Data[0]).AsYpr.ToVector3InDegs(), 9);
                AssertClose(new Vector3(0, 0, 0), ((Attitude)records[1].Data[0]).AsYpr.ToVector3InDegs(), 9);
                AssertClose(Place.Lla, ((Location)records[0].Data[1]).Lla, 6);
                AssertClose(new Vector3(-37.5, -122.25, 100.5), ((Location)records[1].Data[1]).Lla, 6);
                // Rounding to 12 digits hides floating-point noise; the third stream keeps the
                // file's quaternion components in their order.
                Assert.Equal(new[] { 0, 0, s, s }.Select(v => Math.Round(v, 12)), ((Quaternion)records[0].Data[2]).ToArray().Select(v => Math.Round(v, 12)));
            }
        }

        [Fact]
        public void MatlabFilesGiveARecordPerColumn()
        {
            using (var folder = new TempFolder())
            {
                var s = Math.Sqrt(0.5);
                // 26 rows by 2 columns, each column one record. Rows 0 to 3 hold the quaternion
                // and rows 23 to 25 latitude, longitude and height; all other rows stay zero.
                var state = Enumerable.Range(0, 26).Select(r => new double[2]).ToArray();
                state[2][0] = s;
                state[3][0] = s;
                // Column 1 holds only (0, 0, 0, 1), the identity quaternion that record 1 must
                // give back.
                state[3][1] = 1;
                state[23][0] = 37.5;
                state[24][0] = -122.25;
                state[25][0] = 100.5;
                new MatFileWriter(folder.File("state.mat"), new List<MLArray> { new MLDouble("x_sto_lla", state) }, true);
                // Nine rows by three columns; each column is a record, its rows taken three at a
                // time as Vector3 values. Only column 0 carries numbers.
                var raw = new[] { 1, 2, 3, 0.5, 0.25, -1, Math.PI / 2, -Math.PI, 0 }.Select(v => new[] { v, 0, 0 }).ToArray();
                new MatFileWriter(folder.File("raw.mat"), new List<MLArray> { new MLDouble("se_raw_data", raw) }, false);

                // The rate of 10 passed below spaces records 0.1 s apart.
                var import = new Vn200FilterStateFile();
                import.LoadFromMatlabFile(folder.File("state.mat"), folder.Path, 10);
                var records = ReadAndEnd(import.Data);
                Assert.True(import.LongOperationPercentStatus > 0);
                // Two columns give two records; at 10 Hz they are 0.1 s apart, which is also the
                // duration.
                Assert.Equal(2, records.Count);
                AssertStartAndDuration(import.Data, records, TimeSpan.FromSeconds(0.1));
                AssertClose(new Vector3(90, 0, 0), ((Attitude)records[0].Data[0]).AsYpr.ToVector3InDegs(), 9);
                Assert.Equal(Describe(Place), Describe(records[0].Data[1]));
                Assert.Equal(Describe(new Quaternion(0, 0, 0, 1)), Describe(records[1].Data[2]));

                var rawImport = new Vn200FilterStateFile();
                rawImport.LoadMatlabRawSensorDataFromFile(folder.File("raw.mat"), folder.Path, 10);
                records = ReadAndEnd(rawImport.Data);
                Assert.True(rawImport.LongOperationPercentStatus > 0);
                // Three columns at 10 Hz give records 0.1 s apart and a duration of 0.2 s.
                Assert.Equal(3, records.Count);
                Assert.Equal(new[] { new Vector3(1, 2, 3), new Vector3(0.5, 0.25, -1), new Vector3(Math.PI / 2, -Math.PI, 0) }.Select(Describe),
                             records[0].Data.Select(Describe));
                Assert.Equal(0.1, (records[1].Timestamp - records[0].Timestamp).TotalSeconds, 6);
                AssertStartAndDuration(rawImport.Data, records, TimeSpan.FromSeconds(0.2));
            }
        }
    }
}
