using System;
using System.Linq;
using Tecan.CID.Base.Communication.IcpProtocol;
using Xunit;

namespace Support.TeMotion.Tests
{
    /// <summary>
    /// Jobs 1 and 2: starting the bus and raw commands.
    /// </summary>
    public class BusTests
    {
        [Fact]
        public void Job1_WaitUntilReadyTakesTheMasterToItsApplicationAndConfiguresIt()
        {
            TeControl.WaitUntilReady();

            var master = Bench.Board(1024);
            Assert.False(master.InBootloader);
            Assert.True(TeControl.Instance.WaitUntilConnectionReady());
            var sent = master.Commands(0);
            Assert.Contains("JMP APP", sent);
            var configuration = new[] { "CFE 255", "SVL 3,3.0,3.6", "SVL 5,4.5,5.5", "SVL 24,21.0,26.0", "RAD" };
            // SkipWhile starts at the first CFE 255, so the five configuration commands must
            // arrive together and in this order.
            Assert.Equal(configuration, sent.SkipWhile(x => x != "CFE 255").Take(5));
        }

        [Fact]
        public void Job2_RawCommandsMessagesAndMulticast()
        {
            var (_, com, board) = Bench.NewAxis();

            // SendMsg returns the reply text and the error code as a pair.
            Assert.Equal(("RFV2.0.3 Application", (byte)0), TeControl.SendMsg(1024, 0, "RFV"));
            Assert.Equal(0x02, com.SendCmdMain("RCS").ErrorCode);
            Assert.Equal(0, com.SendCmdMain("JMP APP").ErrorCode);
            // After JMP APP, the board sends RDYAPP by itself as a multicast message, which
            // WaitForMsgMain catches.
            Assert.Equal("RDYAPP", com.WaitForMsgMain("RDYAPP", IcpMessageType.MODULE_MULTICAST_ASYNC).Message);
            com.SendCmdMain("EDF 4");
            Assert.Equal("EDF4", TeControl.Instance.WaitForMsg(board.ModuleId, 4, "", IcpMessageType.Instance, 1).Message);
            // With error matching on, a reply other than the one waited for does not end the wait.
            com.SendCmdMain("EDF 1");
            com.SendCmdMotion("SEI 1,1,1,1");
            Assert.Throws<TimeoutException>(() => com.WaitForMsgFC(@"RPR R,-?\d+,-?\d+", IcpMessageType.Response, 1, true));

            TeControl.Instance.SendMultiCastCmd("SDO 5,1,0,0", 0, 0, 4);

            // The multicast names no module, yet this test's board records output 5 of function 4
            // as 1.
            Assert.Equal(1, board.Functions[4].Outputs[5]);
        }
    }
}
