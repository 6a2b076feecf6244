// Stand-in for the maker's TorteDex.Maths library (not available): attitude as Euler angles,
// quaternion and direction cosine matrix, with the list text of LinearAlgebra.cs.
using System;
using TorteDex.Maths.LinearAlgebra;

namespace TorteDex.Maths.Kinematics
{
    public class Attitude
    {
        private readonly YawPitchRoll _ypr;

        public Attitude(YawPitchRoll ypr)
        {
            _ypr = ypr;
        }

        /// <summary>
        /// The quaternion (x, y, z, w; scalar last) rotates body-frame vectors into the navigation
        /// frame (e.g. NED); the angles are its 3-2-1 (yaw, then pitch, then roll) aerospace
        /// Euler angles. A quaternion that is not unit length is normalised first.
        /// </summary>
        public Attitude(Quaternion q)
        {
            double n = Math.Sqrt(q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W);
            double x = q.X / n, y = q.Y / n, z = q.Z / n, w = q.W / n;

            double yaw = Math.Atan2(2 * (w * z + x * y), 1 - 2 * (y * y + z * z));
            double pitch = Math.Asin(Math.Max(-1.0, Math.Min(1.0, 2 * (w * y - z * x))));
            double roll = Math.Atan2(2 * (w * x + y * z), 1 - 2 * (x * x + y * y));

            _ypr = YawPitchRoll.CreateFromDegs(MConv.RadsToDegs(yaw), MConv.RadsToDegs(pitch), MConv.RadsToDegs(roll));
        }

        public YawPitchRoll AsYpr => _ypr;

        /// <summary>The YawPitchRoll text, so that YawPitchRoll.Parse reads it back.</summary>
        public override string ToString()
        {
            return _ypr.ToString();
        }
    }

    /// <summary>Euler angles in degrees; the text and the array/Vector order is yaw, pitch, roll.</summary>
    public class YawPitchRoll
    {
        private readonly double[] _degs;

        public YawPitchRoll(Vector yawPitchRoll)
            : this(yawPitchRoll.ToArray())
        {
        }

        public YawPitchRoll(double[] yawPitchRoll)
        {
            _degs = (double[])ListText.CheckLength(yawPitchRoll, 3).Clone();
        }

        public static YawPitchRoll CreateFromDegs(double yaw, double pitch, double roll)
        {
            return new YawPitchRoll(new[] { yaw, pitch, roll });
        }

        public static YawPitchRoll Parse(string s)
        {
            return new YawPitchRoll(ListText.Parse(s, 3));
        }

        public double YawInDegs => _degs[0];
        public double PitchInDegs => _degs[1];
        public double RollInDegs => _degs[2];

        public Vector3 ToVector3InDegs()
        {
            return new Vector3(_degs);
        }

        public override string ToString()
        {
            return ListText.Format(_degs, null);
        }
    }

    /// <summary>Scalar last: the text and the array/Vector order is x, y, z, w.</summary>
    public class Quaternion
    {
        private readonly double[] _xyzw;

        public Quaternion(double x, double y, double z, double w)
            : this(new[] { x, y, z, w })
        {
        }

        public Quaternion(Vector xyzw)
            : this(xyzw.ToArray())
        {
        }

        public Quaternion(double[] xyzw)
        {
            _xyzw = (double[])ListText.CheckLength(xyzw, 4).Clone();
        }

        public static Quaternion Parse(string s)
        {
            return new Quaternion(ListText.Parse(s, 4));
        }

        public double X => _xyzw[0];
        public double Y => _xyzw[1];
        public double Z => _xyzw[2];
        public double W => _xyzw[3];

        public double[] ToArray()
        {
            return (double[])_xyzw.Clone();
        }

        public override string ToString()
        {
            return ListText.Format(_xyzw, null);
        }
    }

    /// <summary>A 3x3 direction cosine matrix; the text lists its 9 components row-major.</summary>
    public class Dcm : Matrix
    {
        public Dcm(double c00, double c01, double c02, double c10, double c11, double c12, double c20, double c21, double c22)
            : base(new[,] { { c00, c01, c02 }, { c10, c11, c12 }, { c20, c21, c22 } })
        {
        }

        public static Dcm Parse(string s)
        {
            double[] c = ListText.Parse(s, 9);
            return new Dcm(c[0], c[1], c[2], c[3], c[4], c[5], c[6], c[7], c[8]);
        }

        public Vector3 GetRowVector(int row)
        {
            return new Vector3(Values[row, 0], Values[row, 1], Values[row, 2]);
        }

        public double C00 => Values[0, 0];
        public double C01 => Values[0, 1];
        public double C02 => Values[0, 2];
        public double C10 => Values[1, 0];
        public double C11 => Values[1, 1];
        public double C12 => Values[1, 2];
        public double C20 => Values[2, 0];
        public double C21 => Values[2, 1];
        public double C22 => Values[2, 2];

        public override string ToString()
        {
            return ListText.Format(new[] { C00, C01, C02, C10, C11, C12, C20, C21, C22 }, null);
        }
    }
}
