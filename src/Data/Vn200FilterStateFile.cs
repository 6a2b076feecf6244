/*
 * Loads navigation filter output or raw sensor samples from a tab-separated text file or a MATLAB
 * file into a new file-backed data set, reporting progress through LongOperationPercentStatus as
 * it goes. Each loader declares its three streams and creates the data set in a uniquely named
 * .log file under the given folder. It then appends one record per input row or column, timed from
 * the record index and frequency. Last, it sets the start time and duration, publishes the set
 * through Data and finalizes it. Record values are stored in the order the streams are declared,
 * so the object array order must match that list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TorteDex.Maths;
using TorteDex.Maths.LinearAlgebra;
using TorteDex.Maths.Navigation;
using TorteDex.Maths.Kinematics;
using csmatio.io;
using csmatio.types;

namespace TorteDex.SensorExplorer.Model.Data
{
    public class Vn200FilterStateFile : ILongOperationStatus
    {
        ///<summary>
        /// Operation progress events
        ///</summary>
        public double LongOperationPercentStatus
        {
            // Runs from 0 toward 100; each loader resets it to 0 at the start and updates it once
            // per record.
            get;
            private set;
        }

        /// <summary>
        /// Set only after a load has appended all its records, so a load that throws part way
        /// leaves the previous value in place.
        /// </summary>
        public IDataSet Data { get; private set; }

        /// <summary>
        /// The time of the record at the given index: 50 Hz gives a 0.02 s step. It is worked out
        /// from the first record's time in ticks, so no rounding adds up.
        /// </summary>
        private static DateTime RecordTime(DateTime startTime, int index, double frequency)
        {
            // At 50 Hz, index 3 gives 3 * 10,000,000 / 50 = 600,000 ticks, 0.06 s after the start;
            // the index product is formed in long arithmetic before the division by frequency.
            return startTime.AddTicks((long)Math.Round(index * TimeSpan.TicksPerSecond / frequency));
        }

        public void LoadFromTextFile(string filename, string hotSaveFolderFullPath, double frequency)
        {
            LongOperationPercentStatus = 0.0;

            // The file is closed when the method ends, also when a line fails to parse.
            using var fs = File.OpenRead(filename);
            using var reader = new StreamReader(fs);

            var dataStreams = new List<DataStream>(new[]
                                                       {
                                                           new DataStream("Attitude", typeof (Attitude), "n/a", "DataImport", 0),
                                                           new DataStream("Position", typeof (Location), "n/a", "DataImport", 0),
                                                           new DataStream("Quaternion", typeof (Quaternion), "n/a", "DataImport", 0),
                                                       });

            // A new GUID per load keeps each import in its own log file in the hot-save folder.
            var logFileName = Guid.NewGuid() + ".log";
            var logFilePath = Path.Combine(hotSaveFolderFullPath, logFileName);
            var dataSet = FileBackedDataSet_v0_1_3.CreateNew(dataStreams.ToArray(), logFilePath);
            dataStreams.ForEach(ds => ds.Source = dataSet);

            // Timestamps are synthesised from the given frequency, starting at the current time;
            // the file holds no time column.
            var startTime = DateTime.Now;
            var timestamp = startTime;
            var recordCount = 0;

            while (!reader.EndOfStream)
            {
                // StreamReader reads ahead in blocks, so the underlying position, and with it this
                // percentage, moves in buffer-sized steps rather than line by line.
                LongOperationPercentStatus = 100.0 * reader.BaseStream.Position / reader.BaseStream.Length;

                var line = reader.ReadLine();
                // Fields are tab-separated and parsed with the current culture: 0 to 3 form the
                // quaternion and 7 to 9 the ECEF position, while fields 4 to 6 and any after 9 are
                // not read; a line with fewer than ten fields or a non-numeric field throws,
                // ending the load before Data is set.
                var splits = line.Split('\t');
                var quaternion = new Quaternion(double.Parse(splits[0]), double.Parse(splits[1]), double.Parse(splits[2]),
                                                double.Parse(splits[3]));

                var positionEcef = new Vector3(double.Parse(splits[7]), double.Parse(splits[8]), double.Parse(splits[9]));
                var positionLla = Location.CreateFromEcef(positionEcef.X, positionEcef.Y, positionEcef.Z);

                var attitude = new Attitude(quaternion);

                // The post-increment gives the first record index 0, so it lands exactly on
                // startTime.
                timestamp = RecordTime(startTime, recordCount++, frequency);
                var dr = new DataRecord(timestamp, new object[] {attitude, positionLla, quaternion});
                dataSet.AppendRecord(dr);
            }

            dataSet.StartTime = startTime;
            // Duration is the last record's time less the start: zero for one record, and zero for
            // an empty file because timestamp then keeps its initial value.
            dataSet.Duration = timestamp - startTime;

            this.Data = dataSet;
            dataSet.FinalizeRecording();
        }

        public void LoadFromMatlabFile(string filename, string hotSaveFolderFullPath, double frequency)
        {
            LongOperationPercentStatus = 0.0;

            var dataStreams = new List<DataStream>(new[]
                                                       {
                                                           new DataStream("Attitude", typeof (Attitude), "n/a", "DataImport", 0),
                                                           new DataStream("Position", typeof (Location), "n/a", "DataImport", 0),
                                                           new DataStream("Quaternion", typeof (Quaternion), "n/a", "DataImport", 0),
                                                       });

            var logFileName = Guid.NewGuid() + ".log";
            var logFilePath = Path.Combine(hotSaveFolderFullPath, logFileName);
            var dataSet = FileBackedDataSet_v0_1_3.CreateNew(dataStreams.ToArray(), logFilePath);
            dataStreams.ForEach(ds => ds.Source = dataSet);

            var startTime = DateTime.Now;
            var timestamp = startTime;

            var reader = new csmatio.io.MatFileReader(filename);
            // One record per column of the x_sto_lla matrix; if that array is not a double array,
            // the cast yields null and y.N throws.
            var y = reader.GetMLArray("x_sto_lla") as MLDouble;
            for (int i = 0; i < y.N; i++)
            {
                LongOperationPercentStatus = 100 * ((double)i) / y.N;
                Location location = null;
                var quaternion = new Quaternion(y.Get(0, i), y.Get(1, i), y.Get(2, i), y.Get(3, i));

                // Rows 23 to 25 hold latitude, longitude and altitude. An ArgumentException whose
                // parameter is named ecef is swallowed, so the record keeps a null position; the
                // MATLAB exporter writes zeros for such null values and the KML exporter skips
                // them.
                try { location = Location.CreateFromLla(y.Get(23, i), y.Get(24, i), y.Get(25, i)); }
                catch (ArgumentException ex) { if (ex.ParamName != "ecef") { throw; } }

                var attitude = new Attitude(quaternion);

                timestamp = RecordTime(startTime, i, frequency);
                var dr = new DataRecord(timestamp, new object[] { attitude, location, quaternion });
                dataSet.AppendRecord(dr);
            }

            dataSet.StartTime = startTime;
            dataSet.Duration = timestamp - startTime;

            this.Data = dataSet;
            dataSet.FinalizeRecording();
        }

        public void LoadMatlabRawSensorDataFromFile(string filename, string hotSaveFolderFullPath, double frequency)
        {
            LongOperationPercentStatus = 0.0;

            var dataStreams = new List<DataStream>(new[]
                                                       {
                                                           new DataStream("Acceleration", typeof (Vector3), "m/s^2", "DataImport", 0),
                                                           new DataStream("Magnetic", typeof (Vector3), "n/a", "DataImport", 0),
                                                           new DataStream("UncompensatedAngularRate", typeof (Vector3), "degs/s", "DataImport", 0),
                                                       });

            var logFileName = Guid.NewGuid() + ".log";
            var logFilePath = Path.Combine(hotSaveFolderFullPath, logFileName);
            var dataSet = FileBackedDataSet_v0_1_3.CreateNew(dataStreams.ToArray(), logFilePath);

            var startTime = DateTime.Now;
            var timestamp = startTime;

            var reader = new csmatio.io.MatFileReader(filename);
            // Rows 0 to 2 of se_raw_data are acceleration, 3 to 5 magnetic field and 6 to 8
            // angular rate, one record per column, matching the stream order declared above.
            var y = reader.GetMLArray("se_raw_data") as MLDouble;
            for(int i = 0; i < y.N; i++)
            {
                LongOperationPercentStatus = 100 * ((double)i)/y.N;
                var acceleration = new Vector3(y.Get(0, i), y.Get(1, i), y.Get(2, i));
                var magnetic = new Vector3(y.Get(3, i), y.Get(4, i), y.Get(5, i));
                // Angular rates are kept in rad/s, as the file gives them; the exporters write
                // them in the stream's "degs/s" units.
                var angularRates = new Vector3(y.Get(6, i), y.Get(7, i), y.Get(8, i));
                timestamp = RecordTime(startTime, i, frequency);
                var dr = new DataRecord(timestamp, new object[] { acceleration, magnetic, angularRates });
                dataSet.AppendRecord(dr);
            }

            dataSet.StartTime = startTime;
            dataSet.Duration = timestamp - startTime;

            this.Data = dataSet;
            dataSet.FinalizeRecording();
        }
    }
}
