// A caller of the library: starts the bus, sets up one axis, moves it, searches its hard stop and
// writes the log files into the folder named on the command line (default "logs").
// It runs against the board stand-in under stubs/.
using System;
using System.IO;
using System.Linq;
using Support.ConfigurationManagement;
using Support.TeMotion;
using Support.TeMotion.Logging;

// Builds one axis configuration, wraps it in an Axis whose first point logger and first stat
// logger watch the ePos test point, and opens communication with it. It then makes two absolute
// moves and a hard-stop search, and gathers each read-out in a LogFiles object that writes them
// all at the end. The loggers are set on the Axis before ToAxisCommunication and Initalize, and
// the stat loggers are initialized after those calls. The folder is made absolute so the path
// printed at the end is complete.
var folder = Path.GetFullPath(args.Length > 0 ? args[0] : "logs");

TeControl.WaitUntilReady();

// One instance serves as both the position and the current-torque move controller below, so
// changing it changes both.
var pid = new PIDParameter { Kp = 1, Ki = 0.1, OutMaximum = 100, OutMinimum = -100 };
// The same object is the Release move, the first AccSpeeds entry, and both the search and release
// move of the SearchZero case.
var release = new AccSpeed { Name = "Release", Speed = 100, Acceleration = 1000, Deceleration = 1000 };
var config = new AxisParamterConfig
{
    Name = "X",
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
        Motor = new Motor { Type = motorType.BLDC, PolePairs = 4 },
        CurrentLimits = new CurrentLimits { Continuous = 1, ThermalTimeConstant = 10, Boost = 2 },
        CurrentEncoder = new Encoder { Type = EncoderType.QEP1, Lines = 1000 },
        PositionEncoder = new Encoder { Type = EncoderType.QEP1, Lines = 1000 },
        PositionMoveControl = pid,
        CurrentTorqueMoveControl = pid,
        FeedForward = new FeedForward(),
        Init = new InitParameter { Item = new InitParameterSIA { Speed = 5, Current = 1, SEI_Speed = 2, SEI_Current = 1 } },
    },
    Application = new AxisParamterConfigApplication
    {
        Release = release,
        MechTransmission = 40,
        AccSpeeds = { release, new AccSpeed { Name = "Extreme", Speed = 200, Acceleration = 4000, Deceleration = 4000 } },
        ConstTorqueUseCases =
        {
            new ConstTorqueUseCase
            {
                Name = "SearchZero",
                SearchMove = release,
                ReleaseMove = release,
                ConstTorqueParameter = new ConstTorqueParameter { SearchTorque = 2, ReleaseTorque = 2, ReleaseDistance = 100 },
            },
        },
    },
    IOModule = new AxisParamterConfigIOModule(),
};

var axis = new Axis(1, 1, config)
    .ConfigurePointLogger(LogModuleId.First, HwTestPoints.ePos)
    .ConfigureStatLogger(LogModuleId.First, HwTestPoints.ePos);
var com = axis.ToAxisCommunication().Initalize().InitializeConfiguredStatLoggers();

// The loop overwrites Distance, so the read-outs below see only the value set for the last target.
var step = new StepData(axis) { StepName = "to 20", UseCase = "example" };
foreach (var target in new[] { 12.5, 20.0 })
{
    // The step distance is the target minus the reference before the move: for example, a
    // reference of 12.5 and a target of 20 give 7.5.
    step.Distance = target - com.GetRefercePositionInMechUnits();
    com.MoveToAbsPos(target);
    Console.WriteLine($"position after the move to {target}: {com.GetCurrentPositionInMechUnits()}");
}

var logs = new LogFiles(folder, "example");
logs.AddPointLogMeasurement(com.ReadPointLoggerModule(axis.PointLoggerOne, step));
logs.AddStatLogMeasurement(com.ReadStatLoggerData(step));

// The stand-in board gets a hard stop 5 units beyond the axis (1 unit is 100 increments).
TeControl.Instance.Icp.Connections.First().Device.Board(axis.ModuleID).HardStops.Add(2500);
var hardStop = com.SearchHardstop(10, 1);
Console.WriteLine($"hard stop at encoder position {hardStop.HardStop}, position now {com.GetCurrentPositionInMechUnits()}");
// The hard-stop result goes into the same stat log as the earlier logger data.
logs.AddStatLogMeasurement(hardStop);
logs.AddAxisConfigurationData(new ConfigurationLogEntry(DateTime.Now, "example", logs.GetLogFileNamePreFix(), axis, com.ReadFWVersion(), "0..25"));

logs.WriteToLogFiles();
Console.WriteLine($"log files written to {folder}");
