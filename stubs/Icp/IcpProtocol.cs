// Replacement for the protocol library (the IcpProtocol namespace) that src/ imports. It reaches
// the board stand-in of stubs/Device through its one connection: it hands each command to the
// board and returns the reply, passes the messages the board sends by itself to the subscribed
// observers, and writes every message sent and received to a channel of the logging factory.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Stubs.Device;
using Tecan.MAP.Contracts.Services.Logging;

namespace Tecan.CID.Base.Communication.IcpProtocol
{
    public enum IcpMessageType
    {
        Response,
        Data,
        Instance,
        MODULE_MULTICAST_ASYNC
    }

    /// <summary>
    /// A port on which a board answers; the stand-in's is the only one.
    /// </summary>
    public class IcpConnection
    {
        public DeviceStandIn Device { get; }

        public IcpConnection(DeviceStandIn device)
        {
            Device = device;
        }
    }

    public class IcpMessage
    {
        public IcpConnection Connection { get; }
        public short ModuleId { get; }
        public byte FunctionId { get; }
        public string Command { get; }

        /// <summary>
        /// The stand-in answers each command at once, so no sequence number is kept.
        /// </summary>
        public IcpMessage(IcpConnection connection, short moduleId, byte functionId, byte sequenceNumber, string command)
            : this(connection, moduleId, functionId, command) { }

        public IcpMessage(IcpConnection connection, short moduleId, byte functionId, string command)
        {
            Connection = connection;
            ModuleId = moduleId;
            FunctionId = functionId;
            Command = command;
        }
    }

    public class IcpMulticastMessage
    {
        public IcpConnection Connection { get; }
        public byte Channel { get; }
        public byte FunctionId { get; }
        public string Command { get; }

        public IcpMulticastMessage(IcpConnection connection, byte channel, byte functionId, byte sequenceNumber, string command)
        {
            Connection = connection;
            Channel = channel;
            FunctionId = functionId;
            Command = command;
        }
    }

    /// <summary>
    /// A reply or a message the board sent by itself; Message is the payload read as ASCII. Only
    /// the members src/ reads are kept from the constructor's arguments.
    /// </summary>
    public class IcpResponse
    {
        public short ModuleId { get; }
        public byte FunctionId { get; }
        public IcpMessageType Type { get; }
        public byte ErrorCode { get; }
        public byte[] Payload { get; }
        public string Message => Encoding.ASCII.GetString(Payload);

        public IcpResponse(IcpConnection connection, short moduleId, byte functionId, IcpMessageType type, byte errorCode,
                           byte[] payload, byte sequenceNumber, byte channel, long timestamp)
        {
            ModuleId = moduleId;
            FunctionId = functionId;
            Type = type;
            ErrorCode = errorCode;
            Payload = payload;
        }
    }

    public interface IIcpProtocol
    {
        IReadOnlyList<IcpConnection> Connections { get; }
        Task<IcpResponse> SendAsync(IcpMessage message, TimeSpan timeout);
        void SendMulticast(IcpMulticastMessage message);
        /// <summary>
        /// Raised for every message a board sends by itself, never for the reply to a command.
        /// </summary>
        event Action<IcpResponse> MessageReceived;
    }

    /// <summary>
    /// Finds the ports a board answers on: here the board stand-in.
    /// </summary>
    public class PortScannerFactory
    {
        public IReadOnlyList<IcpConnection> Scan() => new[] { new IcpConnection(new DeviceStandIn()) };
    }

    public static class IcpProtocolFactory
    {
        public static IIcpProtocol CreateIcpProtocol(ILoggingChannelFactory loggingChannelFactory, PortScannerFactory portScannerFactory)
            => new IcpProtocol(loggingChannelFactory.CreateChannel("ICP"), portScannerFactory.Scan());

        private sealed class IcpProtocol : IIcpProtocol
        {
            private readonly ILoggingChannel _log;

            public IReadOnlyList<IcpConnection> Connections { get; }
            public event Action<IcpResponse> MessageReceived;

            public IcpProtocol(ILoggingChannel log, IReadOnlyList<IcpConnection> connections)
            {
                _log = log;
                Connections = connections;
                foreach (var connection in connections)
                {
                    connection.Device.MessageSent += message =>
                    {
                        LogReceived(message);
                        MessageReceived?.Invoke(message);
                    };
                }
            }

            /// <summary>
            /// The stand-in answers at once, so the timeout never runs out.
            /// </summary>
            public Task<IcpResponse> SendAsync(IcpMessage message, TimeSpan timeout)
            {
                _log.Log(Severity.Debug, $"-> {message.ModuleId} {message.FunctionId} {message.Command}");
                var response = message.Connection.Device.Send(message.ModuleId, message.FunctionId, message.Command);
                LogReceived(response);
                return Task.FromResult(response);
            }

            public void SendMulticast(IcpMulticastMessage message)
            {
                _log.Log(Severity.Debug, $"-> multicast {message.Channel} {message.FunctionId} {message.Command}");
                message.Connection.Device.Multicast(message.FunctionId, message.Command);
            }

            private void LogReceived(IcpResponse message)
                => _log.Log(Severity.Debug, $"<- {message.ModuleId} {message.FunctionId} {message.Type} {message.ErrorCode} {message.Message}");
        }
    }
}
