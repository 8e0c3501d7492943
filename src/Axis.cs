/*
 * Models one motion axis addressed by a module ID and a function ID. It holds the axis parameter
 * configuration, up to three point loggers and up to three stat loggers. The Configure methods
 * build a logger from a hardware test point through the TestPointBuilder. Each stores the logger
 * in the slot chosen by the logger module ID and returns the same axis, so calls can be chained.
 * PointLoggers and StatLoggers then report only the slots that have been set, and the axis also
 * converts between mechanical units and encoder increments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Support.ConfigurationManagement;
using Support.TeMotion.Communication;
using Support.TeMotion.Logging;

namespace Support.TeMotion
{
    public class Axis
    {
        public short ModuleID { get; }
        public short FunctionID { get; }
        /// <summary>
        /// Set to (0, 0, 0, 0) by the constructor and stays so until a caller assigns a read
        /// revision.
        /// </summary>
        public (int type, int major, int minor, int bugfix) FirmwareRevision { get; set; }
        public double MoveTime { get; internal set; }
        public AxisParamterConfig AxisConfig { get; }
        public TestPointBuilder TestPointBuilder { get; }
        public PointLogger PointLoggerOne { get; private set; }
        public PointLogger PointLoggerTwo { get; private set; }
        public PointLogger PointLoggerThree { get; private set; }
        public StatLogger StatLoggerOne { get; private set; }
        public StatLogger StatLoggerTwo { get; private set; }
        public StatLogger StatLoggerThree { get; private set; }

        public Axis(short moduleID, short functionID, AxisParamterConfig axisConfig)
        {
            ModuleID = moduleID;
            FunctionID = functionID;
            AxisConfig = axisConfig;
            // The builder is bound to this motor type and function ID, so every logger configured
            // later maps its test point for this axis.
            TestPointBuilder = new TestPointBuilder(axisConfig.MotionController.Motor.Type, FunctionID);
            FirmwareRevision = (0, 0, 0, 0);
        }

        /// <summary>
        /// Built anew on each read in the order One, Two, Three, with unset slots left out; an axis
        /// with no point logger gives an empty list.
        /// </summary>
        public List<PointLogger> PointLoggers => GetConfiguredLoggers(PointLoggerOne, PointLoggerTwo, PointLoggerThree);
        public List<StatLogger> StatLoggers => GetConfiguredLoggers(StatLoggerOne, StatLoggerTwo, StatLoggerThree);

        public Axis ConfigurePointLogger(LogModuleId loggerModuleId, HwTestPoints tp, double logMoveRatio = 1) {
            // The enum value cast to short doubles as the logger's module ID, while First, Second
            // and Third also pick the slot below.
            PointLogger logger = new PointLogger((short)loggerModuleId,
                    TestPointBuilder.From(tp),
                    logMoveRatio);
            switch (loggerModuleId) {
                case LogModuleId.First:
                    PointLoggerOne = logger;
                    return this;
                case LogModuleId.Second:
                    PointLoggerTwo = logger;
                    return this;
                case LogModuleId.Third:
                    PointLoggerThree = logger;
                    return this;
                // Any other LogModuleId value throws before a slot is assigned; a repeated call
                // with the same ID replaces the earlier logger.
                default: throw new ArgumentException("loggerModuleId");
            }
        }

        public Axis ConfigureStatLogger(LogModuleId loggerModuleId, HwTestPoints tp, bool extendedLogging = true)
        {
            StatLogger logger = new StatLogger((short)loggerModuleId,
                    TestPointBuilder.From(tp),
                    extendedLogging);
            switch (loggerModuleId) {
                case LogModuleId.First:
                    StatLoggerOne = logger;
                    return this;
                case LogModuleId.Second:
                    StatLoggerTwo = logger;
                    return this;
                case LogModuleId.Third:
                    StatLoggerThree = logger;
                    return this;
                default: throw new ArgumentException("loggerModuleId");
            }
        }

        public AxisCommunication ToAxisCommunication() => new AxisCommunication(this);

        private List<T> GetConfiguredLoggers<T>(T first, T second, T third) => new List<T>() { first, second, third }.Where(x => x != null).ToList();
        /// <summary>
        /// Multiplies by the encoder resolution and divides by the mechanical transmission, so a
        /// resolution of 4096 and a transmission of 2 turn 1 unit into 2048 increments;
        /// Inc2MechUnit reverses this.
        /// </summary>
        public double MechUnit2Inc(double mechUnitNumber) => mechUnitNumber * AxisConfig.MotionController.PositionEncoder.GetResolution() / AxisConfig.Application.MechTransmission;
        public double Inc2MechUnit(double incNumber) => incNumber * AxisConfig.Application.MechTransmission / AxisConfig.MotionController.PositionEncoder.GetResolution();
    }
    
    
}
