// Stand-in for the maker's TorteDex.Gis library (not available): the map and camera types that
// src/'s interfaces name, and the KML path writer that KmlFileDataExporter calls.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using TorteDex.Maths.LinearAlgebra;

namespace TorteDex.Gis
{
    public interface IMap
    {
    }

    public interface ICamera
    {
    }
}

namespace TorteDex.Gis.GoogleEarth
{
    public static class KmlGenerator
    {
        private const string KmlNamespace = "http://www.opengis.net/kml/2.2";

        /// <summary>
        /// Writes a KML 2.2 document with one path through the points in order (X = latitude,
        /// Y = longitude in degrees, Z = altitude in metres), flushes, and leaves the stream open.
        /// </summary>
        public static void GenerateKmlPath(IEnumerable<Vector3> llaPoints, Stream output)
        {
            var coordinates = string.Join(" ", llaPoints.Select(p => string.Format(CultureInfo.InvariantCulture,
                "{0:R},{1:R},{2:R}", p.Y, p.X, p.Z)));

            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true, CloseOutput = false };
            using (var writer = XmlWriter.Create(output, settings))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("kml", KmlNamespace);
                writer.WriteStartElement("Document");
                writer.WriteStartElement("Placemark");
                writer.WriteElementString("name", "Path");
                writer.WriteStartElement("LineString");
                writer.WriteElementString("altitudeMode", "absolute");
                writer.WriteElementString("coordinates", coordinates);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
            output.Flush();
        }
    }
}
