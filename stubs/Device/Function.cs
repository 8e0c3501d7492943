// Stand-in for one function a board defined with EDF: a motion axis (rotor init, profiles,
// positions, test points, loggers), the IO function 4, the I2C function 5 or the pressure-sense
// function 8, each with its own event condition table.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tecan.CID.Base.Communication.IcpProtocol;

namespace Stubs.Device
{
    public class Function
    {
        internal const int SampleCount = 300;
        // GPIOFunction numbers that RPD answers for a configured pin.
        private const int PwmOutput = 4, DigitalInput = 5, DigitalOutput = 6;

        private static readonly string[] MotionCommands = "SIA SEI SEO SIB SID PST SST RCP RIP SPO RPO RTP STP CSD SSD RSD CMT SES SCE SCL CET CQI CEC CEE CIR CPG STF PID SFF".Split(' ');
        private static readonly string[] IOCommands = "CDI CDO SFD CPW CAI SPW SDO RDI RPD".Split(' ');
        private static readonly string[] I2CCommands = "SIC WRD RDD TRD".Split(' ');
        private static readonly string[] PressureSenseCommands = "STS SSP SDW SDP SPL RPL".Split(' ');

        private readonly Board _board;
        /// <summary>
        /// Event conditions "cond,param,prio,id"; a removed slot is null.
        /// </summary>
        private readonly List<string> _conditions = new List<string>();

        private bool _rotorInitialized;
        private double _profileDistance;
        private double? _profileTorque;
        private (double From, double To) _lastMove;
        private readonly Dictionary<int, bool> _extendedStats = new Dictionary<int, bool>();
        private readonly Dictionary<int, (int TestPoint, bool Rms)> _statLoggers = new Dictionary<int, (int, bool)>();
        private readonly Dictionary<int, int> _pinFunctions = new Dictionary<int, int>();
        private readonly Dictionary<int, byte[]> _i2cMemory = new Dictionary<int, byte[]>();
        private string[] _pressureParameters = { "0", "0", "0", "0", "0" };

        public byte Id { get; }
        public string State { get; private set; }
        /// <summary>
        /// Reference and actual position in encoder increments; the positions the axis reports
        /// are these plus the zero position offset that SPO sets; the ePos test point and
        /// RCP with an encoder answer the plain count.
        /// </summary>
        public double Reference { get; private set; }
        public double Actual { get; private set; }
        public double ZeroOffset { get; private set; }
        public Dictionary<int, int> Outputs { get; } = new Dictionary<int, int>();
        internal int ArmedEvent { get; private set; } = -1;
        internal Dictionary<int, int> PointLoggers { get; } = new Dictionary<int, int>();

        internal Function(Board board, byte id)
        {
            _board = board;
            Id = id;
            State = Commands == MotionCommands ? "Configuration" : "Ready";
        }

        private string[] Commands => Id switch { 4 => IOCommands, 5 => I2CCommands, 8 => PressureSenseCommands, _ => MotionCommands };

        private string Positions => $"{Round(Reference + ZeroOffset)},{Round(Actual + ZeroOffset)}";

        internal (byte Error, string Answer) Handle(string name, string[] args)
        {
            if (name == "RCS") return (0, name + State);
            if (name == "RCC" || name == "SCC") return HandleConditions(name, args);
            if (!Commands.Contains(name)) return (Board.Unknown, name);

            switch (name)
            {
                case "SIA":
                case "SEI":
                case "SEO":
                case "SIB":
                case "SID":
                    InitRotor(name);
                    break;
                case "PST":
                    AddToProfile(args);
                    break;
                case "SST":
                    if (args[0] != "HOLD_POSITION") break;
                    if (!_rotorInitialized) return (Board.StateChangeRefused, name);
                    Reference = Actual;
                    State = "Ready";
                    break;
                case "RCP":
                    return (0, name + (args.Length == 0 ? Positions : Round(Actual)));
                case "RIP":
                    return (0, name + _board.IndexPosition);
                case "SPO":
                    ZeroOffset = Parse(args[0]);
                    Reference = Actual;
                    break;
                case "RPO":
                    return (0, name + Round(ZeroOffset));
                case "RTP":
                    var value = TestPointValue(int.Parse(args[0]), Actual);
                    return (0, name + (args[1] == "INT" ? Round(value) : Format(value)));
                case "STP":
                    if (args.Length == 3) PointLoggers[int.Parse(args[1])] = int.Parse(args[0]);
                    break;
                case "CSD":
                    _extendedStats[int.Parse(args[0])] = args[1] == "EXTENDED";
                    break;
                case "SSD":
                    if (args[0] == "RESET") _lastMove = (Actual, Actual);
                    else _statLoggers[int.Parse(args[0])] = (int.Parse(args[1]), args[3] == "RMS");
                    break;
                case "RSD":
                    return ReadStats(int.Parse(args[0]));
                case "CDI":
                    _pinFunctions[int.Parse(args[0])] = DigitalInput;
                    break;
                case "CDO":
                    _pinFunctions[int.Parse(args[0])] = DigitalOutput;
                    Outputs[int.Parse(args[0])] = int.Parse(args[1]);
                    break;
                case "CPW":
                    _pinFunctions[int.Parse(args[1])] = PwmOutput;
                    break;
                case "SDO":
                    Outputs[int.Parse(args[0])] = int.Parse(args[1]);
                    break;
                case "RDI":
                    return (0, $"{name}{(_board.InputLevels.GetValueOrDefault(int.Parse(args[0])) ? 1 : 0)},{_board.Milliseconds}");
                case "RPD":
                    return (0, name + _pinFunctions.GetValueOrDefault(int.Parse(args[0])));
                case "WRD":
                    StoreI2C(args, 1);
                    break;
                case "TRD":
                    StoreI2C(args, 2);
                    return (0, name + ReadI2C(args));
                case "RDD":
                    return (0, name + ReadI2C(args));
                case "SPL":
                    _pressureParameters = args;
                    break;
                case "RPL":
                    return (0, name + string.Join(",", _pressureParameters));
            }
            // Everything else configures and only needs an answer.
            return (0, name);
        }

        private (byte, string) HandleConditions(string name, string[] args)
        {
            if (name == "RCC")
            {
                var index = int.Parse(args[0]);
                if (index >= _conditions.Count) return (Board.EndOfTable, name);
                return (0, name + (_conditions[index] ?? "FREE,0,L,0"));
            }

            switch (args.FirstOrDefault())
            {
                case "RESET":
                    _conditions.Clear();
                    return (0, name);
                case "REM":
                    var index = int.Parse(args[1]);
                    if (index >= _conditions.Count) return (Board.EndOfTable, name);
                    _conditions[index] = null;
                    return (0, name);
                default:
                    return (0, name + Board.Put(_conditions, string.Join(",", args), x => x == null));
            }
        }

        private void InitRotor(string name)
        {
            var failure = _board.FailNextIndexSearch;
            if (failure != 0)
            {
                _board.FailNextIndexSearch = 0;
                _board.SendLater(Id, IcpMessageType.Response, $"ERR error({failure})", failure);
                return;
            }
            if (name != "SEI")
            {
                _rotorInitialized = true;
                State = "Ready";
            }
            _board.SendLater(Id, IcpMessageType.Response, $"RPR {(name == "SEI" ? "I" : "R")},{Positions}");
        }

        private void AddToProfile(string[] args)
        {
            switch (args[0])
            {
                case "SIN":
                case "SSP":
                    // One command may hold several segments of kind, distance and time.
                    for (int i = 1; i < args.Length; i += 3)
                        _profileDistance += Parse(args[i]);
                    break;
                case "CST_TORQUE":
                    _profileTorque = Parse(args[1]);
                    break;
                case "EVENT1":
                    ArmedEvent = int.Parse(args[1]);
                    break;
            }
        }

        internal void Start()
        {
            var distance = _profileDistance;
            var torque = _profileTorque;
            _profileDistance = 0;
            _profileTorque = null;
            ArmedEvent = -1;
            State = "RunPFG";
            _board.Later(() => Finish(distance, torque));
        }

        /// <summary>
        /// The reference moves by the distance and the actual position follows it, unless a
        /// constant-torque move is too weak to overcome the static friction or meets a hard stop.
        /// </summary>
        private void Finish(double distance, double? torque)
        {
            var from = Actual;
            Reference += distance;
            double? stop = null;
            if (torque < _board.StaticFriction)
                stop = Actual;
            else if (torque != null)
                stop = _board.HardStops.Where(h => (h - Actual) * Math.Sign(distance) > 0 && Math.Abs(h - Actual) <= Math.Abs(distance))
                                       .OrderBy(h => Math.Abs(h - Actual)).Cast<double?>().FirstOrDefault();
            Actual = stop ?? Reference;
            State = stop == null ? "Ready" : "HoldCstTorque";
            _lastMove = (from, Actual);

            if (_board.SilentAfterNextStart)
                _board.SilentAfterNextStart = false;
            else
                _board.Emit(Id, IcpMessageType.Response, $"RPR {(stop == null ? "M" : "H")},{Positions}");
        }

        /// <summary>
        /// The test point over the last move, the position running evenly from start to end.
        /// </summary>
        internal double[] Samples(int testPoint)
            => Enumerable.Range(0, SampleCount)
                         .Select(i => TestPointValue(testPoint, _lastMove.From + (_lastMove.To - _lastMove.From) * i / (SampleCount - 1)))
                         .ToArray();

        private double TestPointValue(int testPoint, double actual)
        {
            switch (testPoint)
            {
                case 0x00: return actual;
                case 0x01: return Actual - Reference;
                case 0x50:
                case 0x51:
                case 0x52: return _board.FilteredAdc;
                case 0x5B: return 35;   // board temperature
                case 0x5C: return 12;
                case 0x5D: return 24;
                default: return 0;
            }
        }

        /// <summary>
        /// min, max and mean or RMS; an extended logger adds the standard deviation and the number
        /// of samples.
        /// </summary>
        private (byte, string) ReadStats(int loggerId)
        {
            if (!_statLoggers.TryGetValue(loggerId, out var logger)) return (Board.EndOfTable, "RSD");
            var samples = Samples(logger.TestPoint);
            var mean = samples.Average();
            var values = new List<double> { samples.Min(), samples.Max(), logger.Rms ? Math.Sqrt(samples.Average(x => x * x)) : mean };
            if (_extendedStats.GetValueOrDefault(loggerId))
            {
                values.Add(Math.Sqrt(samples.Average(x => (x - mean) * (x - mean))));
                values.Add(samples.Length);
            }
            return (0, "RSD" + string.Join(",", values.Select(Format)));
        }

        private void StoreI2C(string[] args, int firstByte)
        {
            if (args.Length > firstByte)
                _i2cMemory[int.Parse(args[0])] = args.Skip(firstByte).Select(byte.Parse).ToArray();
        }

        private string ReadI2C(string[] args)
        {
            var stored = _i2cMemory.GetValueOrDefault(int.Parse(args[0]), new byte[0]);
            return string.Join(",", Enumerable.Range(0, int.Parse(args[1])).Select(i => i < stored.Length ? stored[i] : 0));
        }

        private static double Parse(string text) => double.Parse(text, CultureInfo.InvariantCulture);
        private static string Format(double value) => value.ToString(CultureInfo.InvariantCulture);
        private static string Round(double value) => ((long)Math.Round(value)).ToString(CultureInfo.InvariantCulture);
    }
}
