/*
 * Writes log rows through LogFiles into a fresh temporary folder and reads the files back. Rows go
 * to "<prefix><suffix>" csv files when WriteToLogFiles runs; each file gets one header line, and
 * later writes append to it. The tests also check the JSON file, a change of prefix, and the
 * clean-up of old zlf files. xUnit makes a new instance for each test and calls Dispose after it,
 * so every test gets its own folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Support.TeMotion.Logging;
using Xunit;

namespace Support.TeMotion.Tests
{
    public class LogFilesTests : IDisposable
    {
        /// <summary>
        /// The GUID keeps this folder apart from other tests and other runs.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "temotion-logs-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // A test may create no folder, so its existence is checked before deletion.
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Reads a file with the default prefix "run", for example run_SD_out.csv.
        /// </summary>
        private string[] Lines(string suffix) => File.ReadAllLines(Path.Combine(_folder, "run" + suffix));

        /// <summary>
        /// Adds one entry of each kind, so one call writes to every csv file. The stat entry and
        /// the message both land in _SD_out.csv.
        /// </summary>
        private static void AddOneOfEach(LogFiles logs, Axis axis)
        {
            var step = new StepData(axis) { StepName = "forward", UseCase = "test", Distance = 5 };
            logs.AddPointLogMeasurement(new PointLogData(DateTime.Now, step) { LogPoint = "ePos", LogTime = 30, Data = new[] { 1.0, 2.0 } });
            var empty = new StatLogMeasurement("unspecified");
            logs.AddStatLogMeasurement(new StatLogData(DateTime.Now, step) { SlotOne = empty, SlotTwo = empty, SlotThree = empty, Errors = "-" });
            logs.AddLogMsg("note");
            logs.AddAxisConfigurationData(new ConfigurationLogEntry(DateTime.Now, "test", "run", axis, "2.0.3", "0..10"));
            var point = new Point3DMeasurement((1, 2, 3));
            logs.AddLaserMeasurement(new LaserLogData(DateTime.Now, "p1") { Target = point, MotorEnc = point, LinearEnc = point, Laser = point, LaserPrecision = point });
            logs.AddLaserDynMeasurement(new LaserDynData("p1", "dyn", new List<(DateTime, double, double, double)> { (DateTime.Now, 1, 2, 3) }));
        }

        [Fact]
        public void Job16_EachFileGetsOneHeaderAndAppendsRows()
        {
            // The axis is built directly, without Bench, because only log files are written and no
            // board is reached.
            var axis = new Axis(3, 1, TestConfig.Axis());
            var logs = new LogFiles(_folder, "run");
            AddOneOfEach(logs, axis);
            logs.WriteToLogFiles();
            AddOneOfEach(logs, axis);
            // The second write appends rows without a new header, so _Log_out.csv holds a header
            // plus one point row from each write: 3 lines.
            logs.WriteToLogFiles();
            logs.WriteJsonFile("{\"axis\":3}");

            Assert.Equal(3, Lines("_Log_out.csv").Length);
            Assert.StartsWith("Date;Time;Step;UseCase;Distance;", Lines("_Log_out.csv")[0]);
            // A point row ends with LogPoint, LogTime and each Data value, so {1.0, 2.0} prints as
            // 1 and 2.
            Assert.EndsWith("ePos;30;1;2", Lines("_Log_out.csv")[2]);
            var stat = Lines("_SD_out.csv");
            // A header plus a stat row and a note from each write gives 5 lines, with the first
            // note at index 2.
            Assert.Equal(5, stat.Length);
            Assert.Single(stat, x => x.StartsWith("Date;"));
            Assert.EndsWith(";note", stat[2]);
            Assert.Equal(3, Lines("_Cnf_out.csv").Length);
            // The row holds the axis name from TestConfig, the ids 3 and 1 as "3:1", and the
            // version string as given.
            Assert.Contains(";TestAxis;3:1;2.0.3;", Lines("_Cnf_out.csv")[1]);
            Assert.Equal(3, Lines("_Laser_out.csv").Length);
            Assert.Equal(9, Lines("_LaserDyn_out.csv").Length);
            // The JSON text is written unchanged to <prefix>.json.
            Assert.Equal("{\"axis\":3}", File.ReadAllText(Path.Combine(_folder, "run.json")));
        }

        [Fact]
        public void Job16_ChangedFileNameStartsNewFiles()
        {
            var logs = new LogFiles(_folder, "run");
            logs.AddLogMsg("first");
            logs.WriteToLogFiles();
            // Rows written before stay in run_SD_out.csv; rows written after go to
            // second_SD_out.csv.
            logs.ChangeLogFileName("second");
            logs.AddLogMsg("again");
            logs.WriteToLogFiles();

            Assert.Equal("second", logs.GetLogFileNamePreFix());
            Assert.EndsWith(";first", Lines("_SD_out.csv").Last());
            Assert.EndsWith(";again", File.ReadAllLines(Path.Combine(_folder, "second_SD_out.csv")).Last());
        }

        [Fact]
        public void Job16_CleanUpRemovesOnlyGeneratedZlfFilesOlderThanAnHour()
        {
            Directory.CreateDirectory(_folder);
            string Zlf(string name)
            {
                var path = Path.Combine(_folder, name + ".zlf");
                File.WriteAllText(path, "x");
                return path;
            }
            // Both files are created now, yet only this one is removed, so a file's age is judged
            // from the time in its name. The name follows the same pattern the logging stub uses
            // for zlf files.
            var old = Zlf("LogFile " + DateTime.Now.AddHours(-2).ToString("yyyy-MM-dd HH.mm.ss.fff"));
            var recent = Zlf("LogFile " + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss.fff"));
            var other = Zlf("other");

            new LogFiles(_folder).CleanUpZlfLogFiles();

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
            // A zlf file whose name does not follow that pattern is kept.
            Assert.True(File.Exists(other));
        }
    }
}
