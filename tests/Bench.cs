using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Stubs.Device;
using Support.ConfigurationManagement;
using Support.TeMotion.Communication;

namespace Support.TeMotion.Tests
{
    /// <summary>
    /// Reaches the board stand-in through the protocol's one connection, and gives each test a
    /// board with a module id that no other test uses.
    /// </summary>
    internal static class Bench
    {
        private static int _nextModuleId = 100;

        public static Board Board(short moduleId) => TeControl.Instance.Icp.Connections.First().Device.Board(moduleId);

        public static (Axis Axis, AxisCommunication Com, Board Board) NewAxis(AxisParamterConfig config = null)
        {
            TeControl.WaitUntilReady();
            var moduleId = (short)Interlocked.Increment(ref _nextModuleId);
            var axis = new Axis(moduleId, 1, config ?? TestConfig.Axis());
            return (axis, axis.ToAxisCommunication(), Board(moduleId));
        }

        public static List<string> Commands(this Board board, byte functionId)
            => board.Received.Where(x => x.Function == functionId).Select(x => x.Command).ToList();
    }
}
