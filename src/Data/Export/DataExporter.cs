using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.IO;
using System.Collections.Generic;

using TorteDex.Devices;
using TorteDex.Devices.CompositeData;
using TorteDex.Maths;
using TorteDex.Maths.Kinematics;
using TorteDex.Maths.LinearAlgebra;
using TorteDex.SensorExplorer.Model.ProgramSystem;
using TorteDex.SensorExplorer.Model.Systems;
using Attitude = TorteDex.Maths.Kinematics.Attitude;
using Navigation = TorteDex.Maths.Navigation;

namespace TorteDex.SensorExplorer.Model.Data.Export
{
    /// <summary>
    /// This class is responsible for exporting the Data Log
    /// </summary>
    public class DataExporter : IDataExporter
    {
        /// <summary>
        /// The output format of timestamps
        /// </summary>
        protected const string TimeStampOutputFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff";
        /// <summary>
        /// The output format of the variables
        /// </summary>
        protected const string VarOutputFormat = "+0.000000E+00;-0.000000E+00";
        /// <summary>
        /// The output format of the GPS time
        /// </summary>
        protected const string GpsTimeOutputFormat = "F6";
        /// <summary>
        /// The output format of the latitude, longitude, and altitude of the sensor
        /// </summary>
        protected const string LlaOutputFormat = "F9";
        /// <summary>
        /// The output format of the ECEF position of the sensor
        /// </summary>
        protected const string EcefOutputFormat = "E17";
        /// <summary>
        /// The output format of the temperature
        /// </summary>
        protected const string TemperatureOutputFormat = "F2";
        /// <summary>
        /// The output format for the elapsed time, used for data log previews
        /// </summary>
        protected const string ElapsedTimeFormat = "F3";

        /// <summary>
        /// An exception has occurred in that the dataset is corrupt
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        public event EventHandler DataSetIsCorreupt;
        /// <summary>
        /// Helper function that will raise the DataSetIsCorrupt
        /// </summary>
        private void OnDataSetIsCorrupt()
        {
            // The delegate is read into no local copy, so this relies on handlers not being
            // removed from another thread between the null check and the call.
            if (DataSetIsCorreupt != null)
                DataSetIsCorreupt(this, EventArgs.Empty);
        }

        /// <summary>
        /// Value of the most recent GpsTowValue from the DataIterator. This is necessary for the data stream
        /// GpsWeek since it only obtains the current week from the device if, and only if, the GpsTow time
        /// has been decreased from the previous value. This member is necessary to keep track of the most recent
        /// tow value.
        /// </summary>
        private double latestGpsTimeValue = double.NaN;

        /// <summary>
        /// Keyed by DataStream.Name. Every lookup below throws NotSupportedException for a name
        /// missing here, so a new stream needs an entry here and a case in each of the output
        /// switches.
        /// </summary>
        private readonly Dictionary<string, DataStreamType> _dataStreamTypes = new Dictionary<string, DataStreamType>();

        /// <summary>
        /// Default constructor for the concrete DataExporter classes
        /// </summary>
        protected DataExporter()
        {
            // Runs once per instance. Dictionary.Add throws ArgumentException on a duplicate key,
            // so calling PopulateDataStreamTypes a second time on the same instance fails at the
            // first entry.
            PopulateDataStreamTypes();
        }

        /// <summary>
        /// Method that populates the DataStreamType dictionary, which is necessary for exporting data correctly
        /// </summary>
        protected void PopulateDataStreamTypes()
        {
            // Each entry holds the units (null means use the stream's own units), the column
            // headers, and a converter to doubles. The header count sets the column count and the
            // byte size, so it must match the number of values the converter and the flattened
            // output produce.
            _dataStreamTypes.Add("YawPitchRoll", new DataStreamType("degs", new[] { "YawPitchRoll.Yaw", "YawPitchRoll.Pitch", "YawPitchRoll.Roll"},
                                                                    x => (x as YawPitchRoll).ToVector3InDegs().ToArray()));
            
            _dataStreamTypes.Add("Quaternion", new DataStreamType("n/a", new[] { "Quaternion.X", "Quaternion.Y", "Quaternion.Z", "Quaternion.W" }, 
                                                                  x => (x as Quaternion).ToArray()));
            
            // Rows go in order 0, 1, 2, so the nine values are row-major and line up with the
            // headers Dcm00 through Dcm22.
            _dataStreamTypes.Add("DirectionCosineMatrix", new DataStreamType(null, new[] {"Dcm00", "Dcm01", "Dcm02", "Dcm10", "Dcm11", "Dcm12",
                                                                                          "Dcm20", "Dcm21", "Dcm22"},
                                                                             x =>
                                                                                 {
                                                                                     var dcm = x as Dcm;
                                                                                     var dcmArray = new List<double>();
                                                                                     dcmArray.AddRange(dcm.GetRowVector(0).ToArray());
                                                                                     dcmArray.AddRange(dcm.GetRowVector(1).ToArray());
                                                                                     dcmArray.AddRange(dcm.GetRowVector(2).ToArray());
                                                                                     return dcmArray.ToArray();
                                                                                 }));

            _dataStreamTypes.Add("Acceleration", new DataStreamType(null, new[] {"Acceleration.X", "Acceleration.Y", "Acceleration.Z"},
                                                                    x => (x as Vector3).ToArray()));

            _dataStreamTypes.Add("Magnetic", new DataStreamType(null, new[] { "Magnetic.X", "Magnetic.Y", "Magnetic.Z" },
                                                                x => (x as Vector3).ToArray()));

            _dataStreamTypes.Add("AngularRate", new DataStreamType(null, new[] { "AngularRate.X", "AngularRate.Y", "AngularRate.Z" },
                                                                   x => (x as Vector3).ToArray().Select(MConv.RadsToDegs).ToArray()));

            _dataStreamTypes.Add("UncompensatedAngularRate", new DataStreamType(null, new[] { "UncompensatedAngularRate.X", "UncompensatedAngularRate.Y", "UncompensatedAngularRate.Z" },
                                                                                x => (x as Vector3).ToArray().Select(MConv.RadsToDegs).ToArray()));

            _dataStreamTypes.Add("Attitude", new DataStreamType("degs", new[] { "Attitude.YawPitchRoll.Yaw", "Attitude.YawPitchRoll.Pitch", "Attitude.YawPitchRoll.Roll" },
                                                                x =>(x as Attitude).AsYpr.ToVector3InDegs().ToArray()));

            // The converter unboxes with a direct cast, so the boxed value must already be a
            // double; a boxed float or int would throw InvalidCastException.
            _dataStreamTypes.Add("GpsTow", new DataStreamType(null, new[] {"GpsTow"},
                                                              x => new[] {(double) x}));

            // Two headers, two values: the local time has no numeric form here (NaN); the string
            // output paths work it out from the latest time of week.
            _dataStreamTypes.Add("GpsWeek", new DataStreamType(null, new[] { "GpsWeek", "GpsTimestampLocalTime" },
                                                               x => new[] { (double)(ushort)x, double.NaN }));

            _dataStreamTypes.Add("InsStatus", new DataStreamType(null, new[] {"InsFilterStatus.Mode", "InsFilterStatus.GpsFix", "InsFilterStatus.Error"},
                                                                 x =>
                                                                     {
                                                                         var insStatus = x as InsStatus;
                                                                         // GpsFix is stored as 1 or 0 so the status fits the
                                                                         // all-double flattened form.
                                                                         return new List<double> {(double) insStatus.Mode,
                                                                                              insStatus.GpsFix ? 1 : 0,
                                                                                              (double) insStatus.Error}.ToArray();
                                                                     }));

            _dataStreamTypes.Add("Temperature", new DataStreamType(null, new[] { "Temperature" },
                                                                   x => new[] { MConv.KelvinToCelsius((double)x) }));

            _dataStreamTypes.Add("Pressure", new DataStreamType(null, new[] { "Pressure" },
                                                                x => new[] { (double)x }));

            _dataStreamTypes.Add("GpsFix", new DataStreamType(null, new[] { "GpsFix" },
                                                                x => new[] { (double)(byte)(GpsFixType)x }));

            _dataStreamTypes.Add("NumberOfSatellites", new DataStreamType(null, new[] { "NumberOfSatellites" },
                                                                          x => new[] { (double)(byte)x }));

            _dataStreamTypes.Add("Position", new DataStreamType(null, new[] {"Position.Latitude", "Position.Longitude", "Position.Altitude"},
                                                                x => (x as Navigation.Location).Lla.ToArray()));

            _dataStreamTypes.Add("OnBoardTimer", new DataStreamType(null, new[] { "OnBoardTimer" },
                                                                    x => new[] { (double)(int)x }));

            _dataStreamTypes.Add("LocalTimeAlignedToGps", new DataStreamType(null, new[] { "LocalTimeAlignedToGps" }, x => new[] { double.NaN }));

            _dataStreamTypes.Add("TimeStartup", new DataStreamType(null, new[] { "TimeStartup" },
                                                                   x => new[] { (double)(ulong)x }));

            _dataStreamTypes.Add("TimeSyncIn", new DataStreamType(null, new[] { "TimeSyncIn" },
                                                                  x => new[] { (double)(ulong)x }));

            _dataStreamTypes.Add("DeltaTime", new DataStreamType(null, new[] { "DeltaTime" },
                                                                 x => new[] { (double)(float)x }));

            _dataStreamTypes.Add("DeltaTheta", new DataStreamType(null, new[] {"DeltaTheta.X", "DeltaTheta.Y", "DeltaTheta.Z"},
                                                                  x => (x as Vector3).ToArray()));

            _dataStreamTypes.Add("DeltaVelocity", new DataStreamType(null, new[] { "DeltaVelocity.X", "DeltaVelocity.Y", "DeltaVelocity.Z" },
                                                                     x => (x as Vector3).ToArray()));

            _dataStreamTypes.Add("VpeStatus", new DataStreamType(null, new[] { "VpeStatus" }, x => new[] { (double)(ushort)x }));

            _dataStreamTypes.Add("SyncInCount", new DataStreamType(null, new[] { "SyncInCount" }, x => new[] { (double)(uint)x }));

            _dataStreamTypes.Add("ImuStatus", new DataStreamType(null, new[] { "ImuStatus" }, x => new[] { (double)(ushort)x }));

            _dataStreamTypes.Add("UncompensatedAcceleration", new DataStreamType(null, new[] { "UncompensatedAcceleration.X", "UncompensatedAcceleration.Y", "UncompensatedAcceleration.Z" },
                                                                                 x => (x as Vector3).ToArray()));

            _dataStreamTypes.Add("UncompensatedMagnetic", new DataStreamType(null, new[] { "UncompensatedMagnetic.X", "UncompensatedMagnetic.Y", "UncompensatedMagnetic.Z" },
                                                                             x => (x as Vector3).ToArray()));

            _dataStreamTypes.Add("SensorSaturation", new DataStreamType(null, new[] { "SensorSaturation" }, x => new[] { (double)(SensorSaturation)x }));

            _dataStreamTypes.Add("AccelerationNed", new DataStreamType(null, new[] {"AccelerationNed.X", "AccelerationNed.Y", "AccelerationNed.Z"},
                                                                       x => (x as Vector3).ToArray()));

            _dataStreamTypes.Add("LinearAccelerationBody", new DataStreamType(null, new[] {"LinearAccelerationBody.X", "LinearAccelerationBody.Y", "LinearAccelerationBody.Z"},
                                                                              x => (x as Vector3).ToArray()));

            _dataStreamTypes.Add("LinearAccelerationNed", new DataStreamType(null, new[] {"LinearAccelerationNed.X", "LinearAccelerationNed.Y", "LinearAccelerationNed.Z"},
                                                                             x => (x as Vector3).ToArray()));

            _dataStreamTypes.Add("TimeGps", new DataStreamType(null, new[] { "TimeGps" }, x => new[] { (double)(ulong)x }));

            _dataStreamTypes.Add("TimeGpsPps", new DataStreamType(null, new[] { "TimeGpsPps" }, x => new[] { (double)(ulong)x }));

            _dataStreamTypes.Add("TimeUtc", new DataStreamType(null, new[] { "TimeUtc" }, x => new[] { double.NaN }));

            _dataStreamTypes.Add("GpsPositionLla", new DataStreamType(null, new[] { "GpsPositionLla.Latitude", "GpsPositionLla.Longitude", "GpsPositionLla.Altitude" },
                                                                      x => (x as Vector3).ToArray()));

            _dataStreamTypes.Add("GpsPositionEcef", new DataStreamType(null, new[] { "GpsPositionEcef.X", "GpsPositionEcef.Y", "GpsPositionEcef.Z" },
                                                                       x => (x as Vector3).ToArray()));

            _dataStreamTypes.Add("GpsVelocityNed", new DataStreamType(null, new[] { "GpsVelocityNed.X", "GpsVelocityNed.Y", "GpsVelocityNed.Z" },
                                                                      x => (x as Vector3).ToArray()));

            _dataStreamTypes.Add("GpsVelocityEcef", new DataStreamType(null, new[] { "GpsVelocityEcef.X", "GpsVelocityEcef.Y", "GpsVelocityEcef.Z" },
                                                                       x => (x as Vector3).ToArray()));

            _dataStreamTypes.Add("GpsPositionUncertainty", new DataStreamType(null, new[] { "GpsPositionUncertainty.X", "GpsPositionUncertainty.Y", "GpsPositionUncertainty.Z" },
                                                                              x => (x as Vector3).ToArray()));

            _dataStreamTypes.Add("GpsVelocityUncertainty", new DataStreamType(null, new[] { "GpsVelocityUncertainty" },
                                                                              x => new double[] { (float) x}));

            _dataStreamTypes.Add("GpsTimeUncertainty", new DataStreamType(null, new[] { "GpsTimeUncertainty" }, x => new[] { (double)(float)x }));

            _dataStreamTypes.Add("YawPitchRollUncertainty", new DataStreamType(null, new[] { "YawPitchRollUncertainty.X", "YawPitchRollUncertainty.Y", "YawPitchRollUncertainty.Z" },
                                                                               x => (x as Vector3).ToArray()));

            _dataStreamTypes.Add("EstimatedPositionLla", new DataStreamType(null, new[] {"EstimatedPositionLla.Latitude", "EstimatedPositionLla.Longitude", "EstimatedPositionLla.Altitude"},
                                                                            x => (x as Vector3).ToArray()));

            _dataStreamTypes.Add("EstimatedPositionEcef", new DataStreamType(null, new[] { "EstimatedPositionEcef.X", "EstimatedPositionEcef.Y", "EstimatedPositionEcef.Z" },
                                                                             x => (x as Vector3).ToArray()));

            _dataStreamTypes.Add("EstimatedVelocityBody", new DataStreamType(null, new[] { "EstimatedVelocityBody.X", "EstimatedVelocityBody.Y", "EstimatedVelocityBody.Z" },
                                                                             x => (x as Vector3).ToArray()));

            _dataStreamTypes.Add("EstimatedVelocityNed", new DataStreamType(null, new[] { "EstimatedVelocityNed.X", "EstimatedVelocityNed.Y", "EstimatedVelocityNed.Z" },
                                                                            x => (x as Vector3).ToArray()));

            _dataStreamTypes.Add("EstimatedVelocityEcef", new DataStreamType(null, new[] { "EstimatedVelocityEcef.X", "EstimatedVelocityEcef.Y", "EstimatedVelocityEcef.Z" },
                                                                             x => (x as Vector3).ToArray()));

            _dataStreamTypes.Add("MagneticNed", new DataStreamType(null, new[] { "MagneticNed.X", "MagneticNed.Y", "MagneticNed.Z" },
                                                                   x => (x as Vector3).ToArray()));

            _dataStreamTypes.Add("AccelerationEcef", new DataStreamType(null, new[] { "AccelerationEcef.X", "AccelerationEcef.Y", "AccelerationEcef.Z" },
                                                                        x => (x as Vector3).ToArray()));

            _dataStreamTypes.Add("LinearAccelerationEcef", new DataStreamType(null, new[] { "LinearAccelerationEcef.X", "LinearAccelerationEcef.Y", "LinearAccelerationEcef.Z" },
                                                                              x => (x as Vector3).ToArray()));

            _dataStreamTypes.Add("EstimatedPositionUncertainty", new DataStreamType(null, new[] { "EstimatedPositionUncertainty" }, x => new[] { (double)(float)x }));

            _dataStreamTypes.Add("EstimatedVelocityUncertainty", new DataStreamType(null, new[] { "EstimatedVelocityUncertainty" }, x => new[] { (double)(float)x }));

            _dataStreamTypes.Add("GpsPositionAccuracyEcef", new DataStreamType(null, new[] { "GpsPositionAccuracyEcef.X", "GpsPositionAccuracyEcef.Y", "GpsPositionAccuracyEcef.Z" },
                                                                               x => (x as Vector3).ToArray()));

            _dataStreamTypes.Add("GpsTowNs", new DataStreamType(null, new[] { "GpsTowNs" }, x => new[] { (double)(ulong)x }));

            _dataStreamTypes.Add("MagneticEcef", new DataStreamType(null, new[] { "MagneticEcef.X", "MagneticEcef.Y", "MagneticEcef.Z" },
                                                                    x => (x as Vector3).ToArray()));

            _dataStreamTypes.Add("EstimatedAttitudeUncertainty", new DataStreamType(null, new[] { "EstimatedAttitudeUncertainty" }, x => new[] { (double)(float)x }));     
        }

        /// <summary>
        /// This method is responsible for retrieving the column headers and units for each data stream present in
        /// a data set.
        /// </summary>
        /// <param name="dataStream">Data Stream for obtaining the column header and units</param>
        /// <param name="units">Units of the data stream</param>
        /// <param name="angularRateInDegs">Determines if the angular rates should be in degrees</param>
        /// <returns></returns>
        protected string[] GetHeaderNamesAndUnits(DataStream dataStream, out string units, bool angularRateInDegs)
        {
            // Used for headers and units; streams with no entry here throw even if the output
            // switches below can format them.
            if (!_dataStreamTypes.ContainsKey(dataStream.Name))
                throw new NotSupportedException();

            //Data Stream Dictionary is read-only - units and headers don't change. Note that some data streams
            //do not have column headers, so the length of the resulting array may be zero.
            DataStreamType dataStreamType = _dataStreamTypes[dataStream.Name];

            // With degrees requested, the table units apply, then the stream's own units. Without
            // degrees, the two angular-rate streams are forced to "rads/s" to match the
            // unconverted values written by the output methods.
            if (angularRateInDegs)
                units = dataStreamType.FlattenedDataUnits ?? dataStream.Units;
            else
                units = (dataStream.Name == "AngularRate" || dataStream.Name == "UncompensatedAngularRate") ? "rads/s" : 
                    dataStreamType.FlattenedDataUnits ?? dataStream.Units;

            
            // The array stored in the table is returned as it is, so a caller that changes its
            // elements changes the headers for every later export by this instance.
            return dataStreamType.FlattenedDataColumnHeaders;
        }

        /// <summary>
        /// This method can be used to save the Dataset into a stream in a prespecified format
        /// </summary>
        /// <param name="data">The Dataset</param>
        /// <param name="exportOptions">Dictionary of options necessary for the subclasses to export the data properly. Contains
        /// options such as whether or not to flatten the data, whether to export the data as numeric or
        /// text values, dimensionalization information, the location for the files to be saved, etc.</param>
        /// <param name="program">Necessary for converting the GPS time to local time</param>
        /// <param name="sensorSystem">The Sensor System, necessary for obtaining the COM converter</param>
        /// <param name="outputStream">The stream the data is being exported to</param>
        public virtual void ExportDataToStream(IDataSet data, Dictionary<string, object> exportOptions, IProgram program, ISensorSystem sensorSystem, Stream outputStream, Action<double> progressUpdate = null)
        {
            // Subclasses must override this; the base throws so a missing override shows up on
            // first export rather than writing an empty file.
            throw new NotImplementedException("This method must be overridden!");
        }

        /// <summary>
        /// This method can be used to save the Dataset into a stream in a prespecified format
        /// </summary>
        /// <param name="data">The Dataset</param>
        /// <param name="exportOptions">Dictionary of options necessary for the subclasses to export the data properly. Contains
        /// options such as whether or not to flatten the data, whether to export the data as numeric or
        /// text values, dimensionalization information, the location for the files to be saved, etc.</param>
        /// <param name="program">Necessary for converting the GPS time to local time</param>
        /// <param name="sensorSystem">The Sensor System, necessary for obtaining the COM converter</param>
        public virtual void ExportDataToStream(IDataSet data, Dictionary<string, object> exportOptions, IProgram program, ISensorSystem sensorSystem, Action<double> progressUpdate = null)
        {
            throw new NotImplementedException("This method must be overridden!");
        }

        /// <summary>
        /// Used to convert any class to an equivalent flattened array of double values to be exported
        /// </summary>
        /// <param name="obj">An arbitrary class, i.e. a Vector3, a double, a Dcm, etc..</param>
        /// <param name="dataStream">Needed to correctly instigate the correct operation to perform</param>
        /// <returns>An equivalent flattened double array of values</returns>
        protected double[] GetFlattenedValues(object obj, DataStream dataStream)
        {
            if (!_dataStreamTypes.ContainsKey(dataStream.Name))
                throw new NotSupportedException();

            var dataStreamType = _dataStreamTypes[dataStream.Name];

            // Temperature comes out in Celsius and angular rates in degrees per second, the units
            // that the headers name.
            return dataStreamType.ConvertToFlattenedValues(obj);
        }

        /// <summary>
        /// This method is used to determine the number of bytes required to store the flattened data of a data stream.
        /// </summary>
        /// <param name="dataStream">The data stream from which to obtain an output for</param>
        /// <returns>The number of bytes necessary for the dataStream</returns>
        protected int GetNumberOfBytesRequiredForStoringFlattenedData(DataStream dataStream)
        {
            if (!_dataStreamTypes.ContainsKey(dataStream.Name))
                throw new NotSupportedException();

            var dataStreamType = _dataStreamTypes[dataStream.Name];

            // Eight bytes per column because each flattened value is a double; for example 3
            // columns need 24 bytes and the 9-column DCM needs 72.
            return dataStreamType.FlattenedDataColumnHeaders.Length*8;
        }

        /// <summary>
        /// Method to determine what the output to the data log should be if the data is null. This is needed since
        /// data streams such as Magnetic require information in multiple columns, so we need to let the ProtocolConverter
        /// know exactly how many columns is required for that stream.
        /// </summary>
        /// <param name="obj">Object to determine output for</param>
        /// <param name="shouldFlattenData">Indicates whether or not the data for that stream should be flattened.</param>
        /// <param name="dataStream">The data stream from which to obtain an output for</param>
        /// <returns>A string array with the output for that data stream</returns>
        protected string[] DetermineOutputForDataStreamIfDataIsNull(object obj, bool shouldFlattenData, DataStream dataStream)
        {
            // Unflattened output uses one cell per stream, except GpsWeek, which always takes two
            // cells: the week and the local time.
            if (!shouldFlattenData)
            {
                //If it's a GpsWeek, we need to return an empty string for the GpsWeek and the GpsTimeWeek!
                if (dataStream.Name == "GpsWeek")
                    return new[]{"", ""};

                return new[] {""};
            }

            //If we are dealing with flattened data, we need to determine exactly how many columns each data
            //stream consumes.
            switch (dataStream.Name)
            {
                case "GpsTow":
                case "Temperature":
                case "Pressure":
                case "GpsFix":
                case "GpsTimeUncertainty":
                case "NumberOfSatellites":
                case "OnBoardTimer":
                case "LocalTimeAlignedToGps":
                case "TimeStartup":
                case "TimeSyncIn":
                case "DeltaTime":
                case "VpeStatus":
                case "SyncInCount":
                case "ImuStatus":
                case "SensorSaturation":
                case "TimeGps":
                case "TimeGpsPps":
                case "TimeUtc":
                case "GpsVelocityUncertainty":
                case "EstimatedPositionUncertainty":
                case "EstimatedVelocityUncertainty":
                case "GpsTowNs":
                case "EstimatedAttitudeUncertainty":
                    return new[] { "" };

                case "GpsWeek":
                    return new[] { "", "" };

                case "YawPitchRoll":
                case "Acceleration":
                case "Magnetic":
                case "AngularRate":
                case "Attitude":
                case "UncompensatedAngularRate":
                case "EstimatedPositionLla":
                case "InsStatus":
                case "Position":
                case "DeltaTheta":
                case "DeltaVelocity":
                case "UncompensatedAcceleration":
                case "UncompensatedMagnetic":
                case "AccelerationNed":
                case "LinearAccelerationBody":
                case "LinearAccelerationNed":
                case "GpsPositionLla":
                case "GpsPositionEcef":
                case "GpsVelocityNed":
                case "GpsVelocityEcef":
                case "GpsPositionUncertainty":
                case "YawPitchRollUncertainty":
                case "EstimatedPositionEcef":
                case "EstimatedVelocityBody":
                case "EstimatedVelocityNed":
                case "EstimatedVelocityEcef":
                case "MagneticNed":
                case "AccelerationEcef":
                case "LinearAccelerationEcef":
                case "GpsPositionAccuracyEcef":
                case "MagneticEcef":
                    return new[] {"", "", ""};

                case "Quaternion":
                    return new[] {"", "", "", ""};

                case "DirectionCosineMatrix":
                    return new[] { "", "", "", "", "", "", "", "", ""};

                // An unknown name throws rather than guessing a width, because a wrong width would
                // misalign the row.
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Determines what the output should be to the data log given a data stream that they wish for us to
        /// flatten the data for.
        /// </summary>
        /// <param name="obj">Object to determine output for</param>
        /// <param name="dataStream">The data stream from which to obtain an output for</param>
        /// <param name="shouldExportAsNumericValues">If we are dealing with InsStatus and sensor saturation
        /// streams, this value is meaningful, otherwise it is ignored</param>
        /// <param name="angularRateInDegs">If we are dealing with the AngularRate data stream, this value is 
        /// meaningful, otherwise it is ignored. </param>
        /// <returns>A string array with the output for that data stream</returns>
        protected string[] DetermineOutputForDataStreamIfShouldFlattenData(object obj, DataStream dataStream, bool shouldExportAsNumericValues, bool angularRateInDegs)
        {
            // Each case must add exactly as many cells as the stream has headers in the table.
            var outputList = new List<string>();

            //If the object to determine the output for is not null, we need to check the dataStream
            //property and cast the object to its correct form.
            switch (dataStream.Name)
            {
                case "YawPitchRoll":
                    var ypr = obj as YawPitchRoll;
                    // VarOutputFormat has a positive and a negative section, so the sign is always
                    // written; for example 12.5 gives "+1.250000E+01", -0.5 gives "-5.000000E-01",
                    // and zero uses the first section, "+0.000000E+00".
                    outputList.Add(ypr.YawInDegs.ToString(VarOutputFormat));
                    outputList.Add(ypr.PitchInDegs.ToString(VarOutputFormat));
                    outputList.Add(ypr.RollInDegs.ToString(VarOutputFormat));
                    break;

                case "Acceleration":
                case "Magnetic":
                case "DeltaTheta":
                case "DeltaVelocity":
                case "UncompensatedAcceleration":
                case "UncompensatedMagnetic":
                case "AccelerationNed":
                case "LinearAccelerationBody":
                case "LinearAccelerationNed":
                case "GpsVelocityNed":
                case "GpsVelocityEcef":
                case "GpsPositionUncertainty":
                case "YawPitchRollUncertainty":
                case "EstimatedVelocityBody":
                case "EstimatedVelocityNed":
                case "EstimatedVelocityEcef":
                case "MagneticNed":
                case "AccelerationEcef":
                case "LinearAccelerationEcef":
                case "GpsPositionAccuracyEcef":
                case "MagneticEcef":
                    var vector = obj as Vector3;
                    outputList.Add(vector.X.ToString(VarOutputFormat));
                    outputList.Add(vector.Y.ToString(VarOutputFormat));
                    outputList.Add(vector.Z.ToString(VarOutputFormat));
                    break;

                case "AngularRate":
                case "UncompensatedAngularRate":
                    var rates = obj as Vector3;
                    // The values are stored in radians; they are converted only when degrees are
                    // asked for, matching the "rads/s" units given in the header otherwise.
                    if (angularRateInDegs)
                    {
                        outputList.Add(MConv.RadsToDegs(rates.X).ToString(VarOutputFormat));
                        outputList.Add(MConv.RadsToDegs(rates.Y).ToString(VarOutputFormat));
                        outputList.Add(MConv.RadsToDegs(rates.Z).ToString(VarOutputFormat));
                    }
                    else
                    {
                        outputList.Add(rates.X.ToString(VarOutputFormat));
                        outputList.Add(rates.Y.ToString(VarOutputFormat));
                        outputList.Add(rates.Z.ToString(VarOutputFormat));
                    }
                    break;

                case "Attitude":
                    YawPitchRoll attitudeYpr = (obj as Attitude).AsYpr;
                    outputList.Add(attitudeYpr.YawInDegs.ToString(VarOutputFormat));
                    outputList.Add(attitudeYpr.PitchInDegs.ToString(VarOutputFormat));
                    outputList.Add(attitudeYpr.RollInDegs.ToString(VarOutputFormat));
                    break;

                case "Position":
                    var pos = (obj as Navigation.Location).Lla;
                    // LLA values use F9, nine fixed decimals, rather than the exponent format,
                    // which keeps the decimal places of latitude and longitude visible.
                    outputList.Add(pos.X.ToString(LlaOutputFormat));
                    outputList.Add(pos.Y.ToString(LlaOutputFormat));
                    outputList.Add(pos.Z.ToString(LlaOutputFormat));
                    break;

                case "EstimatedPositionLla":
                case "GpsPositionLla":
                    var lla = obj as Vector3;
                    outputList.Add(lla.X.ToString(LlaOutputFormat));
                    outputList.Add(lla.Y.ToString(LlaOutputFormat));
                    outputList.Add(lla.Z.ToString(LlaOutputFormat));
                    break;

                case "GpsPositionEcef":
                case "EstimatedPositionEcef":
                    var ecef = obj as Vector3;
                    // ECEF values use E17, which keeps seventeen digits after the decimal point in
                    // exponent form.
                    outputList.Add(ecef.X.ToString(EcefOutputFormat));
                    outputList.Add(ecef.Y.ToString(EcefOutputFormat));
                    outputList.Add(ecef.Z.ToString(EcefOutputFormat));
                    break;

                case "Quaternion":
                    var quaternion = obj as Quaternion;
                    outputList.Add(quaternion.X.ToString(VarOutputFormat));
                    outputList.Add(quaternion.Y.ToString(VarOutputFormat));
                    outputList.Add(quaternion.Z.ToString(VarOutputFormat));
                    outputList.Add(quaternion.W.ToString(VarOutputFormat));
                    break;

                case "Pressure":
                    // Unlike the unflattened path, NaN is not turned into an empty cell here, so
                    // it is written as the formatted NaN text.
                    outputList.Add(((double)obj).ToString(VarOutputFormat));
                    break;

                case "Temperature":
                    // Temperature is kept in kelvin and written in Celsius with two decimals.
                    outputList.Add(MConv.KelvinToCelsius((double)obj).ToString(TemperatureOutputFormat));
                    break;

                case "GpsTow":
                    outputList.Add(((double) obj).ToString(GpsTimeOutputFormat));
                    // The time of week is saved so that a GpsWeek value coming after it can be
                    // turned into a local time. This relies on GpsTow being formatted before
                    // GpsWeek within the same record.
                    latestGpsTimeValue = (double)obj;
                    break;

                case "GpsTowNs":
                    outputList.Add(((ulong)obj).ToString());
                    // Nanoseconds are scaled to seconds so the saved value means the same as a
                    // GpsTow value; for example 1500000000 becomes 1.5.
                    latestGpsTimeValue = (ulong)obj/1e9;
                    break;

                case "GpsWeek":
                    // Unboxing needs a boxed ushort exactly; any other boxed integer type throws
                    // InvalidCastException.
                    outputList.Add(((ushort) obj).ToString());
                    // NaN means no time of week has been seen yet by this instance, so the
                    // local-time cell is left empty and the column count stays two.
                    if (double.IsNaN(latestGpsTimeValue))
                        outputList.Add("");
                    else
                        outputList.Add(ConvertGpsTimeWeekToLocalTime(latestGpsTimeValue, (ushort)obj)
                                           .ToString(TimeStampOutputFormat));

                    break;

                case "InsStatus":
                    var inStatus = obj as InsStatus;
                    outputList.Add(((int) inStatus.Mode).ToString());
                    // The flag gives either "1"/"0" or "True"/"False".
                    outputList.Add(shouldExportAsNumericValues ? (inStatus.GpsFix ? 1 : 0).ToString() : inStatus.GpsFix.ToString());
                    outputList.Add(((int)inStatus.Error).ToString());
                    break;

                case "GpsFix":
                    var gpsFix = (GpsFixType)obj;
                    outputList.Add(shouldExportAsNumericValues ? ((byte)gpsFix).ToString() : gpsFix.ToString());
                    break;

                case "NumberOfSatellites":
                    outputList.Add(((byte)obj).ToString());
                    break;

                case "OnBoardTimer":
                    outputList.Add(((int)obj).ToString());
                    break;

                case "SyncInCount":
                    outputList.Add(((uint)obj).ToString());
                    break;

                case "TimeStartup":
                case "TimeSyncIn":
                case "TimeGps":
                case "TimeGpsPps":
                    outputList.Add(((ulong)obj).ToString());
                    break;

                case "LocalTimeAlignedToGps":
                    outputList.Add(((DateTime)obj).ToString(TimeStampOutputFormat));
                    break;

                case "DirectionCosineMatrix":
                    var dcm = (Dcm)obj;
                    outputList.Add(dcm.C00.ToString(VarOutputFormat));
                    outputList.Add(dcm.C01.ToString(VarOutputFormat));
                    outputList.Add(dcm.C02.ToString(VarOutputFormat));
                    outputList.Add(dcm.C10.ToString(VarOutputFormat));
                    outputList.Add(dcm.C11.ToString(VarOutputFormat));
                    outputList.Add(dcm.C12.ToString(VarOutputFormat));
                    outputList.Add(dcm.C20.ToString(VarOutputFormat));
                    outputList.Add(dcm.C21.ToString(VarOutputFormat));
                    outputList.Add(dcm.C22.ToString(VarOutputFormat));
                    break;

                case "DeltaTime":
                case "GpsVelocityUncertainty":
                case "GpsTimeUncertainty":
                case "EstimatedPositionUncertainty":
                case "EstimatedVelocityUncertainty":
                case "EstimatedAttitudeUncertainty":
                    outputList.Add(((float) obj).ToString(VarOutputFormat));
                    break;

                case "VpeStatus":
                case "ImuStatus":
                    // X4 pads to four upper-case hex digits; for example 10 is written as
                    // "0x000A".
                    outputList.Add(("0x" + ((ushort)obj).ToString("X4")));
                    break;

                case "SensorSaturation":
                    outputList.Add(((SensorSaturation)obj).ToString());
                    break;

                case "TimeUtc":
                    outputList.Add(((DateTime)obj).ToString(TimeStampOutputFormat));
                    break;

                default:
                    throw new NotSupportedException();
            }

            // The number of cells returned depends on the stream, from one up to nine for the DCM.
            return outputList.ToArray();
        }

        /// <summary>
        /// This method can be used to convert a GPS time of week to its local time equivalent.
        /// </summary>
        /// <param name="gpsTime">The time of week given by the GPS</param>
        /// <param name="gpsWeek">The gps week</param>
        /// <returns>A DateTime object that represents the local time equivalent</returns>
        protected static DateTime ConvertGpsTimeWeekToLocalTime(double gpsTime, ushort gpsWeek)
        {

            // see http://www.novatel.com/support/info/documents/362
            var gpsStartTime = new DateTime(1980, 1, 6, 0, 0, 0);
            // Each GPS week is seven days after the start date; for example week 1 starts on
            // 1980-01-13.
            var weekStartTime = gpsStartTime.AddDays(gpsWeek*7);
            // Adds the time of week in seconds; week 1 with a time of 3600 gives 1980-01-13
            // 01:00:00.
            var currentTime = weekStartTime.AddSeconds(gpsTime);
            // The 16 seconds are taken off before converting, so the example gives 00:59:44. The
            // DateTime has Unspecified kind, which ToLocalTime treats as UTC, and the result is
            // shifted by the machine's time zone rules.
            return currentTime.AddSeconds(-16).ToLocalTime();
        }

        /// <summary>
        /// Method to determine what the output to the data log should be if a data stream's data should not be flattened..
        /// </summary>
        /// <param name="obj">Object to determine output for</param>
        /// <param name="dataStream">The data stream from which to obtain an output for</param>
        /// <param name="shouldExportAsNumericValues">If we are dealing with InsStatus and sensor saturation
        /// streams, this value is meaningful, otherwise it is ignored</param>
        /// <param name="angularRateInDegs">If we are dealing with the AngularRate data stream, this value is 
        /// meaningful, otherwise it is ignored. </param>
        /// <returns>A string array with the output for that data stream</returns>
        protected string[] DetermineOutputForDataStreamIfShouldNotFlattenData(object obj, DataStream dataStream, bool shouldExportAsNumericValues, bool angularRateInDegs)
        {
            // Each case returns one cell, except GpsWeek, which returns two; the null path keeps
            // the same counts.
            switch (dataStream.Name)
            {

                case "InsStatus":
                    //This data stream does not need flattening since it is out of an enum.
                    var inStatus = obj as InsStatus;
                    if (shouldExportAsNumericValues)
                    {
                        // Numeric status is one cell joined with " | ", for example "2 | 1 | 0",
                        // so the three parts don't take extra columns.
                        var status = string.Format("{0} | {1} | {2}", (int) inStatus.Mode,
                                                   inStatus.GpsFix ? 1 : 0,
                                                   (int) inStatus.Error);
                        return new[] {status};
                    }
                    return new[] {inStatus.ToString()};
                    
                case "YawPitchRoll":
                    //Case is easy since string is built into the class.
                    var ypr = obj as YawPitchRoll;
                    return new[] { ypr.ToVector3InDegs().ToString() };

                case "Attitude":
                    var attitude = (obj as Attitude).AsYpr;
                    return new[] {attitude.ToVector3InDegs().ToString()};

                case "Acceleration":
                case "Magnetic":
                case "Quaternion":
                case "DeltaTheta":
                case "DeltaVelocity":
                case "UncompensatedAcceleration":
                case "UncompensatedMagnetic":
                case "AccelerationNed":
                case "LinearAccelerationBody":
                case "LinearAccelerationNed":
                case "GpsVelocityNed":
                case "GpsVelocityEcef":
                case "GpsPositionUncertainty":
                case "YawPitchRollUncertainty":
                case "EstimatedVelocityBody":
                case "EstimatedVelocityNed":
                case "EstimatedVelocityEcef":
                case "MagneticNed":
                case "AccelerationEcef":
                case "LinearAccelerationEcef":
                case "GpsPositionAccuracyEcef":
                case "MagneticEcef":
                    //Case is easy since string is built into class.
                    return new[] { obj.ToString() };

                case "AngularRate":
                case "UncompensatedAngularRate":
                    var rates = obj as Vector3;
                    if (angularRateInDegs)
                    {
                        var ratesInDegs = new Vector3(MConv.RadsToDegs(rates.X),
                                                  MConv.RadsToDegs(rates.Y),
                                                  MConv.RadsToDegs(rates.Z));
                        return new[] {ratesInDegs.ToString()};
                    }
                    
                    // A new Vector3 is built here so both branches format the same way through
                    // Vector3.ToString.
                    return new[] {new Vector3(rates.X, rates.Y, rates.Z).ToString()};

                case "Pressure":
                    var pressure = (double)obj;
                    // NaN becomes an empty cell so missing readings don't show as NaN text.
                    return new[] {double.IsNaN(pressure) ? "" : pressure.ToString(VarOutputFormat)};

                case "Temperature":
                    var temperature = (double)obj;
                    return new[] { double.IsNaN(temperature) ? "" : MConv.KelvinToCelsius(temperature).ToString(TemperatureOutputFormat) };

                case "Position":
                    var pos = obj as Navigation.Location;
                    return new[] { pos.Lla.ToString(LlaOutputFormat) };

                case "EstimatedPositionLla":
                case "GpsPositionLla":
                    var lla = obj as Vector3;
                    return new[] { lla.ToString(LlaOutputFormat) };

                case "GpsPositionEcef":
                case "EstimatedPositionEcef":
                    return new[] { (obj as Vector3).ToString(EcefOutputFormat) };

                case "GpsTow":
                    // Same rule as the flattened path: GpsTow (or GpsTowNs) has to come before
                    // GpsWeek in a record for the local time to use that record's time of week.
                    latestGpsTimeValue = (double) obj;
                    return new[] {((double)obj).ToString(GpsTimeOutputFormat)};

                case "GpsWeek":
                    // The object's own ToString is used for the week, but the conversion below
                    // still needs a boxed ushort.
                    var gpsWeek = obj.ToString();
                    var localTime = double.IsNaN(latestGpsTimeValue) ? "" :
                        ConvertGpsTimeWeekToLocalTime(latestGpsTimeValue,
                                                      (ushort) obj).ToString(TimeStampOutputFormat);

                    //We return both the gpsWeek and the gpsTimeOfWeek converted to local time.
                    return new[] {gpsWeek, localTime};

                case "GpsFix":
                    var gpsFix = (GpsFixType)obj;
                    return new[] {shouldExportAsNumericValues ? ((byte)gpsFix).ToString() : gpsFix.ToString()};

                case "NumberOfSatellites":
                    var numSatellites = (byte)obj;
                    return new[] { numSatellites.ToString() };

                case "OnBoardTimer":
                    var timerValue = (int) obj;
                    return new[] {timerValue.ToString()};

                case "LocalTimeAlignedToGps":
                case "TimeUtc":
                    return new[] {((DateTime)obj).ToString(TimeStampOutputFormat)};

                case "DirectionCosineMatrix":
                    //Case is easy since string is built-in.
                    return new[] {obj.ToString()};

                case "TimeStartup":
                case "TimeSyncIn":
                case "TimeGps":
                case "TimeGpsPps":
                case "GpsTowNs":
                    //Unsigned 64-bit int timestamp - Simply write the long.
                    var timeStamp = (ulong) obj;
                    // As in the flattened path, nanoseconds of week are kept in seconds for GpsWeek.
                    if (dataStream.Name == "GpsTowNs")
                        latestGpsTimeValue = timeStamp/1e9;
                    return new[] {timeStamp.ToString()};

                case "DeltaTime":
                case "GpsVelocityUncertainty":
                case "GpsTimeUncertainty":
                case "EstimatedPositionUncertainty":
                case "EstimatedVelocityUncertainty":
                case "EstimatedAttitudeUncertainty":
                    var singleValue = (float) obj;
                    // NaN becomes an empty cell, the same rule as pressure and temperature.
                    return new[] {float.IsNaN(singleValue) ? "" : singleValue.ToString(VarOutputFormat)};

                case "VpeStatus":
                case "ImuStatus":
                    return new[] { "0x" + ((ushort)obj).ToString("X4") };

                case "SyncInCount":
                    return new[] { ((uint)obj).ToString() };

                case "SensorSaturation":
                    return new[] { ((SensorSaturation)obj).ToString() };

                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Method to determine the output of an individual data stream.
        /// </summary>
        /// <param name="obj">Object to determine output for</param>
        /// <param name="shouldFlattenData">Indicates whether or not the data for that stream should be flattened.</param>
        /// <param name="shouldExportAsNumericValues">If we are dealing with InsStatus and sensor saturation
        /// streams, this value is meaningful, otherwise it is ignored</param>
        /// <param name="dataStream">The data stream from which to obtain an output for</param>
        /// <param name="angularRateInDegs">If we are dealing with the AngularRate data stream, this value is 
        /// meaningful, otherwise it is ignored.</param>
        /// <returns>A string array with the output for that data stream</returns>
        protected string[] DetermineOutputForDataStream(object obj, bool shouldFlattenData, bool shouldExportAsNumericValues, DataStream dataStream, bool angularRateInDegs)
        {
            // A null object means the stream has no value in this record; empty cells of the right
            // count are written instead.
            if(obj == null)
                return DetermineOutputForDataStreamIfDataIsNull(obj, shouldFlattenData, dataStream);

            if(shouldFlattenData)
                return DetermineOutputForDataStreamIfShouldFlattenData(obj, dataStream, shouldExportAsNumericValues, angularRateInDegs);

            return DetermineOutputForDataStreamIfShouldNotFlattenData(obj, dataStream, shouldExportAsNumericValues, angularRateInDegs);
        }

        /// <summary>
        /// Method to determine the number of columns necessary for a flattened DataStream.
        /// </summary>
        /// <param name="dataStream">The flattened data stream that we need to know the number of columns required for</param>
        /// <returns>The total number of columns required for a flattened data stream.</returns>
        protected int DetermineNumberOfColumnsRequiredForFlattenedDataStream(DataStream dataStream)
        {
            if (!_dataStreamTypes.ContainsKey(dataStream.Name))
                throw new NotSupportedException();

            var dataStreamType = _dataStreamTypes[dataStream.Name];

            return dataStreamType.FlattenedDataColumnHeaders.Length;
        }

        /// <summary>
        /// Method to determine the number of columns in a flattened data stream array.
        /// </summary>
        /// <param name="dataStreams">The Flattened Data Streams</param>
        /// <returns>The total number of columns necessary for the flattened data streams.</returns>
        protected int DetermineNumberOfColumnsRequiredForFlattenedDataStreams(IEnumerable<DataStream> dataStreams)
        {
            // Sums the widths of all streams; for example Acceleration, Quaternion and GpsWeek
            // give 3 + 4 + 2 = 9.
            return dataStreams.Sum(ds => DetermineNumberOfColumnsRequiredForFlattenedDataStream(ds));
        }

        /// <summary>
        /// Determines if the Data Log supports data preview
        /// </summary>
        public virtual bool SupportsDataPreview 
        { 
            get
            {
                // Subclasses must override this property; reading it on the base throws.
                throw new NotImplementedException("This method must be overridden!");
            }
        }

        /// <summary>
        /// Returns a string that gives a preview of the data in its exported form.
        /// </summary>
        /// <param name="data">The Dataset</param>
        /// <param name="exportOptions">Dictionary of options necessary for the subclasses to export the data properly. Contains
        /// options such as whether or not to flatten the data, whether to export the data as numeric or
        /// text values, dimensionalization information, the location for the files to be saved, etc.</param>
        /// <param name="program">Necessary for converting the GPS time to local time</param>
        /// <param name="sensorSystem">The Sensor System, necessary for obtaining the COM converter</param>
        public string RetrieveExportedDataLogPreview(IDataSet data, Dictionary<string, object> exportOptions, IProgram program, ISensorSystem sensorSystem)
        {
            //Create a stream to write to
            var stream = new MemoryStream();

            //Add an event handler in case the DataSet is corrupt
            // ReSharper disable CSharpWarnings::CS0618
            data.DataSetIsCorreupt += DataOnDataSetIsCorreupt;
            // ReSharper restore CSharpWarnings::CS0618

            try
            {
                //Create a new MemoryBackedDataSet and copy the relevant info over
                var previewDataSet = new MemoryBackedDataSet(data.DataStreams)
                {
                    StartTime = data.StartTime
                };

                // The source enumerator is read directly, so only the first records are touched and
                // the full data set is never loaded.
                var enumerator = data.GetEnumerator();

                //We only need the first 200 records
                for (var i = 0; i < 200 && enumerator.MoveNext(); i++)
                {
                    // Up to 200 records are copied, so the preview export is quick and short.
                    previewDataSet.AppendRecord(enumerator.Current);
                }

                //Call ExportDataToStream
                ExportDataToStream(previewDataSet, exportOptions, program, sensorSystem, stream);

                //Move the position to zero and then create the stream reader to build the string
                stream.Seek(0, SeekOrigin.Begin);

                // The reader starts at the position reset by the Seek above; without it, ReadToEnd
                // would start at the end and return an empty string.
                var reader = new StreamReader(stream);

                return reader.ReadToEnd();
            }
            finally
            {
                // ReSharper disable CSharpWarnings::CS0618
                data.DataSetIsCorreupt -= DataOnDataSetIsCorreupt;
                // ReSharper restore CSharpWarnings::CS0618
            }
        }

        /// <summary>
        /// Re-raises the data set's corruption event as this exporter's own event, so listeners
        /// only need to subscribe to the exporter.
        /// </summary>
        private void DataOnDataSetIsCorreupt(object sender, EventArgs eventArgs)
        {
            OnDataSetIsCorrupt();
        }

        /// <summary>
        /// This method is responsible for exporting the DataLog to disk and outputting it into a human readable format
        /// </summary>
        /// <param name="data">The Dataset</param>
        /// <param name="exportOptions">Dictionary of options necessary for the subclasses to export the data properly. Contains
        /// options such as whether or not to flatten the data, whether to export the data as numeric or
        /// text values, dimensionalization information, the location for the files to be saved, etc.</param>
        /// <param name="program">Necessary for converting the GPS time to local time</param>
        /// <param name="sensorSystem">The Sensor System, necessary for obtaining the COM converter</param>
        /// <param name="progressUpdate">A functor to provide updates of the export.</param>
        public virtual void ExportDataLog(IDataSet data, Dictionary<string, object> exportOptions, IProgram program, ISensorSystem sensorSystem, Action<double> progressUpdate = null)
        {
            // Stays empty unless the single-file branch is taken, so the file name in the
            // IOException message is blank for the other branches.
            var outputFilename = "";

            // Subscribing inside the try makes sure the finally block always removes the handler,
            // even when the export throws.
            try
            {
                // ReSharper disable CSharpWarnings::CS0618
                data.DataSetIsCorreupt += DataOnDataSetIsCorreupt;
                // ReSharper restore CSharpWarnings::CS0618

                //Open up a stream and dump it to disk - don't close until the data has been converted
                //Individual files option
                if (exportOptions.ContainsKey("IndividualFiles"))
                {
                    // IndividualFiles is checked first, so it wins when both options are present,
                    // and the subclass is left to open its own files.
                    ExportDataToStream(data, exportOptions, program, sensorSystem, progressUpdate);

                }
                //Single file
                else if (exportOptions.ContainsKey("SaveLocation"))
                {
                    // The value must be a string, or the cast throws InvalidCastException, which
                    // the catches below do not handle.
                    outputFilename = (string)exportOptions["SaveLocation"];

                    // FileMode.Create overwrites an existing file, and a file locked by another
                    // program raises the IOException caught below.
                    using (var outputStream = File.Open(outputFilename, FileMode.Create))
                    {
                        if (outputStream != null)
                        {
                            ExportDataToStream(data, exportOptions, program, sensorSystem, outputStream, progressUpdate);
                            outputStream.Close();
                        }
                    }
                }
                else
                {
                    // With neither option present, the subclass gets a null stream and must handle
                    // that itself.
                    ExportDataToStream(data, exportOptions, program, sensorSystem, null, progressUpdate);
                }
               
            }
            catch (IOException)
            {
                // Any IOException during export, not only a locked file, is reported to the user
                // with this message.
                program.AlertUser("It appears another program has the file '" + outputFilename +
                                  "' opened. Please make sure it is not opened in another program or try saving it as a " +
                                  "different filename.", "Unable to Open File");
            }
            catch (InvalidDataException)
            {
                // InvalidDataException from the subclass is shown as missing position information;
                // other exceptions go to the caller.
                program.AlertUser("The DataSet does not contain any location information.", "No Position Information");
            }
            finally
            {
                // ReSharper disable CSharpWarnings::CS0618
                data.DataSetIsCorreupt -= DataOnDataSetIsCorreupt;
                // ReSharper restore CSharpWarnings::CS0618
            }
        }

        /// <summary>
        /// One row of the stream table; an instance is never changed after the table is built.
        /// </summary>
        private class DataStreamType
        {
            public string FlattenedDataUnits { get; set; }
            public string[] FlattenedDataColumnHeaders { get; set; }
            public Func<object, double[]> ConvertToFlattenedValues { get; set; }

            public DataStreamType(string flattenedDataUnits, string[] flattenedDataColumnHeaders, Func<object, double[]> convertToFlattenedValues)
            {
                FlattenedDataUnits = flattenedDataUnits;
                FlattenedDataColumnHeaders = flattenedDataColumnHeaders;
                ConvertToFlattenedValues = convertToFlattenedValues;
            }

        }
    }
}
