using System;
using System.Linq;

namespace Support.TeMotion.Logging
{
    /// <summary>
    /// Measurement class for position deviation measurements containing Max, Min, Mean and RMS value for a single slot 
    /// </summary>
    public class StatLogMeasurement
    {
        #region Properties
        public string Name { get; }
        public string Max { get; }
        public string Min { get; }
        public string Mean { get; }
        public string Rms { get; }
        public string Drms { get; }
        public string ThresholdCount { get; }
        #endregion
        
        #region Constructor
        /// <summary>
        /// thresholdCount is kept but never written by ToLine or CreateHeader.
        /// </summary>
        public StatLogMeasurement(string name, string max, string min, string mean, string rms, string deltaRms, string thresholdCount = "")
        {
            Name = name;
            Max = max;
            Min = min;
            Mean = mean;
            Rms = rms;
            Drms = deltaRms;
            ThresholdCount = thresholdCount;
        }
        public StatLogMeasurement(string name)
        {
            Name = name;
            Max = string.Empty;
            Min = string.Empty;
            Mean = string.Empty;
            Rms = string.Empty;
            Drms = string.Empty;
        }
        #endregion
        #region Public Methods
        public string ToLine()
        {
            // ThresholdCount is left out so the columns match CreateHeader: name, Max, Min, Mean,
            // Rms, Drms and a trailing separator.
            string[] values = { Name, Max, Min, Mean, Rms, Drms };
            return string.Join(";", values.Append(string.Empty));
        }

        public string CreateHeader(string tpName)
        {
            var names = new string[] { "Max", "Min", "Mean", "Rms", "Drms" }.Select(x => x.ToUpper() + "(" + tpName + ")");
            // Gives for example "TP1;MAX(TP1);MIN(TP1);MEAN(TP1);RMS(TP1);DRMS(TP1);", which
            // matches the ToLine layout.
            return string.Join(";", names.Prepend(tpName).Append(string.Empty));
        }
        #endregion
    }
}
