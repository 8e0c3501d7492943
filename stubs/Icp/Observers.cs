// Replacement for the protocol library's observers (Support.Icp) that src/ imports: they
// subscribe to the messages that boards send by themselves.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using Tecan.CID.Base.Communication.IcpProtocol;

namespace Support.Icp
{
    /// <summary>
    /// Collects, from the moment it is made until it is disposed, the messages of one module and
    /// function, of one type, whose Message matches the pattern.
    /// </summary>
    public class CollectingProtocolObserver : IDisposable
    {
        private readonly IIcpProtocol _icp;
        private readonly short _moduleId;
        private readonly byte _functionId;
        private readonly IcpMessageType _type;
        private readonly Regex _pattern;
        private readonly List<IcpResponse> _collected = new List<IcpResponse>();

        public CollectingProtocolObserver(IIcpProtocol icp, short moduleId, byte functionId, IcpMessageType type, string pattern)
        {
            _icp = icp;
            _moduleId = moduleId;
            _functionId = functionId;
            _type = type;
            _pattern = new Regex(pattern);
            _icp.MessageReceived += OnMessage;
        }

        private void OnMessage(IcpResponse message)
        {
            if (message.ModuleId != _moduleId || message.FunctionId != _functionId || message.Type != _type || !_pattern.IsMatch(message.Message))
                return;
            lock (_collected)
            {
                _collected.Add(message);
                Monitor.PulseAll(_collected);
            }
        }

        /// <summary>
        /// Throws TimeoutException when no message came in time.
        /// </summary>
        public IcpResponse WaitForFirstResponse(TimeSpan timeout)
        {
            var responses = WaitForNResponses(1, timeout);
            if (responses.Count == 0)
                throw new TimeoutException($"no message matching \"{_pattern}\" from module {_moduleId}, function {_functionId} within {timeout}");
            return responses[0];
        }

        /// <summary>
        /// Returns what arrived, once n messages did or the time ran out.
        /// </summary>
        public List<IcpResponse> WaitForNResponses(int n, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            lock (_collected)
            {
                while (_collected.Count < n)
                {
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) break;
                    Monitor.Wait(_collected, left);
                }
                return new List<IcpResponse>(_collected);
            }
        }

        public void Dispose() => _icp.MessageReceived -= OnMessage;
    }

    /// <summary>
    /// Prints each message that a board sends by itself, until disposed.
    /// </summary>
    public class PassiveConsoleProtocolObserver : IDisposable
    {
        private readonly IIcpProtocol _icp;

        public PassiveConsoleProtocolObserver(IIcpProtocol icp)
        {
            _icp = icp;
            _icp.MessageReceived += Print;
        }

        private static void Print(IcpResponse message)
            => Console.WriteLine($"<=\t{message.ModuleId}\t{message.FunctionId}\t{message.ErrorCode}\t{message.Type}\t{message.Message}");

        public void Dispose() => _icp.MessageReceived -= Print;
    }
}
