/*
 * Describes one motion step by distance, speed, acceleration, deceleration, repeat count and
 * profile, plus name and use-case labels. A step can be built from explicit values or from an
 * axis's release settings, or copied from another step.
 */
using Support.ConfigurationManagement;

namespace Support.TeMotion
{
    public class StepData
    {
        public string StepName { get; set; }
        public double Distance { get; set; }
        public double Speed { get; set; }
        public double Acceleration { get; set; }
        public double Deceleration { get; set; }
        public string UseCase { get; set; }
        public int Repeats { get; set; }
        public string Profile { get; set; }

        public StepData(double speed, double acceleration, double deceleration, int repeats = 1)
        {
            Speed = speed;
            Acceleration = acceleration;
            Deceleration = deceleration;
            Repeats = repeats;
            // Every step made through this constructor starts with the "SIN" profile; Distance,
            // StepName and UseCase keep their defaults until set.
            Profile = "SIN";
        }

        /// <summary>
        /// The axis's Application.Release is cast to AccSpeed, so release settings of another type
        /// throw InvalidCastException here.
        /// </summary>
        public StepData(Axis initialAxisValues, int repeats = 1) : this(((AccSpeed)initialAxisValues.AxisConfig.Application.Release).Speed, ((AccSpeed)initialAxisValues.AxisConfig.Application.Release).Acceleration, ((AccSpeed)initialAxisValues.AxisConfig.Application.Release).Deceleration, repeats)
        { }

        public StepData(StepData data)
        {
            StepName = data.StepName;
            Distance = data.Distance;
            Speed = data.Speed;
            Acceleration = data.Acceleration;
            Deceleration = data.Deceleration;
            UseCase = data.UseCase;
            Repeats = data.Repeats;
            Profile = data.Profile;
        }

        /// <summary>
        /// Copies all eight properties into a new object, so changing the clone leaves the source
        /// step as it was.
        /// </summary>
        public StepData Clone() => new StepData(this);
    }
}
