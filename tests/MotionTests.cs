/*
 * Runs motion tests on an axis from ReadyAxis and checks positions in mechanical units. Before a
 * call, a test sets fields on the board object to shape what the board does: hard stops, an index
 * position, friction, a filtered ADC value, or silence after the next start. Moves that share an
 * event number are only prepared, then started together through the static StartAndWaitForAsync.
 */
using System;
using Support.TeMotion.Communication;
using Xunit;
using static Support.TeMotion.Communication.AxisCommunication;

namespace Support.TeMotion.Tests
{
    /// <summary>
    /// Jobs 6 and 7: moves, positions, hard stops and friction. One mechanical unit is 100
    /// increments.
    /// </summary>
    public class MotionTests
    {
        /// <summary>
        /// Every test in this class needs an initialised axis, so the helper returns the Bench
        /// tuple only after Initalize.
        /// </summary>
        private static (Axis Axis, AxisCommunication Com, Stubs.Device.Board Board) ReadyAxis()
        {
            var rig = Bench.NewAxis();
            rig.Com.Initalize();
            return rig;
        }

        [Fact]
        public void Job6_MovesEndAtTheirTargetsInMechanicalUnits()
        {
            var (_, com, _) = ReadyAxis();

            com.MoveToAbsPos(12.5);
            Assert.Equal(12.5, com.GetCurrentPositionInMechUnits(), 6);
            com.MoveToAbsPos(-3);
            com.MoveRelativeDistance(1);
            // -3 plus a relative move of 1 ends at -2, which is -200 increments.
            Assert.Equal(-2, com.GetCurrentPositionInMechUnits(), 6);
            Assert.Equal(FMSState.Ready, com.GetFMSState());

            com.ResetPosition(100);

            // After the reset, the reference position and the current position both read -1 unit,
            // which is -100 increments.
            Assert.Equal((-1.0, -1.0), com.GetRefAndCurrentPositionInMechUnits());
            Assert.Equal(100, com.ReadZeroPositionOffset());
            // An SSP profile prepared without an event ID gets one of its own to start with.
            com.PrepareMoveSSP(new[] { 0.1 }, new[] { 1.0 }).StartAndWaitForAsync();
            Assert.Equal(0, com.GetCurrentPositionInMechUnits(), 6);
        }

        [Fact]
        public void Job6_TwoAxesStartOnOneEvent()
        {
            var first = ReadyAxis();
            var second = ReadyAxis();
            var eventId = TeControl.EventNumberGenerator.Next();

            first.Com.MoveRelativeDistance(5, 100, 1000, 1000, eventId);
            second.Com.PrepareMoveSSP(new[] { 0.1, 0.1 }, new[] { 1.0, 3.0 }, eventId);
            // A move given an event number is only prepared. The first axis stays at 0 until the
            // event is started for both axes.
            Assert.Equal(0, first.Com.GetCurrentPositionInMechUnits());

            AxisCommunication.StartAndWaitForAsync(new[] { first.Axis, second.Axis }, eventId);

            Assert.Equal(5, first.Com.GetCurrentPositionInMechUnits(), 6);
            // The SSP profile ends on the last value of its second array, 3.0.
            Assert.Equal(3, second.Com.GetCurrentPositionInMechUnits(), 6);
        }

        [Fact]
        public void Job6_SilentBoardGivesTheResponseRebuiltFromTheFmsState()
        {
            var (_, com, board) = ReadyAxis();
            // The board sends nothing back after this start, so the response is rebuilt: it
            // carries error 0x2A and the text of the move command.
            board.SilentAfterNextStart = true;

            var response = com.PrepareMove(2).StartAndWaitForAsync();

            Assert.Equal(0x2A, response.ErrorCode);
            Assert.Equal("RPR M,200,200", response.Message);
        }

        [Fact]
        public void Job7_SearchHardstopFindsTheStopAndBacksOffByTheReleaseDistance()
        {
            var (_, com, board) = ReadyAxis();
            board.HardStops.Add(500);
            board.IndexPosition = 77;

            var found = com.SearchHardstop(10, 1);

            Assert.Equal("500", found.HardStop);
            // Released by 1 unit of offset and 100 increments of release distance.
            Assert.Equal(3, com.GetCurrentPositionInMechUnits(), 6);
            Assert.Equal("300", com.ReadMotorEncoderPosition());
            // The encoder index position comes back in the HardStop field of the result.
            Assert.Equal("77", com.ReadEncoderIndexPosition().HardStop);

            // The only hard stop lies at 500, behind the axis, so the negative search finds
            // nothing and reports NaN with an error text.
            var missed = com.SearchHardstop(-10, 1);

            Assert.Equal("NaN", missed.HardStop);
            Assert.Equal("Hardstop not Found", missed.Errors);

            // From -700 to the stop at -900, whose position becomes -zeroPos whatever offset was set.
            board.HardStops.Add(-900);
            com.ResetPosition(50);
            // The stop at -900 becomes -100 increments. Backing off 1 unit of offset and the
            // 100-increment release distance ends at 100 increments, which is 1 unit.
            var zeroed = com.SearchHardstop(-10, 1, resetZero: true, zeroPos: 100);

            Assert.Equal("-900", zeroed.HardStop);
            Assert.Equal(1, com.GetCurrentPositionInMechUnits(), 6);
        }

        [Fact]
        public void Job7_FrictionChecks()
        {
            var (axis, com, board) = ReadyAxis();
            board.StaticFriction = 1;
            // The static friction of 1 decides where the torque ramp stops, and the filtered ADC
            // value comes back as the dynamic friction.
            board.FilteredAdc = 1234.5;

            // From 20 % of the search torque of 2 in steps of 0.08: 0.4, 0.48, ... 0.96, 1.04.
            Assert.Equal(1.04, double.Parse(com.CheckStaticFriction(1).Friction), 6);
            // The search torque that the ramp starts from comes from the SearchZero use case in
            // TestConfig.
            Assert.Equal(2, axis.AxisConfig.Application.GetConstTorqueCase("SearchZero").ConstTorqueParameter.SearchTorque);
            Assert.Equal("1234.5", com.CheckDynamicFriction(1, 100, 1000).Friction);
        }
    }
}
