using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorteDex.Gis.GoogleEarth;
using TorteDex.Maths.LinearAlgebra;
using TorteDex.Maths.Navigation;
using TorteDex.SensorExplorer.Model.ProgramSystem;
using TorteDex.SensorExplorer.Model.Systems;

namespace TorteDex.SensorExplorer.Model.Data.Export
{
    /// <summary>
    /// Writes the track from the single "Position" stream as a Google Earth path.
    /// </summary>
    public class KmlFileDataExporter : DataExporter 
    {
        private const int MaxKnownNumberOfPointsWeCanExportForGoogleEarth = 30000;


        #region Overrides of DataExporter

        /// <summary>
        /// True if the specified exporter supports generating data samples that can be used to
        /// display a preview of the format of the export's contents.
        /// </summary>
        public override bool SupportsDataPreview
        {
            get { return false; }
        }

        public override void ExportDataToStream(IDataSet data, Dictionary<string, object> exportOptions, IProgram program,
                                 ISensorSystem sensorSystem, Stream outputStream, Action<double> progressUpdate = null)
        {
            //Need to get the position stream
            var positionStreams = from x in data.DataStreams
                                  where x.Name == "Position"
                                  select x;
            // Exactly one stream must be named "Position"; zero or several are rejected.
            if (positionStreams.Count() != 1) { throw new InvalidDataException(); }

            var exportPlaybackPath = (bool) exportOptions["ExportPlaybackPath"];

            var positionStream = positionStreams.Single();
            var locIndex = new List<DataStream>(data.DataStreams).IndexOf(positionStream);
            // Records that carry no position (another sensor's records) are skipped.
            var locations = (from dr in data where dr.Data[locIndex] is Location select (dr.Data[locIndex] as Location).Lla).ToList();

            // The step is (count - 1) / 30000 rounded up, so the first point and at most 30000
            // steps after it are kept: 59000 points give a step of 2 and 29500 points kept.
            var dataSubsampleFactor = ((locations.Count + MaxKnownNumberOfPointsWeCanExportForGoogleEarth - 2)/MaxKnownNumberOfPointsWeCanExportForGoogleEarth);
            // For no or one point the quotient is 0, which would break the modulo below, so every
            // point is kept instead.
            dataSubsampleFactor = (dataSubsampleFactor == 0) ? 1 : dataSubsampleFactor;
            var subsampledLocations = new List<Vector3>();
            for (var i = 0; i < locations.Count; i++)
            {
                // The first point is always kept, then every step-th point after it.
                if (i % dataSubsampleFactor == 0)
                { subsampledLocations.Add(locations[i]); }
            }

            //Write the path to the output stream
            KmlGenerator.GenerateKmlPath(subsampledLocations, outputStream);
        }
        #endregion
    }
}
