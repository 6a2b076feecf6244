/*
 * Supplies fixed Guid identifiers for the explorer's item kinds, plus a comparison for port names.
 * The comparison orders "COM" names by their numeric suffix and otherwise falls back to
 * string.CompareTo.
 */
using System;

namespace TorteDex.SensorExplorer.Model
{
    public class Common
    {
        public static Guid SensorTypeId = new Guid("562996CF-FA2A-45E7-8703-51A9340A606B");
        public static Guid MapTypeId = new Guid("A661162B-69E1-46B1-9352-87E42289A657");
        public static Guid DevicePackageTypeId = new Guid("2F5048D0-7B88-4D6E-8574-1B371186243C");
        public static Guid DataSetTypeId = new Guid("76909313-9825-454A-ABAE-6932C6527F59");
        public static Guid CameraTypeId = new Guid("EE6A7B07-C00C-4B24-A77B-4C97C38D5E6E");
        public static Guid DataStreamTypeId = new Guid("9713E6B5-040E-4F9D-AE3B-558CED56BF89");
        public static Guid PlotTypeId = new Guid("06BE336E-A8F5-461B-B394-B97650207885");
        public static Guid GraphTypeId = new Guid("DF8CB11E-3EBE-47DB-A4AC-16265C805B90");
        public static Guid ThreeDViewTypeId = new Guid("50CEA463-7EC2-47FC-8EE9-59DD04E5510A");

        /// <summary>
        /// Returns negative, zero or positive, so it fits a Comparison&lt;string&gt;; numeric order
        /// puts "COM10" after "COM9", where string order would put it before.
        /// </summary>
        public static int CompareComPorts(string x, string y)
        {
            if (x.Contains("COM") && y.Contains("COM"))
            {
                int compx;
                // Substring(3) drops the first three characters, so "COM12" yields 12; the suffix
                // only reads correctly when the name starts with "COM".
                var xconverted = int.TryParse(x.Substring(3), out compx);

                int compy;
                var yconverted = int.TryParse(y.Substring(3), out compy);

                // If only one name parses, the other sorts first: "COMx" vs "COM3" returns -1, and
                // "COMx" vs "COM0" too, so the order stays consistent.
                if (xconverted != yconverted)
                {
                    return xconverted ? 1 : -1;
                }

                // With both parsed, "COM2" against "COM10" compares 2 with 10 and returns -1.
                if (xconverted)
                {
                    if (compx == compy)
                    {
                        return 0;
                    }
                    
                    return compx > compy ? 1 : -1;
                }
            }

            // Reached when either name lacks "COM" or neither suffix parses, so such names use
            // plain string comparison.
            return x.CompareTo(y);
        }
    }
}
