/*
 * Holds the settings of one statistics logger; the stored IdNumber is one less than the value
 * passed, so 1 becomes 0.
 */
namespace Support.TeMotion.Logging
{
    public class StatLogger
    {
        public short IdNumber { get; }
        public TestPoint TestPoint { get; }

        public bool ExtendedLogging { get; }

        public bool FastSampling { get; }

        public StatLogger(short idNumber, TestPoint testPoint, bool extendedLogging)
        {
            IdNumber = (short)(idNumber - 1);
            TestPoint = testPoint;
            ExtendedLogging = extendedLogging;
        }
    };
}
