/*
 * Reads a tab-separated sensor log into a new file-backed data set. Load opens the file and hands
 * the stream to LoadFromFile, which first scans the header line. There, Timestamp columns start
 * record groups, "name - ..." headers give sensor names, and header text patterns map columns to
 * typed DataStreams. It then creates storage under a fresh log name and points each stream's
 * Source at it. Every data row is parsed into DataRecords, one per Timestamp column, and the
 * records are appended sorted by timestamp. Finally StartTime and Duration are set and the
 * recording is finalized, with Data, SensorNames and DataStreamToSensorNameMap exposing the
 * results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TorteDex.Devices;
using TorteDex.Devices.CompositeData;
using TorteDex.Maths;
using TorteDex.Maths.Kinematics;
using TorteDex.Maths.LinearAlgebra;
using TorteDex.Maths.Navigation;

namespace TorteDex.SensorExplorer.Model.Data
{
    /// <summary>
    /// Instances come only from Load, since the constructor is private; each instance holds the
    /// result of reading one file.
    /// </summary>
    public class DataLogFile
    {
        private const string DataLoggingHotSaveFolder = "DataLogging";

        private DataLogFile()
        {
            
        }

        public Version FileVersion { get; private set; }
        public IDataSet Data { get; private set; }
        public string[] SensorNames { get; private set; }

        /// <summary>
        /// The file is opened here, read to its end by LoadFromFile and closed again, also when the
        /// load fails. The stored data goes to a new log file in hotSaveFolderFullPath, which must
        /// already be usable for CreateNew.
        /// </summary>
        public static DataLogFile Load(string filename, string hotSaveFolderFullPath)
        {
            DataLogFile result = new DataLogFile();
            using (var fileStream = File.OpenRead(filename))
            {
                // LoadFromFile fills Data, SensorNames and DataStreamToSensorNameMap on result
                // before it is returned.
                result.LoadFromFile(fileStream, null, hotSaveFolderFullPath);
            }
            return result;
        }

        private void LoadFromFile(Stream fileStream, Version versionOfFile, string hotSaveFolderFullPath)
        {
            StreamReader reader = new StreamReader(fileStream);

            // The first line must be the tab-separated header; an empty file gives null here, and
            // the Split below then throws NullReferenceException.
            string headersString = reader.ReadLine();

            string[] headers = headersString.Split(new[] { '\t' });

            DataStreamToSensorNameMap = new Dictionary<DataStream, string>();

            List<string> sensorNameList = new List<string>();

            // Index of the latest Timestamp column, or -1 until one is seen, so a "name - ..."
            // header before any Timestamp header throws KeyNotFoundException at
            // sensorColumnMap[timestampColumn].
            int timestampColumn = -1;
            // Keyed by Timestamp column index, and each list holds the sensor names seen in that
            // column's group without duplicates. The data loop uses only the keys, to spot
            // Timestamp cells.
            Dictionary<int, List<string>> sensorColumnMap = new Dictionary<int, List<string>>();


            // Maps each created stream to the column holding its value, or the first column of a
            // split value; the data loop finds streams by this column index.
            Dictionary<DataStream, int> dataStreamToColumnMap = new Dictionary<DataStream, int>();

            // Set once any header names the first column of a split value (a yaw, an X, a Dcm00, a
            // latitude or a filter mode). It then switches every composite value in the file to
            // the one-number-per-column layout.
            bool isSplitLayout = false;

            // One pass over the headers decides, per column, whether it opens a record group,
            // carries a sensor name and holds a stream value.
            for(int i = 0; i < headers.Length; i++)
            {
                var header = headers[i];

                string sensorName = null;

                // Both patterns are built anew for each header; only timestampColumn, the maps,
                // the sensor list and isSplitLayout carry over between columns.
                Regex timestampRegex = new Regex("^Timestamp");
                // The capture is greedy: "IMU A - Acceleration (m/s^2)" gives sensor "IMU A", and
                // "A - B - Yaw" gives "A - B".
                Regex sensorNameRegex = new Regex("(.+) - .+");

                var timestampMatch = timestampRegex.Match(header);
                var sensorNameMatch = sensorNameRegex.Match(header);

                // A header beginning with "Timestamp" starts a new row group. Each Timestamp column
                // opens a new DataRecord in every data row.
                if (timestampMatch.Success)
                {
                    timestampColumn = i;
                    sensorColumnMap.Add(i, new List<string>());
                    continue;
                }

                // A column with a sensor name is still tested for a stream below; only Timestamp
                // columns skip that, through the continue.
                if (sensorNameMatch.Success)
                {
                    sensorName = sensorNameMatch.Groups[1].Value;

                    if(!sensorNameList.Contains(sensorName))
                    {
                        sensorNameList.Add(sensorName);
                    }

                    if(!sensorColumnMap[timestampColumn].Contains(sensorName))
                    {
                        sensorColumnMap[timestampColumn].Add(sensorName);
                    }
                }

                // None of these patterns is anchored, and each ends in a space, so the name must
                // be followed by more header text such as a unit: "S - Temperature (C)" matches, a
                // bare "S - Temperature" does not.
                Regex gpsYPRRegex = new Regex("Attitude.YawPitchRoll ");
                Regex gpsAttitudeRegex = new Regex("Attitude ");
                Regex gpsYawInYPRRegex = new Regex("Attitude.YawPitchRoll.Yaw ");

                Regex insYPRRegex = new Regex("YawPitchRoll ");
                Regex insYawInYPRRegex = new Regex("YawPitchRoll.Yaw ");
                Regex insQuaternionRegex = new Regex("Quaternion ");
                Regex insXInQuaternionRegex = new Regex("Quaternion.X ");
                Regex insDcmRegex = new Regex("DirectionCosineMatrix ");
                Regex insDcm00Regex = new Regex("Dcm00 ");
                Regex accelerationRegex = new Regex("Acceleration ");
                Regex accelerationXRegex = new Regex("Acceleration.X ");
                Regex magneticRegex = new Regex("Magnetic ");
                Regex magneticXRegex = new Regex("Magnetic.X ");
                Regex angularRateRegex = new Regex("AngularRate ");
                Regex angularRateXRegex = new Regex("AngularRate.X ");
                Regex uncompensatedAngularRateRegex = new Regex("UncompensatedAngularRate ");
                Regex uncompensatedAngularRateXRegex = new Regex("UncompensatedAngularRate.X ");
                Regex temperatureRegex = new Regex("Temperature ");
                Regex timerRegex = new Regex("OnBoardTimer ");

                Regex gpsPositionRegex = new Regex("Position ");
                Regex gpsLatitudeInPositionRegex = new Regex("Position.Latitude ");
                Regex estimatedPositionRegex = new Regex("LatitudeLongitudeAltitude ");
                Regex estimatedLatitudeRegex = new Regex("Lla.X ");
                Regex gpsVelocityRegex = new Regex("Velocity ");
                Regex gpsXInVelocityRegex = new Regex("Velocity.X ");
                Regex attitudeAccuracyRegex = new Regex("AttitudeAccuracy ");
                Regex posAccuracyRegex = new Regex("PositionAccuracy ");
                Regex velAccuracyRegex = new Regex("VelocityAccuracy ");
                Regex timeAccuracyRegex = new Regex("TimeAccuracy ");

                Regex gpsTowRegex = new Regex("GpsTow ");
                Regex gpsWeekRegex = new Regex("GpsWeek ");
                Regex gpsTimestampRegex = new Regex("GpsTimestampLocalTime ");
                // Not after a '.', so the GPS fix column of a split InsFilterStatus is no stream.
                Regex gpsFixRegex = new Regex("(?<!\\.)GpsFix ");
                Regex numberOfSatellitesRegex = new Regex("NumberOfSatellites ");

                Regex insStatusRegex = new Regex("InsFilterStatus ");
                Regex insModeRegex = new Regex("InsFilterStatus.Mode ");     

                Regex pressureRegex = new Regex("Pressure ");

                var gpsYPRMatch = gpsYPRRegex.Match(header);
                var gpsAttitudeMatch = gpsAttitudeRegex.Match(header);
                var gpsYawInYPRMatch = gpsYawInYPRRegex.Match(header);

                var insYPRMatch = insYPRRegex.Match(header);
                var insYawInYPRMatch = insYawInYPRRegex.Match(header);
                var insQuaternionMatch = insQuaternionRegex.Match(header);
                var insXInQuaternionMatch = insXInQuaternionRegex.Match(header);
                var insDcmMatch = insDcmRegex.Match(header);
                var insDcm00Match = insDcm00Regex.Match(header);
                var accelerationMatch = accelerationRegex.Match(header);
                var accelerationXMatch = accelerationXRegex.Match(header);
                var magneticMatch = magneticRegex.Match(header);
                var magneticXMatch = magneticXRegex.Match(header);
                var angularRateMatch = angularRateRegex.Match(header);
                var angularRateXMatch = angularRateXRegex.Match(header);
                var uncompensatedAngularRateMatch = uncompensatedAngularRateRegex.Match(header);
                var uncompensatedAngularRateXMatch = uncompensatedAngularRateXRegex.Match(header);
                var temperatureMatch = temperatureRegex.Match(header);
                var timerMatch = timerRegex.Match(header);

                var gpsPositionMatch = gpsPositionRegex.Match(header);
                var gpsLatitudeInPositionMatch = gpsLatitudeInPositionRegex.Match(header);
                var estimatedPositionMatch = estimatedPositionRegex.Match(header);
                var estimatedLatitudeMatch = estimatedLatitudeRegex.Match(header);
                gpsVelocityRegex.Match(header);
                gpsXInVelocityRegex.Match(header);
                attitudeAccuracyRegex.Match(header);
                posAccuracyRegex.Match(header);
                velAccuracyRegex.Match(header);
                var timeAccuracyMatch = timeAccuracyRegex.Match(header);

                var gpsTowMatch = gpsTowRegex.Match(header);
                var gpsWeekMatch = gpsWeekRegex.Match(header);
                gpsTimestampRegex.Match(header);
                var gpsFixMatch = gpsFixRegex.Match(header);
                var numberOfSatellitesMatch = numberOfSatellitesRegex.Match(header);

                var insStatusMatch = insStatusRegex.Match(header);
                var insModeMatch = insModeRegex.Match(header);

                var pressureMatch = pressureRegex.Match(header);


                // Stays null for headers that no pattern names; such columns get no stream, and
                // their cells are skipped in every row.
                DataStream stream = null;

                // Branch order decides overlaps. "Attitude.YawPitchRoll " also contains
                // "YawPitchRoll ", so the GPS attitude test must come first. Likewise
                // "UncompensatedAngularRate " contains "AngularRate ", so it is tested before the
                // AngularRate branch.
                if (gpsYPRMatch.Success || gpsAttitudeMatch.Success || gpsYawInYPRMatch.Success)
                {                    
                    // In split layout this column holds the yaw, and the two columns after it hold
                    // pitch and roll.
                    stream = new DataStream("Attitude", typeof(Attitude), "degs", "DataImport", 0);
                }
                else if (insYPRMatch.Success || insYawInYPRMatch.Success)
                {                    
                    stream = new DataStream("YawPitchRoll", typeof(YawPitchRoll), "degs", "DataImport", 0);
                }
                else if (insQuaternionMatch.Success || insXInQuaternionMatch.Success)
                {                    
                    stream = new DataStream("Quaternion", typeof(Quaternion), "n/a", "DataImport", 0);
                }
                else if (insDcmMatch.Success || insDcm00Match.Success)
                {                    
                    stream = new DataStream("DirectionCosineMatrix", typeof(Dcm), "n/a", "DataImport", 0);
                }
                else if (accelerationMatch.Success || accelerationXMatch.Success)
                {                    
                    stream = new DataStream("Acceleration", typeof(Vector3), "m/s^2", "DataImport", 0);
                }
                else if (magneticMatch.Success || magneticXMatch.Success)
                {                    
                    stream = new DataStream("Magnetic", typeof(Vector3), "n/a", "DataImport", 0);
                }
                else if (uncompensatedAngularRateMatch.Success || uncompensatedAngularRateXMatch.Success)
                {                    
                    stream = new DataStream("UncompensatedAngularRate", typeof(Vector3), "degs/s", "DataImport", 0);
                }
                else if (angularRateMatch.Success|| angularRateXMatch.Success)
                {                    
                    stream = new DataStream("AngularRate", typeof(Vector3), "deg/s", "DataImport", 0);
                }
                else if (temperatureMatch.Success)
                {                    
                    stream = new DataStream("Temperature", typeof(double), "C", "DataImport", 0);
                }
                else if (timerMatch.Success)
                {                    
                    stream = new DataStream("OnBoardTimer", typeof(Int32), "n/a", "DataImport", 0);
                }
                else if (gpsPositionMatch.Success || gpsLatitudeInPositionMatch.Success)
                {                    
                    stream = new DataStream("Position", typeof(Location), "n/a", "DataImport", 0);
                }
                else if (estimatedPositionMatch.Success || estimatedLatitudeMatch.Success)
                {                    
                    // In split layout the Lla.X column is the first of three, read as a Vector3
                    // rather than as a Location.
                    stream = new DataStream("EstimatedPositionLla", typeof(Vector3), "n/a", "DataImport", 0);
                }
                else if(timeAccuracyMatch.Success)
                {                    
                    stream = new DataStream("GpsTimeUncertainty", typeof(float), "s", "DataImport", 0);
                }
                else if (gpsTowMatch.Success)
                {                    
                    stream = new DataStream("GpsTow", typeof(double), "s", "DataImport", 0);
                }
                else if (gpsWeekMatch.Success)
                {                    
                    stream = new DataStream("GpsWeek", typeof(UInt16), "week", "DataImport", 0);
                }
                else if (gpsFixMatch.Success)
                {                    
                    stream = new DataStream("GpsFix", typeof(GpsFixType), "n/a", "DataImport", 0);
                }
                else if (numberOfSatellitesMatch.Success)
                {                    
                    stream = new DataStream("NumberOfSatellites", typeof(Byte), "n/a", "DataImport", 0);
                }
                else if (insStatusMatch.Success || insModeMatch.Success)
                {                    
                    stream = new DataStream("InsStatus", typeof(InsStatus), "n/a", "DataImport", 0);
                }
                else if (pressureMatch.Success)
                {
                    stream = new DataStream("Pressure", typeof(double), "kPa", "DataImport", 0);
                }

                // These are the first-split-column patterns, whose text does not contain the
                // whole-value pattern (e.g. "Quaternion.X " lacks "Quaternion "), which is why
                // each branch above tests both. Mixing layouts across columns is not supported,
                // since the flag applies file-wide.
                if(gpsYawInYPRMatch.Success || insYawInYPRMatch.Success || insXInQuaternionMatch.Success || insDcm00Match.Success
                   || accelerationXMatch.Success || magneticXMatch.Success || angularRateXMatch.Success || uncompensatedAngularRateXMatch.Success
                   || gpsLatitudeInPositionMatch.Success || estimatedLatitudeMatch.Success || insModeMatch.Success)
                {
                    isSplitLayout = true;
                }

                // Only the first column of a split value gets a stream. In split layout the
                // remaining columns (.Y, .Z and so on) match none of the patterns.
                if(stream != null)
                {
                    // Each matching header creates its own DataStream, so two columns for the same
                    // quantity, such as two sensors' Acceleration, give two streams with the same
                    // name.
                    dataStreamToColumnMap.Add(stream, i);                    

                    if(sensorName != null)
                    {
                        // A stream whose header had no " - " sensor part gets no entry in this
                        // map.
                        DataStreamToSensorNameMap.Add(stream, sensorName);
                    }
                }
            }

            // Names in order of first appearance: headers for sensors A, B, A give [A, B].
            SensorNames = sensorNameList.ToArray();

            // A new GUID per load names the backing log, so loading the same file twice gives two
            // separate log files.
            var logFile = Guid.NewGuid() + ".log";
            string logFileFullPath = Path.Combine(hotSaveFolderFullPath, logFile);

            // Streams are passed in the Keys order of dataStreamToColumnMap; each value's slot is
            // later taken from the stream's position in dataStorage.DataStreams.
            FileBackedDataSet_v0_1_3 dataStorage = FileBackedDataSet_v0_1_3.CreateNew(dataStreamToColumnMap.Keys.ToArray(), logFileFullPath);
            
            // Every stream's Source points at the new storage before any row is read.
            foreach(DataStream ds in dataStreamToColumnMap.Keys)
            {
                ds.Source = dataStorage;
            }

            string line;

            // Collected in file order; they are sorted only after every row has been read.
            List<DataRecord> data = new List<DataRecord>();

            // Every line up to EndOfStream is a row. A Timestamp cell that DateTime.Parse cannot
            // read, including an empty one from a blank line, ends the load with FormatException.
            while (!reader.EndOfStream)
            {
                line = reader.ReadLine();

                string[] lineValues = line.Split(new[] { '\t' });

                // Holds the record opened by the latest Timestamp cell in this row; values to its
                // right are written into it.
                DataRecord record = null;

                for(int i = 0; i < lineValues.Length; i++)
                {
                    string value = lineValues[i];

                    // A Timestamp cell opens a new record, so a row with two Timestamp columns
                    // yields two records.
                    if (sensorColumnMap.ContainsKey(i))
                    {
                        record = new DataRecord();

                        // DateTime.Parse uses the current culture, as do the number parses below,
                        // so the file's date and decimal formats must match it.
                        DateTime timestamp = DateTime.Parse(value);
                        // One slot per stream, all starting null, so a stream with no value in
                        // this row stays null in the record.
                        object[] dataValues = new object[dataStreamToColumnMap.Keys.Count];

                        record.Timestamp = timestamp;
                        record.Data = dataValues;

                        data.Add(record);
                    }
                    else if(dataStreamToColumnMap.Values.Contains(i) && !string.IsNullOrEmpty(value))
                    {
                        // A value before the row's first Timestamp cell has no record to go into,
                        // so the load stops with an Exception.
                        if(record == null)
                        {
                            throw new Exception();
                        }

                        // Single finds the one stream stored at column i; each column gets at most
                        // one stream.
                        var stream = dataStreamToColumnMap.Single(kv => kv.Value == i).Key;

                        // index is the stream's slot in record.Data: the third stream in
                        // dataStorage.DataStreams writes Data[2].
                        int index = dataStorage.DataStreams.ToList().IndexOf(stream);

                        object parseResult = null;

                        switch (stream.Name)
                        {
                            case "Attitude":
                                if (isSplitLayout)
                                {
                                    // Cells i, i+1 and i+2 are read as yaw, pitch and roll in
                                    // degrees, e.g. 10, 0, 5.
                                    var eulerAngles = YawPitchRoll.CreateFromDegs(
                                        double.Parse(value), double.Parse(lineValues[i + 1]), double.Parse(lineValues[i + 2]));
                                
                                    parseResult = new Attitude(eulerAngles);
                                }
                                else
                                {
                                    try
                                    {
                                        // If YawPitchRoll.Parse rejects the cell with
                                        // FormatException, it is read as a bracketed list such as
                                        // "(10, 0, 5)" through ParseOldVector.
                                        parseResult = new Attitude(YawPitchRoll.Parse(value));
                                    }
                                    catch (FormatException)
                                    {
                                        parseResult = new Attitude(new YawPitchRoll(ParseOldVector(value)));
                                    }
                                }
                                break;
                            case "YawPitchRoll":
                                if (isSplitLayout)
                                {
                                    parseResult = YawPitchRoll.CreateFromDegs(
                                        double.Parse(value), double.Parse(lineValues[i + 1]), double.Parse(lineValues[i + 2]));
                                }
                                else
                                {
                                    try
                                    {
                                        parseResult = YawPitchRoll.Parse(value);
                                    }
                                    catch (FormatException)
                                    {
                                        parseResult = new YawPitchRoll(ParseOldVector(value));                                        
                                    }
                                }
                                break;
                            case "Quaternion":
                                if (isSplitLayout)
                                {
                                    // A split quaternion takes four cells, starting at the X
                                    // column, passed to the constructor in file order.
                                    parseResult = new Quaternion(double.Parse(value), double.Parse(lineValues[i + 1]),
                                        double.Parse(lineValues[i + 2]), double.Parse(lineValues[i + 3]));
                                }
                                else
                                {
                                    try
                                    {
                                        parseResult = Quaternion.Parse(value);
                                    }
                                    catch (FormatException)
                                    {
                                        parseResult = new Quaternion(ParseOldVector(value));
                                    }
                                }
                                break;
                            case "DirectionCosineMatrix":
                                if (isSplitLayout)
                                {                                                                    
                                    // A split DCM takes nine cells from the Dcm00 column on, in
                                    // column order. The whole-value form below has no fallback, so
                                    // a FormatException from Dcm.Parse ends the load.
                                    parseResult = new Dcm(double.Parse(value), double.Parse(lineValues[i + 1]), double.Parse(lineValues[i + 2]),
                                        double.Parse(lineValues[i + 3]), double.Parse(lineValues[i + 4]), double.Parse(lineValues[i + 5]),
                                        double.Parse(lineValues[i + 6]), double.Parse(lineValues[i + 7]), double.Parse(lineValues[i + 8]));
                                }
                                else
                                {                                    
                                    parseResult = Dcm.Parse(value);
                                }
                                break;
                            case "Acceleration":
                            case "Magnetic":
                            case "AngularRate":
                            case "UncompensatedAngularRate":
                            // EstimatedPositionLla shares the Vector3 reading with the sensor
                            // vectors but is not converted below.
                            case "EstimatedPositionLla":
                                if(isSplitLayout)
                                {                                    
                                    parseResult = new Vector3(double.Parse(value), double.Parse(lineValues[i + 1]), double.Parse(lineValues[i + 2]));
                                }
                                else
                                {
                                    try
                                    {
                                        parseResult = Vector3.Parse(value);
                                    }
                                    catch (FormatException)
                                    {
                                        parseResult = new Vector3(ParseOldVector(value));
                                    }
                                }
                                // Angular rates are read in deg/s and kept in rad/s.
                                if (stream.Name.EndsWith("AngularRate"))
                                {
                                    // Example: (180, 90, 0) read in deg/s becomes about (3.1416,
                                    // 1.5708, 0).
                                    parseResult = new Vector3(((Vector3)parseResult).ToArray().Select(MConv.DegsToRads).ToArray());
                                }
                                break;
                            case "Position":
                                if(isSplitLayout)
                                {
                                    // Split position: the Latitude cell and the two after it are
                                    // passed to Location.CreateFromLla in that order.
                                    parseResult = Location.CreateFromLla(double.Parse(value), double.Parse(lineValues[i + 1]), double.Parse(lineValues[i + 2]));
                                }
                                else
                                {
                                    // The whole-value cell must parse as a Vector3 whose X, Y and
                                    // Z become the three LLA values; there is no fallback here, so
                                    // a FormatException ends the load.
                                    var vector3 = Vector3.Parse(value);
                                    parseResult = Location.CreateFromLla(vector3.X, vector3.Y, vector3.Z);
                                }
                                break;
                            case "GpsTow":
                            case "Pressure":
                                parseResult = Double.Parse(value);
                                break;
                            case "Temperature":
                                // Read in Celsius, kept in kelvin.
                                parseResult = MConv.CelsiusToKelvin(Double.Parse(value));
                                break;
                            case "GpsTimeUncertainty":
                                parseResult = Single.Parse(value);
                                break;
                            case "GpsWeek":
                                parseResult = UInt16.Parse(value);
                                break;
                            case "InsStatus":
                                if(isSplitLayout)
                                {
                                    // Enum.Parse accepts member names or numbers for Mode and
                                    // Error; GpsFix is true only for the integer 1, so "0" and "2"
                                    // both give false.
                                    parseResult = new InsStatus() { 
                                        Mode = (InsStatus.InsMode)Enum.Parse(typeof (InsStatus.InsMode), value), 
                                        GpsFix = int.Parse(lineValues[i + 1]) == 1,
                                        Error = (InsStatus.InsError)Enum.Parse(typeof(InsStatus.InsError), lineValues[i + 2]) };
                                }
                                else
                                {
                                    parseResult = InsStatus.Parse(value);
                                }
                                break;
                            case "GpsFix":
                                // Enum.Parse throws ArgumentException for text that is neither a
                                // GpsFixType name nor a number.
                                parseResult = (GpsFixType)Enum.Parse(typeof (GpsFixType), value);
                                break;
                            case "NumberOfSatellites":
                                parseResult = Byte.Parse(value);
                                break;
                            case "OnBoardTimer":
                                parseResult = Int32.Parse(value);
                                break;
                            default:
                                break;
                        }

                        // A value is written only when a case produced one; a failed parse throws
                        // instead and ends the whole load.
                        if(parseResult != null)
                        {
                            record.Data[index] = parseResult;
                        }
                    }
                }                
            }

            // OrderBy is lazy. First and Last below sort the list again each time. A log with no
            // data rows leaves the set untimed.
            var sortedRecords = data.OrderBy(x => x.Timestamp);

            // Records come out in timestamp order, with ties kept in file order because OrderBy is
            // a stable sort; records from different Timestamp groups interleave here.
            foreach(var item in sortedRecords)
            {
                dataStorage.AppendRecord(item);
            }            

            if (data.Count > 0)
            {
                // Example: records at 10:00:00 and 10:00:05 give StartTime 10:00:00 and Duration 5
                // seconds.
                dataStorage.StartTime = sortedRecords.First().Timestamp;
                dataStorage.Duration = sortedRecords.Last().Timestamp - dataStorage.StartTime;
            }

            Data = dataStorage;

            // Runs last, after every record is appended and the times are set.
            dataStorage.FinalizeRecording();
        }

        private Vector ParseOldVector(string vectorString)
        {
            // Brackets and commas, with or without a following space, act as separators, and empty
            // pieces are dropped: "(1.5, -2,3)" gives 1.5, -2 and 3.
            var values = vectorString.Split(new[] { "(", ")", ", ", "," }, StringSplitOptions.RemoveEmptyEntries);

            double[] numbers = new double[values.Length];

            for (int i = 0; i < numbers.Length; i++)
            {
                numbers[i] = double.Parse(values[i]);
            }

            // The vector is as long as the number of values in the text; callers build a
            // YawPitchRoll, Quaternion or Vector3 from it.
            return new Vector(numbers);            
        }
        
        /// <summary>
        /// Filled by LoadFromFile; maps each stream whose header had a sensor name to that name.
        /// </summary>
        public Dictionary<DataStream, string> DataStreamToSensorNameMap { get; private set; }
    }

    
}
