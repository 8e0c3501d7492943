// Stand-in for one board of the motion-control bus: its main function 0 (bootloader and
// application, configuration, error counters, point logger read-out, start events), its action
// table, and the settable inputs a test or the example gives it.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Tecan.CID.Base.Communication.IcpProtocol;

namespace Stubs.Device
{
    public class Board
    {
        internal const byte Unknown = 0x02, EndOfTable = 0x06, AlreadyInMode = 0x07, StateChangeRefused = 0x2A;
        // A point log message holds at most 80 payload bytes, 6 of them "RDL" and the header.
        private const int PointLogData = 80 - 6;

        private readonly DeviceStandIn _device;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// One action table for the board; each slot belongs to the function that filled it, and
        /// a removed slot has no entry.
        /// </summary>
        private readonly List<(byte Owner, string Entry)> _actions = new List<(byte, string)>();

        public short ModuleId { get; }
        public bool InBootloader { get; set; } = true;
        public string FirmwareVersion { get; set; } = "2.0.3";
        public bool LongVersionSupported { get; set; } = true;
        /// <summary>
        /// Encoder positions at which a constant-torque move stops.
        /// </summary>
        public List<double> HardStops { get; } = new List<double>();
        /// <summary>
        /// A constant-torque move with a lower torque stays where it is.
        /// </summary>
        public double StaticFriction { get; set; }
        public double FilteredAdc { get; set; }
        public int IndexPosition { get; set; }
        public Dictionary<int, bool> InputLevels { get; } = new Dictionary<int, bool>();
        public Dictionary<int, int> ErrorCounters { get; } = new Dictionary<int, int>();
        /// <summary>
        /// Set to 27 or 28: the next rotor init or index search fails once with that error.
        /// </summary>
        public byte FailNextIndexSearch { get; set; }
        /// <summary>
        /// The next started move sends no RPR message.
        /// </summary>
        public bool SilentAfterNextStart { get; set; }
        public List<(byte Function, string Command)> Received { get; } = new List<(byte, string)>();
        public Dictionary<byte, Function> Functions { get; } = new Dictionary<byte, Function>();

        internal Board(DeviceStandIn device, short moduleId)
        {
            _device = device;
            ModuleId = moduleId;
        }

        internal long Milliseconds => _clock.ElapsedMilliseconds;

        /// <summary>
        /// A command is its first three letters and its comma-separated arguments, spaces trimmed,
        /// so "SEA RESET" and "SEARESET" are one command. The answer starts with those letters.
        /// </summary>
        internal (byte Error, string Answer) Handle(byte functionId, string command)
        {
            Received.Add((functionId, command));
            var text = command.Trim();
            var name = text.Substring(0, Math.Min(3, text.Length)).ToUpperInvariant();
            var rest = text.Substring(name.Length).Trim();
            var args = rest.Length == 0 ? new string[0] : rest.Split(',').Select(x => x.Trim()).ToArray();

            if (functionId == 0) return HandleMain(name, args);
            if (!Functions.TryGetValue(functionId, out var function)) return (Unknown, name);
            if (name == "REA" || name == "SEA") return HandleActionTable(functionId, name, args);
            return function.Handle(name, args);
        }

        private (byte, string) HandleMain(string name, string[] args)
        {
            if (name == "RFV")
            {
                if (args.Length > 0 && !LongVersionSupported) return (Unknown, name);
                return (0, $"{name}{FirmwareVersion} {(InBootloader ? "Bootloader" : "Application")}");
            }
            if (name == "JMP")
            {
                var toApplication = args[0] == "APP";
                if (toApplication != InBootloader) return (AlreadyInMode, name);
                InBootloader = !toApplication;
                if (toApplication)
                {
                    SendLater(0, IcpMessageType.MODULE_MULTICAST_ASYNC, "RDYAPP");
                }
                else
                {
                    Functions.Clear();
                    _actions.Clear();
                    SendLater(0, IcpMessageType.Response, "RDYBOOT");
                }
                return (0, name);
            }
            if (InBootloader) return (Unknown, name);

            switch (name)
            {
                case "STL":
                case "SVL":
                case "CFE":
                case "CAD":
                case "CSF":
                case "RAD":
                    return (0, name);
                case "EDF":
                    var id = byte.Parse(args[0]);
                    Functions[id] = new Function(this, id);
                    SendLater(id, IcpMessageType.Instance, name + id);
                    return (0, name);
                case "ECM":
                    if (args[0] == "RESET")
                    {
                        ErrorCounters.Clear();
                        return (0, name);
                    }
                    return (0, name + ErrorCounters.GetValueOrDefault(int.Parse(args[1])));
                case "RDL":
                    SendPointLog(byte.Parse(args[0]));
                    return (0, name);
                case "SEE":
                    _device.StartEvent(int.Parse(args[1]));
                    return (0, name);
                default:
                    return (Unknown, name);
            }
        }

        /// <summary>
        /// The samples go out big-endian as Data messages of at most 80 payload bytes: "RDL",
        /// three header bytes (logger, part, length) and the next data bytes.
        /// </summary>
        private void SendPointLog(byte loggerId)
        {
            var function = Functions.Values.FirstOrDefault(x => x.PointLoggers.ContainsKey(loggerId));
            var samples = function?.Samples(function.PointLoggers[loggerId]) ?? new double[Function.SampleCount];
            var data = new byte[4 * samples.Length];
            for (int i = 0; i < samples.Length; i++)
                BinaryPrimitives.WriteInt32BigEndian(data.AsSpan(4 * i), (int)Math.Round(samples[i]));

            for (byte part = 0; part * PointLogData < data.Length; part++)
            {
                var chunk = data.Skip(part * PointLogData).Take(PointLogData).ToArray();
                SendLater(0, IcpMessageType.Data, Encoding.ASCII.GetBytes("RDL").Concat(new[] { loggerId, part, (byte)chunk.Length }).Concat(chunk).ToArray());
            }
        }

        private (byte, string) HandleActionTable(byte functionId, string name, string[] args)
        {
            if (name == "REA")
            {
                var index = int.Parse(args[0]);
                if (index >= _actions.Count) return (EndOfTable, name);
                var slot = _actions[index];
                if (slot.Entry == null) return (0, name + "L,0,FREE,0,0,0");
                var fields = slot.Entry.Split(',');
                if (slot.Owner != functionId) fields[2] = "OTHER";
                // No event fires here, so the trigger count stays 0.
                return (0, name + string.Join(",", fields) + ",0");
            }

            switch (args.FirstOrDefault())
            {
                case "RESET":
                    for (int i = 0; i < _actions.Count; i++)
                        if (_actions[i].Owner == functionId) _actions[i] = (0, null);
                    return (0, name);
                case "REM":
                    var index = int.Parse(args[1]);
                    if (index >= _actions.Count) return (EndOfTable, name);
                    _actions[index] = (0, null);
                    return (0, name);
                default:
                    return (0, name + Put(_actions, (Owner: functionId, Entry: string.Join(",", args)), x => x.Entry == null));
            }
        }

        /// <summary>
        /// Fills the first free slot, or a new one at the end; returns its index.
        /// </summary>
        internal static int Put<T>(List<T> table, T entry, Predicate<T> isFree)
        {
            var index = table.FindIndex(isFree);
            if (index < 0)
            {
                table.Add(entry);
                return table.Count - 1;
            }
            table[index] = entry;
            return index;
        }

        internal void StartEvent(int eventId)
        {
            foreach (var function in Functions.Values.Where(x => x.ArmedEvent == eventId))
                function.Start();
        }

        internal void Later(Action run) => _device.Later(run);

        internal void SendLater(byte functionId, IcpMessageType type, string text, byte error = 0)
            => SendLater(functionId, type, Encoding.ASCII.GetBytes(text), error);

        private void SendLater(byte functionId, IcpMessageType type, byte[] payload, byte error = 0)
            => _device.Later(() => _device.Emit(ModuleId, functionId, type, payload, error));

        internal void Emit(byte functionId, IcpMessageType type, string text)
            => _device.Emit(ModuleId, functionId, type, Encoding.ASCII.GetBytes(text), 0);
    }
}
