/*
 * Builds an axis with Bench.NewAxis, initialises its communication object, configures point or
 * stat loggers on the axis, moves it, and reads the results back through the communication object.
 * Step data built from the axis goes with each logger read. One test writes stat data through
 * LogFiles into a temporary folder and reads the CSV back. Another sets error counters directly on
 * the board object and reads them through the communication object.
 */
using System.Linq;
using Support.ConfigurationManagement;
using Support.TeMotion.Logging;
using Xunit;

namespace Support.TeMotion.Tests
{
    /// <summary>
    /// Job 8: loggers, test points, error counters and firmware version.
    /// </summary>
    public class LoggerTests
    {
        [Fact]
        public void Job8_LoggersReadBackTheLastMove()
        {
            // A DC axis on side A: its position is not inverted on a forward move.
            var (axis, com, _) = Bench.NewAxis(TestConfig.Axis(motorType.DC));
            com.Initalize();
            // The loggers are configured on the axis first. The next line then sets SINGLE mode
            // and initialises the stat loggers configured so far, so reversing these two steps
            // would initialise nothing.
            axis.ConfigurePointLogger(LogModuleId.First, HwTestPoints.ePos)
                .ConfigureStatLogger(LogModuleId.First, HwTestPoints.ePos);
            com.SetupLoggerModus(TeControl.LoggerMods.SINGLE).InitializeConfiguredStatLoggers();
            var step = new StepData(axis) { Distance = 10 };

            // 10 mechanical units at 100 increments each is 1000 increments, which is the value
            // that both the last logged point and the position test point read back.
            com.MoveRelativeDistance(10);

            var points = com.ReadPointLoggerModule(axis.PointLoggerOne, step);
            Assert.Equal(300, points.Data.Length);
            Assert.Equal(0, points.Data.First());
            Assert.Equal(1000, points.Data.Last());
            // Pairs each sample with the one after it, so this checks that the ramp never goes
            // down.
            Assert.True(points.Data.Zip(points.Data.Skip(1), (a, b) => a <= b).All(x => x));
            var stats = com.ReadStatLoggerData(step);
            // A ramp of 300 samples from 0 to 1000: RMS 1000 * sqrt(599 / 1794), deviation 1000 / 299 * sqrt((300² - 1) / 12).
            Assert.Equal(577.83, double.Parse(stats.SlotOne.Rms), 2);
            Assert.Equal(289.64, double.Parse(stats.SlotOne.Drms), 2);
            // The threshold count equals all 300 samples of the ramp.
            Assert.Equal("300", stats.SlotOne.ThresholdCount);
            Assert.Equal("unspecified", stats.SlotTwo.Name);
            Assert.Equal("35", stats.BoardTemp);
            Assert.Equal(1000, com.ReadTestpoint(axis.TestPointBuilder.From(HwTestPoints.ePos)));
            Assert.EndsWith("2.0.3 Application", com.ReadFWVersion());
        }

        [Fact]
        public void Job8_InvertedStatDataKeepsMaxAndMinInTheirColumns()
        {
            // A BLDC axis: its position is inverted, so a move from 200 to 1200 logs -1200 to -200.
            var (axis, com, _) = Bench.NewAxis();
            com.Initalize();
            axis.ConfigureStatLogger(LogModuleId.First, HwTestPoints.ePos);
            com.InitializeConfiguredStatLoggers();
            var step = new StepData(axis) { Distance = 10 };
            com.MoveRelativeDistance(2);
            // The axis moves 200 increments and then 1200 increments from its start. Once
            // inverted, the larger raw position becomes the smaller logged value, yet Max and Min
            // must still hold the signed maximum and minimum.
            com.MoveRelativeDistance(10);

            var slot = com.ReadStatLoggerData(step).SlotOne;

            Assert.Equal("-200", slot.Max);
            Assert.Equal("-1200", slot.Min);
        }

        [Fact]
        public void Job8_StatMeanIsWrittenInItsOwnColumn()
        {
            var (axis, com, _) = Bench.NewAxis();
            com.Initalize();
            axis.ConfigureStatLogger(LogModuleId.First, HwTestPoints.eTemperature, false);
            com.InitializeConfiguredStatLoggers();
            // A fresh folder named with a GUID keeps repeated or parallel runs from reading each
            // other's files.
            var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "temotion-mean-" + System.Guid.NewGuid().ToString("N"));
            var logs = new LogFiles(folder, "mean");
            logs.AddStatLogMeasurement(com.ReadStatLoggerData(new StepData(axis)));

            logs.WriteToLogFiles();

            // The output file name is the prefix given to LogFiles followed by _SD_out.csv.
            var lines = System.IO.File.ReadAllLines(System.IO.Path.Combine(folder, "mean_SD_out.csv"));
            // The folder is removed before any assertion runs, so a failing assertion does not
            // leave it behind.
            System.IO.Directory.Delete(folder, true);
            // The column is found by its header instead of a fixed index, so the check holds
            // whatever order the columns are written in.
            var meanColumn = System.Array.IndexOf(lines[0].Split(';'), "MEAN(TP1)");
            Assert.Equal("35", lines[1].Split(';')[meanColumn]);
        }

        [Fact]
        public void Job8_ErrorCountersListOnlyWhatIsSet()
        {
            var (_, com, board) = Bench.NewAxis();
            com.Initalize();

            // With no counter set the read gives a single dash. A set counter appears as its name,
            // a colon and its count, and a reset brings the dash back.
            Assert.Equal("-", com.ReadAllErrorModules());
            board.ErrorCounters[6] = 3;
            Assert.Equal("eCANTransmitError:3", com.ReadAllErrorModules());
            com.ResetErrorCounterModule();
            Assert.Equal("-", com.ReadAllErrorModules());
        }
    }
}
