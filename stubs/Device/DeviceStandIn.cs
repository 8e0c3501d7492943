// Stand-in for the motion-control board (placeholder): it answers every command with 0x02,
// "unknown command", until the board stand-in is written.
using System;
using System.Text;
using Tecan.CID.Base.Communication.IcpProtocol;

namespace Stubs.Device
{
    public class DeviceStandIn
    {
#pragma warning disable CS0067 // raised once the stand-in sends messages of its own
        public event Action<IcpResponse> MessageSent;
#pragma warning restore CS0067

        public IcpResponse Send(short moduleId, byte functionId, string command)
            => new IcpResponse(null, moduleId, functionId, IcpMessageType.Response, 0x02, Encoding.ASCII.GetBytes(command.Substring(0, Math.Min(3, command.Length))), 0, 0, 0);

        public void Multicast(byte functionId, string command) { }
    }
}
