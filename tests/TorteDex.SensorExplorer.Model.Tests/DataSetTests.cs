using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using TorteDex.Communication;
using TorteDex.Devices;
using TorteDex.Maths.Kinematics;
using TorteDex.Maths.LinearAlgebra;
using TorteDex.Maths.Navigation;
using TorteDex.SensorExplorer.Model.Data;
using Xunit;

namespace TorteDex.SensorExplorer.Model.Tests
{
    public class DataSetTests
    {
        private static readonly DateTime Start = new DateTime(2026, 3, 2, 14, 5, 9, 123);

        private static DataStream[] AllKindsOfStreams()
        {
            Func<string, Type, string, DataStream> stream = (name, type, units) => new DataStream(name, type, units, "Vn200.0100", 0);
            return new[]
            {
                stream("Attitude", typeof(Attitude), "degs"), stream("YawPitchRoll", typeof(YawPitchRoll), "degs"),
                stream("Quaternion", typeof(Quaternion), "n/a"), stream("DirectionCosineMatrix", typeof(Dcm), "n/a"),
                stream("Acceleration", typeof(Vector3), "m/s^2"), stream("Position", typeof(Location), "lla"),
                stream("InsStatus", typeof(InsStatus), "n/a"), stream("GpsFix", typeof(GpsFixType), "n/a"),
                stream("SensorSaturation", typeof(SensorSaturation), "n/a"), stream("Temperature", typeof(double), "K"),
                stream("DeltaTime", typeof(float), "s"), stream("GpsWeek", typeof(ushort), "week"),
                stream("NumberOfSatellites", typeof(byte), "n/a"), stream("OnBoardTimer", typeof(int), "n/a"),
                stream("SyncInCount", typeof(uint), "n/a"), stream("TimeStartup", typeof(ulong), "ns"),
                stream("TimeUtc", typeof(DateTime), "n/a"), stream("Pressure", typeof(double), "kPa"),
            };
        }

        private static object[] AllKindsOfValues()
        {
            return new object[]
            {
                new Attitude(YawPitchRoll.CreateFromDegs(10.5, -20.25, 30)), YawPitchRoll.CreateFromDegs(-170, 45.125, 0.3),
                new Quaternion(0.1, 0.2, 0.3, Math.Sqrt(1 - 0.14)), new Dcm(1, 0, 0, 0, 0.6, -0.8, 0, 0.8, 0.6),
                new Vector3(0.125, -9.80665, 1e-7), Location.CreateFromLla(37.422, -122.084, 12.5),
                new InsStatus { Mode = (InsStatus.InsMode)2, GpsFix = true, Error = (InsStatus.InsError)0 }, (GpsFixType)3,
                (SensorSaturation)3, 298.15, 0.01f, (ushort)2400, (byte)9, 123456, 77u, 9876543210UL,
                new DateTime(2026, 3, 2, 14, 5, 9, 500), null,
            };
        }

        private static string Text(object value)
        {
            var location = value as Location;
            return location != null ? location.Lla.ToString() : value?.ToString();
        }

        [Fact]
        public void RecordedSetIsReadBackWithItsStreamsValuesAndHeader()
        {
            using (var folder = new TempFolder())
            {
                var file = folder.File("run.dat");
                var streams = AllKindsOfStreams();
                var values = AllKindsOfValues();
                var recording = FileBackedDataSet_v0_1_3.CreateNew(streams, file);
                recording.AppendRecord(new DataRecord(Start, values));
                recording.AppendRecord(new DataRecord(Start.AddSeconds(1), new object[streams.Length]));
                recording.Name = "Flight 7";
                recording.StartTime = Start;
                recording.Duration = TimeSpan.FromSeconds(1);
                recording.FinalizeRecording();

                var loaded = FileBackedDataSet_v0_1_3.Load(file);
                try
                {
                    Assert.Equal("Flight 7", loaded.Name);
                    Assert.Equal(Start, loaded.StartTime);
                    Assert.Equal(TimeSpan.FromSeconds(1), loaded.Duration);
                    Assert.Equal(2UL, loaded.RecordCount);
                    Assert.Equal(streams.Select(x => x.ToString()), loaded.DataStreams.Select(x => x.ToString()));
                    Assert.Equal(streams.Select(x => x.Type), loaded.DataStreams.Select(x => x.Type));

                    var records = loaded.ToList();
                    Assert.Equal(new[] { Start, Start.AddSeconds(1) }, records.Select(x => x.Timestamp));
                    Assert.Equal(values.Select(x => x?.GetType()), records[0].Data.Select(x => x?.GetType()));
                    Assert.Equal(values.Select(Text), records[0].Data.Select(Text));
                    Assert.All(records[1].Data, Assert.Null);
                    // A second enumeration starts again at the first record.
                    Assert.Equal(2, loaded.Count());
                }
                finally
                {
                    loaded.Delete();
                }
                Assert.False(File.Exists(file));
            }
        }

        [Fact]
        public void AppendRecordRefusesAWrongValueCountAndAStepBackInTime()
        {
            using (var folder = new TempFolder())
            {
                var streams = new[] { new DataStream("Temperature", typeof(double), "K", "DataImport", 0) };
                var fileBacked = FileBackedDataSet_v0_1_3.CreateNew(streams, folder.File("checks.dat"));
                foreach (IDataSet set in new IDataSet[] { fileBacked, new MemoryBackedDataSet(streams) })
                {
                    set.AppendRecord(new DataRecord(Start, new object[] { 1.0 }));
                    set.AppendRecord(new DataRecord(Start, new object[] { 2.0 }));
                    Assert.Throws<ArgumentException>(() => set.AppendRecord(new DataRecord(Start.AddSeconds(1), new object[] { 1.0, 2.0 })));
                    Assert.Throws<ArgumentException>(() => set.AppendRecord(new DataRecord(Start.AddSeconds(-1), new object[] { 3.0 })));
                    Assert.Equal(2UL, set.RecordCount);
                }

                // A record appended while the set is read is read too, and none before it is skipped
                // (more records than the 1000 read ahead, so the reading is not at the end).
                for (var i = 0; i < 1100; i++)
                    fileBacked.AppendRecord(new DataRecord(Start, new object[] { 3.0 }));
                Assert.Equal(1103, CountWhileAppending(fileBacked, new DataRecord(Start, new object[] { 4.0 })));
                fileBacked.FinalizeRecording();
                fileBacked.ProgramIsExiting();
            }
        }

        /// <summary>
        /// Reads the set, appending the record once the first one is read, and counts the records read.
        /// </summary>
        private static int CountWhileAppending(IDataSet set, DataRecord record)
        {
            var count = 0;
            using (var reading = set.GetEnumerator())
                for (; reading.MoveNext(); count++)
                    if (count == 0)
                        set.AppendRecord(record);
            return count;
        }

        [Fact]
        public void HeaderFieldsKeepToTheirBlock()
        {
            using (var folder = new TempFolder())
            {
                var file = folder.File("empty.dat");
                // A new set over an earlier one keeps nothing of it.
                var earlier = FileBackedDataSet_v0_1_3.CreateNew(new[] { new DataStream("Temperature", typeof(double), "K", "DataImport", 0) }, file);
                earlier.AppendRecord(new DataRecord(Start, new object[] { 1.0 }));
                earlier.FinalizeRecording();
                var recording = FileBackedDataSet_v0_1_3.CreateNew(new DataStream[0], file);
                Assert.Equal(DateTime.MinValue, recording.StartTime);
                Assert.Equal(TimeSpan.MinValue, recording.Duration);
                recording.Name = new string('n', 199);
                Assert.Throws<ArgumentException>(() => recording.Name = new string('m', 200));
                recording.FinalizeRecording();
                Assert.Equal(1024, new FileInfo(file).Length);

                var loaded = FileBackedDataSet_v0_1_3.Load(file);
                try
                {
                    Assert.Equal(new string('n', 199), loaded.Name);
                    Assert.Empty(loaded.DataStreams);
                    Assert.Equal(0UL, loaded.RecordCount);
                    Assert.Empty(loaded);
                }
                finally
                {
                    loaded.ProgramIsExiting();
                }

                File.WriteAllText(folder.File("other.dat"), "OtherFileType\0" + new string('x', 1010));
                Assert.Throws<ArgumentException>(() => FileBackedDataSet_v0_1_3.Load(folder.File("other.dat")));
            }
        }

        [Fact]
        public void CorruptLineRaisesTheEventAndEndsTheEnumeration()
        {
            using (var folder = new TempFolder())
            {
                var file = folder.File("corrupt.dat");
                var streams = new[] { new DataStream("Acceleration", typeof(Vector3), "m/s^2", "DataImport", 0) };
                var recording = FileBackedDataSet_v0_1_3.CreateNew(streams, file);
                recording.AppendRecord(new DataRecord(Start, new object[] { new Vector3(1, 2, 3) }));
                recording.AppendRecord(new DataRecord(Start.AddSeconds(1), new object[] { new Vector3(4, 5, 6) }));
                recording.FinalizeRecording();
                // The good lines and the corrupt line follow again; no reading must reach them.
                var corrupt = new[] { Start.AddSeconds(2).ToString("yyyy-MM-ddTHH:mm:ss.fff") + "\tnot a vector" };
                File.AppendAllLines(file, corrupt.Concat(File.ReadAllLines(file).Skip(1)).Concat(corrupt));

                var loaded = FileBackedDataSet_v0_1_3.Load(file);
                var corruptions = 0;
                // The handler's pause lets the enumeration ask for more before the end is marked.
                loaded.DataSetIsCorreupt += (sender, args) => { corruptions++; System.Threading.Thread.Sleep(50); };
                try
                {
                    for (var i = 0; i < 3; i++)
                        Assert.Equal(2, loaded.Count());
                    Assert.Equal(3, corruptions);
                }
                finally
                {
                    loaded.ProgramIsExiting();
                }
            }
        }

        /// <summary>
        /// Writes a set in the layout the older versions share: the 1024-byte header block of
        /// FileBackedDataSet_v0_1_1 (identifier, version, name, start time, duration, record
        /// count), then the column line, the record lines, a corrupt line, the last line again and
        /// another corrupt line.
        /// </summary>
        private static void WriteOldSet(string file, Version version, string startTime, params string[] lines)
        {
            var header = new byte[1024];
            Encoding.ASCII.GetBytes("FileBackedDataSet").CopyTo(header, 0);
            new[] { version.Major, version.Minor, version.Build, version.Revision }
                .SelectMany(BitConverter.GetBytes).ToArray().CopyTo(header, 100);
            Encoding.ASCII.GetBytes("Old run").CopyTo(header, 116);
            Encoding.ASCII.GetBytes(startTime).CopyTo(header, 316);
            Encoding.ASCII.GetBytes("00:00:01").CopyTo(header, 356);
            BitConverter.GetBytes((ulong)(lines.Length - 1)).CopyTo(header, 396);
            File.WriteAllBytes(file, header);
            File.AppendAllText(file, string.Join("\n", lines) + "\ncorrupt\n" + lines.Last() + "\ncorrupt\n");
        }

        private static DataRecord[] LoadOldSet(IDataSet set, params string[] expectedStreams)
        {
            Assert.Equal("Old run", set.Name);
            Assert.Equal(TimeSpan.FromSeconds(1), set.Duration);
            Assert.Equal(expectedStreams, set.DataStreams.Select(x => x.Name));
            // Every reading raises the event once and stops at the first corrupt line. The handler's
            // pause lets the enumeration ask for more before the end is marked.
            var corruptions = 0;
            set.DataSetIsCorreupt += (sender, args) => { corruptions++; System.Threading.Thread.Sleep(50); };
            var records = set.ToArray();
            for (var i = 1; i < 3; i++)
                Assert.Equal(records.Length, set.Count());
            Assert.Equal(3, corruptions);
            return records;
        }

        private static void AppendToOldSet<T>(string file, int build, Func<string, T> load, Action<T> delete) where T : IDataSet
        {
            var lines = new[] { "Timestamp\tTemperature{Double, K, 0, DataImport}" }.Concat(Enumerable.Repeat("2026-03-02T14:05:09.123\t290", 1100));
            WriteOldSet(file, new Version(0, 1, build, 0), "2026-03-02T14:05:09.123", lines.ToArray());
            var set = load(file);
            try
            {
                set.AppendRecord(new DataRecord(Start, new object[] { 291.0 }));
                Assert.Equal(1100, CountWhileAppending(set, new DataRecord(Start, new object[] { 292.0 })));
            }
            finally
            {
                delete(set);
            }
        }

        [Fact]
        public async Task Version0_1SetIsReadInTheOldVectorForm()
        {
            using (var folder = new TempFolder())
            {
                var file = folder.File("v01.dat");
                // A refused file is closed, so it can be written and loaded again.
                WriteOldSet(file, new Version(0, 1, 1, 0), "", "Timestamp");
                Assert.Throws<ArgumentException>(() => FileBackedDataSet_v0_1.Load(file));
                // So is one with a column of an unknown kind, whose values could not be matched.
                WriteOldSet(file, new Version(0, 1, 0, 0), Start.ToString(), "Timestamp\tWind{Double, m/s, 0, DataImport}\tPressure{Double, kPa, 0, DataImport}");
                Assert.Throws<NotSupportedException>(() => FileBackedDataSet_v0_1.Load(file));
                var status = new InsStatus { Mode = (InsStatus.InsMode)1, GpsFix = true, Error = (InsStatus.InsError)0 };
                WriteOldSet(file, new Version(0, 1, 0, 0), Start.AddMilliseconds(-123).ToString(),
                    "Timestamp\tLocation{Location, lla, 0, DataImport}\tAttitude{Attitude, degs, 0, DataImport}\tGpsTime{Double, s, 0, DataImport}\tInsFilterStatus{InsStatus, n/a, 0, DataImport}\tGpsWeek{UInt16, week, 0, DataImport}\tPositionAccuracy{Double, m, 0, DataImport}",
                    "2026-03-02T14:05:09.123\t(37.5, -122.25, 12)\t(10, 20, 30)\t1234.5\t" + status + "\t2400\t1.5",
                    "2026-03-02T14:05:10.123\t\t(11, 21, 31)\t1235.5\t\t2400\t");
                var set = FileBackedDataSet_v0_1.Load(file);
                try
                {
                    Assert.Equal(Start.AddMilliseconds(-123), set.StartTime);
                    var records = LoadOldSet(set, "Position", "Attitude", "GpsTow", "InsStatus", "GpsWeek", "EstimatedPositionUncertainty");
                    Assert.Equal(2, records.Length);
                    Assert.Equal(new[] { 37.5, -122.25, 12 }, ((Location)records[0].Data[0]).Lla.ToArray().Select(x => Math.Round(x, 9)));
                    Assert.Equal(11, ((Attitude)records[1].Data[1]).AsYpr.YawInDegs, 9);
                    Assert.Equal(1234.5, records[0].Data[2]);
                    Assert.Equal(status.ToString(), records[0].Data[3].ToString());
                    Assert.Equal((ushort)2400, records[0].Data[4]);
                    Assert.Equal(1.5f, records[0].Data[5]);
                    Assert.Null(records[1].Data[0]);
                }
                finally
                {
                    set.ProgramIsExiting();
                }

                // A corrupt first line ends the data with nothing queued; every reading returns.
                var corruptFile = folder.File("v01-corrupt.dat");
                WriteOldSet(corruptFile, new Version(0, 1, 0, 0), Start.ToString(),
                    "Timestamp\tAcceleration{Vector3, m/s^2, 0, DataImport}", "2026-03-02T14:05:09.123\t(0.12, x, -9.81)");
                var corrupt = FileBackedDataSet_v0_1.Load(corruptFile);
                try
                {
                    var reading = Task.Run(() => LoadOldSet(corrupt, "Acceleration"));
                    Assert.Same(reading, await Task.WhenAny(reading, Task.Delay(TimeSpan.FromSeconds(10))));
                    Assert.Empty(await reading);
                }
                finally
                {
                    corrupt.ProgramIsExiting();
                }
            }
        }

        [Fact]
        public void Version0_1_1SetIsRead()
        {
            using (var folder = new TempFolder())
            {
                var file = folder.File("v011.dat");
                var ypr = YawPitchRoll.CreateFromDegs(10, 20, 30);
                var dcm = new Dcm(1, 0, 0, 0, 0.6, -0.8, 0, 0.8, 0.6);
                WriteOldSet(file, new Version(0, 1, 1, 0), "2026-03-02T14:05:09.123",
                    "Timestamp\tAttitude{Attitude, degs, 0, DataImport}\tDirectionCosineMatrix{Dcm, n/a, 0, DataImport}\tGpsFix{GpsFixType, n/a, 0, DataImport}\tOnBoardTimer{Int32, n/a, 0, DataImport}\tTimeAccuracy{Double, s, 0, DataImport}",
                    "2026-03-02T14:05:09.123\t" + ypr + "\t" + dcm + "\t" + (GpsFixType)3 + "\t42\t0.25");
                var set = FileBackedDataSet_v0_1_1.Load(file);
                try
                {
                    Assert.Equal(Start, set.StartTime);
                    var record = LoadOldSet(set, "Attitude", "DirectionCosineMatrix", "GpsFix", "OnBoardTimer", "GpsTimeUncertainty").Single();
                    Assert.Equal(ypr.ToString(), ((Attitude)record.Data[0]).AsYpr.ToString());
                    Assert.Equal(dcm.ToString(), record.Data[1].ToString());
                    Assert.Equal((GpsFixType)3, record.Data[2]);
                    Assert.Equal(42, record.Data[3]);
                    Assert.Equal(0.25f, record.Data[4]);
                }
                finally
                {
                    set.ProgramIsExiting();
                }
            }
        }

        [Fact]
        public void Version0_1_2SetIsRead()
        {
            using (var folder = new TempFolder())
            {
                var file = folder.File("v012.dat");
                var lla = new Vector3(37.5, -122.25, 12);
                WriteOldSet(file, new Version(0, 1, 2, 0), "2026-03-02T14:05:09.123",
                    "Timestamp\tLocation{Location, lla, 0, DataImport}\tTemperature{Double, K, 0, DataImport}\tLocalTimeAlignedToGps{DateTime, n/a, 0, DataImport}\tVelocityAccuracy{Double, m/s, 0, DataImport}",
                    "2026-03-02T14:05:09.123\t" + lla + "\t298.15\t2026-03-02T14:05:09.500\t0.5");
                var set = FileBackedDataSet_v0_1_2.Load(file);
                try
                {
                    var record = LoadOldSet(set, "Position", "Temperature", "LocalTimeAlignedToGps", "EstimatedVelocityUncertainty").Single();
                    Assert.Equal(lla.ToString(), ((Location)record.Data[0]).Lla.ToString());
                    Assert.Equal(298.15, record.Data[1]);
                    Assert.Equal(Start.AddMilliseconds(377), record.Data[2]);
                    Assert.Equal(0.5f, record.Data[3]);
                }
                finally
                {
                    set.ProgramIsExiting();
                }

                // Each older version takes a record on a loaded set, and one appended while the set
                // is read leaves the reading where it was (up to the corrupt line).
                AppendToOldSet(folder.File("many.dat"), 0, FileBackedDataSet_v0_1.Load, x => x.Delete());
                AppendToOldSet(folder.File("many.dat"), 1, FileBackedDataSet_v0_1_1.Load, x => x.Delete());
                AppendToOldSet(folder.File("many.dat"), 2, FileBackedDataSet_v0_1_2.Load, x => x.Delete());
            }
        }

        /// <summary>
        /// Logs bytes from a stand-in device's port beside the set, and returns the side file's
        /// bytes once the set has closed it (about a second after the stop).
        /// </summary>
        private static byte[] LogRawBytes(IDataSet set, VnSerialPort port, string serialNumber, params byte[][] arrivals)
        {
            var sideFile = set.GetFileLocationForSensorRawData(serialNumber);
            var logged = File.Exists(sideFile) ? new FileInfo(sideFile).Length : 0;
            var device = new Vn200(port);
            device.SetRegister("SerialNumber", serialNumber);
            set.StartLoggingRawSensorData(new VnDevice[] { device });
            foreach (var bytes in arrivals)
                port.Receive(bytes);
            set.StopLoggingRawSensorData();
            port.Receive(new byte[] { 0x21 });

            TempFolder.WaitUntilWritten(sideFile, (int)logged + arrivals.Sum(x => x.Length));
            return File.ReadAllBytes(sideFile);
        }

        [Fact]
        public void RawSensorBytesAreLoggedBesideTheRecording()
        {
            using (var folder = new TempFolder())
            {
                // Another set, its side file and a note share the prefix "run" but not "run.".
                foreach (var other in new[] { "run2.dat", "run2.0100999999.dat", "run-notes.txt" })
                    File.WriteAllText(folder.File(other), "");
                var set = FileBackedDataSet_v0_1_3.CreateNew(new DataStream[0], folder.File("run.dat"));
                var port = new VnSerialPort("COM3");
                var logged = LogRawBytes(set, port, "0100123456", new byte[] { 0xFA, 0x00, 0x01 }, Encoding.ASCII.GetBytes("$VNYPR,1,2,3*55\r\n"));

                Assert.Equal(new byte[] { 0xFA, 0x00, 0x01 }.Concat(Encoding.ASCII.GetBytes("$VNYPR,1,2,3*55\r\n")), logged);
                Assert.Equal(new[] { "0100123456" }, set.GetRawDataSensorSerialNumbers());
                Assert.Equal(folder.File("run.0100123456.dat"), set.GetFileLocationForSensorRawData("0100123456"));
                // Logging starts again on the same port and goes on at the end of the side file.
                Assert.Equal(logged.Concat(new byte[] { 0x24 }), LogRawBytes(set, port, "0100123456", new byte[] { 0x24 }));
                set.Delete();
                Assert.Equal(3, Directory.GetFiles(folder.Path).Length);
            }
        }

        [Fact]
        public void Version0_1_2SetLogsRawSensorTextBesideIt()
        {
            using (var folder = new TempFolder())
            {
                var file = folder.File("old.dat");
                WriteOldSet(file, new Version(0, 1, 2, 0), "2026-03-02T14:05:09.123", "Timestamp\tTemperature{Double, K, 0, DataImport}");
                var set = FileBackedDataSet_v0_1_2.Load(file);
                var port = new VnSerialPort("COM3");
                var logged = LogRawBytes(set, port, "0100123457", Encoding.ASCII.GetBytes("$VNYPR,1,2,3*55\r\n"));

                Assert.Equal("$VNYPR,1,2,3*55\r\n", Encoding.ASCII.GetString(logged));
                // Logging starts again on the same port and goes on at the end of the file.
                Assert.Equal("$VNYPR,1,2,3*55\r\n$", Encoding.ASCII.GetString(LogRawBytes(set, port, "0100123457", new byte[] { 0x24 })));
                Assert.Equal(new[] { "0100123457" }, set.GetRawDataSensorSerialNumbers());
                set.Delete();
                Assert.Empty(Directory.GetFiles(folder.Path));
            }
        }

        [Fact]
        public void MemorySetKeepsItsRecordsInOrderAndTimesThem()
        {
            var streams = new[] { new DataStream("Temperature", typeof(double), "K", "DataImport", 0) };
            var set = new MemoryBackedDataSet(streams);
            var records = Enumerable.Range(0, 3).Select(i => new DataRecord(Start.AddSeconds(i), new object[] { 290.0 + i })).ToList();
            set.AppendRecord(records[0]);
            Assert.Equal(Start, set.StartTime);
            Assert.Equal(TimeSpan.Zero, set.Duration);
            set.AppendRecord(records[1]);
            set.AppendRecord(records[2]);

            Assert.Equal(records, set.ToList());
            Assert.Equal(3UL, set.RecordCount);
            Assert.Equal(TimeSpan.FromSeconds(2), set.Duration);
        }
    }
}
