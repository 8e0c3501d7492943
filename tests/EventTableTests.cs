/*
 * Adds entries to a board's event condition and action tables through the axis communication. The
 * library then reads the tables out and removes chosen entries, and the tests check each slot by
 * reading it back with RCC or REA.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Support.TeMotion.Communication;
using Xunit;
using static Support.TeMotion.Communication.AxisCommunication;

namespace Support.TeMotion.Tests
{
    /// <summary>
    /// Job 9: the event condition and action tables, read out and removed through the library.
    /// </summary>
    public class EventTableTests
    {
        /// <summary>
        /// The text an action slot reads as when it holds no entry.
        /// </summary>
        private const string FreeAction = "REAL,0,FREE,0,0,0";

        [Fact]
        public void Job9_BrakeEntriesAreReadOutAndRemovedFromBothTables()
        {
            var (_, com, _) = Bench.NewAxis(TestConfig.Axis(brake: true));
            com.Initalize();
            // Producer and consumer share event id 20, so each table gets an entry for it in the
            // slot after the brake's.
            com.AddEventProducer(20, MotionEvent.ERR, EventPriority.L);
            com.AddEventConsumer(20, MotionAction.STOP, EventPriority.L);

            com.ReadOutEventTable();
            com.ReadOutActionTable();
            // The predicate selects every entry whose id is not 20, here the brake's. The removal
            // frees slots 0 and 1 in place, so the entry for 20 stays in slot 2 instead of moving
            // down.
            com.RemoveEventProducer(x => ((TeEvent)x).EventID != 20);
            com.RemoveEventConsumer(x => ((TeEvent)x).EventID != 20);

            // Slots 0 and 1 held the brake's engage and release entries.
            Assert.Equal(new[] { "RCCFREE,0,L,0", "RCCFREE,0,L,0", "RCCERR,0,L,20" }, Enumerable.Range(0, 3).Select(i => com.SendCmdMotion($"RCC{i}").Message));
            Assert.Equal(new[] { FreeAction, FreeAction, "REAL,20,STOP,0,0,0" }, Enumerable.Range(0, 3).Select(i => com.SendCmdMotion($"REA{i}").Message));

            com.ResetAllEventConsumer();
            com.RemoveAllProducer();

            Assert.Equal(FreeAction, com.SendCmdMotion("REA2").Message);
            // With all producers removed, reading condition slot 0 gives error code 0x06 instead
            // of a FREE entry.
            Assert.Equal(0x06, com.SendCmdMotion("RCC0").ErrorCode);
        }

        [Fact]
        public void Job9_ActionTableReadOutFindsPressureSenseActionsAndPassesOverOtherFunctions()
        {
            var (_, com, board) = Bench.NewAxis();
            com.Initalize();
            // The last argument, 41, reappears below as the event id of the STOP action in slot 0.
            com.ConfigurePressureSense(5, 3, 0.5, 10, 41);
            // A second axis on the same board fills slot 2, which no function of this axis owns.
            com.SendCmdMain("EDF 2");
            com.SendCmdFC("SEA L,42,STOP,0,0", 2);

            // Task.Run with a 30 second Wait makes the test fail with a message, rather than hang,
            // if the read-out meets the slot owned by function 2 and does not return.
            Assert.True(Task.Run(com.ReadOutActionTable).Wait(TimeSpan.FromSeconds(30)), "ReadOutActionTable did not return");
            // Only pressure sense consumers are removed. Slot 0 on the motion function still holds
            // event 41, while slot 1, read through PSC, is free and function 8 received SEAREM,1.
            com.RemoveEventConsumer(x => x is ConsumerEvent<PressureSenseAction>);

            Assert.Equal("REAH,41,STOP,1,0,0", com.SendCmdMotion("REA0").Message);
            Assert.Equal(FreeAction, com.SendCmdPSC("REA1").Message);
            Assert.Contains("SEAREM,1", board.Commands(8));
        }

        [Fact]
        public void Job9_RefusedEntriesThrow()
        {
            var (_, com, board) = Bench.NewAxis();
            com.Initalize();

            Assert.Throws<TeMotionException>(() => com.AddEventConsumer(30, IOAction.SDO, EventPriority.A));
            // The first refusal happens before anything is sent: no SEA command reaches function
            // 4.
            Assert.DoesNotContain(board.Commands(4), x => x.StartsWith("SEA"));
            var refused = Assert.Throws<TeMotionException>(() => com.AddEventProducer(30, CLLDEvent.DETP, EventPriority.H));
            // The second entry is refused with a message that ends in "unknown command".
            Assert.EndsWith("unknown command", refused.Message);
        }
    }
}
