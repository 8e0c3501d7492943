// Stand-in for the motion-control board: a plain in-process bus of boards (the bus master, module
// 1024, and axis boards made on first use) that answers the commands src/ sends, as
// shared/DESIGN.md describes. It models no protocol, timing or physics beyond that.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Tecan.CID.Base.Communication.IcpProtocol;

namespace Stubs.Device
{
    public class DeviceStandIn
    {
        /// <summary>
        /// The boards' own messages go out this long after the command that caused them.
        /// </summary>
        public static readonly TimeSpan MessageDelay = TimeSpan.FromMilliseconds(50);

        private readonly Dictionary<short, Board> _boards = new Dictionary<short, Board>();
        private readonly BlockingCollection<(DateTime Due, Action Run)> _outbox = new BlockingCollection<(DateTime, Action)>();
        private readonly object _sync = new object();

        /// <summary>
        /// A message a board sends by itself.
        /// </summary>
        public event Action<IcpResponse> MessageSent;

        public DeviceStandIn()
        {
            new Thread(SendLoop) { IsBackground = true, Name = "board stand-in" }.Start();
        }

        /// <summary>
        /// The board with that module id, made on first use; a test sets its inputs here.
        /// </summary>
        public Board Board(short moduleId)
        {
            lock (_sync)
            {
                if (!_boards.TryGetValue(moduleId, out var board))
                    _boards[moduleId] = board = new Board(this, moduleId);
                return board;
            }
        }

        public IcpResponse Send(short moduleId, byte functionId, string command)
        {
            lock (_sync)
            {
                var (error, answer) = Board(moduleId).Handle(functionId, command);
                return Message(moduleId, functionId, IcpMessageType.Response, Encoding.ASCII.GetBytes(answer), error);
            }
        }

        /// <summary>
        /// Every board's function gets the command; none answers.
        /// </summary>
        public void Multicast(byte functionId, string command)
        {
            lock (_sync)
            {
                foreach (var board in _boards.Values)
                    board.Handle(functionId, command);
            }
        }

        internal void StartEvent(int eventId)
        {
            foreach (var board in _boards.Values)
                board.StartEvent(eventId);
        }

        internal void Later(Action run) => _outbox.Add((DateTime.UtcNow + MessageDelay, run));

        internal void Emit(short moduleId, byte functionId, IcpMessageType type, byte[] payload, byte error)
            => MessageSent?.Invoke(Message(moduleId, functionId, type, payload, error));

        private static IcpResponse Message(short moduleId, byte functionId, IcpMessageType type, byte[] payload, byte error)
            => new IcpResponse(null, moduleId, functionId, type, error, payload, 0, 0, 0);

        private void SendLoop()
        {
            foreach (var (due, run) in _outbox.GetConsumingEnumerable())
            {
                var wait = due - DateTime.UtcNow;
                if (wait > TimeSpan.Zero)
                    Thread.Sleep(wait);
                lock (_sync)
                    run();
            }
        }
    }
}
