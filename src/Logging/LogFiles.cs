/*
 * Buffers log rows in memory by category and flushes them to semicolon-separated files in one
 * folder, each named from a changeable prefix plus a fixed suffix. Callers add entries through the
 * Add methods, then call WriteToLogFiles, which appends each non-empty buffer to its file and
 * empties it. A header line is written only when that file does not exist yet, taken from the
 * first buffered entry. Files are appended to across runs rather than replaced, and the folder is
 * created on demand. CleanUpZlfLogFiles separately removes old .zlf files from the same folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;

namespace Support.TeMotion.Logging
{
    public class LogFiles
    {
        private const string DefaultFileNamePrefix = "test";
        private const string DefaultLogPath = @"C:\temp\";
        private string _fileNamePrefix;
        private readonly string _logPath;

        /// <summary>
        /// Computed on each access, so a prefix change through ChangeLogFileName redirects later
        /// writes, including entries already buffered.
        /// </summary>
        private string ConfigLogFileOut => Path.Combine(_logPath, _fileNamePrefix + "_Cnf_out.csv");
        private string PointLogFileOut => Path.Combine(_logPath, _fileNamePrefix + "_Log_out.csv");
        private string StatLogFileOut => Path.Combine(_logPath, _fileNamePrefix + "_SD_out.csv");
        private string LaserLogFileOut => Path.Combine(_logPath, _fileNamePrefix + "_Laser_out.csv");
        private string LaserDynamicFileOut => Path.Combine(_logPath, _fileNamePrefix + "_LaserDyn_out.csv");

        private readonly List<LogDataBase> PointLogMeasurements = new List<LogDataBase>();
        private readonly List<LogDataBase> StatLogMeasurements = new List<LogDataBase>();
        private readonly List<LogDataBase> LaserLogMeasurements = new List<LogDataBase>();
        private readonly List<LogDataBase> LaserDynMeasurements = new List<LogDataBase>();
        private readonly List<LogDataBase> AxisConfigLogData = new List<LogDataBase>();

        public LogFiles(string logPath = DefaultLogPath, string fileNamePrefix = DefaultFileNamePrefix)
        {
            _fileNamePrefix = fileNamePrefix;
            _logPath = logPath;
        }


        public string GetLogFileNamePreFix() => _fileNamePrefix;
        public void AddPointLogMeasurement(PointLogData meas) => PointLogMeasurements.Add(meas);
        public void AddPointLogMeasurement(List<PointLogData> meas) => PointLogMeasurements.AddRange(meas);
        public void AddStatLogMeasurement(StatLogData meas) => StatLogMeasurements.Add(meas);
        public void AddStatLogMeasurement(List<StatLogData> meas) => StatLogMeasurements.AddRange(meas);
        /// <summary>
        /// Plain messages share the stat buffer and file with StatLogData rows, which is why
        /// GetStatLogMeasurements filters by type.
        /// </summary>
        public void AddLogMsg(string msg) => StatLogMeasurements.Add(new GenerlaLogMsg(DateTime.Now, msg));
        public void AddAxisConfigurationData(ConfigurationLogEntry entry) => AxisConfigLogData.Add(entry);
        public void AddLaserMeasurement(LaserLogData meas) => LaserLogMeasurements.Add(meas);
        public void AddLaserDynMeasurement(LaserDynData meas) => LaserDynMeasurements.Add(meas);

        /// <summary>
        /// Returns a new list, so changing it doesn't affect the buffer; entries of other types are
        /// left out.
        /// </summary>
        public List<PointLogData> GetPointLogMeasurements() => PointLogMeasurements.OfType<PointLogData>().ToList();
        public List<StatLogData> GetStatLogMeasurements() => StatLogMeasurements.OfType<StatLogData>().ToList();

        public void ChangeLogFileName(string fileNamePrefix)
        {
            _fileNamePrefix = fileNamePrefix;
        }

        public void CleanUpZlfLogFiles()
        {
            if (!Directory.Exists(_logPath))
                return;
            try
            {
                // Only names made of LogFile, a space and a timestamp in yyyy-MM-dd HH.mm.ss.fff
                // form, parsed with the current culture and older than one hour, qualify; other
                // .zlf files are left alone.
                var generatedLogFiles = Directory
                    .GetFiles(_logPath, "*.zlf")
                    .Select(x => Path.GetFileNameWithoutExtension(x))
                    .Where(x => x.StartsWith("LogFile ")
                        && DateTime.TryParseExact(x.Substring("LogFile ".Length), "yyyy-MM-dd HH.mm.ss.fff", System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out var timeStamp)
                        && (timeStamp < DateTime.Now.AddHours(-1)))
                    .ToList();

                generatedLogFiles.ForEach(filename => File.Delete(Path.Combine(_logPath, filename + ".zlf")));
            }
            catch (Exception ex)
            {
                Console.WriteLine("ZLF log-file cleanup failed: " + ex.Message);
            }
        }

        public void WriteToLogFiles()
        {
            // Each buffer is cleared only after its write returns, so if a write throws, that
            // buffer and every later one keep their entries for the next call.
            if (PointLogMeasurements.Any())
            {
                WriteLogDataToFile(PointLogFileOut, PointLogMeasurements);
                PointLogMeasurements.Clear();
            }
            if (StatLogMeasurements.Any())
            {
                WriteLogDataToFile(StatLogFileOut, StatLogMeasurements);
                StatLogMeasurements.Clear();
            }
            if (AxisConfigLogData.Any())
            {
                WriteLogDataToFile(ConfigLogFileOut, AxisConfigLogData);
                AxisConfigLogData.Clear();
            }
            if (LaserLogMeasurements.Any())
            {
                WriteLogDataToFile(LaserLogFileOut, LaserLogMeasurements);
                LaserLogMeasurements.Clear();
            }
            if (LaserDynMeasurements.Any())
            {
                WriteLogDataToFile(LaserDynamicFileOut, LaserDynMeasurements);
                LaserDynMeasurements.Clear();
            }
        }
        public void WriteJsonFile(string data)
        {
            // Appends rather than overwrites, so repeated calls with the same prefix add to one
            // file.
            WriteDataStringToFile(Path.Combine(_logPath, _fileNamePrefix + ".json"), data);
        }

        private void WriteLogDataToFile(string fileName, List<LogDataBase> data)
        {
            if (!data.Any())
                return;
            // Whether to include a header is decided before writing: a missing file gets the
            // header of whichever entry is first in the buffer.
            WriteDataStringToFile(fileName, DataToString(data, !File.Exists(fileName)));
        }
        private void WriteDataStringToFile(string fileName, string data)
        {
            // Null or empty text writes nothing and doesn't create the folder.
            if (String.IsNullOrEmpty(data))
                return;
            CreateDirectory();
            File.AppendAllText(fileName, data);
        }
        private string DataToString(List<LogDataBase> data, bool includeHeader = false)
        {
            StringBuilder sb = new StringBuilder();
            if (includeHeader)
            {
                sb.AppendLine(data.First().CreateHeader());
            }
            data.ForEach(x => sb.AppendLine(x.ToLine()));
            return sb.ToString();
        }
        private void CreateDirectory()
        {
            if (!Directory.Exists(_logPath))
            {
                Directory.CreateDirectory(_logPath);
            }
        }
    }
}
