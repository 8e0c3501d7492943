/*
 * Adds a log point name, an optional log time and a data array to the step-based record, written
 * as one semicolon-separated line with a matching header.
 */
using System;
using System.Linq;

namespace Support.TeMotion.Logging {
    public class PointLogData: 
        MoveDataBase
    {
        #region Properties
        public string LogPoint { get; set; }
        public double? LogTime { get; set; }
        public double[] Data { get; set; }
        #endregion

        #region Public Methods
        public PointLogData(DateTime timestamp, StepData step) : base(timestamp, step)
        {
        }

        public override string ToLine(){
            // A null LogTime becomes an empty field, and each Data value gets its own column, so
            // {1, 2} adds "1;2" under the single Data header; Data must be set.
            string[] optionalStr = { LogPoint, LogTime.HasValue ? LogTime.ToString() : string.Empty, Data.Length != 0 ? string.Join(";", Data) : string.Empty };
            return base.ToLine() + string.Join(";", optionalStr);
        }

        public override string CreateHeader(){
            string[] optionalStr = { "LogPoint", "LogTime", "Data" };
            return base.CreateHeader() + string.Join(";", optionalStr);
        }
        #endregion
    }
}
