using System.Linq;
using Xunit;
using static Support.TeMotion.Communication.AxisCommunication;

namespace Support.TeMotion.Tests
{
    /// <summary>
    /// Jobs 4 and 5: initialising an axis, Reset and HardReset.
    /// </summary>
    public class AxisInitTests
    {
        [Fact]
        public void Job4_InitalizeBringsABldcAxisWithBrakeToReady()
        {
            // With brake: true, initialisation leaves brake entries in slots 0 and 1 of the
            // condition and action tables, which the reads below check.
            var (axis, com, board) = Bench.NewAxis(TestConfig.Axis(brake: true));

            com.Initalize();

            Assert.Equal(FMSState.Ready, com.GetFMSState());
            Assert.Equal((2, 2, 0, 3), axis.FirmwareRevision);
            // Substring(0, 3) drops the arguments, so this expects exactly one SEI followed by one
            // SIA on function 1 when the first index search succeeds.
            Assert.Equal(new[] { "SEI", "SIA" }, board.Commands(1).Where(x => x.StartsWith("SEI") || x.StartsWith("SIA")).Select(x => x.Substring(0, 3)));
            Assert.Equal("RCCBRAKE,0,H,11", com.SendCmdMotion("RCC0").Message);
            Assert.Equal("RCCRBRAKE,0,H,12", com.SendCmdMotion("RCC1").Message);
            // The brake is active low: engaging sets the port to 1, releasing to 0.
            Assert.Equal("REAH,11,SDO,9,1,0", com.SendCmdIO("REA0").Message);
            Assert.Equal("REAH,12,SDO,9,0,0", com.SendCmdIO("REA1").Message);
        }

        [Fact]
        public void Job4_FailedIndexSearchIsRetriedFromTheOppositeDirection()
        {
            var (_, com, board) = Bench.NewAxis();
            board.FailNextIndexSearch = 27;

            com.Initalize();

            // Split(',')[0] keeps the command with its first argument, for example "SEI 2" from a
            // full SEI command.
            var speeds = board.Commands(1).Where(x => x.StartsWith("SEI") || x.StartsWith("SIA")).Select(x => x.Split(',')[0]);
            // The failed search at 2 is repeated once at -2, and only then does SIA follow, with
            // -5.
            Assert.Equal(new[] { "SEI 2", "SEI -2", "SIA -5" }, speeds);
            Assert.Equal(FMSState.Ready, com.GetFMSState());
        }

        [Fact]
        public void Job4_FirmwareVersionIsReadWholeAndAnUnparsableOneThrows()
        {
            var (axis, com, board) = Bench.NewAxis();
            board.FirmwareVersion = "x.y.z";

            // An unreadable version reply makes Initalize throw, and the exception's message
            // carries the whole reply.
            var error = Assert.Throws<TeMotionException>(() => com.Initalize());

            Assert.Contains("RFVx.y.z", error.Message);
            board.FirmwareVersion = "2.10.1";
            // The same axis can be initialised again after the failed attempt.
            com.Initalize();
            // "2.10.1" yields 10 as the third element, so each version part is read as a whole
            // number, not as a single digit.
            Assert.Equal((2, 2, 10, 1), axis.FirmwareRevision);
        }

        [Fact]
        public void Job4_MonitorIndexOptionGoesOnlyToTypeTwoBoardsFrom203()
        {
            var typeTwo = Bench.NewAxis();
            var typeOne = Bench.NewAxis();
            // Makes the second board a type one board, one without the long version.
            typeOne.Board.LongVersionSupported = false;

            typeTwo.Com.Initalize();
            typeOne.Com.Initalize();

            // Single also requires that initialisation sends CMT exactly once. The type two board
            // gets three comma-separated fields and the type one board two, so only the former
            // receives the extra option.
            Assert.Equal(3, typeTwo.Board.Commands(1).Single(x => x.StartsWith("CMT")).Split(',').Length);
            Assert.Equal(2, typeOne.Board.Commands(1).Single(x => x.StartsWith("CMT")).Split(',').Length);
        }

        [Fact]
        public void Job5_ResetHoldsOnlyAfterRotorInitAndHardResetPassesThroughTheBootloader()
        {
            var (_, com, board) = Bench.NewAxis();

            // Before initialisation, Reset reports false and does not send the board into its
            // bootloader.
            Assert.False(com.Reset());
            Assert.False(board.InBootloader);
            com.SendCmdMain("EDF 1");
            // Sending EDF 1 on the main function still leaves Reset false; only after Initalize
            // does it return true.
            Assert.False(com.Reset());
            com.Initalize();
            Assert.True(com.Reset());

            com.HardReset();

            // TakeLast(2) requires the last two jumps on function 0 to be JMP BOOT and then JMP
            // APP, in that order.
            Assert.Equal(new[] { "JMP BOOT", "JMP APP" }, board.Commands(0).Where(x => x.StartsWith("JMP")).TakeLast(2));
            // Afterwards the motion function answers RCS with the error code 0x02 that BusTests
            // also sees from the main function. ReadFWVersion ends with "Application", so the
            // board has left its bootloader.
            Assert.Equal(0x02, com.SendCmdMotion("RCS").ErrorCode);
            Assert.EndsWith("Application", com.ReadFWVersion());
        }
    }
}
