// PLACEHOLDER skeleton, to be replaced by the real stand-in.
using System;
using System.Collections.Generic;

namespace TorteDex.Maths
{
    public static class MConv
    {
        public static double RadsToDegs(double radians) => throw null;
        public static double KelvinToCelsius(double kelvin) => throw null;
    }
}

namespace TorteDex.Maths.LinearAlgebra
{
    public class Vector
    {
        public Vector(double[] components) { }
        public double[] ToArray() => throw null;
        public string ToString(bool flag) => throw null;
    }
    public class Vector3 : Vector
    {
        public Vector3(double x, double y, double z) : base(null) { }
        public Vector3(double[] components) : base(null) { }
        public Vector3(Vector v) : base(null) { }
        public double X => throw null; public double Y => throw null; public double Z => throw null;
        public double this[int index] => throw null;
        public static Vector3 Parse(string s) => throw null;
        public string ToString(string numberFormat) => throw null;
    }
    public class Matrix { public string ToString(bool flag) => throw null; }
}

namespace TorteDex.Maths.Kinematics
{
    using TorteDex.Maths.LinearAlgebra;
    public class Attitude { public Attitude(YawPitchRoll ypr) { } public Attitude(Quaternion q) { } public YawPitchRoll AsYpr => throw null; }
    public class YawPitchRoll
    {
        public YawPitchRoll(Vector yawPitchRoll) { } public YawPitchRoll(double[] yawPitchRoll) { }
        public static YawPitchRoll CreateFromDegs(double yaw, double pitch, double roll) => throw null;
        public static YawPitchRoll Parse(string s) => throw null;
        public double YawInDegs => throw null; public double PitchInDegs => throw null; public double RollInDegs => throw null;
        public Vector3 ToVector3InDegs() => throw null;
    }
    public class Quaternion
    {
        public Quaternion(double x, double y, double z, double w) { } public Quaternion(Vector xyzw) { } public Quaternion(double[] xyzw) { }
        public static Quaternion Parse(string s) => throw null;
        public double X => throw null; public double Y => throw null; public double Z => throw null; public double W => throw null;
        public double[] ToArray() => throw null;
    }
    public class Dcm
    {
        public Dcm(double c00, double c01, double c02, double c10, double c11, double c12, double c20, double c21, double c22) { }
        public static Dcm Parse(string s) => throw null;
        public Vector3 GetRowVector(int row) => throw null;
        public double C00 => throw null; public double C01 => throw null; public double C02 => throw null;
        public double C10 => throw null; public double C11 => throw null; public double C12 => throw null;
        public double C20 => throw null; public double C21 => throw null; public double C22 => throw null;
    }
}

namespace TorteDex.Maths.Navigation
{
    using TorteDex.Maths.LinearAlgebra;
    public class Location
    {
        public static Location CreateFromLla(double latitude, double longitude, double altitude) => throw null;
        public static Location CreateFromEcef(double x, double y, double z) => throw null;
        public Vector3 Lla => throw null;
    }
}
