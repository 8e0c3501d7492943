/*
 * Stores a 3D point as three coordinate strings and writes them, or their column names, as a
 * semicolon-separated segment ending in a separator.
 */
using System;
using System.Linq;

namespace Support.TeMotion.Logging
{
    public class Point3DMeasurement {
        #region Properties
        public string x { get; }
        public string y { get; }
        public string z { get; }
        #endregion

        #region Constructor
        public Point3DMeasurement((double,double,double) coordinates)
        {
            // double.ToString uses the current culture, so the decimal separator follows the
            // machine's settings.
            x = coordinates.Item1.ToString();
            y = coordinates.Item2.ToString();
            z = coordinates.Item3.ToString();
        }
        #endregion
        
        #region Public Methods
        public string ToLine() {
            string[] values = { this.x, this.y, this.z };
            // For (1.5, 2, 3) this yields "1.5;2;3;", and the trailing separator lets the next
            // segment follow directly.
            return string.Join(";", values.Append(string.Empty));
        }

        public string CreateHeader(string tpName)
        {
            var names = new string[] { "x", "y", "z" }.Select(x => x.ToUpper() + " " + tpName);
            return string.Join(";", names.Append(string.Empty));
        }
        #endregion
    }
}
