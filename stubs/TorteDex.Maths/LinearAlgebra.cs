// Stand-in for the maker's TorteDex.Maths library (not available): vectors and matrices, and the
// "(a, b, c)" list text that the data-set files and the importers' fall-backs read.
using System;
using System.Globalization;
using System.Linq;

namespace TorteDex.Maths.LinearAlgebra
{
    public class Vector
    {
        protected readonly double[] Components;

        public Vector(double[] components)
        {
            Components = (double[])components.Clone();
        }

        public double[] ToArray()
        {
            return (double[])Components.Clone();
        }

        /// <summary>"(a, b, c)" in the current culture; see ListText.</summary>
        public override string ToString()
        {
            return ListText.Format(Components, null);
        }

        /// <summary>Invariant "(1,2,3)" for the sensor configuration file; bracketed = false leaves out the brackets.</summary>
        public string ToString(bool bracketed)
        {
            string text = string.Join(",", Components.Select(ListText.FormatInvariant));
            return bracketed ? "(" + text + ")" : text;
        }
    }

    public class Vector3 : Vector
    {
        public Vector3(double x, double y, double z)
            : base(new[] { x, y, z })
        {
        }

        public Vector3(double[] components)
            : base(ListText.CheckLength(components, 3))
        {
        }

        public Vector3(Vector v)
            : this(v.ToArray())
        {
        }

        public double X => Components[0];
        public double Y => Components[1];
        public double Z => Components[2];

        public double this[int index] => Components[index];

        /// <summary>Reads ToString() and ToString(format) text; throws FormatException otherwise.</summary>
        public static Vector3 Parse(string s)
        {
            return new Vector3(ListText.Parse(s, 3));
        }

        /// <summary>The ToString() layout with each component in the given numeric format.</summary>
        public string ToString(string numberFormat)
        {
            return ListText.Format(Components, numberFormat);
        }
    }

    public class Matrix
    {
        protected readonly double[,] Values;

        public Matrix(double[,] values)
        {
            Values = (double[,])values.Clone();
        }

        /// <summary>Invariant rows "(1,2,3;4,5,6)" for the sensor configuration file; bracketed = false leaves out the brackets.</summary>
        public string ToString(bool bracketed)
        {
            var rows = Enumerable.Range(0, Values.GetLength(0)).Select(
                r => string.Join(",", Enumerable.Range(0, Values.GetLength(1)).Select(c => ListText.FormatInvariant(Values[r, c]))));
            string text = string.Join(";", rows);
            return bracketed ? "(" + text + ")" : text;
        }
    }

    /// <summary>
    /// The list text "(a, b, c)": numbers in the current culture, ", " between them, or "; " when
    /// the culture's decimal separator is not "." (as the fall-backs in src/ split it).
    /// </summary>
    internal static class ListText
    {
        private static string Separator =>
            CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator != "." ? ";" : ",";

        public static string Format(double[] values, string numberFormat)
        {
            var culture = CultureInfo.CurrentCulture;
            var texts = values.Select(v => numberFormat == null ? RoundTrip(v, culture) : v.ToString(numberFormat, culture));
            return "(" + string.Join(Separator + " ", texts) + ")";
        }

        public static string FormatInvariant(double value)
        {
            return RoundTrip(value, CultureInfo.InvariantCulture);
        }

        // "R" is shorter, but on .NET Framework it does not always round-trip; G17 always does.
        private static string RoundTrip(double value, IFormatProvider culture)
        {
            string text = value.ToString("R", culture);
            double back;
            if (double.TryParse(text, NumberStyles.Float, culture, out back) && back.Equals(value))
            {
                return text;
            }

            return value.ToString("G17", culture);
        }

        public static double[] Parse(string s, int count)
        {
            if (s == null || !s.StartsWith("(") || !s.EndsWith(")"))
            {
                throw new FormatException("Expected a bracketed list of " + count + " numbers: " + s);
            }

            string[] parts = s.Substring(1, s.Length - 2).Split(new[] { Separator }, StringSplitOptions.None);
            if (parts.Length != count)
            {
                throw new FormatException("Expected a bracketed list of " + count + " numbers: " + s);
            }

            var values = new double[count];
            for (int i = 0; i < count; i++)
            {
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out values[i]))
                {
                    throw new FormatException("Not a number: '" + parts[i] + "' in " + s);
                }
            }

            return values;
        }

        public static double[] CheckLength(double[] values, int count)
        {
            if (values.Length != count)
            {
                throw new ArgumentException("Expected " + count + " components, got " + values.Length + ".", nameof(values));
            }

            return values;
        }
    }
}
