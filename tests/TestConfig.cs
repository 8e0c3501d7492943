/*
 * Builds one complete AxisParamterConfig in a single object initializer, leaving only the motor
 * type, the init parameters and the brake to the caller. Other tests depend on its values: the
 * door and valve ports, the heater PWM, the eeprom node at 0x50, the SearchZero use case and the
 * transmission of 40. Changing any of these changes the results those tests expect.
 */
using System.Collections.Generic;
using Support.ConfigurationManagement;

namespace Support.TeMotion.Tests
{
    /// <summary>
    /// One axis configuration as a caller builds it: encoder of 1000 lines (4000 increments per
    /// turn) and a transmission of 40, so one mechanical unit is 100 increments.
    /// </summary>
    internal static class TestConfig
    {
        /// <summary>
        /// The defaults give a BLDC axis with SIA init and no brake. With brake set to true, both
        /// the motion controller's brake events and the IO module's brake port are set, using the
        /// same event numbers 11 and 12.
        /// </summary>
        public static AxisParamterConfig Axis(motorType motor = motorType.BLDC, InitParameterBase init = null, bool brake = false)
        {
            // One PID set serves position control, current-torque control and the heater PWM. Its
            // values appear in the expected APWMPID command.
            var pid = new PIDParameter { Kp = 1, Ki = 0.1, Kd = 0, IntLimit = 10, OutMaximum = 100, OutMinimum = -100 };
            // The same AccSpeed object is the application's Release, the first AccSpeeds entry and
            // the release move of SearchZero, so editing it changes all three.
            var fast = new AccSpeed { Name = "Release", Speed = 100, Acceleration = 1000, Deceleration = 1000 };
            // Each call builds new objects, pid and fast included, so a test that changes its
            // configuration affects no other test.
            return new AxisParamterConfig
            {
                Name = "TestAxis",
                MainModule = new AxisParamterConfigMainModule
                {
                    TemperatureBoardMax = 80,
                    VoltageLimits = new VoltageLimits { Min12V = 11, Max12V = 13, Min24V = 22, Max24V = 26 },
                    ADCA = new AdcChannel { Channel = 1, Scale = 2.5 },
                    ADCB = new AdcChannel { Channel = 2, Scale = 2.5 },
                    ModulatedSpeed = new ModulatedSpeed { ScalingFactor = 1, ScalingDuration = 10 },
                },
                MotionController = new AxisParamterConfigMotionController
                {
                    Motor = new Motor { Type = motor, PolePairs = 4 },
                    CurrentLimits = new CurrentLimits { Continuous = 1, ThermalTimeConstant = 10, Boost = 2 },
                    CurrentEncoder = new Encoder { Type = EncoderType.QEP1, Lines = 1000 },
                    PositionEncoder = new Encoder { Type = EncoderType.QEP1, Lines = 1000 },
                    PositionMoveControl = pid,
                    CurrentTorqueMoveControl = pid,
                    FeedForward = new FeedForward { Acceleration = 1, Speed = 1, Deceleration = 1 },
                    BrakeEvents = brake ? new BrakeEvents { EngageEvent = 11, ReleaseEvent = 12 } : null,
                    Init = new InitParameter { Item = init ?? new InitParameterSIA { Speed = 5, Current = 1, SEI_Speed = 2, SEI_Current = 1 } },
                },
                Application = new AxisParamterConfigApplication
                {
                    Release = fast,
                    MechTransmission = 40,
                    AccSpeeds = { fast, new AccSpeed { Name = "Extreme", Speed = 200, Acceleration = 4000, Deceleration = 4000 } },
                    ConstTorqueUseCases =
                    {
                        new ConstTorqueUseCase
                        {
                            // CheckStaticFriction starts its ramp from 20 % of this search torque
                            // of 2. SearchHardstop backs off by this release distance of 100
                            // increments.
                            Name = "SearchZero",
                            SearchMove = new AccSpeed { Speed = 100, Acceleration = 1000, Deceleration = 1000 },
                            ReleaseMove = fast,
                            ConstTorqueParameter = new ConstTorqueParameter { SearchTorque = 2, ReleaseTorque = 2, ReleaseDistance = 100 },
                        },
                    },
                },
                IOModule = new AxisParamterConfigIOModule
                {
                    Brake = brake ? new Brake { IOPort = 9, EngageEvent = 11, ReleaseEvent = 12 } : null,
                    IOPorts = new List<DigitalIOPort>
                    {
                        new DigitalIOPort { name = "door", Type = DigitalIOPortType.eIn, IOPort = 3 },
                        new DigitalIOPort { name = "valve", Type = DigitalIOPortType.eOut, IOPort = 6 },
                    },
                    PWMOutputs = new List<PWMOutput>
                    {
                        new PWMOutput { name = "heater", IOPort = 7, PWMPeriod = 1000, PIDParamter = pid, AnalogPort = 2, AnalogPortSpecified = true },
                    },
                },
                I2CModule = new AxisParamterConfigI2CModule
                {
                    ClockLow = 5,
                    ClockHigh = 5,
                    I2CNodeList = { new I2CNode { Name = "eeprom", Address = 0x50 } },
                },
            };
        }
    }
}
