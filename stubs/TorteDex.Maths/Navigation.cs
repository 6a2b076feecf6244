// Stand-in for the maker's TorteDex.Maths library (not available): a position on the WGS-84
// ellipsoid, kept as latitude/longitude in degrees and altitude in metres.
using System;
using TorteDex.Maths.LinearAlgebra;

namespace TorteDex.Maths.Navigation
{
    public class Location
    {
        // WGS-84 semi-major axis (m), flattening and first eccentricity squared.
        private const double A = 6378137.0;
        private const double F = 1 / 298.257223563;
        private const double E2 = F * (2 - F);

        private readonly double _latitude;
        private readonly double _longitude;
        private readonly double _altitude;

        private Location(double latitude, double longitude, double altitude)
        {
            _latitude = latitude;
            _longitude = longitude;
            _altitude = altitude;
        }

        public static Location CreateFromLla(double latitude, double longitude, double altitude)
        {
            return new Location(latitude, longitude, altitude);
        }

        /// <summary>ECEF metres to geodetic, by fixed-point iteration on the latitude.</summary>
        public static Location CreateFromEcef(double x, double y, double z)
        {
            double p = Math.Sqrt(x * x + y * y);
            double lat = Math.Atan2(z, p * (1 - E2));
            for (int i = 0; i < 20; i++)
            {
                double s = Math.Sin(lat);
                double n = A / Math.Sqrt(1 - E2 * s * s);
                double next = Math.Atan2(z + E2 * n * s, p);
                bool done = Math.Abs(next - lat) < 1e-15;
                lat = next;
                if (done)
                {
                    break;
                }
            }

            double sinLat = Math.Sin(lat);
            double alt = p * Math.Cos(lat) + z * sinLat - A * Math.Sqrt(1 - E2 * sinLat * sinLat);
            return new Location(MConv.RadsToDegs(lat), MConv.RadsToDegs(Math.Atan2(y, x)), alt);
        }

        /// <summary>(latitude in degrees, longitude in degrees, altitude in metres).</summary>
        public Vector3 Lla => new Vector3(_latitude, _longitude, _altitude);
    }
}
