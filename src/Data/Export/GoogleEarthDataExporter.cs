/*
 * Converts every stream named "Position" in a data set into a KML document written to a stream.
 * ExportDataToStream reads three export options and makes one pass over the records, collecting
 * each Position stream's Location values and reporting progress. It then writes, in order, the
 * header with one line style per stream, one folder per stream holding that stream's path, and the
 * closing tags. The order matters: the header opens the Document element that the styles and
 * folders sit inside, and KmlEnd closes it. The stream's position i links its path to the style
 * lineStyle{i}.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security;
using TorteDex.Common;
using TorteDex.Gis;
using TorteDex.Maths.Navigation;
using TorteDex.SensorExplorer.Model.ProgramSystem;
using TorteDex.SensorExplorer.Model.Systems;

namespace TorteDex.SensorExplorer.Model.Data.Export
{
    /// <summary>
    /// This class is for exporting data to a Google Earth kml format.
    /// </summary>
    public class GoogleEarthDataExporter : DataExporter
    {
        /// <summary>
        /// Closes the Document and kml elements opened by KmlHeader, so it must be the last text
        /// written.
        /// </summary>
        private const string KmlEnd = "</Document>\r\n</kml>\r\n";

        /// <summary>
        /// Composite format string: {0} becomes the document name and {1} the snippet text. It
        /// leaves Document open so that styles and folders can follow it.
        /// </summary>
        private const string KmlHeader = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
                                         "<kml xmlns=\"http://www.opengis.net/kml/2.2\" xmlns:gx=\"http://www.google.com/kml/ext/2.2\" xmlns:kml=\"http://www.opengis.net/kml/2.2\" xmlns:atom=\"http://www.w3.org/2005/Atom\">\r\n" +
                                         "<Document>\r\n" +
                                         "\t<name>{0}</name>\r\n" +
                                         "\t<open>1</open>\r\n" +
                                         "\t<Snippet>{1}</Snippet>\r\n";
        /// <summary>
        /// Used only to turn a stream's SourceId into a device object when naming that stream's
        /// folder.
        /// </summary>
        private readonly IHacks _hacks;

        /// <summary>
        /// Path i takes colour i modulo 13, so with 14 paths the fourteenth reuses red.
        /// </summary>
        private readonly Color[] _pathColors = new[]
                                              {
                                                  Color.Red, 
                                                  Color.Green, 
                                                  Color.Blue, 
                                                  Color.Yellow, 
                                                  Color.Coral,
                                                  Color.LightBlue,
                                                  Color.LightGreen,
                                                  Color.Teal,
                                                  Color.Firebrick,
                                                  Color.Aqua,
                                                  Color.Lime,
                                                  Color.Magenta,
                                                  Color.Purple
                                              };

        public GoogleEarthDataExporter(IHacks hacks)
        {
            _hacks = hacks;
        }

        /// <summary>
        /// If the data stream orderings don't match reorder the measurements. 
        /// </summary>
        /// <param name="originalDataStreamOrdering"></param>
        /// <param name="newDataStreamOrdering"></param>
        /// <param name="meausurementsOriginalOrdering"></param>
        /// <returns></returns>
        static private object[] ReorderMeasurements(IList<DataStream> originalDataStreamOrdering, IEnumerable<DataStream> newDataStreamOrdering, object[] meausurementsOriginalOrdering)
        {
            var returnMeasurements = new List<object>();

            // For each data stream in the new ordering...
            //
            // Find the matching measurement in the measurements array and add it to the re-ordered measurements
            // array.
            foreach (var dataStream in newDataStreamOrdering)
            {
                var originalIndex = originalDataStreamOrdering.IndexOf(dataStream);
                returnMeasurements.Add(meausurementsOriginalOrdering[originalIndex]);
            }

            return returnMeasurements.ToArray();
        }


        public override bool SupportsDataPreview
        {
            get { return false; }
        }


        /// <summary>
        /// Exports a data set as Google Earth entries in a stream.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="exportOptions"></param>
        /// <param name="program"></param>
        /// <param name="sensorSystem"></param>
        /// <param name="outputStream"></param>
        /// <param name="progressUpdate"></param>
        public override void ExportDataToStream(IDataSet data, Dictionary<string, object> exportOptions, IProgram program, ISensorSystem sensorSystem, Stream outputStream, Action<double> progressUpdate = null)
        {
            // Indexing the options dictionary throws KeyNotFoundException for a missing key. The
            // casts on the next two lines throw if a value is not a boxed double or int.
            var altMode = exportOptions["AltitudeMode"] as string;
            var altOffset = (double)exportOptions["GoogleEarthAltitudeOffset"];
            var dropPacketSpan = (int)exportOptions["DropPacketSpan"];

            //Checking if dataset contains location stream
            var locDataStreams = data.DataStreams.Where(x => x.Name == "Position").ToArray();

            // Checking we have any location data.
            if (locDataStreams.Length == 0)
            {
                throw new InvalidDataException("DataSet does not contain any location informatiion.");
            }

            // Positions of the Position streams within each record's Data array. The array runs
            // parallel to locDataStreams because both keep DataStreams order: streams [Temp,
            // Position, Depth, Position] give indices [1, 3].
            var locDataStreamIndicies = data.DataStreams
                                            .Select((s,i) => new { s = s, i = i })
                                            .Where(t => t.s.Name == "Position")
                                            .Select(t => t.i).ToArray();

            //Building key value pairs
            var locStreamToDataMap = locDataStreams.ToDictionary(locDs => locDs, locDs => new List<Location>());
            var recordCount = 0;
            // Starting at -1 makes the first record always report. Later reports fire only after a
            // gain of more than one point: with 1000 records the reports land at 0.1, 1.2, 2.3 and
            // so on. Only this reading pass reports progress, not the writing pass.
            var lastReportedPercent = -1.0;

            foreach (var rec in data)
            {
                for (int i = 0; i < locDataStreams.Length; i++)
                {
                    // Get the index of our location datastream in the record.
                    int locIndex = locDataStreamIndicies[i];
                    // A record without a Location for this stream adds nothing, so each path holds
                    // only the records that carried a position for it.
                    var location = rec.Data[locIndex] as Location;
                    if (location != null)
                    {
                        locStreamToDataMap[locDataStreams[i]].Add(location);
                    }
                }

                recordCount++;
                var percentComplete = recordCount * 100.0 / data.RecordCount;
                if (percentComplete - lastReportedPercent > 1)
                {
                    if (progressUpdate != null)
                    {
                        progressUpdate(percentComplete);
                    }
                    lastReportedPercent = percentComplete;
                }
            }

            // The writer is flushed but not disposed, which leaves outputStream open for the
            // caller.
            var sw = new StreamWriter(outputStream);
            WriteOutHeader(sw, data, locDataStreams.Length);

            // The loop index is passed as the path number so that styleUrl #lineStyle{i} matches
            // the style WriteOutHeader wrote for the same i.
            for (int i = 0; i < locDataStreams.Length; i++)
            {
                var locDataStream = locDataStreams[i];
                WriteOutLocationPath(sw, locDataStream, locStreamToDataMap[locDataStream], i, altMode, altOffset, dropPacketSpan);
            }

            WriteOutEnd(sw);
            sw.Flush();
        }

        /// <summary>
        /// Writes a location datastream to a kml file.
        /// </summary>
        /// <param name="sw"></param>
        /// <param name="locDs"></param>
        /// <param name="locData"></param>
        /// <param name="number"></param>
        /// <param name="altitudeMode"></param>
        /// <param name="altitudeOffset"></param>
        /// <param name="dropPacketSpan"></param>
        /// <param name="progressUpdate"></param>
        private void WriteOutLocationPath(TextWriter sw, DataStream locDs, List<Location> locData, int number, string altitudeMode, double altitudeOffset, int dropPacketSpan, Action<double> progressUpdate = null)
        {
            // Case-sensitive exact match. In clampToGround mode the altitude offset is not added.
            var clampToGround = altitudeMode.Equals("clampToGround");

            string sensorName;

            // When no Sensor is found, a SourceId starting with "DataImport" gives "Sensor
            // Unknown". Any other SourceId uses the text after its last '.', so "a.b.1234" becomes
            // "Sensor S/N 1234".
            var sensor = _hacks.GetDeviceObjectForSourceId(locDs.SourceId) as Sensor;
            if (sensor == null)
            {
                sensorName = locDs.SourceId.StartsWith("DataImport") ? "Sensor Unknown" : "Sensor S/N " + locDs.SourceId.Split('.').Last();
            }
            else
            {
                sensorName = sensor.Name;
            }
            
            // Escaped because the name is placed inside an XML element.
            sw.Write("\t<Folder>\r\n\t\t<name>{0}</name>\r\n\t\t<Snippet/>", SecurityElement.Escape(sensorName));

            // Writes one point and then skips dropPacketSpan points. With a span of 2 the counter
            // runs 0,1,2 and then resets, so indices 0, 3, 6… are written. With a span of 0 every
            // point is written. The counter carries on across chunk boundaries.
            int dropPacketCounter = 0;

            // Numbers the placemarks Path1, Path2 and so on. A value still at 1 after the loop
            // means no placemark was opened.
            int splitCount = 1;

            for (int i = 0; i < locData.Count; i++)
            {

                var current = locData[i];

                // I found it did not like path to long, so we chunk them here.
                if (i % 20000 == 0)
                {
                    // MUST close off the coordinates path if we are chunking.
                    if (splitCount != 1)
                    {
                        // Closes the previous placemark before the next one opens. It is skipped
                        // at i = 0 because nothing is open yet.
                        sw.Write("\r\n\t\t\t\t\t</coordinates>\r\n\t\t\t\t</LineString>\r\n\t\t\t</Placemark>\r\n");
                    }

                    // Each placemark holds at most 20000 input points (fewer written once dropping
                    // applies) and shares the stream's style and altitude mode.
                    sw.Write(
                        "\t\t<Placemark>\r\n" +
                        "\t\t\t<name>Path{0}</name>\r\n" +
                        "\t\t\t<styleUrl>#lineStyle{1}</styleUrl>\r\n" +
                        "\t\t\t<LineString>\r\n" +
                        "\t\t\t\t<tessellate>1</tessellate>\r\n" +
                        "\t\t\t\t<gx:altitudeMode>{2}</gx:altitudeMode>\r\n" +
                        "\t\t\t\t<coordinates>\r\n" +
                        "\t\t\t\t\t", splitCount, number, altitudeMode);
                    splitCount++;
                }

                if (dropPacketCounter == 0)
                {
                    if (clampToGround)
                    {
                        // KML lists longitude, latitude, altitude, so Lla.Y is written before
                        // Lla.X. Each point ends with a space, which separates the coordinate
                        // tuples.
                        sw.Write("{0},{1},{2} ", current.Lla.Y.ToUsaString(), current.Lla.X.ToUsaString(), current.Lla.Z.ToUsaString());
                    }
                    else
                    {
                        sw.Write("{0},{1},{2} ", current.Lla.Y.ToUsaString(), current.Lla.X.ToUsaString(), (current.Lla.Z + altitudeOffset).ToUsaString());
                    }
                }

                dropPacketCounter++;
                // Reset after dropPacketSpan skipped points so the next point is written.
                if (dropPacketCounter == dropPacketSpan + 1)
                {
                    dropPacketCounter = 0;
                }
            }

            // A path with no points opened no placemark, so only its folder is closed.
            sw.Write(splitCount == 1 ? "\t</Folder>\r\n"
                                     : "\r\n\t\t\t\t</coordinates>\r\n\t\t\t</LineString>\r\n\t\t</Placemark>\r\n\t</Folder>\r\n");
        }

        /// <summary>
        /// Must follow every path folder, because it closes the Document element.
        /// </summary>
        private void WriteOutEnd(StreamWriter sw)
        {
            sw.Write(KmlEnd);
        }

        /// <summary>
        /// Writes out the kml header.
        /// </summary>
        /// <param name="sw"></param>
        /// <param name="data"></param>
        /// <param name="numOfPaths"></param>
        private void WriteOutHeader(StreamWriter sw, IDataSet data, int numOfPaths)
        {
            string logTimeString;
            // DateTime.MinValue stands for "no start time", so the snippet shows the export moment
            // instead. "F" is the full date and time pattern of the current culture.
            if (data.StartTime == DateTime.MinValue)
            {
                logTimeString = "Exported " + DateTime.Now.ToString("F");
            }
            else
            {
                logTimeString = "Logged " + data.StartTime.ToString("F");
            }

            // The name is XML-escaped before it fills {0}, and logTimeString fills {1}.
            sw.Write(KmlHeader, SecurityElement.Escape(data.Name + " (from Sensor Explorer)"), logTimeString);

            //Styles
            for (int i = 0; i < numOfPaths; i++)
            {
                var color = _pathColors[i % _pathColors.Length];
                // KML reads a colour as aabbggrr.
                var pathColor = string.Format("{0:x2}{1:x2}{2:x2}{3:x2}", color.A, color.B, color.G, color.R);

                // The id lineStyle{i} is what each path's styleUrl refers to. All paths are drawn
                // 3 pixels wide.
                sw.Write("\t<Style id=\"lineStyle{0}\">\r\n" +
                         "\t\t<LineStyle>\r\n" +
                         "\t\t\t<color>{1}</color>\r\n" +
                         "\t\t\t<width>3</width>\r\n" +
                         "\t\t</LineStyle>\r\n" +
                         "\t</Style>", i, pathColor);
            }
        }
    }
}
