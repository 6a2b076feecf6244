// PLACEHOLDER skeleton, to be replaced by the real stand-in.
using System;
using System.Collections.Generic;

namespace TorteDex.Common
{
    public static class NumberAndEnumExtensions
    {
        public static string ToUsaString(this double value) => throw null;
        public static string ToSensorString(this double value) => throw null;
        public static string ToSensorString(this float value) => throw null;
        public static string GetDescription(this Enum value) => throw null;
    }
}
