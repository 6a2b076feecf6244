/*
 * Checks the INS debug and INS state exporters, which split a recorded set into three
 * tab-separated tables: IMU, INS (or INS state) and GPE. Record builds a file-backed set with one
 * packet per record, each packet a dictionary of stream values from Imu, Gpe, Navigation, Ins or
 * InsState. The tests export it through Export or Preview, then read cells by header name within a
 * sensor's column group through AssertRow. The packets' microsecond timers let the tests check
 * GPS-aligned times: a row is timed from its sensor's last GPE packet plus the timer difference.
 * Each test deletes its set in a finally block.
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
using TorteDex.SensorExplorer.Model.ProgramSystem;
using Xunit;

namespace TorteDex.SensorExplorer.Model.Tests
{
    public class InsExportTests
    {
        /// <summary>
        /// Two source ids; the second one's streams come after the first one's, as group 1 in
        /// AssertRow.
        /// </summary>
        private const string SensorA = "Vn200.0100", SensorB = "Vn200.0200";
        /// <summary>
        /// Seconds of week in GPE packets; the export shows it with six decimals, and navigation
        /// packets add 25 ms to it.
        /// </summary>
        private const double Tow = 396000.25;
        private const ushort Week = 2408;
        private static readonly DateTime T0 = new DateTime(2026, 3, 2, 14, 5, 9);
        // GPS time: weeks and seconds of week from 1980-01-06, less the 16 leap seconds.
        private static readonly DateTime GpsTime = new DateTime(1980, 1, 6).AddDays(7 * Week).AddSeconds(Tow - 16).ToLocalTime();

        /// <summary>
        /// Name, type and units for every stream a packet may hold. Record keeps this order and
        /// uses only the kinds some packet contains, so a table's column order follows this list.
        /// </summary>
        private static readonly (string Name, Type Type, string Units)[] Kinds =
        {
            ("Acceleration", typeof(Vector3), "m/s^2"), ("Magnetic", typeof(Vector3), "Gauss"),
            ("UncompensatedAngularRate", typeof(Vector3), "rads/s"), ("AngularRate", typeof(Vector3), "rads/s"),
            ("Temperature", typeof(double), "K"), ("Pressure", typeof(double), "kPa"), ("GpsTow", typeof(double), "s"),
            ("GpsWeek", typeof(ushort), "week"), ("InsStatus", typeof(InsStatus), "n/a"), ("Attitude", typeof(Attitude), "degs"),
            ("YawPitchRoll", typeof(YawPitchRoll), "degs"), ("Position", typeof(Location), "lla"),
            ("EstimatedPositionLla", typeof(Vector3), "lla"), ("EstimatedVelocityNed", typeof(Vector3), "m/s"),
            ("YawPitchRollUncertainty", typeof(Vector3), "degs"), ("EstimatedPositionUncertainty", typeof(float), "m"),
            ("EstimatedVelocityUncertainty", typeof(float), "m/s"), ("GpsFix", typeof(GpsFixType), "n/a"),
            ("NumberOfSatellites", typeof(byte), "n/a"), ("GpsPositionEcef", typeof(Vector3), "m"),
            ("GpsVelocityEcef", typeof(Vector3), "m/s"), ("GpsPositionAccuracyEcef", typeof(Vector3), "m"),
            ("GpsVelocityUncertainty", typeof(float), "m/s"), ("GpsTimeUncertainty", typeof(float), "s"),
            ("OnBoardTimer", typeof(int), "us"),
        };

        /// <summary>
        /// IMU packet: acceleration, magnetic field, rates in radians, temperature in kelvin and
        /// pressure, plus the microsecond timer that alignment uses.
        /// </summary>
        private static Dictionary<string, object> Imu(int timer) => new Dictionary<string, object>
        {
            ["Acceleration"] = new Vector3(0.125, -0.5, -9.75), ["Magnetic"] = new Vector3(0.25, 0.5, -0.75),
            ["UncompensatedAngularRate"] = new Vector3(Math.PI / 4, 0, -Math.PI / 2), ["Temperature"] = 298.15,
            ["Pressure"] = 101.325, ["OnBoardTimer"] = timer,
        };

        /// <summary>
        /// GPE packet: GPS week and time of week with fix, satellites and ECEF values. Its timer
        /// anchors the GPS-aligned times of later packets from the same sensor.
        /// </summary>
        private static Dictionary<string, object> Gpe(int timer) => new Dictionary<string, object>
        {
            ["GpsTow"] = Tow, ["GpsWeek"] = Week, ["GpsFix"] = GpsFixType.Fix3D, ["NumberOfSatellites"] = (byte)9,
            ["GpsPositionEcef"] = new Vector3(-2694044.5, -4266368.25, 3888310.75), ["GpsVelocityEcef"] = new Vector3(0.5, -0.25, 0.125),
            ["GpsPositionAccuracyEcef"] = new Vector3(1.5, 2.5, 3.5), ["GpsVelocityUncertainty"] = 0.25f,
            ["GpsTimeUncertainty"] = 0.5f, ["OnBoardTimer"] = timer,
        };

        /// <summary>Navigation values of both kinds, taken 25 ms after Gpe (the timer counts microseconds).</summary>
        private static Dictionary<string, object> Navigation(int timer) => new Dictionary<string, object>
        {
            ["GpsTow"] = Tow + 0.025, ["Attitude"] = new Attitude(YawPitchRoll.CreateFromDegs(10.5, -20.25, 30)),
            ["YawPitchRoll"] = YawPitchRoll.CreateFromDegs(10.5, -20.25, 30), ["Position"] = Location.CreateFromLla(37.422, -122.084, 12.5),
            ["EstimatedPositionLla"] = new Vector3(37.422, -122.084, 12.5), ["EstimatedVelocityNed"] = new Vector3(1.5, -0.5, 0.25),
            ["OnBoardTimer"] = timer,
        };

        /// <summary>
        /// INS packet: the navigation values plus week, filter status and uncertainties.
        /// </summary>
        private static Dictionary<string, object> Ins(int timer)
        {
            var ins = Navigation(timer);
            ins["GpsWeek"] = Week;
            ins["InsStatus"] = new InsStatus { Mode = InsStatus.InsMode.Tracking, GpsFix = true, Error = InsStatus.InsError.None };
            ins["YawPitchRollUncertainty"] = new Vector3(0.5, 0.25, 0.125);
            ins["EstimatedPositionUncertainty"] = 1.5f;
            ins["EstimatedVelocityUncertainty"] = 0.25f;
            return ins;
        }

        /// <summary>
        /// INS state packet: the navigation values plus acceleration and angular rate.
        /// </summary>
        private static Dictionary<string, object> InsState(int timer)
        {
            var insState = Navigation(timer);
            insState["Acceleration"] = new Vector3(0.25, -0.125, -9.5);
            insState["AngularRate"] = new Vector3(Math.PI / 2, -Math.PI / 4, 0);
            return insState;
        }

        /// <summary>
        /// Records a set as a sensor does: the streams its packets use, per sensor, and one packet of
        /// one sensor per record, 100 ms apart.
        /// </summary>
        private static FileBackedDataSet_v0_1_3 Record(string file, params (string Source, Dictionary<string, object> Packet)[] records)
        {
            // Kinds that no packet holds are dropped, so each set has only the streams its packets
            // need.
            var kinds = Kinds.Where(k => records.Any(r => r.Packet.ContainsKey(k.Name))).ToList();
            // Each distinct source, in order of first use, gets one stream per kept kind, so with
            // two sensors all of A's streams come before B's.
            var streams = records.Select(r => r.Source).Distinct()
                .SelectMany(source => kinds.Select(k => new DataStream(k.Name, k.Type, k.Units, source, 0))).ToArray();
            var set = FileBackedDataSet_v0_1_3.CreateNew(streams, file);
            for (var i = 0; i < records.Length; i++)
            {
                object value = null;
                // Each record fills only its own source's streams with values the packet has, and
                // every other cell is null. TryGetValue sets value before the conditional reads
                // it. Records are 100 ms apart, so the fourth is at T0 + 300 ms.
                set.AppendRecord(new DataRecord(T0.AddMilliseconds(100 * i), streams
                    .Select(s => s.SourceId == records[i].Source && records[i].Packet.TryGetValue(s.Name, out value) ? value : null).ToArray()));
            }
            // Recording is finalized before the set is handed to an exporter.
            set.FinalizeRecording();
            return set;
        }

        private static string Time(DateTime time)
        {
            // Quoted separators keep the text fixed whatever separators the current culture uses.
            return time.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff");
        }

        /// <summary>The IMU, INS (or INS state) and GPE tables as the export writes them.</summary>
        private static string[][] Export(DataExporter exporter, string insKey, IDataSet set, TempFolder folder, bool flatten, bool numeric)
        {
            // insKey differs by exporter: InsSaveLocation for the debug exporter,
            // InsStateSaveLocation for the state one.
            var options = new Dictionary<string, object>
            {
                ["SaveLocation"] = folder.File("imu.tsv"), [insKey] = folder.File("ins.tsv"), ["GpeSaveLocation"] = folder.File("gpe.tsv"),
                ["FlattenValues"] = flatten, ["NumericValues"] = numeric,
            };
            exporter.ExportDataLog(set, options, Caller<IProgram>.Implement(), Callers.NoSensors());
            // No backing file may remain once the export returns.
            Assert.Empty(Directory.GetFiles(folder.Path, "*.exportBackingFile"));
            // Tables come back in IMU, INS, GPE order, each as lines whose first is the header.
            return new[] { "imu.tsv", "ins.tsv", "gpe.tsv" }.Select(name => File.ReadAllLines(folder.File(name))).ToArray();
        }

        private static string[] Preview(DataExporter exporter, IDataSet set, TempFolder folder)
        {
            var options = new Dictionary<string, object> { ["FlattenValues"] = true, ["NumericValues"] = true, ["ExportElapsedTime"] = false };
            var preview = exporter.RetrieveExportedDataLogPreview(set, options, Caller<IProgram>.Implement(), Callers.NoSensors());
            Assert.Empty(Directory.GetFiles(folder.Path, "*.exportBackingFile"));
            // Blank lines are dropped, so a preview's length is its header plus its rows.
            return preview.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Checks cells of a row by the name their header starts with, within one sensor's group
        /// (groups are split by an empty column); the row must have as many cells as the header.
        /// </summary>
        private static void AssertRow(string[] table, int row, int group, params (string Header, string Text)[] expected)
        {
            var headers = table[0].Split('\t');
            var cells = table[row].Split('\t');
            // Every row must be as wide as the header, padding included.
            Assert.Equal(headers.Length, cells.Length);
            var start = 0;
            // Group g starts one past the g-th empty header; for group 1, that is one past the
            // first empty column.
            for (var g = 0; g < group; g++)
                start = Array.IndexOf(headers, "", start) + 1;
            var end = Array.IndexOf(headers, "", start);
            // Keys are header text before the first space, so "Acceleration (m/s^2)" is found as
            // Acceleration; a header absent from the group throws at the lookup below.
            var byName = Enumerable.Range(start, (end < 0 ? headers.Length : end) - start).ToDictionary(i => headers[i].Split(' ')[0], i => cells[i]);
            // Both sides are joined as "header = text", so a failing cell is named in the message.
            Assert.Equal(expected.Select(e => e.Header + " = " + e.Text), expected.Select(e => e.Header + " = " + byName[e.Header]));
        }

        private static void AssertImuAndGpeTables(string[][] tables)
        {
            // One row per packet: a sensor's last record is not written again.
            Assert.Equal(new[] { 3, 2, 2 }, tables.Select(t => t.Length));
            // Row 1 is the first IMU packet, at T0. Rates π/4 and −π/2 show as 45 and −90 degrees
            // and 298.15 K as 25.00; with no GPE packet before it, the aligned time is empty.
            AssertRow(tables[0], 1, 0, ("Timestamp", Time(T0)), ("Acceleration", "(0.125, -0.5, -9.75)"), ("Magnetic", "(0.25, 0.5, -0.75)"),
                ("UncompensatedAngularRate", "(45, 0, -90)"), ("Temperature", "25.00"), ("Pressure", "+1.013250E+02"),
                ("OnBoardTimer", "900000"), ("AlignedGpsTimestampLocalTime", ""));
            // The on-board timer has wrapped since the GPE packet: 25000 + 1000000 - 950000 us.
            AssertRow(tables[0], 2, 0, ("Timestamp", Time(T0.AddMilliseconds(300))), ("OnBoardTimer", "25000"),
                ("AlignedGpsTimestampLocalTime", Time(GpsTime.AddMilliseconds(75))));
            // The GPE row is aligned to its own GPS time.
            AssertRow(tables[2], 1, 0, ("Timestamp", Time(T0.AddMilliseconds(100))), ("GpsTow", "396000.250000"), ("GpsWeek", "2408"),
                ("GpsTimestampLocalTime", Time(GpsTime)), ("GpsFix", "Fix3D"), ("NumberOfSatellites", "9"),
                ("GpsPositionEcef", "(-2.69404450000000000E+006, -4.26636825000000000E+006, 3.88831075000000000E+006)"),
                ("GpsVelocityEcef", "(0.5, -0.25, 0.125)"), ("GpsPositionAccuracyEcef", "(1.5, 2.5, 3.5)"),
                ("GpsVelocityUncertainty", "+2.500000E-01"), ("GpsTimeUncertainty", "+5.000000E-01"), ("OnBoardTimer", "950000"),
                ("AlignedGpsTimestampLocalTime", Time(GpsTime)));
        }

        [Fact]
        public void InsDebugExportWritesEachPacketOnceInItsTableWithGpsAlignedTimes()
        {
            using (var folder = new TempFolder())
            {
                // Packets at 0, 100, 200 and 300 ms: IMU, GPE, INS, IMU.
                var set = Record(folder.File("run.dat"), (SensorA, Imu(900000)), (SensorA, Gpe(950000)), (SensorA, Ins(975000)), (SensorA, Imu(25000)));
                try
                {
                    // The longer flattened tables written first are replaced, not overwritten in place.
                    Export(new InsDebugDataExporter(folder.Path), "InsSaveLocation", set, folder, true, true);
                    // Nested, textual values this time, as the rows below read them.
                    var tables = Export(new InsDebugDataExporter(folder.Path), "InsSaveLocation", set, folder, false, false);
                    AssertImuAndGpeTables(tables);
                    // Time of week 396000.275 puts the INS packet's GPS time 25 ms after the
                    // GPE's, matching its timer 25 000 µs after the GPE's 950 000.
                    AssertRow(tables[1], 1, 0, ("Timestamp", Time(T0.AddMilliseconds(200))), ("GpsTow", "396000.275000"), ("GpsWeek", "2408"),
                        ("GpsTimestampLocalTime", Time(GpsTime.AddMilliseconds(25))), ("InsStatus", "Tracking | True | None"),
                        ("Attitude.YawPitchRoll", "(10.5, -20.25, 30)"), ("Position", "(37.422000000, -122.084000000, 12.500000000)"),
                        ("EstimatedVelocityNed", "(1.5, -0.5, 0.25)"), ("YawPitchRollUncertainty", "(0.5, 0.25, 0.125)"),
                        ("EstimatedPositionUncertainty", "+1.500000E+00"), ("OnBoardTimer", "975000"),
                        ("AlignedGpsTimestampLocalTime", Time(GpsTime.AddMilliseconds(25))));
                }
                finally
                {
                    // The backing file is removed whether or not the assertions passed.
                    set.Delete();
                }
            }
        }

        [Fact]
        public void InsStateExportWritesEachPacketOnceInItsTableWithGpsAlignedTimes()
        {
            using (var folder = new TempFolder())
            {
                var set = Record(folder.File("run.dat"), (SensorA, Imu(900000)), (SensorA, Gpe(950000)), (SensorA, InsState(975000)), (SensorA, Imu(25000)));
                try
                {
                    // The state exporter writes the same IMU and GPE tables, with its middle table
                    // at InsStateSaveLocation.
                    var tables = Export(new InsStateImuGpeDataExporter(folder.Path), "InsStateSaveLocation", set, folder, false, false);
                    AssertImuAndGpeTables(tables);
                    // Angular rates π/2 and −π/4 rad/s show as 90 and −45 degrees.
                    AssertRow(tables[1], 1, 0, ("Timestamp", Time(T0.AddMilliseconds(200))), ("Acceleration", "(0.25, -0.125, -9.5)"),
                        ("AngularRate", "(90, -45, 0)"), ("GpsTow", "396000.275000"), ("YawPitchRoll", "(10.5, -20.25, 30)"),
                        ("EstimatedPositionLla", "(37.422000000, -122.084000000, 12.500000000)"), ("OnBoardTimer", "975000"),
                        ("AlignedGpsTimestampLocalTime", Time(GpsTime.AddMilliseconds(25))));
                }
                finally
                {
                    set.Delete();
                }
            }
        }

        [Fact]
        public void PreviewsMergeAnImuRecordWithTheNextNavigationRecordOfItsSensor()
        {
            using (var folder = new TempFolder())
            {
                // Packets at 0 to 400 ms: IMU, navigation, GPE, IMU, navigation; each navigation
                // packet follows the IMU packet it merges into.
                var debugSet = Record(folder.File("debug.dat"), (SensorA, Imu(900000)), (SensorA, Ins(975000)), (SensorA, Gpe(950000)), (SensorA, Imu(25000)), (SensorA, Ins(50000)));
                var stateSet = Record(folder.File("state.dat"), (SensorA, Imu(900000)), (SensorA, InsState(975000)), (SensorA, Gpe(950000)), (SensorA, Imu(25000)), (SensorA, InsState(50000)));
                try
                {
                    // Each motion record gives a row, the last one too, and the second record is merged.
                    var debugPreview = Preview(new InsDebugDataExporter(folder.Path), debugSet, folder);
                    var statePreview = Preview(new InsStateImuGpeDataExporter(folder.Path), stateSet, folder);
                    // A header plus one row for each of the two IMU records.
                    Assert.Equal(new[] { 3, 3 }, new[] { debugPreview.Length, statePreview.Length });
                    // The second navigation record goes to the second motion record, not the first.
                    AssertRow(debugPreview, 2, 0, ("Timestamp", Time(T0.AddMilliseconds(300))), ("GpsTow", "396000.275000"), ("OnBoardTimer", "25000"));
                    AssertRow(statePreview, 2, 0, ("Timestamp", Time(T0.AddMilliseconds(300))), ("GpsTow", "396000.275000"), ("OnBoardTimer", "25000"));
                    // In flattened numeric form, Tracking shows as mode 2 and a true fix as 1.
                    // GpsFix is empty, so the GPE packet's values are not in the row.
                    AssertRow(debugPreview, 1, 0, ("Timestamp", Time(T0)),
                        ("Acceleration.X", "+1.250000E-01"), ("UncompensatedAngularRate.X", "+4.500000E+01"), ("GpsTow", "396000.275000"),
                        ("InsFilterStatus.Mode", "2"), ("InsFilterStatus.GpsFix", "1"), ("GpsFix", ""), ("OnBoardTimer", "900000"));
                    // The options given leave out AngularRateInDegsSec, as for the debug preview.
                    AssertRow(statePreview, 1, 0, ("Timestamp", Time(T0)),
                        ("Acceleration.X", "+1.250000E-01"), ("AngularRate.X", "+9.000000E+01"), ("Attitude.YawPitchRoll.Yaw", "+1.050000E+01"),
                        ("GpsFix", ""), ("OnBoardTimer", "900000"));
                    // A set with no records previews as its headers alone.
                    var empty = new MemoryBackedDataSet(Kinds.Select(k => new DataStream(k.Name, k.Type, k.Units, SensorA, 0)).ToArray());
                    // Both exporters give a single header line for the empty set.
                    Assert.Equal(new[] { 1, 1 }, new DataExporter[] { new InsDebugDataExporter(folder.Path), new InsStateImuGpeDataExporter(folder.Path) }
                        .Select(exporter => Preview(exporter, empty, folder).Length));
                }
                finally
                {
                    debugSet.Delete();
                    stateSet.Delete();
                }
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FlattenedNumericTablesKeepEachSensorUnderItsHeadersAndPadASensorThatHasEnded(bool insState)
        {
            using (var folder = new TempFolder())
            {
                // The theory runs once for each navigation packet kind with its matching exporter.
                Func<int, Dictionary<string, object>> navigation = insState ? (Func<int, Dictionary<string, object>>)InsState : Ins;
                // Packets 100 ms apart: A IMU, A GPE, B IMU, B GPE, A navigation, B navigation, A
                // IMU. A's streams form group 0 and B's group 1.
                var set = Record(folder.File("run.dat"), (SensorA, Imu(900000)), (SensorA, Gpe(950000)), (SensorB, Imu(100000)), (SensorB, Gpe(150000)),
                    (SensorA, navigation(975000)), (SensorB, navigation(175000)), (SensorA, Imu(25000)));
                try
                {
                    var tables = insState
                        ? Export(new InsStateImuGpeDataExporter(folder.Path), "InsStateSaveLocation", set, folder, true, true)
                        : Export(new InsDebugDataExporter(folder.Path), "InsSaveLocation", set, folder, true, true);
                    // A has two IMU packets and B one, so the IMU table has a header and two rows;
                    // the INS and GPE tables each hold one row carrying both sensors.
                    Assert.Equal(new[] { 3, 2, 2 }, tables.Select(t => t.Length));
                    AssertRow(tables[0], 1, 0, ("Acceleration.X", "+1.250000E-01"), ("UncompensatedAngularRate.Z", "-9.000000E+01"),
                        ("Temperature", "25.00"), ("AlignedGpsTimestampLocalTime", ""));
                    // B has no GPE packet yet: A's does not time it.
                    AssertRow(tables[0], 1, 1, ("Timestamp", Time(T0.AddMilliseconds(200))), ("OnBoardTimer", "100000"), ("AlignedGpsTimestampLocalTime", ""));
                    // A's second IMU packet is 75 ms after A's GPE by the wrapped timer.
                    AssertRow(tables[0], 2, 0, ("OnBoardTimer", "25000"), ("AlignedGpsTimestampLocalTime", Time(GpsTime.AddMilliseconds(75))));
                    // B has no second IMU packet, so its group in row 2 is padded with empty
                    // cells.
                    AssertRow(tables[0], 2, 1, ("Timestamp", ""), ("Acceleration.X", ""), ("Acceleration.Z", ""), ("AlignedGpsTimestampLocalTime", ""));
                    // In B's GPE row, Fix3D shows as 3 in numeric form.
                    AssertRow(tables[2], 1, 1, ("GpsWeek", "2408"), ("GpsTimestampLocalTime", Time(GpsTime)), ("GpsFix", "3"),
                        ("GpsVelocityEcef.Y", "-2.500000E-01"), ("OnBoardTimer", "150000"), ("AlignedGpsTimestampLocalTime", Time(GpsTime)));
                    // B's navigation timer of 175 000 is 25 ms after B's GPE at 150 000, so it
                    // aligns to GPS time plus 25 ms.
                    AssertRow(tables[1], 1, 1, ("OnBoardTimer", "175000"), ("AlignedGpsTimestampLocalTime", Time(GpsTime.AddMilliseconds(25))),
                        insState ? ("AngularRate.X", "+9.000000E+01") : ("InsFilterStatus.GpsFix", "1"));
                }
                finally
                {
                    set.Delete();
                }
            }
        }
    }
}
