// Stand-in for the maker's TorteDex.Maths library (not available): unit conversions.
using System;

namespace TorteDex.Maths
{
    public static class MConv
    {
        public static double RadsToDegs(double radians)
        {
            return radians * 180.0 / Math.PI;
        }

        public static double DegsToRads(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }

        public static double KelvinToCelsius(double kelvin)
        {
            return kelvin - 273.15;
        }

        public static double CelsiusToKelvin(double celsius)
        {
            return celsius + 273.15;
        }
    }
}
