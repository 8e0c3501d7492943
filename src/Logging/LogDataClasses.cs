/*
 * Defines the row types written to the semicolon-separated log files. LogDataBase turns a
 * timestamp into Date and Time columns, and subclasses such as MoveDataBase add their own fields
 * by overriding ToLine and CreateHeader as a matching pair. Every row and header ends with a
 * trailing semicolon because an empty string is appended before joining.
 */
using System;
using System.Linq;

namespace Support.TeMotion.Logging
{

    public class MoveDataBase : LogDataBase
    {
        public string Step { get; }
        public string UseCase { get; }
        public string Distance { get; }
        public string Acceleration { get; }
        public string Speed { get; }
        public string Profile { get; }
        public string Repeats { get; }

        /// <summary>
        /// Step values are converted to text at once, so the entry keeps them as they were at
        /// construction.
        /// </summary>
        public MoveDataBase(DateTime timestamp, StepData step) : base(timestamp)
        {
            Step = step.StepName;
            UseCase = step.UseCase;
            Distance = step.Distance.ToString();
            Acceleration = step.Acceleration.ToString();
            Speed = step.Speed.ToString();
            Profile = step.Profile;
            Repeats = step.Repeats.ToString();
        }

        public override string ToLine()
        {
            var mData = new[] { Date, Time, Step, UseCase, Distance, Acceleration, Speed, Profile, Repeats };
            return string.Join(";", mData.Append(string.Empty));
        }
        public override string CreateHeader()
        {
            var mData = new[] { "Date", "Time", "Step", "UseCase", "Distance", "Acceleration", "Speed", "Profile", "Repeats" };
            return string.Join(";", mData.Append(string.Empty));
        }
    }

    public class LogDataBase
    {
        public string Date { get; }
        public string Time { get; }

        public LogDataBase(DateTime timestamp)
        {
            // Date is year-month-day and Time is 24-hour with milliseconds, e.g. 14:05:09.042.
            Date = timestamp.ToString("yyyy-MM-dd");
            Time = timestamp.ToString("HH:mm:ss.fff");
        }

        public virtual string ToLine()
        {
            var mData = new[] { Date, Time };
            return string.Join(";", mData.Append(string.Empty));
        }
        public virtual string CreateHeader()
        {
            var mData = new[] { "Date", "Time" };
            return string.Join(";", mData.Append(string.Empty));
        }

    }
}
