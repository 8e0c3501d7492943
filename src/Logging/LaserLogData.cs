/*
 * Holds laser measurement records and writes them as semicolon-separated lines with matching
 * headers. LaserLogData gives one row per named point: the base columns, the name, five 3D points
 * and three tracker readings. LaserDynData takes a series of timestamped x, y, z samples and
 * stores times relative to the first sample. It writes them as four rows, one per dimension.
 */
using System;
using System.Linq;

namespace Support.TeMotion.Logging
{
    public class LaserLogData
       : LogDataBase
    {
        #region Properties
        public string Name { get; set; }
        public Point3DMeasurement Target { get; set; }
        public Point3DMeasurement MotorEnc { get; set; }
        public Point3DMeasurement LinearEnc { get; set; }
        public Point3DMeasurement Laser { get; set; }
        public Point3DMeasurement LaserPrecision { get; set; }
        public string TrackerTemperature { get; set; }
        public string TrackerHumidity { get; set; }
        public string TrackerPressure { get; set; }

        #endregion Properties

        #region Constructor
        public LaserLogData(DateTime timestamp, string name) : base(timestamp)
        {
            Name = name;
        }
        #endregion Constructor

        #region Public Methods
        public override string ToLine()
        {
            string[] optionalStr = { TrackerTemperature, TrackerHumidity, TrackerPressure };
            // Each Point3DMeasurement line already ends in a separator, so the points chain
            // directly; all five must be set, and null tracker strings become empty fields in
            // string.Join.
            return base.ToLine() + Name + ";" + Target.ToLine() + MotorEnc.ToLine() +
                LinearEnc.ToLine() + Laser.ToLine() + LaserPrecision.ToLine() + string.Join(";", optionalStr);

        }

        public override string CreateHeader()
        {
            string[] optionalStr = { "TrackerTemperature", "TrackerHumidity", "TrackerPressure" };
            // Column order mirrors ToLine, with each point's name after the axis letter, as in "X
            // Target".
            return base.CreateHeader() + "Name;" + Target.CreateHeader("Target") + MotorEnc.CreateHeader("MotorEnc") +
                LinearEnc.CreateHeader("LinearEnc") + Laser.CreateHeader("Laser") + LaserPrecision.CreateHeader("LaserPrecision") + string.Join(";", optionalStr);
        }
        #endregion Public Methods
    }


    /// <summary>
    /// Measurement class for laser log data containing all information for a single point
    /// </summary>
    public class LaserDynData
       : LogDataBase
    {
        #region Properties
        public string PointName { get; set; }
        public string UseCase { get; set; }

        public double[] RunTime { get; }
        public double[] XData { get; }
        public double[] YData { get; }
        public double[] ZData { get; }
        #endregion Properties


        #region Constructor
        //Get a list of DateTime, x, y, z
        public LaserDynData(string name, string useCase, System.Collections.Generic.List<(DateTime, double, double, double)> data) : base(data.First().Item1)
        {
            PointName = name;
            UseCase = useCase;
            // The list must not be empty, because First throws on an empty sequence, both here and
            // in the base call.
            var startTime = data.First().Item1;
            // Times become seconds since the first sample, so samples at t0, t0 + 0.5 s and t0 +
            // 1.2 s give 0, 0.5 and 1.2.
            RunTime = data.Select(m => (m.Item1 - startTime).TotalSeconds).ToArray();
            XData = data.Select(m => m.Item2).ToArray();
            YData = data.Select(m => m.Item3).ToArray();
            ZData = data.Select(m => m.Item4).ToArray();
        }
        #endregion Constructor


        #region Public Methods
        public override string ToLine()
        {
            // Rows are split by Environment.NewLine entries. Only the first row follows the base
            // columns; each later row starts with empty fields, then holds the point name, use
            // case, dimension label and all values of that dimension.
            string[] optionalStr = 
            { 
                PointName, UseCase, "time", RunTime.Length != 0 ? string.Join(";", RunTime) : string.Empty, Environment.NewLine,
                "", PointName, UseCase, "x", XData.Length != 0 ? string.Join(";", XData) : string.Empty, Environment.NewLine,
                "", PointName, UseCase, "y", YData.Length != 0 ?  string.Join(";", YData) : string.Empty, Environment.NewLine,
                "", PointName, UseCase, "z", ZData.Length != 0 ?  string.Join(";", ZData) : string.Empty
            };
            return base.ToLine() + string.Join(";", optionalStr);

        }

        public override string CreateHeader()
        {
            // One header row serves all four data rows, with Data standing for the variable number
            // of value columns.
            string[] optionalStr = { "PointName", "UseCase", "Dimension", "Data" };
            return base.CreateHeader() + string.Join(";", optionalStr);
        }
        #endregion Public Methods
    }
}
