/*
 * Exercises the text exporters end to end on small in-memory or file-backed data sets, comparing
 * the written file or the preview string line by line. Each test builds streams tagged with a
 * sensor source, appends records half a second apart from a fixed start and runs an exporter with
 * an options dictionary. The options switch flattening of compound values, numeric versus text
 * cells, elapsed versus absolute time, and degrees versus radians for angular rate. Alerts are
 * collected into a list, which stays empty except in the test where both exports are meant to
 * fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorteDex.Devices;
using TorteDex.Maths.Kinematics;
using TorteDex.Maths.LinearAlgebra;
using TorteDex.Maths.Navigation;
using TorteDex.SensorExplorer.Model.Data;
using TorteDex.SensorExplorer.Model.Data.Export;
using Xunit;

namespace TorteDex.SensorExplorer.Model.Tests
{
    public class TextExportTests
    {
        /// <summary>
        /// These source names end every header cell after " - "; having two sources lets tests
        /// check grouping by sensor and per-sensor files.
        /// </summary>
        private const string Imu = "Vn100.0100", Gps = "Vn200.0200";
        /// <summary>
        /// Matches the absolute timestamp cells written when ExportElapsedTime is false, e.g.
        /// 2026-03-02T14:05:09.500 for the second record.
        /// </summary>
        private const string TimeFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff";
        /// <summary>
        /// A fixed start for every record set, so the absolute timestamps asserted below are known
        /// in advance.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2026, 3, 2, 14, 5, 9);

        private static DataStream Stream(string name, Type type, string units, string source)
        {
            return new DataStream(name, type, units, source, 0);
        }

        /// <summary>
        /// Record i is stamped Start plus 0.5·i seconds, so elapsed cells read 0.000, 0.500, 1.000
        /// and so on; a record of nulls stands for a time with no readings.
        /// </summary>
        private static MemoryBackedDataSet Set(DataStream[] streams, params object[][] records)
        {
            var set = new MemoryBackedDataSet(streams);
            for (var i = 0; i < records.Length; i++)
                set.AppendRecord(new DataRecord(Start.AddSeconds(0.5 * i), records[i]));
            return set;
        }

        /// <summary>
        /// The preview-only tests pass a null SaveLocation because they write no file;
        /// IndividualFiles and ExportPlaybackPath are added per test where an exporter reads them.
        /// </summary>
        private static Dictionary<string, object> Options(string saveLocation, bool flatten = true, bool numeric = true, bool elapsed = true, bool degs = true)
        {
            return new Dictionary<string, object>
            {
                { "SaveLocation", saveLocation }, { "FlattenValues", flatten }, { "NumericValues", numeric },
                { "ExportElapsedTime", elapsed }, { "AngularRateInDegsSec", degs },
            };
        }

        /// <summary>
        /// Normalises CRLF and drops the trailing newline, so a text of n lines splits into exactly
        /// n strings with no empty last element.
        /// </summary>
        private static string[] Lines(string text)
        {
            return text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
        }

        [Fact]
        public void InterleavedExportWritesARecordedSetAndPreviewsTheSameText()
        {
            using (var folder = new TempFolder())
            {
                var streams = new[]
                {
                    Stream("AngularRate", typeof(Vector3), "degs/s", Imu), Stream("Temperature", typeof(double), "C", Imu),
                    Stream("OnBoardTimer", typeof(int), "n/a", Imu), Stream("YawPitchRoll", typeof(YawPitchRoll), "degs", Imu),
                };
                // The records are written to a file and loaded back below, so the export reads
                // through a file-backed set rather than the in-memory one.
                var recording = FileBackedDataSet_v0_1_3.CreateNew(streams, folder.File("run.dat"));
                // Stored angular rate is in radians per second: with AngularRateInDegsSec on, 1
                // becomes 1·180/π = 57.29578 and -2 becomes -114.5916, as the expected rows show.
                // The stored temperature loses 273.15, so 298.15 is written as 25.00.
                recording.AppendRecord(new DataRecord(Start, new object[] { new Vector3(1, -2, 0), 298.15, 42, YawPitchRoll.CreateFromDegs(10, -20, 30) }));
                recording.AppendRecord(new DataRecord(Start.AddSeconds(1.5), new object[] { new Vector3(0.5, 0, 0), 273.15, 43, YawPitchRoll.CreateFromDegs(-90, 0, 0.5) }));
                // StartTime equals the first record's time, so the elapsed cells read 0.000 and
                // 1.500.
                recording.StartTime = Start;
                recording.FinalizeRecording();

                var set = FileBackedDataSet_v0_1_3.Load(folder.File("run.dat"));
                var alerts = new List<string>();
                try
                {
                    var exporter = new InterleavedDataExporter();
                    exporter.ExportDataLog(set, Options(folder.File("run.txt")), Callers.Program(alerts), Callers.NoSensors());
                    var preview = exporter.RetrieveExportedDataLogPreview(set, Options(null), Callers.Program(alerts), Callers.NoSensors());

                    Assert.Equal(new[]
                    {
                        "Timestamp\tAngularRate.X (degs/s) - Vn100.0100\tAngularRate.Y (degs/s) - Vn100.0100\tAngularRate.Z (degs/s) - Vn100.0100" +
                        "\tTemperature (C) - Vn100.0100\tOnBoardTimer (n/a) - Vn100.0100\tYawPitchRoll.Yaw (degs) - Vn100.0100" +
                        "\tYawPitchRoll.Pitch (degs) - Vn100.0100\tYawPitchRoll.Roll (degs) - Vn100.0100",
                        "0.000\t+5.729578E+01\t-1.145916E+02\t+0.000000E+00\t25.00\t42\t+1.000000E+01\t-2.000000E+01\t+3.000000E+01",
                        "1.500\t+2.864789E+01\t+0.000000E+00\t+0.000000E+00\t0.00\t43\t-9.000000E+01\t+0.000000E+00\t+5.000000E-01",
                    }, File.ReadAllLines(folder.File("run.txt")));
                    // The preview, taken with no save location, must equal the written file
                    // exactly, line endings included.
                    Assert.Equal(File.ReadAllText(folder.File("run.txt")), preview);
                    Assert.Empty(alerts);
                }
                finally
                {
                    // Kept in finally so the loaded set is shut down even when an assertion
                    // throws, before TempFolder tries to delete the folder.
                    set.ProgramIsExiting();
                }
            }
        }

        private static MemoryBackedDataSet TwoSensorSet()
        {
            // The GPS gives a position every other record; its NaN pressure alone is no reading.
            var streams = new[] { Stream("Temperature", typeof(double), "C", Imu), Stream("Pressure", typeof(double), "kPa", Gps), Stream("Position", typeof(Location), "lla", Gps) };
            // Record 1 has a NaN pressure and no position, so the GPS has readings only at 0 s and
            // 1 s, while the IMU has readings at all three times.
            return Set(streams,
                new object[] { 290.0, 101.0, Location.CreateFromLla(37.5, -122.25, 10) },
                new object[] { 291.0, double.NaN, null },
                new object[] { 292.0, double.NaN, Location.CreateFromLla(38, -122, 20.5) });
        }

        [Fact]
        public void IndividualTimeScaleExportGivesEachSensorItsOwnTimeColumnAndPreviewsTheSameText()
        {
            using (var folder = new TempFolder())
            {
                var set = TwoSensorSet();
                var options = Options(folder.File("run.txt"));
                options.Add("IndividualFiles", false);
                var alerts = new List<string>();
                var exporter = new IndividualTimeScaleExporter();
                exporter.ExportDataLog(set, options, Callers.Program(alerts), Callers.NoSensors());

                // Each sensor's columns begin with its own Timestamp, and an empty column
                // separates the sensors. The GPS's second row is its record at 1 s, so it shows
                // 1.000 while the IMU shows 0.500, and its NaN pressure is written as NaN.
                // Temperature 290 is written as 290 − 273.15 = 16.85.
                Assert.Equal(new[]
                {
                    "Timestamp\tTemperature (C) - Vn100.0100\t\tTimestamp\tPressure (kPa) - Vn200.0200\tPosition.Latitude (lla) - Vn200.0200" +
                    "\tPosition.Longitude (lla) - Vn200.0200\tPosition.Altitude (lla) - Vn200.0200",
                    "0.000\t16.85\t\t0.000\t+1.010000E+02\t37.500000000\t-122.250000000\t10.000000000",
                    "0.500\t17.85\t\t1.000\tNaN\t38.000000000\t-122.000000000\t20.500000000",
                    // The GPS has no third record: its cells are left empty, as many as a real row.
                    "1.000\t18.85\t\t\t\t\t\t",
                }, File.ReadAllLines(folder.File("run.txt")));
                Assert.Equal(File.ReadAllText(folder.File("run.txt")), exporter.RetrieveExportedDataLogPreview(set, options, Callers.Program(alerts), Callers.NoSensors()));
                Assert.Empty(alerts);
            }
        }

        [Fact]
        public void IndividualFilesGiveEachSensorAFileOfItsOwnRecords()
        {
            using (var folder = new TempFolder())
            {
                var options = Options(folder.File("run.txt"), flatten: false, elapsed: false);
                options.Add("IndividualFiles", true);
                new IndividualTimeScaleExporter().ExportDataLog(TwoSensorSet(), options, Callers.Program(new List<string>()), Callers.NoSensors());

                // There is one file per sensor source, named from the save name plus the part of
                // the source after its dot.
                Assert.Equal(new[] { "run.0100.txt", "run.0200.txt" }, Directory.GetFiles(folder.Path).Select(Path.GetFileName).OrderBy(x => x));
                Assert.Equal(new[]
                {
                    "Timestamp\tTemperature (C) - Vn100.0100",
                    "2026-03-02T14:05:09.000\t16.85", "2026-03-02T14:05:09.500\t17.85", "2026-03-02T14:05:10.000\t18.85",
                }, File.ReadAllLines(folder.File("run.0100.txt")));
                // The record at 0.5 s, with NaN pressure and no position, gets no row.
                // Unflattened, the position is a single parenthesised cell. In this file the later
                // NaN pressure leaves its cell empty.
                Assert.Equal(new[]
                {
                    "Timestamp\tPressure (kPa) - Vn200.0200\tPosition (lla) - Vn200.0200",
                    "2026-03-02T14:05:09.000\t+1.010000E+02\t(37.500000000, -122.250000000, 10.000000000)",
                    "2026-03-02T14:05:10.000\t\t(38.000000000, -122.000000000, 20.500000000)",
                }, File.ReadAllLines(folder.File("run.0200.txt")));
            }
        }

        [Fact]
        public void ValuesAreFlattenedOrNotAndNumericOrText()
        {
            // Streams of two sources in mixed order: the table groups them by source.
            var streams = new[]
            {
                Stream("AngularRate", typeof(Vector3), "degs/s", Imu), Stream("GpsTow", typeof(double), "s", Gps),
                Stream("Attitude", typeof(Attitude), "degs", Imu), Stream("GpsWeek", typeof(ushort), "week", Gps),
                Stream("InsStatus", typeof(InsStatus), "n/a", Imu), Stream("GpsFix", typeof(GpsFixType), "n/a", Gps),
                Stream("LocalTimeAlignedToGps", typeof(DateTime), "n/a", Imu),
            };
            var set = Set(streams,
                new object[]
                {
                    new Vector3(1, -2, 0.5), 3600.0, new Attitude(YawPitchRoll.CreateFromDegs(10, -20.5, 30)), (ushort)1700,
                    new InsStatus { Mode = InsStatus.InsMode.Tracking, GpsFix = true, Error = InsStatus.InsError.None },
                    GpsFixType.Fix3D, Start.AddMilliseconds(250),
                },
                new object[streams.Length]);
            // GPS week 1700 began on 2012-08-05; GPS time then ran 16 s ahead of UTC.
            var localTime = new DateTime(2012, 8, 5, 0, 59, 44, DateTimeKind.Utc).ToLocalTime().ToString(TimeFormat);
            // Only the preview is taken, with null in place of the alert callback, and each line
            // is split into its tab-separated cells.
            Func<Dictionary<string, object>, string[][]> export = options =>
                Lines(new InterleavedDataExporter().RetrieveExportedDataLogPreview(set, options, null, Callers.NoSensors())).Select(x => x.Split('\t')).ToArray();

            // When values are flattened, Attitude expands through its YawPitchRoll and InsStatus
            // becomes three InsFilterStatus columns. GpsTow together with GpsWeek adds a
            // GpsTimestampLocalTime column after GpsWeek.
            var flat = export(Options(null, numeric: false));
            Assert.Equal(new[]
            {
                "Timestamp", "AngularRate.X (degs/s) - Vn100.0100", "AngularRate.Y (degs/s) - Vn100.0100", "AngularRate.Z (degs/s) - Vn100.0100",
                "Attitude.YawPitchRoll.Yaw (degs) - Vn100.0100", "Attitude.YawPitchRoll.Pitch (degs) - Vn100.0100", "Attitude.YawPitchRoll.Roll (degs) - Vn100.0100",
                "InsFilterStatus.Mode (n/a) - Vn100.0100", "InsFilterStatus.GpsFix (n/a) - Vn100.0100", "InsFilterStatus.Error (n/a) - Vn100.0100",
                "LocalTimeAlignedToGps (n/a) - Vn100.0100",
                "GpsTow (s) - Vn200.0200", "GpsWeek (week) - Vn200.0200", "GpsTimestampLocalTime (n/a) - Vn200.0200", "GpsFix (n/a) - Vn200.0200",
            }, flat[0]);
            // With NumericValues false, the GPS fix shows as the name Fix3D, while the INS mode
            // still shows as 2 and the fix flag as True; GpsTow keeps six decimals.
            Assert.Equal(new[]
            {
                "0.000", "+5.729578E+01", "-1.145916E+02", "+2.864789E+01", "+1.000000E+01", "-2.050000E+01", "+3.000000E+01",
                "2", "True", "0", "2026-03-02T14:05:09.250", "3600.000000", "1700", localTime, "Fix3D",
            }, flat[1]);
            // The all-null second record yields its elapsed time followed by 14 empty cells, one
            // for each flattened column.
            Assert.Equal(new[] { "0.500" }.Concat(Enumerable.Repeat("", 14)), flat[2]);

            // Unflattened, each compound value sits in one cell. With degrees off, the angular
            // rate header says rads/s and the stored (1, -2, 0.5) is written unconverted.
            var plain = export(Options(null, flatten: false, elapsed: false, degs: false));
            Assert.Equal(new[]
            {
                "Timestamp", "AngularRate (rads/s) - Vn100.0100", "Attitude (degs) - Vn100.0100", "InsStatus (n/a) - Vn100.0100",
                "LocalTimeAlignedToGps (n/a) - Vn100.0100", "GpsTow (s) - Vn200.0200",
                "GpsWeek (week) - Vn200.0200", "GpsTimestampLocalTime (n/a) - Vn200.0200", "GpsFix (n/a) - Vn200.0200",
            }, plain[0]);
            // NumericValues is on here, so the GPS fix is written as 3 rather than Fix3D, and
            // InsStatus joins its three numbers with " | ".
            Assert.Equal(new[]
            {
                "2026-03-02T14:05:09.000", "(1, -2, 0.5)", "(10, -20.5, 30)", "2 | 1 | 0", "2026-03-02T14:05:09.250",
                "3600.000000", "1700", localTime, "3",
            }, plain[1]);
            Assert.Equal(new[] { "2026-03-02T14:05:09.500" }.Concat(Enumerable.Repeat("", 8)), plain[2]);
        }

        [Fact]
        public void PreviewHoldsTheFirst200Records()
        {
            var streams = new[] { Stream("OnBoardTimer", typeof(int), "n/a", Imu) };
            var set = Set(streams, Enumerable.Range(0, 250).Select(i => new object[] { i }).ToArray());
            var lines = Lines(new IndividualTimeScaleExporter().RetrieveExportedDataLogPreview(set, Options(null), null, Callers.NoSensors()));
            // 250 records are appended but the preview stops at 200: one header line plus rows for
            // records 0 to 199, the last at 199 × 0.5 = 99.5 s.
            Assert.Equal(201, lines.Length);
            Assert.Equal("99.500\t199", lines[200]);
        }

        [Fact]
        public void ExportThatCannotBeWrittenAlertsTheUser()
        {
            using (var folder = new TempFolder())
            {
                var alerts = new List<string>();
                var set = Set(new[] { Stream("Temperature", typeof(double), "C", Imu) }, new object[] { 290.0 });
                // Holding the target open with FileShare.None keeps the exporter from opening it,
                // which yields the first alert rather than a thrown exception.
                using (new FileStream(folder.File("open.txt"), FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                {
                    new InterleavedDataExporter().ExportDataLog(set, Options(folder.File("open.txt")), Callers.Program(alerts), Callers.NoSensors());
                }
                var options = Options(folder.File("path.kml"));
                options.Add("ExportPlaybackPath", false);
                // The set has no Location stream, so the KML export raises the second alert; the
                // alerts appear in the order the exports ran.
                new KmlFileDataExporter().ExportDataLog(set, options, Callers.Program(alerts), Callers.NoSensors());

                Assert.Equal(new[]
                {
                    "Unable to Open File: It appears another program has the file '" + folder.File("open.txt") +
                    "' opened. Please make sure it is not opened in another program or try saving it as a different filename.",
                    "No Position Information: The DataSet does not contain any location information.",
                }, alerts);
            }
        }
    }
}
