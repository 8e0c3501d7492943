/*
 * Holds the settings for one point logger: an id, the test point to sample, and a log duration
 * derived from a move's length. SetLogTimeAndInterval scales the move time by LogMoveRatio,
 * rounding up. It then converts the result to a whole number of 0.3 ms intervals, clamped to 25
 * through 65535.
 */
using System;

namespace Support.TeMotion.Logging {

    public class PointLogger
    {
        public short IdNumber { get; }
        public double? LogTime { get; private set; }
        public int LogInterval { get; private set; }
        public double LogMoveRatio { get; private set; }
        public TestPoint TestPoint { get; private set; }

        public PointLogger(short idNumber, TestPoint testPoint, double logMoveRatio = 1)
        {
            IdNumber = idNumber;
            TestPoint = testPoint;
            LogMoveRatio = logMoveRatio;
            ClearLogTime();
        }

        /// <summary>
        /// null means no log time has been set, while DisableLogger stores 0 as a separate state.
        /// </summary>
        public void ClearLogTime() => LogTime = null;
        public void SetLogTimeAndInterval(int msMoveTime)
        {
            var x = CalculateLogTimeAndInterval((int)Math.Ceiling(LogMoveRatio * msMoveTime));
            LogTime = x.logTime;
            LogInterval = x.logInterval;
        }
        private (double logTime, int logInterval) CalculateLogTimeAndInterval(int msLogTime)
        {
            // Integer division counts whole 0.3 ms steps: 100 ms gives 333 steps and a log time of
            // 99.9 ms, while 5 ms gives 16, which is raised to 25 or 7.5 ms.
            var logInterval = ((1000 * msLogTime) / 300);
            if (25 <= logInterval && !(logInterval > 65535))
            {
                return (logInterval * 0.3, logInterval);
            }
            else
            {
                logInterval = logInterval < 25 ? 25 : logInterval;
                logInterval = logInterval > 65535 ? 65535 : logInterval;
                var correctedLogTime = logInterval * 0.3;
                Console.WriteLine($"Logtime was adjusted to {correctedLogTime} ms");
                return (correctedLogTime, logInterval);
            }
        }

        public void DisableLogger() => LogTime = 0d;
    }
}
