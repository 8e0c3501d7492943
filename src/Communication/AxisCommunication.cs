/*
 * Drives one axis board over the ICP link. It sends text commands through the shared TeControl
 * instance to the board's module ID, with one function ID per subsystem: main 0, the axis motion
 * function, IO 4, I2C 5, CLLD 6, SCI 7 and pressure 8. Initalize takes the board out of its
 * bootloader, checks the firmware version, and then configures motion, IO, I2C and the rotor in
 * that order. A move is built in two steps: the PrepareMove methods queue profile segments and an
 * event ID and add to the axis MoveTime, then StartAndWaitForAsync fires that event and waits for
 * the RPR reply with a timeout sized from MoveTime. The producer list and consumer dictionary
 * mirror the board's event and action tables, and the add, remove and read-out methods keep them
 * in step.
 */
using Support.ConfigurationManagement;
using Support.Icp;
using Support.TeMotion.Logging;
using Tecan.CID.Base.Communication.IcpProtocol;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Diagnostics;
using System.IO;

// ReSharper disable InconsistentNaming

namespace Support.TeMotion.Communication
{
    public partial class AxisCommunication
    {

        /// <summary>
        /// Mirror of the board's condition table as last read or changed through this class.
        /// ReadOutEventTable rebuilds it, AddEventProducer appends to it, and the remove methods
        /// drop an entry only after telling the board.
        /// </summary>
        protected readonly List<IProducer> EventProducer = new List<IProducer>();
        /// <summary>
        /// Mirror of the board's action table, keyed by the slot index the board reports.
        /// ReadOutActionTable rebuilds it, AddEventConsumer writes one slot, and the remove methods
        /// delete slots.
        /// </summary>
        protected readonly Dictionary<int, IConsumer> EventConsumerDict = new Dictionary<int, IConsumer>();
        /// <summary>
        /// Parses one RCC reply. For example "RCCDIP,3,H,12" gives conditionId DIP, param 3,
        /// eventPrio H and eventId 12; the param part is optional in the pattern.
        /// </summary>
        private readonly Regex rxProducer = new Regex(@"RCC(?'conditionId'[A-Z]{3,6}),(?:(?'param'\d{1,5}),)?(?'eventPrio'[LHA]),(?'eventId'\d{1,3})$", RegexOptions.Compiled);
        /// <summary>
        /// Parses one REA reply. For example "REAH,12,SDO,3,1,0" gives eventPrio H, eventId 12,
        /// eventType SDO, param1 3, param2 1 and triggerCount 0.
        /// </summary>
        private readonly Regex rxConsumer = new Regex(@"REA(?'eventPrio'[LHA]),(?'eventId'\d{1,3}),(?'eventType'[A-Z]{2,6}),(?'param1'\d{1,5}),(?'param2'\d{1,5}),(?'triggerCount'\d{1,5})$",
                                                      RegexOptions.Compiled);
        /// <summary>
        /// Sentinel meaning that no event ID was given. The prepare methods then draw a fresh ID
        /// from TeControl.EventNumberGenerator, and MoveRelativeDistance starts and waits on its
        /// own only in that case.
        /// </summary>
        private const int _defaultEventID = -1;

        private readonly Axis _axis;
        private readonly TeControl _teControl;
        /// <summary>
        /// Event ID attached by the last PrepareMoveRaw or PrepareMoveSSP. StartAndWaitForAsync
        /// sends it as the start event and then sets it back to int.MaxValue.
        /// </summary>
        private int _lastSetEventID = int.MaxValue;
        /// <summary>
        /// Each 'te' capture is one returned byte, and the repeated group collects every
        /// comma-separated value, so "RDD12, 34,56" yields three captures.
        /// </summary>
        private readonly Regex rxReadData = new Regex(@"RDD(?'te'\d+)(?:,(?'te'\s*\d+))*", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Same shape as rxReadData, for the combined write-then-read reply echoed as TRD.
        /// </summary>
        private readonly Regex rxRWData = new Regex(@"TRD(?'te'\d+)(?:,(?'te'\s*\d+))*", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Shared by all instances and filled from the embedded CSV on the first lookup. It maps
        /// microcontroller IDs forward to GPIO numbers and GPIO numbers back to IDs.
        /// </summary>
        private static Map<int, int> _ioMap = new Map<int, int>();

        /// <summary>
        /// Handle returned by the PWM configure methods. SetPWM uses pwmPeriod to turn a ratio into
        /// a count and isRegulated to choose between the APWM and PWM command families.
        /// </summary>
        public readonly struct PwmPort
        {
            public readonly int gpioId;
            public readonly int pwmPeriod;
            public readonly bool isRegulated;
            internal PwmPort(int gpioId, int pwmPeriod, bool isRegulated)
            {
                this.gpioId = gpioId; 
                this.pwmPeriod = pwmPeriod;
                this.isRegulated = isRegulated;
            }
        }

        /// <summary>
        /// Two-way lookup kept in two dictionaries. Add writes both directions, so a repeated key
        /// or a repeated value throws from Dictionary.Add. Isempty turns false on the first
        /// successful Add, and CheckForInstance tests that flag.
        /// </summary>
        public class Map<T1, T2>
        {
            private readonly Dictionary<T1, T2> _forward = new Dictionary<T1, T2>();
            private readonly Dictionary<T2, T1> _reverse = new Dictionary<T2, T1>();

            public bool Isempty { get; set; } = true;

            public Map()
            {
                // Each Indexer wraps the dictionary itself rather than a copy, so it sees later
                // Adds. A set through one Indexer changes only that direction and leaves the other
                // dictionary as it was.
                Forward = new Indexer<T1, T2>(_forward);
                Reverse = new Indexer<T2, T1>(_reverse);
            }

            public void Add(T1 t1, T2 t2)
            {
                _forward.Add(t1, t2);
                _reverse.Add(t2, t1);
                Isempty = false;
            }

            public Indexer<T1, T2> Forward { get; private set; }
            public Indexer<T2, T1> Reverse { get; private set; }

            public class Indexer<T3, T4>
            {
                private readonly Dictionary<T3, T4> _dictionary;

                public Indexer(Dictionary<T3, T4> dictionary)
                {
                    _dictionary = dictionary;
                }

                /// <summary>
                /// Reading a key that is not present throws KeyNotFoundException, as the Dictionary
                /// indexer does.
                /// </summary>
                public T4 this[T3 index]
                {
                    get { return _dictionary[index]; }
                    set { _dictionary[index] = value; }
                }
            }
        }

        /// <summary>
        /// All instances share the TeControl singleton, so commands from several axes go over the
        /// same link. The axis supplies the module ID, the motion function ID and the configuration
        /// used throughout.
        /// </summary>
        public AxisCommunication(Axis axis)
        {
            _axis = axis;
            _teControl = TeControl.Instance;
        }

        #region Event Table

        /// <summary>
        /// Rebuilds EventProducer from the board. For the axis motion function, then function 6,
        /// then function 4, it reads slots 0 to 9 with RCC and stores every used slot as a producer
        /// whose enum type matches the function.
        /// </summary>
        public void ReadOutEventTable()
        {
            //Producer and Consumers have the same numbering schema
            EventProducer.Clear();
            //get all producer
            var functionIDs = new List<byte>() { (byte)_axis.FunctionID, 6, 4 };
            foreach (byte fctId in functionIDs)
            {
                for (int indx = 0; indx < 10; indx++)
                {
                    var rcc = SendCmdFC($"RCC{indx}", fctId);
                    var match = rxProducer.Match(rcc.Message);

                    // Error 0x02 or 0x06 ends the scan of the current function early; the loop
                    // then moves on to the next function ID.
                    if (rcc.ErrorCode == 0x02) break;  //unknown command
                    if (rcc.ErrorCode == 0x06) break;  //no more action in the event table

                    // Any other nonzero error code skips only this slot.
                    if (match == null || rcc.ErrorCode != 0) continue;

                    // FREE marks an unused slot, and no producer is created for it.
                    if (match.Groups["conditionId"].Value.Equals("FREE")) continue;

                    EventPriority prio;
                    if (!Enum.TryParse(match.Groups["eventPrio"].Value, out prio))
                    {
                        throw new TeMotionException("RCC returned unknown EventPriority " + match.Groups["eventPrio"].Value);
                    }

                    byte eventId;
                    if (!byte.TryParse(match.Groups["eventId"].Value, out eventId))
                    {
                        throw new TeMotionException("RCC returned an unparsable event ID");
                    }

                    ushort param;
                    // The param field must be present and fit a ushort; otherwise the read-out
                    // throws here.
                    if (!ushort.TryParse(match.Groups["param"].Value, out param))
                    {
                        throw new TeMotionException("RCC returned an unparsable parameter argument");
                    }

                    bool producerTypeFound = false;

                    // The function ID decides which enum the condition name is parsed into: 4 uses
                    // IOEvent, 6 uses CLLDEvent and any other ID uses MotionEvent. indx is stored
                    // as the slot index that RemoveEventProducer later sends with SCCREM.
                    switch (fctId)
                    {
                        case 4:
                            producerTypeFound = TryAddEventProducer<IOEvent>(eventId, match.Groups["conditionId"].Value, param, prio, indx);
                            break;
                        case 6:
                            producerTypeFound = TryAddEventProducer<CLLDEvent>(eventId, match.Groups["conditionId"].Value, param, prio, indx);
                            break;
                        default:
                            producerTypeFound = TryAddEventProducer<MotionEvent>(eventId, match.Groups["conditionId"].Value, param, prio, indx);
                            break;
                    }

                    // A condition name that is not a member of the chosen enum stops the whole
                    // read-out with an exception, leaving EventProducer partly filled.
                    if (!producerTypeFound)
                        throw new TeMotionException("RCC returned an unknown EventType: " + match.Groups["conditionId"].Value);
                }
            }
        }
        /// <summary>
        /// A consumer whose event ID is 255 counts as inactive. The predicate overload of
        /// RemoveEventConsumer skips such consumers, so its loop does not keep finding them.
        /// </summary>
        internal static bool IsActiveConsumer(IConsumer x) => !(((TeEvent)x).EventID == 255);

        /// <summary>
        /// Removes every producer the predicate matches, one at a time. Each removal goes through
        /// the single-producer overload, so the board is told before the list shrinks.
        /// </summary>
        public void RemoveEventProducer(Predicate<IProducer> prod)
        {
            while (true)
            {
                var p = EventProducer.Find(prod);
                if (p == null) return;
                RemoveEventProducer(p);
            }
        }

        public void RemoveEventProducer(IProducer prod)
        {
            // The producer's generic event type picks the function that receives SCCREM with the
            // stored slot index. For example, a ProducerEvent<IOEvent> in slot 3 sends "SCCREM,3"
            // to function 4.
            switch (prod)
            {
                case ProducerEvent<MotionEvent> ev:
                    SendCmdMotion($"SCCREM,{ev.Index}");
                    break;
                case ProducerEvent<IOEvent> ev:
                    SendCmdIO($"SCCREM,{ev.Index}");
                    break;
                case ProducerEvent<CLLDEvent> ev:
                    SendCmdCLLD($"SCCREM,{ev.Index}");
                    break;
                case ProducerEvent<PressureSenseEvent> ev:
                    SendCmdPSC($"SCCREM,{ev.Index}");
                    break;
                default:
                    // A producer of any other type throws before the local list is touched.
                    throw new NotImplementedException();
            }
            EventProducer.Remove(prod);
        }


        /// <summary>
        /// Clears the condition tables of the motion, IO, CLLD and pressure functions, then the
        /// local list; the replies are not checked.
        /// </summary>
        public void RemoveAllProducer()
        {
            SendCmdMotion("SCCRESET");
            SendCmdIO("SCCRESET");
            SendCmdCLLD("SCCRESET");
            SendCmdPSC("SCCRESET");
            EventProducer.Clear();
        }


        #endregion



        #region Action Table

        /// <summary>
        /// Rebuilds EventConsumerDict by reading action-table slots 0 to 49 with REA. For each slot
        /// it probes the axis motion function and functions 4, 6 and 8.
        /// </summary>
        public void ReadOutActionTable()
        {
           EventConsumerDict.Clear();

            // The function IDs are probed in turn. An unknown command or an OTHER entry moves on
            // to the next ID, and the index is retried against it until all four IDs were asked.
            IEnumerator<short> functionIDs = new List<short>() { _axis.FunctionID, 4, 6, 8 }.GetEnumerator();
            functionIDs.MoveNext();
            int idsAsked = 0;
            for (int indx = 0; indx < 50; indx++)
            {
                // functionIDs.Current carries over from the previous slot, so each slot is first
                // asked of the function that answered last.
                var rea = SendCmdFC($"REA{indx}", functionIDs.Current);
                var match = rxConsumer.Match(rea.Message);

                // Error 0x06 ends the whole read-out at once, whichever function is being asked.
                if (rea.ErrorCode == 0x06) return;  //no more action in the event table

                if (rea.ErrorCode == 0x02 || match.Groups["eventType"].Value.Equals("OTHER"))
                {
                    if (!functionIDs.MoveNext())
                    {
                        functionIDs.Reset();
                        functionIDs.MoveNext();
                    }
                    // The index is held back so that the same slot is read again for the next
                    // function ID; a slot that none of them owns is passed over.
                    if (++idsAsked < 4) indx--;
                    else idsAsked = 0;
                    continue;  /* unknown command*/
                }
                // A successful read resets the miss counter, so the next slot again gets up to
                // four tries. Example: slot 5 returns 0x02 from the motion function, idsAsked
                // becomes 1 and indx drops back, so the next pass asks function 4 for slot 5;
                // after four misses the counter resets and slot 6 is read.
                idsAsked = 0;


                if (match == null) continue;

                if (match.Groups["eventType"].Value.Equals("FREE")) continue;
                if (match.Groups["eventType"].Value.Equals("Other")) continue;



                EventPriority prio;
                if (!Enum.TryParse(match.Groups["eventPrio"].Value, out prio))
                {
                    throw new TeMotionException("REA returned unknown EventPriority " + match.Groups["eventPrio"].Value);
                }

                byte eventId;
                if (!byte.TryParse(match.Groups["eventId"].Value, out eventId))
                {
                    throw new TeMotionException("REA returned an unparsable event ID");
                }

                ushort param1, param2, triggerCount;
                if (!ushort.TryParse(match.Groups["param1"].Value, out param1) ||
                    !ushort.TryParse(match.Groups["param2"].Value, out param2) ||
                    !ushort.TryParse(match.Groups["triggerCount"].Value, out triggerCount))
                {
                    throw new TeMotionException("REA returned an unparsable param arguments or trigger count");
                }

                // As in ReadOutEventTable, the function that answered picks the action enum: 8
                // uses PressureSenseAction, 4 uses IOAction, 6 uses CLLDAction and any other ID
                // uses MotionAction. The slot index becomes the dictionary key.
                switch (functionIDs.Current)
                {
                    case 8:
                        if (Enum.TryParse(match.Groups["eventType"].Value, out PressureSenseAction psAction))
                        {
                            EventConsumerDict.Add(indx, new ConsumerEvent<PressureSenseAction>(eventId, psAction, param1, param2, prio, triggerCount));
                            continue;
                        }
                        break;
                    case 4:
                        if (Enum.TryParse(match.Groups["eventType"].Value, out IOAction ioAction))
                        {
                            EventConsumerDict.Add(indx, new ConsumerEvent<IOAction>(eventId, ioAction, param1, param2, prio, triggerCount));
                            continue;
                        }
                        break;
                    case 6:
                        if (Enum.TryParse(match.Groups["eventType"].Value, out CLLDAction cllAction))
                        {
                            EventConsumerDict.Add(indx, new ConsumerEvent<CLLDAction>(eventId, cllAction, param1, param2, prio, triggerCount));
                            continue;
                        }
                        break;
                    default:  //hall tof
                        if (Enum.TryParse(match.Groups["eventType"].Value, out MotionAction motionAction))
                        {
                            EventConsumerDict.Add(indx, new ConsumerEvent<MotionAction>(eventId, motionAction, param1, param2, prio, triggerCount));
                            continue;
                        }
                        break;
                }

                // Reached only when the type name is not a member of the chosen enum; the read-out
                // stops with the dictionary partly filled.
                throw new TeMotionException("REA returned unknown Condition " + match.Groups["eventType"].Value);
            }
            return;
        }

        /// <summary>
        /// Removes the given slots in order through the single-index overload.
        /// </summary>
        public void RemoveEventConsumer(IEnumerable<int> indexList)
        {
            foreach (var index in indexList)
            {
                RemoveEventConsumer(index);
            }
        }

        /// <summary>
        /// Repeatedly removes the first active consumer the predicate matches until none is left.
        /// </summary>
        public void RemoveEventConsumer(Predicate<IConsumer> cons)
        {
            while (true)
            {
                // FirstOrDefault gives a default pair with no consumer when nothing matches.
                var entry = EventConsumerDict.FirstOrDefault(x => cons(x.Value) && IsActiveConsumer(x.Value));
                if (entry.Value == null) return;
                RemoveEventConsumer(entry.Key);
            }
        }

        /// <summary>
        /// Removes one action-table slot with SEAREM on the board, then from the dictionary. The
        /// function comes from the stored consumer's generic argument; for example, a
        /// ConsumerEvent&lt;IOAction&gt; in slot 7 sends "SEAREM,7" to function 4.
        /// </summary>
        public void RemoveEventConsumer(int index)
        {
            // An index outside 0..50 only prints a message and returns.
            if (index > 50 || index < 0)
            {
                Console.WriteLine($"Event action table has only 0..50 entries");
                return;
            }

            // A slot holding event ID 255 is left alone, both on the board and in the dictionary.
            // An index that is not in the dictionary throws KeyNotFoundException here.
            if (((TeEvent)EventConsumerDict[index]).EventID == 0xFF) return;

            SendCmdFC($"SEAREM,{index}", EventFunctionID(EventConsumerDict[index].GetType().GetGenericArguments()[0]));
            EventConsumerDict.Remove(index);
        }

        /// <summary>
        /// Counterpart of RemoveAllProducer for the action tables of the same four functions.
        /// </summary>
        public void ResetAllEventConsumer()
        {
            SendCmdMotion("SEARESET");
            SendCmdIO("SEARESET");
            SendCmdCLLD("SEARESET");
            SendCmdPSC("SEARESET");
            EventConsumerDict.Clear();
        }



        #endregion


        #region SIAction, Interaction with TeMotion

        /// <summary>
        /// Runs a constant-torque search move over the signed range, using the SearchZero use case,
        /// and returns logger data with the stop position in HardStop. The sign of range sets the
        /// search direction; the release move afterwards runs the opposite way.
        /// </summary>
        public StatLogData SearchHardstop(double range, int releaseOffset, bool resetZero = false, int zeroPos = 0)
        {
            bool forwardDirection = range > 0;
            var ct = _axis.AxisConfig.Application.GetConstTorqueCase("SearchZero");
            var step = new StepData(_axis, 1)
            {
                StepName = forwardDirection ? "forward" : "backward",
                Speed = ct.SearchMove.Speed,
                Acceleration = ct.SearchMove.Acceleration,
                Deceleration = ct.SearchMove.Deceleration,
                Distance = range,
                UseCase = "Hard Stop",
            };

            // Clears the log times that PrepareMove has just set on every point logger from the
            // accumulated MoveTime.
            PrepareConstantTorqueMove(step.Distance, ct, useReductionRamp: true);
            //reset Logtimes
            _axis.PointLoggers.ForEach(x => x.ClearLogTime());

            // The reply pattern accepts H or M. An M reply is taken as no hard stop reached, so
            // the method returns early with HardStop set to NaN and without a release move.
            var resp = StartAndWaitForAsync(@"RPR (H|M),-?\d+,-?\d+");

            if (resp.Message.Contains("M"))
            {
                Console.WriteLine("Hardstop not Found");

                var logData = ReadStatLoggerData(step, false);
                logData.HardStop = "NaN";
                logData.Errors = "Hardstop not Found";

                return logData;
            }

            // Read before any position reset, so HardStop holds the encoder reading at the stop
            // itself.
            string hsPos = this.ReadMotorEncoderPosition();

            if (resetZero)
            {
                //Read out position and reset to zero:
                var pos = (int)ReadTestpoint(_axis.TestPointBuilder.From(HwTestPoints.ePos));
                // Example: an ePos reading of 1200 and a zeroPos of 50 send SPO with -1250.
                ResetPosition(-pos - zeroPos);
            }

            // move back out of the hard stop:
            var releaseDistance = Math.Abs(releaseOffset) + _axis.Inc2MechUnit(ct.ConstTorqueParameter.ReleaseDistance);
            PrepareConstantTorqueReleaseMove(forwardDirection ? -releaseDistance : releaseDistance, ct);
            StartAndWaitForAsync(@"RPR M,-?\d+,-?\d+");
            var logDataExtended = ReadStatLoggerData(step, false);
            logDataExtended.HardStop = hsPos;
            return logDataExtended;


        }

        /// <summary>
        /// Reads board and logger state without moving, and puts the motor encoder's index position
        /// in the HardStop field.
        /// </summary>
        public StatLogData ReadEncoderIndexPosition()
        {
            var step = new StepData(_axis, 1)
            {
                StepName = "index position",
                UseCase = "Motor encoder"
            };
            var logData = this.ReadStatLoggerData(step, false);
            logData.HardStop = ReadMotorEncoderIndexPosition();
            return logData;
        }


        /// <summary>
        /// Drives a plain move with the given values and reports the filtered ADC reading taken
        /// afterwards as the friction value. The point loggers are disabled first.
        /// </summary>
        public StatLogData CheckDynamicFriction(double testDist, double testSpeed, double testAccel)
        {

            var step = new StepData(_axis, 1)
            {
                StepName = testDist > 0 ? "forward" : "backward",
                Speed = testSpeed,
                Acceleration = testAccel,
                Distance = testDist,
                UseCase = "Dynamic Friction",
            };

            _axis.PointLoggers.ForEach(x => x.DisableLogger());
            this.PrepareMove(testDist, testSpeed, testAccel);

            StartAndWaitForAsync(@"RPR M,-?\d+,-?\d+");
            var logData = ReadStatLoggerData(step, false);
            logData.Friction = logData.FilteredAdc;
            return logData;

        }

        /// <summary>
        /// Searches for the lowest constant torque that moves the axis. It starts at 20 percent of
        /// the SearchZero search and release torques and raises both by a fixed step after each
        /// attempt that ends in a hard stop. It then reports the search torque reached.
        /// </summary>
        public StatLogData CheckStaticFriction(double testDist)
        {
            //forward oder backward
            bool forwardDirection = testDist > 0;

            //Get CT-Usecase
            var ct = _axis.AxisConfig.Application.GetConstTorqueCase("SearchZero");

            double searchTrq = ct.ConstTorqueParameter.SearchTorque; //basic type float
            double releaseTrq = ct.ConstTorqueParameter.ReleaseTorque; //basic type float

            var step = new StepData(_axis, 1)
            {
                StepName = forwardDirection ? "forward" : "backward",
                Speed = ct.SearchMove.Speed,
                Acceleration = ct.SearchMove.Acceleration,
                Distance = testDist,
                UseCase = "Static Friction",
            };

            _axis.PointLoggers.ForEach(x => x.SetLogTimeAndInterval(1000));

            //start at 20%
            double startRatio = 0.20;

            double searchTorqueTest = startRatio * searchTrq;
            double releaseTorqueTest = startRatio * releaseTrq;


            ct.ConstTorqueParameter.SearchTorque = searchTorqueTest;
            ct.ConstTorqueParameter.ReleaseTorque = releaseTorqueTest;

            // Example: a search torque of 1.0 and a release torque of 0.5 give test torques of 0.2
            // and 0.1 and an increment of min(0.04, 0.02) = 0.02, added to both.
            double trqIncrement = Math.Min(searchTorqueTest / 5.0, releaseTorqueTest / 5.0);

            while (true)
            {
                PrepareConstantTorqueMove(testDist, ct, useReductionRamp: true);
                // An empty pattern matches any reply on the motion function, so the first response
                // ends each wait.
                var resp = StartAndWaitForAsync(@"");

                // An H in the reply, or the board still holding constant torque, counts as
                // stalled. The axis is then put back in hold-position state before the next,
                // stronger try.
                if (resp.Message.Contains("H") || GetFMSState() == FMSState.HoldCstTorque) // = Hard stop
                {
                    ct.ConstTorqueParameter.SearchTorque += trqIncrement;
                    ct.ConstTorqueParameter.ReleaseTorque += trqIncrement;

                    SendCmdMotion("SST HOLD_POSITION");
                }
                else
                {
                    break;
                }

            }

            //read values below trq
            var logData = ReadStatLoggerData(step, false);
            // The torque of the attempt that got through is stored as text in Friction.
            logData.Friction = ct.ConstTorqueParameter.SearchTorque.ToString();


            //write back original values
            ct.ConstTorqueParameter.SearchTorque = searchTrq;
            ct.ConstTorqueParameter.ReleaseTorque = releaseTrq;

            //reset logger
            _axis.PointLoggers.ForEach(x => x.ClearLogTime());
            return logData;
        }

        #endregion


        #region LoggerReadOut

        /// <summary>
        /// Returns this so configuration calls can be chained.
        /// </summary>
        public AxisCommunication SetupLoggerModus(TeControl.LoggerMods mode)
        {
            SendCmdMotion($"STP {mode}");
            return this;
        }


        /// <summary>
        /// Gathers one snapshot: board temperature, both supply voltages, the filtered ADC test
        /// point, up to three statistics logger slots and the error counters. A slot is read only
        /// when readModules is true and a logger is assigned to it; otherwise it holds an
        /// "unspecified" measurement.
        /// </summary>
        public StatLogData ReadStatLoggerData(StepData step, bool readModules = true)
        {
            string temp = ReadTestpoint(_axis.TestPointBuilder.From(HwTestPoints.eTemperature)).ToString();
            string v12 = ReadTestpoint(_axis.TestPointBuilder.From(HwTestPoints.eVoltage12)).ToString();
            string v24 = ReadTestpoint(_axis.TestPointBuilder.From(HwTestPoints.eVoltage24)).ToString();
            string filteredADC = ReadTestpoint(_axis.TestPointBuilder.From(HwTestPoints.autoMappedFilteredAdc)).ToString();
            var notOccupiedMessage = "unspecified";
            var loggerOne = ((readModules) && _axis.StatLoggerOne != null) ? ReadStatModule(_axis.StatLoggerOne, step) : new StatLogMeasurement(notOccupiedMessage);
            var loggerTwo = ((readModules) && _axis.StatLoggerTwo != null) ? ReadStatModule(_axis.StatLoggerTwo, step) : new StatLogMeasurement(notOccupiedMessage);
            var loggerThree = ((readModules) && _axis.StatLoggerThree != null) ? ReadStatModule(_axis.StatLoggerThree, step) : new StatLogMeasurement(notOccupiedMessage);

            string error = ReadAllErrorModules();

            return new StatLogData(DateTime.Now, step)
            {
                BoardTemp = temp,
                BoardVoltage12 = v12,
                BoardVoltage24 = v24,
                FilteredAdc = filteredADC,
                SlotOne = loggerOne,
                SlotTwo = loggerTwo,
                SlotThree = loggerThree,
                Errors = error
            };
        }

        /// <summary>
        /// Requests the test point as INT or IQ26, depending on its data type, and parses the text
        /// after the three-character echo; for example "RTP1500" gives 1500. Any error code gives
        /// NaN instead of an exception.
        /// </summary>
        public double ReadTestpoint(TestPoint tp)
        {
            var icpResponse = SendCmdMotion($"RTP {tp.Number},{(tp.IsIntDataType ? "INT" : "IQ26")}");
            if (icpResponse.ErrorCode != 0) return double.NaN;
            return Double.Parse(icpResponse.Message.Substring(3));
        }

        /// <summary>
        /// Returns 0 both for an offset of zero and for a failed or unparsable RPO reply.
        /// </summary>
        public int ReadZeroPositionOffset()
        {
            IcpResponse zeroPosResponse = SendCmdMotion("RPO");
            if (zeroPosResponse.ErrorCode != 0 ||
                !int.TryParse(zeroPosResponse.Message.Substring(3), out int zeroPosOffset))
            {
                return 0;
            }
            return zeroPosOffset;
        }

        /// <summary>
        /// The four read-outs differ only in the command (RCP or RIP) and in which configured
        /// encoder's type is appended.
        /// </summary>
        public string ReadMotorEncoderPosition() => ReadEncoderCommand("RCP");
        public string ReadMotorEncoderIndexPosition() => ReadEncoderCommand("RIP");
        public string ReadPositionEncoderPosition() => ReadEncoderCommand("RCP", false);
        public string ReadPositionEncoderIndexPosition() => ReadEncoderCommand("RIP", false);

        /// <summary>
        /// An error comes back as a descriptive string rather than an exception, so callers such as
        /// SearchHardstop can store the result as it is.
        /// </summary>
        private string ReadEncoderCommand(string command, bool motor = true)
        {
            EncoderType encoderType = motor ? _axis.AxisConfig.MotionController.CurrentEncoder.Type : _axis.AxisConfig.MotionController.PositionEncoder.Type;
            var resp = SendCmdMotion(command + " " + encoderType);
            if (resp.ErrorCode != 0) return $"read error for command {command} (code: {resp.ErrorCode})";
            return resp.Message.Substring(3);
        }

        /// <summary>
        /// Reads nine error counters (IDs 0 to 8) from the main function and formats the nonzero
        /// ones. For example, counter 6 at 3 with all others at 0 gives "eCANTransmitError:3"; "-"
        /// means nothing to report.
        /// </summary>
        public string ReadAllErrorModules()
        {
            var errorCounterValues = new List<Tuple<string, string>>
            {
                Tuple.Create("eCANPassiveState", ReadErrorCounterModule(0) ),
                Tuple.Create("eCANWarningState", ReadErrorCounterModule(1) ),
                Tuple.Create("eCANBusOffState", ReadErrorCounterModule(2) ),
                Tuple.Create("eCANParityError", ReadErrorCounterModule(3) ),
                Tuple.Create("eCANWakeUpPending", ReadErrorCounterModule(4) ),
                Tuple.Create("eCANPowerDownModeAcknowledge", ReadErrorCounterModule(5) ),
                Tuple.Create("eCANTransmitError", ReadErrorCounterModule(6) ),
                Tuple.Create("eCANReceiveError", ReadErrorCounterModule(7) ),
                Tuple.Create("eSCIParityError", ReadErrorCounterModule(8) )
            };

            // When counters 4 to 8 all fail to read, the whole result is "-", whatever counters 0
            // to 3 returned.
            if (errorCounterValues.Skip(4).All(x => x.Item2.Equals("read error")))
            {
                return "-";
            }

            // "read error" entries from counters 0 to 3 pass this filter and appear in the list.
            var existingErrors = errorCounterValues.Where(x => x.Item2.Length > 0 && !x.Item2.Equals("0"))
                                                   .Select(x => x.Item1 + ":" + x.Item2);

            return existingErrors.Any()
                ? existingErrors.Aggregate((x, y) => x + "," + y)
                : "-";
        }

        /// <summary>
        /// Returns "read error" on a failed reply, otherwise the value after the echo.
        /// </summary>
        public string ReadErrorCounterModule(int id)
        {
            var resp = SendCmdMain($"ECM READ,{id}");
            if (resp.ErrorCode != 0) return "read error";
            return resp.Message.Substring(3);
        }

        /// <summary>
        /// Sent to the main function with ALL as the target.
        /// </summary>
        public void ResetErrorCounterModule() => SendCmdMain("ECM RESET,ALL");

        /// <summary>
        /// Reads NrLogPoints 32-bit samples from one point logger; they arrive as several Data
        /// messages after a single RDL request.
        /// </summary>
        public int[] ReadPointLoggerModule(short loggerID, int NrLogPoints = 300)
        {
            int max_payload_size = 80;  //maximum size of icp message
            int header_size = 6;
            // Each logger holds 4 bytes per point; with 300 points that is 1200 bytes, split over
            // ceil(1200 / 74) = 17 messages of up to 80 payload bytes.
            int nrMessagesPerLogger = (int)Math.Ceiling((4.0 * NrLogPoints) / (max_payload_size - header_size));

            List<IcpResponse> answerList;
            // The observer is registered before RDL is sent, so no Data message can slip past. It
            // waits up to 5 seconds for the expected count and is disposed afterwards.
            using (var responseObserver = new CollectingProtocolObserver(_teControl.Icp, _axis.ModuleID, 0x00, IcpMessageType.Data, @"RDL.+"))
            {
                SendCmdMain($"RDL {loggerID}");
                answerList = responseObserver.WaitForNResponses(nrMessagesPerLogger, TimeSpan.FromSeconds(5));
            }
            // Bytes not covered by a received message stay zero.
            var fullcmdArray = new byte[NrLogPoints * 4];

            // Each message's payload, after the 6-byte header, is placed at an offset of ind * 74.
            for (int ind = 0; ind < answerList.Count; ind++)
            {
                //remove the header of the icp messages
                answerList[ind].Payload.Skip(header_size).ToArray().CopyTo(fullcmdArray, ind * (max_payload_size - header_size));
            }
            // Reversing the whole byte array, and later the int array, keeps the sample order but
            // flips the byte order inside each sample. On a little-endian host, sample bytes 00 00
            // 01 02 become 02 01 00 00 and read as 258, so each sample is effectively taken as
            // big-endian.
            fullcmdArray = fullcmdArray.Reverse().ToArray();

            int[] logDataArray = new int[NrLogPoints];
            for (int i = 0; i < logDataArray.Length; i++)
            {
                logDataArray[i] = BitConverter.ToInt32(fullcmdArray, i * 4);
            }

            return logDataArray.Reverse().ToArray();
        }

        /// <summary>
        /// Reads 300 samples, scales them by data type, and inverts them when the test point needs
        /// it for a negative move. The logger's log time is cleared after the read.
        /// </summary>
        public PointLogData ReadPointLoggerModule(PointLogger logger, StepData step)
        {
            double[] data = AdjustResolution(ReadPointLoggerModule(logger.IdNumber, 300), logger.TestPoint.IsIntDataType);
            var pld = new PointLogData(DateTime.Now, step)
            {
                LogTime = logger.LogTime,
                LogPoint = logger.TestPoint.Name,
                Data = logger.TestPoint.NeedsInversion(step.Distance < 0) ? InvertData(data) : data
            };

            logger.ClearLogTime();
            return pld;
        }

        /// <summary>
        /// Integer test points keep their values; all others are multiplied by 1.5e-8, so a raw
        /// 100000000 becomes 1.5.
        /// </summary>
        private static double[] AdjustResolution(int[] data, bool isIntDataType)
        {
            if (isIntDataType)
            {
                return data.Select(x => (x * 1.0)).ToArray();  //implicit conversion because output is in double
            }
            else
            {
                return data.Select(x => (x * 1.5e-8)).ToArray(); //implicit conversion because output is in double
            }
        }

        private double[] InvertData(double[] data) => data.Select(num => num * -1).ToArray();

        /// <summary>
        /// Sends the statistics configuration of every stat logger of the axis, and returns this
        /// for chaining.
        /// </summary>
        public AxisCommunication InitializeConfiguredStatLoggers()
        {
            _axis.StatLoggers.ForEach(x => SendLoggerConfiguration(x));
            return this;
        }

        private void SendLoggerConfiguration(PointLogger logger)
        {
            // A point logger without a log time is not configured on the board.
            if (logger.LogTime == null) return;
            SendCmdMotion($"STP {logger.TestPoint.Number},{logger.IdNumber},{logger.LogInterval}");
        }

        /// <summary>
        /// CSD chooses extended or light logging. SSD binds the logger to its test point with slow
        /// or fast sampling and RMS or mean.
        /// </summary>
        private void SendLoggerConfiguration(StatLogger logger)
        {
            SendCmdMotion($"CSD {logger.IdNumber},{(logger.ExtendedLogging ? "EXTENDED" : "LIGHT")}");
            string mode = (logger.TestPoint.SlowSampling ? "SLOW" : "FAST");
            string sampling = (logger.TestPoint.SupportsRms ? "RMS" : "MEAN");
            SendCmdMotion($"SSD {logger.IdNumber},{logger.TestPoint.Number},{mode},{sampling}");
        }

        /// <summary>
        /// Sends SSD RESET to the motion function, the same command that binds statistics loggers.
        /// </summary>
        public void ResetStatModule() => SendCmdMotion($"SSD RESET");


        /// <summary>
        /// Reads one statistics logger with RSD. The reply after the echo is split into min, max
        /// and optionally a mean and two extended values. A nonzero error or fewer than two fields
        /// gives a "-readError" measurement.
        /// </summary>
        public StatLogMeasurement ReadStatModule(StatLogger logger, StepData step)
        {
            var logPoint = logger.TestPoint.Name;

            IcpResponse response = SendCmdMotion($"RSD {logger.IdNumber}");
            if (response.ErrorCode != 0)
                return new StatLogMeasurement(logPoint + "-readError");

            string[] values = new string(response.Message.Skip(3).ToArray()).Split(',');
            if (values.Length < 2)
                return new StatLogMeasurement(logPoint + "-readError");

            var min = double.Parse(values[0]);
            var max = double.Parse(values[1]);
            // Inversion negates and swaps the bounds; for example, min -2 and max 5 become min -5
            // and max 2. The mean passes through unchanged.
            var needsInversion = logger.TestPoint.NeedsInversion(step.Distance < 0);
            var min_inverted = needsInversion ? max * -1 : min;
            var max_inverted = needsInversion ? min * -1 : max;
            var mean = values.Length >= 3 ? values[2] : string.Empty;
            // The third value goes to the RMS column when the test point supports RMS, and to the
            // mean column otherwise.
            var meanValue = logger.TestPoint.SupportsRms ? string.Empty : mean;
            var rmsValue = logger.TestPoint.SupportsRms ? mean : string.Empty;

            var extended1 = values.Length >= 4 ? values[3] : string.Empty;
            var extended2 = values.Length >= 5 ? values[4] : string.Empty;
            return new StatLogMeasurement(logPoint, max_inverted.ToString(), min_inverted.ToString(), meanValue, rmsValue, extended1, extended2);
        }

        /// <summary>
        /// Returns the raw reply, echo included.
        /// </summary>
        public string ReadFWVersion()
        {
            return SendCmdMain("RFV").Message;
        }

        #endregion
        #region Prepare Moves and get Time & Curve
        /// <summary>
        /// Chooses between the two PST CST_TORQUE forms from the use case. The reduction-ramp form
        /// is used only when useReductionRamp is set and all three ramp values are specified;
        /// otherwise the short form is sent. The move itself then goes through PrepareMove with the
        /// SearchMove values.
        /// </summary>
        public void PrepareConstantTorqueMove(double dist, ConstTorqueUseCase ct, int eventID = _defaultEventID, bool useReductionRamp = true)
        {
            if (useReductionRamp &&
                ct.ConstTorqueParameter.TorqueReductionRampDelaySpecified &&
                ct.ConstTorqueParameter.TorqueReducedSpecified &&
                ct.ConstTorqueParameter.TorqueReductionRampDurationSpecified) {
                PrepareConstantTorqueMove(dist, ct.SearchMove.Speed, ct.SearchMove.Acceleration, ct.SearchMove.Deceleration,
                                      ct.ConstTorqueParameter.SearchTorque, ct.ConstTorqueParameter.ReleaseTorque,
                                      ct.ConstTorqueParameter.TorqueOffset, ct.ConstTorqueParameter.PosOffset,
                                      ct.ConstTorqueParameter.HardStopTime,
                                      ct.ConstTorqueParameter.TorqueReduced, ct.ConstTorqueParameter.TorqueReductionRampDelay,
                                      ct.ConstTorqueParameter.TorqueReductionRampDuration, useReductionRamp, eventID);
            } else {
                 PrepareConstantTorqueMove(dist, ct.SearchMove.Speed, ct.SearchMove.Acceleration, ct.SearchMove.Deceleration,
                                      ct.ConstTorqueParameter.SearchTorque, ct.ConstTorqueParameter.ReleaseTorque,
                                      ct.ConstTorqueParameter.TorqueOffset, ct.ConstTorqueParameter.PosOffset, ct.ConstTorqueParameter.HardStopTime, eventID);
            }
        }

        /// <summary>
        /// Short form: passes zeros for the ramp values and false, so the ramp form of the command
        /// is not sent.
        /// </summary>
        public void PrepareConstantTorqueMove(double dist, double speed, double accel, double decel,
            double torquePos, double torqueNeg, double torqueOffset, double posOffset, double hardStopTime, int eventID = _defaultEventID) => PrepareConstantTorqueMove(dist, speed, accel, decel, torquePos, torqueNeg, torqueOffset, posOffset, hardStopTime, 0, 0, 0, false, eventID);

        /// <summary>
        /// Sends the torque set-up first, then the motion profile and event ID, so both belong to
        /// the same prepared move.
        /// </summary>
        public void PrepareConstantTorqueMove(double dist, double speed, double accel, double decel,
            double torquePos, double torqueNeg, double torqueOffset, double posOffset, double hardStopTime, double torqueReduced, double torqueReductionRampDelay, double torqueReductionRampDuration, bool useRedutionRamp = true, int eventID = _defaultEventID)
        {
            if (useRedutionRamp)
            {
                SendCmdMotion($"PST CST_TORQUE,{torquePos}, {torqueNeg}, {torqueOffset}, {posOffset}, {hardStopTime}, "
                              + $"{torqueReduced}, {torqueReductionRampDelay}, {torqueReductionRampDuration}");
            }else
            {
                SendCmdMotion($"PST CST_TORQUE,{torquePos}, {torqueNeg}, {torqueOffset}, {posOffset}, {hardStopTime}");
            }
            PrepareMove(dist, speed, accel, decel, eventID);
        }

        /// <summary>
        /// Uses the ReleaseMove values and the offset-corrected path without SIN compensation
        /// segments; the segment time of 10 plays no part on that path.
        /// </summary>
        public void PrepareConstantTorqueReleaseMove(double dist, ConstTorqueUseCase ct, int eventID = _defaultEventID)
            => PrepareConstantTorqueReleaseMove(dist, ct.ReleaseMove.Speed, ct.ReleaseMove.Acceleration, ct.ReleaseMove.Deceleration, 10, eventID, false);

        /// <summary>
        /// Reads the current position error first. With useCompensationProfile, two SIN segments,
        /// each covering half the error over compensationSegmentTime, are queued before the release
        /// profile; otherwise the error, converted to mechanical units and signed by Direction, is
        /// added to dist.
        /// </summary>
        public void PrepareConstantTorqueReleaseMove(double dist, double speed, double accel, double decel, int compensationSegmentTime = 5, int eventID = _defaultEventID, bool useCompensationProfile = true)
        {

            var retval = ReadTestpoint(_axis.TestPointBuilder.From(HwTestPoints.ePosError));

            if (useCompensationProfile)
            {
                SendCmdMotion($"PST SIN, {retval / 2.0}, {compensationSegmentTime}," +
                              $"SIN, {retval / 2.0}, {compensationSegmentTime}");

                PrepareMove(dist, speed, accel, decel, eventID);
            }
            else
            {
                // Example: a dist of 5, a Direction of -1 and a position error converting to 0.2
                // give a move of 4.8.
                double mechOffset = dist + (_axis.AxisConfig.Application.Direction) * _axis.Inc2MechUnit(retval);

                PrepareMove(mechOffset, speed, accel, decel, eventID);
            }
        }

        /// <summary>
        /// Each sender blocks on TeControl.SendCmd and returns its reply; the function ID is
        /// narrowed to a byte.
        /// </summary>
        public IcpResponse SendCmd(string msg, short moduleId, short functionID)
            => _teControl.SendCmd(moduleId, (byte) functionID, msg);

        public IcpResponse SendCmdFC(string msg, short functionID)
            => _teControl.SendCmd(_axis.ModuleID, (byte)functionID, msg);
        public IcpResponse SendCmdMain(string msg)
           => SendCmdFC(msg, 0x00);
        public IcpResponse SendCmdMotion(string msg)
           => SendCmdFC(msg, _axis.FunctionID);
        public IcpResponse SendCmdIO(string msg)
           => SendCmdFC(msg, 0x04);
        public IcpResponse SendCmdI2C(string msg)
           => SendCmdFC(msg, 0x05);
        public IcpResponse SendCmdCLLD(string msg)
           => SendCmdFC(msg, 0x06);
        public IcpResponse SendCmdSCI(string msg)
           => SendCmdFC(msg, 0x07);
        public IcpResponse SendCmdPSC(string msg)
           => SendCmdFC(msg, 0x08);
        /// <summary>
        /// TeControl-level commands go to module 0x0400, function 0, the same address
        /// StartAndWaitForAsync uses for the start event.
        /// </summary>
        public IcpResponse SendCmdTeControl(string msg)
           => _teControl.SendCmd(0x0400, 0x00, msg);


        /// <summary>
        /// Waits on the axis motion function. With matchErrors an ERR reply also ends the wait:
        /// "RPR R,..." becomes "(?:RPR R,...)|(?:ERR error\(?\d+\))", so callers can inspect the
        /// error code instead of timing out.
        /// </summary>
        public IcpResponse WaitForMsgFC(string msg, IcpMessageType type = IcpMessageType.Response, int timeoutInSeconds = 10, bool matchErrors = false)
        {
            if (matchErrors)
            {
                msg = "(?:" + msg + ")|(?:ERR error\\(?\\d+\\))";
            }
            return _teControl.WaitForMsg(_axis.ModuleID, _axis.FunctionID, msg, type, timeoutInSeconds);

        }
        public IcpResponse WaitForMsgMain(string msg, IcpMessageType type = IcpMessageType.Response, int timeout = 10)
        {
            return _teControl.WaitForMsg(_axis.ModuleID, 0x00, msg, type, timeout);
        }

        /// <summary>
        /// Builds the profile as (distance, seconds) pairs, with every time rounded to whole
        /// milliseconds. Example: dist 100, speed 50, accel 100 and decel 100 give times of 0.5 s,
        /// 1.5 s and 0.5 s with distances 12.5, 75 and 12.5, and a stretch factor of 1.
        /// </summary>
        private static (double, double)[] CalcPSTProfileRounded1ms(double dist, double speed, double accel, double decel)
        {
            //calculates a 3-step profile given the Distance, speed and accel and decel
            //that way the last speed is almost 0
            double absDist = Math.Abs(dist);
            int signOfDist = Math.Sign(dist);


            //round peak and tipTime to a 1ms clock

            // step1: accell from 0 to max speed
            double peakTime = speed / accel;
            // Times below 1 ms are raised to 1 ms, so no segment has zero length.
            peakTime = peakTime < 0.001 ? 0.001 : Math.Round(peakTime, 3, MidpointRounding.AwayFromZero);     // round to 1 ms
            var dist1 = 0.5 * peakTime * speed;

            // step2 deccel from max speed to lowest
            double tipTime = speed / decel;
            tipTime = tipTime < 0.001 ? 0.001 : Math.Round(tipTime, 3, MidpointRounding.AwayFromZero);        // round to 1 ms
            double dist2 = 0.5 * tipTime * speed;

            // step3 run on constant speed

            double dist3 = absDist - dist1 - dist2;
            double runTime = Math.Round(dist3 / speed, 3, MidpointRounding.AwayFromZero);      // round to 1 ms
            dist3 = runTime * speed;


            // IMPORTANT NOTE
            // rounded times may result in a case, where runTime is delicately larger than zero (in rare boundary conditions).
            // To avoid this case, an additional 2-phase-profile is calculated in the else branch
            if (runTime > 0 && dist3 > 0)
            {
                //stretch the profile to match distance exactly
                double stretchCoefficient = absDist / (dist1 + dist2 + dist3);
                // Rounding the times changes the distance covered. Scaling all three parts by the
                // same factor restores the requested total while keeping the rounded times.
                dist1 *= stretchCoefficient;
                dist2 *= stretchCoefficient;
                dist3 *= stretchCoefficient;

                return new (double, double)[] { (dist1 * signOfDist, peakTime),
                                        (dist3 * signOfDist, runTime),
                                        (dist2 * signOfDist, tipTime) };
            }
            else  // backup solution 2-phase profile
            {
                // The fallback splits the distance in the ratio decel to accel. Example: dist 10,
                // speed 50 and accel and decel of 100 make the run part negative, so this branch
                // gives 5 and 5, each with a time of sqrt(2*5/100) rounded to 0.316 s.
                var disAcc = absDist * (1.0 - (accel / (accel + decel)));
                var disDec = absDist - disAcc;

                peakTime = Math.Round(Math.Sqrt(2 * disAcc / accel), 3, MidpointRounding.AwayFromZero);      // round to 1 ms
                peakTime = Math.Max(0.001, peakTime);
                tipTime = Math.Round(Math.Sqrt(2 * disDec / decel), 3, MidpointRounding.AwayFromZero);       // round to 1 ms
                tipTime = Math.Max(0.001, tipTime);
                return new (double, double)[] { (disAcc * signOfDist, peakTime),
                                        (disDec * signOfDist, tipTime) };
            }

        }


        /// <summary>
        /// Uses the axis Release speed, acceleration and deceleration.
        /// </summary>
        public void MoveToAbsPos(double targetPos, int eventID = _defaultEventID) => MoveToAbsPos(targetPos, _axis.AxisConfig.Application.Release.Speed,
                                                                                                 _axis.AxisConfig.Application.Release.Acceleration,
                                                                                                 _axis.AxisConfig.Application.Release.Deceleration,
                                                                                                 eventID);

        /// <summary>
        /// Moves by the difference to the reference position; for example, a target of 50 with a
        /// reference of 20 moves by 30.
        /// </summary>
        public void MoveToAbsPos(double targetPos, double speed, double accel, double decel, int eventID = _defaultEventID)
        {
            //read out Reference Position:
            double refPos = GetRefercePositionInMechUnits();

            double dist = targetPos - refPos;
            MoveRelativeDistance(dist, speed, accel, decel, eventID);
        }

        public void MoveRelativeDistance(double dist, int eventID = _defaultEventID) => MoveRelativeDistance(dist, _axis.AxisConfig.Application.Release.Speed,
                                                                                                 _axis.AxisConfig.Application.Release.Acceleration,
                                                                                                 _axis.AxisConfig.Application.Release.Deceleration,
                                                                                                 eventID);

        /// <summary>
        /// With an explicit event ID the move is only prepared, to be started by that event from
        /// elsewhere. Only the default ID starts the move and waits for its reply here.
        /// </summary>
        public void MoveRelativeDistance(double dist, double speed, double accel, double decel, int eventID)
        {
            PrepareMove(dist, speed, accel, decel, eventID);
            if (eventID != _defaultEventID) return; //return if lastEvent is already given in the PrepareMove-methode (eventID != _defaultEventID)
            StartAndWaitForAsync();
        }

        public double GetRefercePositionInMechUnits()
        {
            //read out Reference Position:
            return GetRefAndCurrentPositionInMechUnits().referencePos;
        }

        public double GetCurrentPositionInMechUnits()
        {
            //read out Current Position:
            return GetRefAndCurrentPositionInMechUnits().currentPos;
        }

        /// <summary>
        /// Converts both firmware positions to mechanical units and applies the sign of the
        /// application Direction.
        /// </summary>
        public (double referencePos, double currentPos) GetRefAndCurrentPositionInMechUnits()
        {
            var (refInternalUnit, curInternalUnit) = GetRefAndCurrentPositionInFWUnits();
            var refPos = _axis.Inc2MechUnit(refInternalUnit) * _axis.AxisConfig.Application.Direction;
            var curPos = _axis.Inc2MechUnit(curInternalUnit) * _axis.AxisConfig.Application.Direction;
            return (refPos, curPos);
        }

        /// <summary>
        /// Parses the RCP reply, e.g. "RCP100,2300". When ResetDistance is nonzero, the current
        /// position is wrapped: with 1000, 2300 becomes 300 and -250 becomes 750, while -1250
        /// becomes -250 because ResetDistance is added only once. The reference position is not
        /// wrapped.
        /// </summary>
        public (double referencePos, double currentPos) GetRefAndCurrentPositionInFWUnits()
        {
            //read out Reference Position:
            var resp = SendCmdMotion("RCP");
            var curPos = double.Parse(Regex.Match(resp.Message, @"RCP(?<refPos>-?\d+),(?<curPos>-?\d+)").Groups["curPos"].Value);

            //convert current position: (-reserved Space, NrOfTeeth)
            var resetDist = _axis.AxisConfig.Application.ResetDistance;

            if (resetDist != 0)
            {
                if (curPos < 0)
                {
                    curPos += resetDist;
                }

                curPos = curPos % resetDist;
            }

            var refPos = double.Parse(Regex.Match(resp.Message, @"RCP(?<refPos>-?\d+),(?<curPos>-?\d+)").Groups["refPos"].Value);
            return (refPos, curPos);
        }

        /// <summary>
        /// These overloads fill in the Release values, or reuse accel as decel, and convert
        /// mechanical units to increments before calling PrepareMoveRaw.
        /// </summary>
        public AxisCommunication PrepareMove(double dist, int eventID = _defaultEventID)
            => PrepareMove(dist, _axis.AxisConfig.Application.Release.Speed, _axis.AxisConfig.Application.Release.Acceleration,
                        _axis.AxisConfig.Application.Release.Deceleration, eventID);
        public AxisCommunication PrepareMove(double dist, double speed, double accel, int eventID = _defaultEventID)
            => PrepareMove(dist, speed, accel, accel, eventID);
        public AxisCommunication PrepareMove(double dist, double speed, double accel, double decel, int eventID = _defaultEventID)
        {
            return PrepareMoveRaw(
                _axis.MechUnit2Inc(dist),
                _axis.MechUnit2Inc(speed),
                _axis.MechUnit2Inc(accel),
                _axis.MechUnit2Inc(decel),
                eventID);
        }
        /// <summary>
        /// Queues the three- or two-segment profile as PST SIN commands in increments, adds its
        /// duration to MoveTime, sets the point-logger times, and attaches an event ID for the
        /// later start.
        /// </summary>
        public AxisCommunication PrepareMoveRaw(double dist, double speed, double accel, double decel, int eventID = _defaultEventID)
        {
            // Direction is applied here and the profile gets the absolute distance, so every
            // segment's sign is the application Direction times the sign of dist; a dist of zero
            // gives a sign of 0.
            double direction = Math.Sign(_axis.AxisConfig.Application.Direction * dist);
            const double clockTick = 1000;

            //step1:  accell, step2: run, step3 decell

            var pst_params = CalcPSTProfileRounded1ms(Math.Abs(dist), speed, accel, decel);
            foreach (var p in pst_params)
            {
                // Example: a segment (12.5, 0.5) with direction -1 is sent as "PST SIN, -12.5,
                // 500".
                SendCmdMotion($"PST SIN, {direction * p.Item1}, {(int)Math.Round((p.Item2 * clockTick), 0, MidpointRounding.AwayFromZero)}");
            }


            // MoveTime accumulates across prepared moves. Only StartAndWaitForAsync resets it, and
            // it also uses MoveTime for its timeout.
            _axis.MoveTime += pst_params.Sum(x => x.Item2);

            double logTime = clockTick * _axis.MoveTime;
            // Log times are set in milliseconds from the total; for example, 2.5 s gives 2500.
            _axis.PointLoggers.ForEach(x => x.SetLogTimeAndInterval((int)(Math.Ceiling(logTime))));

            //Send Configuration to Te-Logger if needed
            _axis.PointLoggers.ForEach(x => SendLoggerConfiguration(x));

            int actualEventID = (eventID == _defaultEventID) ? TeControl.EventNumberGenerator.Next() : eventID;  // use specified eventID or create unique eventID
            SendCmdMotion($"PST EVENT1, {actualEventID}");
            // Remembered so that the next StartAndWaitForAsync sends this ID as its start event.
            _lastSetEventID = actualEventID;
            return this;
        }

        /// <summary>
        /// Queues SSP segments from the given positions. Each segment's step is the difference to
        /// the previous position, starting from 0, so positions 1, 3 and 4 give steps of 1, 2 and
        /// 1; times become rounded milliseconds. Unlike PrepareMoveRaw, this method does not touch
        /// MoveTime or the point loggers.
        /// </summary>
        public AxisCommunication PrepareMoveSSP(double[] tTime, double[] position, int eventID = _defaultEventID)
        {
            if (tTime.Length != position.Length)
            {
                throw new ArgumentException("Position and Time vectors need to have the same number of entries.");
            }

            // use 1st order pattern with 0 initial velocity, and velocity at each segment endpoint
            // equal the difference between "this" and the "previous" endpoints
            for (int i = 0; i < position.Length; i++)
            {
                double vel = (i == 0) ? position[i] : position[i] - position[i - 1];
                SendCmdMotion($"PST SSP, {_axis.MechUnit2Inc(vel)}, {(int)Math.Round((tTime[i] * 1000), 0, MidpointRounding.AwayFromZero)}");
            }

            int actualEventID = (eventID == _defaultEventID) ? TeControl.EventNumberGenerator.Next() : eventID;  // use specified eventID or create unique eventID
            SendCmdMotion($"PST EVENT1, {actualEventID}");
            _lastSetEventID = actualEventID;

            return this;
        }

        /// <summary>
        /// In the bootloader the state is NotActive. Otherwise the RCS reply after its echo is
        /// parsed by name, and a reply that names no FMSState member gives NotConfigured.
        /// </summary>
        public FMSState GetFMSState()
        {
            if (!IsInBootloader())
            {
                var resp = SendCmdMotion("RCS").Message.Substring(3);
                if (Enum.TryParse(resp, out FMSState retval))
                {
                    return retval;
                }
                return FMSState.NotConfigured;
            }
            return FMSState.NotActive;
        }

        /// <summary>
        /// Fires the prepared move by sending the last event ID through TeControl, then waits for a
        /// reply matching msg on the axis motion function. The wait is twice MoveTime plus 0.5 s,
        /// or 30.5 s with longTimeOut; for example, a MoveTime of 2.5 allows 5.5 s.
        /// </summary>
        public IcpResponse StartAndWaitForAsync(string msg = @"RPR M,-?\d+,-?\d+", bool longTimeOut = false)
        {
            IcpResponse retval;

            //max wait for second = 2 * moveTime
            double maxWaitTime = 30;
            if (!longTimeOut)
            {
                maxWaitTime = 2 * _axis.MoveTime;
            }
            //Start stopwatch to log the timespan between every move
            var sw = Stopwatch.StartNew();

            //init
            IEnumerable<PointLogger> overdueLoggers;
            try
            {
                // MoveTime is cleared after the timeout has been computed, so the next prepared
                // move starts counting from zero.
                _axis.MoveTime = 0;
                // The observer exists before the start event is sent, so a fast reply is not
                // missed.
                using (var rprObserver = new CollectingProtocolObserver(_teControl.Icp, _axis.ModuleID, (byte)_axis.FunctionID,
                                                                        IcpMessageType.Response, msg))
                {
                    _teControl.SendCmd(0x0400, 0, $"SEEl,{_lastSetEventID}");
                    retval = rprObserver.WaitForFirstResponse(TimeSpan.FromSeconds(0.5 + maxWaitTime));
                }
            }
            catch (TimeoutException)
            {
                Console.WriteLine("Communication TimeOut");
                // On a timeout the board state is queried instead. The TimeoutException propagates
                // only when no reply can be rebuilt.
                retval = ReconstructMissedAsync();
                if(retval==null)
                {
                    throw;
                }
            }
            finally
            {
                // Runs whether the wait succeeded or threw, so the next start sends int.MaxValue
                // unless a new move is prepared first.
                _lastSetEventID = int.MaxValue;
            }


            //stop the stopwatch
            sw.Stop();

            // Point loggers whose log time is still ahead of the elapsed time are waited out; for
            // example, a 2500 ms log time after 1800 ms sleeps 700 ms.
            overdueLoggers = _axis.PointLoggers.Where(x => x.LogTime > sw.ElapsedMilliseconds);

            if (overdueLoggers.Any())
            {
                var total_waitTime = overdueLoggers.Max(x => x.LogTime.Value - sw.ElapsedMilliseconds);
                Thread.Sleep((int)Math.Ceiling(total_waitTime));
            }

            return retval;
        }
                

        /// <summary>
        /// Rebuilds the reply that a missed RPR would have carried. Ready yields "RPR M,ref,cur"
        /// and HoldCstTorque yields "RPR H,ref,cur" from the current positions; RunPFG waits up to
        /// 30 s more for any RPR reply; any other state returns null.
        /// </summary>
        private IcpResponse ReconstructMissedAsync()
        {
            switch(GetFMSState())
            {
                case FMSState.Ready:
                    {
                        var (refPos, curPos) = GetRefAndCurrentPositionInFWUnits();
                        return new IcpResponse(null, _axis.ModuleID, (byte)_axis.FunctionID,
                                          IcpMessageType.Response, 0x2A, Encoding.ASCII.GetBytes($"RPR M,{refPos},{curPos}"),
                                          0, 0, 0);
                    }
                case FMSState.HoldCstTorque:
                    {
                        var (refPos, curPos) = GetRefAndCurrentPositionInFWUnits();
                        return new IcpResponse(null, _axis.ModuleID, (byte)_axis.FunctionID,
                                          IcpMessageType.Response, 0x2A, Encoding.ASCII.GetBytes($"RPR H,{refPos},{curPos}"),
                                          0, 0, 0);
                    }
                case FMSState.RunPFG:
                    {
                        //wait longer
                        using (var rprObserver = new CollectingProtocolObserver(_teControl.Icp, _axis.ModuleID, (byte)_axis.FunctionID,
                                                                                IcpMessageType.Response, @"RPR.+"))
                        {
                            return rprObserver.WaitForFirstResponse(TimeSpan.FromSeconds(30));
                        }
                    }

                default:
                    return null;
            }
        }

        /// <summary>
        /// sends the start event to all given axes and waits for their responses
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="eventId"></param>
        /// <param name="msg"></param>
        public static void StartAndWaitForAsync(Axis[] axis, int eventId, string msg = @"RPR M,-?\d+,-?\d+")
        {
            TeControl teControl = TeControl.Instance;
            // One observer per axis is created before the shared start event, so no reply is
            // missed. ToArray forces each observer to wait up to 30 s, one after another.
            CollectingProtocolObserver[] observers = axis.Select(ax => new CollectingProtocolObserver(teControl.Icp, ax.ModuleID, (byte)ax.FunctionID,
                                                                                               IcpMessageType.Response, msg)).ToArray();

            try
            {
                teControl.SendCmd(0x0400, 0, $"SEEl,{eventId}");
                observers.Select(observer => observer.WaitForFirstResponse(TimeSpan.FromSeconds(30))).ToArray();
            }
            catch (TimeoutException)
            {
                // On a timeout every axis is asked to rebuild its reply, and the exception
                // propagates if any axis cannot.
                IcpResponse[] retCmdMsg =  axis.Select(ax => ax.ToAxisCommunication().ReconstructMissedAsync()).ToArray();
                if (retCmdMsg.Any(x=>x==null))
                {
                    throw;
                }
            }
            finally
            {
                // The observers are disposed whether or not the wait succeeded.
                foreach (var obs in observers)
                {
                    obs.Dispose();
                }
            }


        }

        #endregion
        #region Config exported public functions
        /// <summary>
        /// Order matters. ConfigureMainModule leaves the bootloader, CheckIfFwVersionIsSupported
        /// stores the FirmwareRevision that ConfigureMotion reads for the monitor-index option, and
        /// the rotor is initialized last, after motion and IO are set up.
        /// </summary>
        public AxisCommunication Initalize(bool calibrateEncoder = true)
        {
            ConfigureMainModule();

            CheckIfFwVersionIsSupported();
            ConfigureMotion();

            ConfigureIOModule();
            ConfigureI2C();
            InitializeMotor(calibrateEncoder);
            return this;
        }

        /// <summary>
        /// Runs the configured init command and waits up to 20 s for "RPR R" or an ERR reply. Error
        /// 27 or 28 triggers one retry in the opposite direction without encoder calibration; any
        /// error left after that throws.
        /// </summary>
        private void InitializeMotor(bool calibrateEncoder)
        {
            //InitMotor with first Command and calibrate Encoder if needed
            InitWithCmd(_axis.AxisConfig.MotionController.Init.Item, calibrateEncoder);

            //check for error tp-index-error
            var resp = WaitForMsgFC(@"RPR R,-?\d+,-?\d+", IcpMessageType.Response, 20, true);
            if ((resp.ErrorCode == 28) ||
                (resp.ErrorCode == 27))
            {
                //try from opposite direction
                InitWithCmd(_axis.AxisConfig.MotionController.Init.Item, false, -1);
                resp = WaitForMsgFC(@"RPR R,-?\d+,-?\d+", IcpMessageType.Response, 20, true);

            }    
            if (resp.ErrorCode != 0)
            {
                throw new TeMotionException($"rotor initialization processes failed", resp.ErrorCode);
            }
        }

        /// <summary>
        /// Jumps to the bootloader, pauses 100 ms, then jumps back to the application.
        /// </summary>
        public AxisCommunication HardReset()
        {
            JMPtoBoot();

            Thread.Sleep(100);

            JMPtoApp();

            return this;
        }


        /// <summary>
        /// Returns false when the board was in the bootloader and has only been moved to the
        /// application; otherwise returns the result of switching to hold-position state.
        /// </summary>
        public bool Reset()
        {

            if (IsInBootloader())
            {
                JMPtoApp();
                return false;
            }
            return SetToHoldState();


        }

        /// <summary>
        /// For SIA, calibrateEncoder runs SEI, which itself ends with SIA; without calibration SIA
        /// runs alone. SIB does not use the direction. A nonzero error code in the final reply
        /// throws.
        /// </summary>
        private void InitWithCmd(InitParameterBase opt, bool calibrateEncoder, int direction = 1)
        {
            IcpResponse resp = null;
            switch (opt.Command)
            {
                case InitParameterBaseCommand.SIA:
                    if (!calibrateEncoder)
                    {
                        resp = InitializeWithSIA((InitParameterSIA)opt,direction);
                    }
                                         
                    if (!calibrateEncoder) break;

                    resp = InitializeWithSEI((InitParameterSIA)opt,direction);
                    break;
                case InitParameterBaseCommand.SEO:
                    resp = InitializeWithSEO((InitParameterSEO)opt,direction);
                    break;
                case InitParameterBaseCommand.SIB:
                    resp = InitializeWithSIB((InitParameterSIB)opt);
                    break;
                case InitParameterBaseCommand.SID:
                    resp = InitializeWithSID((InitParameterSID)opt,direction);
                    break;
            }

            if (resp.ErrorCode != 0)
            {
                throw new TeMotionException($"Rotor init command {opt.Command} went wrong.", resp.ErrorCode);
            }
        }


        public IcpResponse InitializeWithSIA(InitParameterSIA param, int direction)
        {
            // The signs multiply: for example, Speed 10, param.Direction -1, direction 1 and an
            // application Direction of 1 send -10.
            double speed = param.Speed * param.Direction * direction * _axis.AxisConfig.Application.Direction;
            return SendCmdMotion($"SIA {speed},{param.Current},{param.ReducedCurrent},{param.EncoderOffset},"+
                        $"{param.HoldInitTime},{param.SpikeDetectionThreshold}");

        }

        /// <summary>
        /// Searches the encoder index with SEI and waits up to 20 s for "RPR I" or ERR; error 27 or
        /// 28 repeats SEI in the opposite direction. On success SIA follows with whichever
        /// direction worked. A remaining error is returned rather than thrown, so InitWithCmd
        /// decides what to do.
        /// </summary>
        public IcpResponse InitializeWithSEI(InitParameterSIA param, int direction)
        {
            var seiResp = SendCmdMotion($"SEI {param.SEI_Speed * direction * param.SEI_Direction * _axis.AxisConfig.Application.Direction},{param.SEI_Current}," +
                        $"{param.SEI_ReducedCurrent},{param.SEI_holdInitTime}");

            if (seiResp.ErrorCode != 0)
            {
                throw new TeMotionException($"SearchIndex command failed", seiResp.ErrorCode);
            }


            var resp = WaitForMsgFC(@"RPR I,-?\d+,-?\d+", IcpMessageType.Response, 20, true);
            if (resp.ErrorCode == 28 || resp.ErrorCode == 27)
            {
                direction *= -1; //try from opposite direction
                seiResp = SendCmdMotion($"SEI {param.SEI_Speed * direction * param.SEI_Direction * _axis.AxisConfig.Application.Direction},{param.SEI_Current}," +
                        $"{param.SEI_ReducedCurrent},{param.SEI_holdInitTime}");
                if (seiResp.ErrorCode != 0)
                {
                    throw new TeMotionException($"SearchIndex failed", seiResp.ErrorCode);
                }
                resp = WaitForMsgFC(@"RPR I,-?\d+,-?\d+", IcpMessageType.Response, 20, true);

            }

            if (resp.ErrorCode != 0)
            {
                return resp;
            }


            return InitializeWithSIA(param,direction);

        }

        public IcpResponse InitializeWithSEO(InitParameterSEO param, int direction)
        {
            return SendCmdMotion($"SEO {param.Speed * direction * _axis.AxisConfig.Application.Direction},{param.Current}," +
                        $"{param.ReducedCurrent},{param.EncoderOffset},{param.HoldInitTime}");
        }

        public IcpResponse InitializeWithSIB(InitParameterSIB param)
        {
            // The flag is sent as 1 or 0.
            var extendedLimits = param.extendedLimits ? "1" : "0";

            return SendCmdMotion($"SIB {param.Speed},{param.Current}," +
                        $"{param.EncoderOffset},{extendedLimits}");
        }

        /// <summary>
        /// Only the caller's direction is applied here, not the application Direction.
        /// </summary>
        public IcpResponse InitializeWithSID(InitParameterSID param,int direction)
        {
            return SendCmdMotion($"SID {direction * param.Speed},{param.Current}");

        }

        public void ResetPosition(int dist = 0)
        {
            //Set position to 0
            SendCmdMotion($"SPO {dist}");
            //set reference point to this position and clear status of ptt and propagate it to lt:
            SendCmdMotion("RCP");
            SendCmdMotion("RCS");
        }

        /// <summary>
        /// Leaves the bootloader if needed, then sends the temperature limit, both voltage windows,
        /// CFE with 255 and FastStopTime, both ADC channel settings, and the same speed scaling to
        /// CSF 1 and CSF 2. None of the replies are checked.
        /// </summary>
        public void ConfigureMainModule()
        {
            //jump to application if needed and send configuration
            if (IsInBootloader())
            {
                JMPtoApp();
            }

            AxisParamterConfigMainModule config = _axis.AxisConfig.MainModule;

            SendCmdMain($"STL {config.TemperatureBoardMax}");
            SendCmdMain($"SVL 12,{config.VoltageLimits.Min12V},{config.VoltageLimits.Max12V}");
            SendCmdMain($"SVL 24,{config.VoltageLimits.Min24V},{config.VoltageLimits.Max24V}");
            SendCmdMain($"CFE 255,{config.FastStopTime}");

            SendCmdMain($"CAD ADCA,{config.ADCA.Channel},{config.ADCA.Scale}");
            SendCmdMain($"CAD ADCB,{config.ADCB.Channel},{config.ADCB.Scale}");

            SendCmdMain($"CSF 1,{config.ModulatedSpeed.ScalingFactor},{config.ModulatedSpeed.ScalingDuration}");
            SendCmdMain($"CSF 2,{config.ModulatedSpeed.ScalingFactor},{config.ModulatedSpeed.ScalingDuration}");
        }

        /// <summary>
        /// Sends RFV until it goes through, sleeping 500 ms after each exception; the twelfth
        /// consecutive failure rethrows. The board counts as in the bootloader when the reply
        /// contains "Bootloader".
        /// </summary>
        private bool IsInBootloader()
        {

            IcpResponse resp = null;
            bool again = true;
            int max_tries = 0;
            while (again)
            {
                try
                {
                    resp = SendCmdMain("RFV");
                    again = false;
                }
                catch (Exception)
                {
                    Thread.Sleep(500);
                    if (max_tries++ > 10)
                        throw;
                    continue;
                }
            }
            return resp.Message.Contains("Bootloader");
        }

        /// <summary>
        /// Error 0 means true, 0x2A prints a message and means false, and any other code throws.
        /// RCS is sent afterwards in both non-throwing cases.
        /// </summary>
        private bool SetToHoldState()
        {
            bool retVal;
            var resp = SendCmdMotion("SST HOLD_POSITION");

            switch (resp.ErrorCode)
            {
                case 0x00:
                    retVal = true;
                    break;
                case 0x2A:
                    retVal = false;
                    Console.WriteLine("not possible to get to Hold State");
                    break;
                default:
                    throw new TeMotionException("unexpected Error: couldn't jump to HOLD_POSITION state", resp.ErrorCode);
            }

            //Test if Error State is Passive or Active
            SendCmdMotion("RCS");
            return retVal;
        }

        /// <summary>
        /// On success it waits for RDYAPP; 0x07 (already in the application) only prints a message;
        /// 0x09 and any other code throw. RFV is sent afterwards in both non-throwing cases.
        /// </summary>
        private void JMPtoApp()
        {
            var resp = SendCmdMain("JMP APP");

            switch (resp.ErrorCode)
            {
                case 0x00:
                    _teControl.WaitForMsg(_axis.ModuleID, 0x00, "RDYAPP");
                    break;
                case 0x07:
                    Console.WriteLine("TeMotion is already in application mode");
                    break;
                case 0x09:
                    throw new TeMotionException("not able to jump to application; no application found");
                default:
                    throw new TeMotionException("unexpected Error: couldn't jump to application", resp.ErrorCode);
            }

            SendCmdMain("RFV");
        }

        /// <summary>
        /// Like JMPtoApp, but waits up to 60 s for RDYBOOT and sends no RFV afterwards.
        /// </summary>
        private void JMPtoBoot()
        {
            var resp = SendCmdMain("JMP BOOT");

            switch (resp.ErrorCode)
            {
                case 0x00:
                    WaitForMsgMain("RDYBOOT", IcpMessageType.Response, 60);
                    break;
                case 0x07:
                    Console.WriteLine("TeMotion is already in boot mode");
                    break;
                case 0x09:
                    throw new TeMotionException("not able to jump to bootloader; no bootloader found");
                default:
                    throw new TeMotionException("unexpected Error: couldn't jump to bootloader", resp.ErrorCode);
            }
        }


        /// <summary>
        /// RFV LONG is tried first and success marks the board as type 2; an error there marks a
        /// type-1 board and falls back to RFV. The parsed revision is stored in FirmwareRevision
        /// before the check, and an unsupported version only prints a warning.
        /// </summary>
        private void CheckIfFwVersionIsSupported()
        {
            int te_type = 2;
            var resp = SendCmdMain($"RFV LONG");
            if (resp.ErrorCode > 0)
            {
                te_type = 1;
                resp = SendCmdMain($"RFV");
            }

            // The version after the echo, up to the first space, is parsed. For example, "1.9.1"
            // splits into 1, 9 and 1.
            string[] versionArray = resp.Message.Substring(3).Split(' ')[0].Split('.', '-');

            if (versionArray.Length < 3 ||
                !int.TryParse(versionArray[0], out int major) ||
                !int.TryParse(versionArray[1], out int minor) ||
                !int.TryParse(versionArray[2], out int bugfix))
            {
                throw new TeMotionException("could not parse version number from: " + resp.Message);
            }


            _axis.FirmwareRevision = (te_type, major, minor, bugfix);
            // Major 0 always warns. Major 1 needs at least 1.9.1 and major 2 at least 2.0.2, so
            // 2.0.1 warns and 2.1.0 passes; major 3 and above pass.
            switch (major)
            {
                case 0:
                    break;
                case 1:
                    if (minor > 9 || (minor == 9 && bugfix >= 1))
                        return;
                    break;
                case 2:
                    if (minor > 0 || (minor == 0 && bugfix >= 2))
                        return;
                    break;
                default:
                    return;

            }
            Console.BackgroundColor = ConsoleColor.Yellow;
            Console.ForegroundColor = ConsoleColor.DarkRed;
            Console.WriteLine($"unsupported FW version {major}.{minor}.{bugfix} " +
                 "- use at least 1.9.1 (TeMotion I) or 2.0.2 (TeMotion II)");
            Console.ResetColor();
        }

        /// <summary>
        /// Brings the motion function into a configurable state, then sends the motor, limit,
        /// encoder, PID, feed-forward and brake-event settings.
        /// </summary>
        public void ConfigureMotion()
        {
            AxisParamterConfigMotionController config = _axis.AxisConfig.MotionController;

            //if needed switch to boot/app mode?
            var resp = _teControl.SendCmd(_axis.ModuleID, (byte)_axis.FunctionID, "RCS");
            // Error 0x02 is the expected case here and is answered by defining the function with
            // EDF.
            if (resp.ErrorCode == 0x02)
            {
                Console.WriteLine("  => OK - Expected Error  (sending EDF-command as a result)");
                ConfigureFunctionID(_axis.FunctionID);
            }
            else if ((resp.Message.Contains(FMSState.HoldCstTorque.ToString())) ||
                     (resp.Message.Contains(FMSState.PwmOff.ToString())) ||
                     (resp.Message.Contains(FMSState.ZeroGravity.ToString())) ||
                     (resp.Message.Contains(FMSState.SafeHoldPos.ToString())))
            {
                // In these states, switching to hold position is all that is done before
                // configuring.
                SetToHoldState();
            }
            else if (resp.ErrorCode > 0)
            {
                // Any other error restarts the board through the bootloader and repeats the
                // main-module set-up, the firmware check and EDF before configuration continues.
                JMPtoBoot();
                JMPtoApp();
                ConfigureMainModule();
                CheckIfFwVersionIsSupported();
                ConfigureFunctionID(_axis.FunctionID);
            }

            // usage of FW2.0.3 only for TemotionII => or ignored otherwise
            string monitorIndexOption = "";
            // The extra monitor-index argument is sent only to a type-2 board with firmware 2.0.3
            // or later; the revision tuple holds (type, major, minor, bugfix).
            if (_axis.FirmwareRevision.Item1 >= 2 &&
                (_axis.FirmwareRevision.Item2, _axis.FirmwareRevision.Item3, _axis.FirmwareRevision.Item4).CompareTo((2, 0, 3)) >= 0)
            {
                // Example: a FirmwareRevision of (2, 2, 0, 3) passes the check, so an internal
                // power stage adds ",0" to CMT and any other stage adds ",1". A type-1 board never
                // gets the option.
                int teII_FW203 = (config.PowerStage == PowerStage.eInternal ? 0 : 1);
                monitorIndexOption = $",{teII_FW203}";
            }


            // BLDC and tubular motors also send the pole pairs and SES; DC motors send only the
            // type. Any other type throws before the limits are set.
            switch (config.Motor.Type)
            {
                case motorType.BLDC:
                case motorType.Tubular:
                    SendCmdMotion($"CMT {config.Motor.Type},{config.Motor.PolePairs}" + monitorIndexOption);
                    SendCmdMotion($"SES {config.PhaseShiftFactor}");
                    break;
                case motorType.DC:
                    SendCmdMotion($"CMT {config.Motor.Type}" + monitorIndexOption);
                    break;
                default:
                    throw new TeMotionException("Unknown motor type", new NotImplementedException());
            }

            SendCmdMotion($"SCE MOVE, {config.ContouringErrorMove}");
            SendCmdMotion($"SCE HOLD, {config.ContouringErrorHold}");
            SendCmdMotion($"SCL {config.CurrentLimits.Continuous},{config.CurrentLimits.ThermalTimeConstant}," +
                                 $"{config.CurrentLimits.Boost}");

            SendCmdMotion($"CET {config.CurrentEncoder.Type},{config.CurrentEncoder.GetLines()},{config.CurrentEncoder.GetDirectionString()}");

            // The line count is appended only when index monitoring is on.
            SendCmdMotion($"CQI {config.CurrentEncoder.Type},{config.CurrentEncoder.MonitorIndexString()}" +
                                 (config.CurrentEncoder.MonitorIndex ? $",{config.CurrentEncoder.GetLines()}" : ""));

            // The position encoder gets its own CET and CQI only when its type differs from the
            // current encoder's type; with equal types the commands above already cover it.
            if (config.CurrentEncoder.Type != config.PositionEncoder.Type)
            {
                SendCmdMotion($"CET {config.PositionEncoder.Type},{config.PositionEncoder.GetLines()},{config.PositionEncoder.GetDirectionString()}");

                SendCmdMotion($"CQI {config.PositionEncoder.Type},{config.PositionEncoder.MonitorIndexString()}" +
                                     (config.PositionEncoder.MonitorIndex ? $",{config.PositionEncoder.GetLines()}" : ""));

            }

            SendCmdMotion($"CEC CUR, {config.CurrentEncoder.Type}");
            SendCmdMotion($"CEC POS, {config.PositionEncoder.Type}");
            SendCmdMotion($"CEE {config.MonitorEncoderErrorString()}");


            SendCmdMotion($"CIR  {_axis.AxisConfig.Application.ResetDistance}");

            SendCmdMotion($"CPG {config.PositionGain}");

            SendCmdMotion("STF 0,0,0");

            //Set Position Move Control and Hold Control (Move Control as fallback)
            PIDWrap("MOVE", "POS", config.PositionMoveControl);
            // The hold control falls back to the move control when none is configured.
            PIDWrap("HOLD", "POS", config.PositionHoldControl == null
                                              ? config.PositionMoveControl
                                              : config.PositionHoldControl);



            switch (config.Motor.Type)
            {
                case motorType.BLDC:
                case motorType.Tubular:

                    // Each "??" chain picks the first configured controller; with no flux
                    // controllers, for example, the D loop uses the torque controllers.
                    PIDWrap("MOVE", "Q", config.CurrentTorqueMoveControl);
                    PIDWrap("HOLD", "Q", config.CurrentTorqueHoldControl == null
                                                      ? config.CurrentTorqueMoveControl
                                                      : config.CurrentTorqueHoldControl);

                    //Set CurrentFluxMoveControl or CurrentTorqueMoveControl as fallback
                    PIDWrap("MOVE", "D", config.CurrentFluxMoveControl ??
                                                   config.CurrentTorqueMoveControl);

                    //Set CurrentFluxHoldControl, CurrentFluxMoveControl or Hold Control as fallback
                    PIDWrap("HOLD", "D", config.CurrentFluxHoldControl ??
                                                   config.CurrentFluxMoveControl ??
                                                   config.CurrentTorqueHoldControl ??
                                                   config.CurrentTorqueMoveControl);
                    break;

                case motorType.DC:
                    PIDWrap("MOVE", "CUR", config.CurrentTorqueMoveControl);
                    PIDWrap("HOLD", "CUR", config.CurrentTorqueHoldControl == null
                                                      ? config.CurrentTorqueMoveControl
                                                      : config.CurrentTorqueHoldControl);
                    break;
            }


            

            //set Feedforward
            SendCmdMotion($"SFF {config.FeedForward.Acceleration},{config.FeedForward.Speed},{config.FeedForward.Deceleration}");

            //set HoldSwitchDelay
            SendCmdMotion($"PID SPDELAY,{config.HoldSwitchDelay}");

            // Set Events and trigger (change to ask, if Event is needed. maybe not all axis have Brakes!
            if (config.BrakeEvents != null)
            {
                // Both brake events are registered as high-priority producers on the motion
                // function. AddEventProducer throws if the board refuses one.
                AddEventProducer<MotionEvent>(config.BrakeEvents.EngageEvent, AxisCommunication.MotionEvent.BRAKE, EventPriority.H);
                AddEventProducer<MotionEvent>(config.BrakeEvents.ReleaseEvent, AxisCommunication.MotionEvent.RBRAKE, EventPriority.H);
            }
        }

        /// <summary>
        /// Checks the IO function (4) and defines it when it is missing. It then configures the
        /// brake output and its two actions, and finally each configured digital port.
        /// </summary>
        public void ConfigureIOModule()
        {

            //Function ID 4 must not be in error State to be configured
            var resp = _teControl.SendCmd(_axis.ModuleID, 0x04, "RCS");
            if (resp.ErrorCode == 0x02)
            {
                Console.WriteLine("  => OK - Expected Error  (sending EDF-command as a result)");
                ConfigureFunctionID(0x04);
            }
            else if (resp.Message.Contains("Error"))
                throw new TeMotionException($"Function ID 4 is in error state and could not be initialized");

            // first port config for brake, safety unite
            if (_axis.AxisConfig.IOModule.Brake != null)
            {
                var brk = _axis.AxisConfig.IOModule.Brake;
                ConfigureDigitalOutput(brk.IOPort, brk.InitValue);
                // The brake's engage and release events become SDO actions on its port. An
                // active-high brake writes 0 on engage and 1 on release; an active-low brake does
                // the reverse.
                AddEventConsumer<IOAction>(brk.EngageEvent, AxisCommunication.IOAction.SDO, EventPriority.H, brk.IOPort, (ushort)(brk.ActiveHigh ? 0 : 1));
                AddEventConsumer<IOAction>(brk.ReleaseEvent, AxisCommunication.IOAction.SDO, EventPriority.H, brk.IOPort, (ushort)(brk.ActiveHigh ? 1 : 0));
            }

            // Without a port list, only the brake is configured.
            if (_axis.AxisConfig.IOModule.IOPorts == null) return;

            foreach (DigitalIOPort port in _axis.AxisConfig.IOModule.IOPorts)
            {
                // Port types other than eIn and eOut are skipped.
                switch (port.Type)
                {
                    case DigitalIOPortType.eIn:
                        ConfigureDigitalInput(port.IOPort, (int)port.DebouncingTime, port.Speed);
                        break;
                    case DigitalIOPortType.eOut:
                        ConfigureDigitalOutput(port.IOPort, port.InitValue);
                        break;
                }
            }
        }

        /// <summary>
        /// Defines function 5 and sends the low and high clock times. Without an I2C configuration
        /// it only prints a message.
        /// </summary>
        public void ConfigureI2C()
        {
            if (_axis.AxisConfig.I2CModule == null)
            {
                Console.WriteLine("no i2c configuration found");
                return;
            }

            int t_low = _axis.AxisConfig.I2CModule.ClockLow;
            int t_high = _axis.AxisConfig.I2CModule.ClockHigh;

            ConfigureFunctionID(0x05);

            SendCmdI2C($"SIC{t_low},{t_high}");
        }

        public void ConfigureCLLD()
        {
            // no extra configuration needed
        }

        /// <summary>
        /// Defines function 8, clears its action and condition tables on the board, sends the SPL
        /// parameters and reads them back with RPL, throwing if any of the first five differs. The
        /// same event ID then links a motion STOP action to a PLLD condition, and the ADC sampling
        /// period is set last.
        /// </summary>
        public void ConfigurePLLD(uint stopEventID, uint discardTicks = 100, uint averageTicks = 16, uint distanceTicks = 50, uint peakTicks = 5, uint threshold = 8, uint adcSamplingPeriod = 2)
        {
            ConfigureFunctionID(0x08);    
            // These resets go straight to the board; EventProducer and EventConsumerDict keep
            // their entries.
            _teControl.SendCmd(_axis.ModuleID, 0x08, "SEA RESET");
            _teControl.SendCmd(_axis.ModuleID, 0x08, "SCC RESET");
            var result = SendCmdPSC($"SPL {discardTicks},{averageTicks},{distanceTicks},{peakTicks},{threshold}");
            if (result.ErrorCode != 0)
            {
                throw new TeMotionException("SPL returned an error",result.ErrorCode);
            }
            result = SendCmdPSC($"RPL");
            if (result.ErrorCode != 0)
            {
                throw new TeMotionException("RPL returned an error.", result.ErrorCode);
            }
            // Convert.ToUInt16 throws on non-numeric text or on a value above 65535.
            var ParamArray = result.Message.Substring(3).Split(',');
            if (!(Convert.ToUInt16(ParamArray[0]) == discardTicks &&
                  Convert.ToUInt16(ParamArray[1]) == averageTicks &&
                  Convert.ToUInt16(ParamArray[2]) == distanceTicks &&
                  Convert.ToUInt16(ParamArray[3]) == peakTicks) ||
                      !(Convert.ToUInt16(ParamArray[4]) == threshold))
            {
                throw new TeMotionException("RPL did not return the values set with SPL.");
            }

            AddEventConsumer<MotionAction>((byte)stopEventID, MotionAction.STOP, EventPriority.H, 1);
            AddEventProducer<PressureSenseEvent>((byte)stopEventID, PressureSenseEvent.PLLD, EventPriority.H);
            SendCmdPSC($"SSP {adcSamplingPeriod}");

        }

        /// <summary>
        /// Switches STS off and sets the sampling period, clears the tables, and sends the window
        /// and filter sizes. The shared stop event ID then gets a motion STOP action, a PN action
        /// and a PPDN condition, and the sensitivity and wait time are sent last.
        /// </summary>
        public void ConfigurePressureSense(int windowSize, int movingAvgFilterSize, double sensitivity, int waitTime, int stopEventID, int adcSamplingPeriod = 2)
        {
            ConfigureFunctionID(0x08);

            SendCmdPSC("STS OFF");
            SendCmdPSC($"SSP {adcSamplingPeriod}");
            _teControl.SendCmd(_axis.ModuleID, 0x08, "SEA RESET");
            _teControl.SendCmd(_axis.ModuleID, 0x08, "SCC RESET");

            SendCmdPSC($"SDW {windowSize}, {movingAvgFilterSize}");
            AddEventConsumer<MotionAction>((byte)stopEventID, MotionAction.STOP, EventPriority.H, 1);
            AddEventConsumer<PressureSenseAction>((byte)stopEventID, PressureSenseAction.PN, EventPriority.H);
            AddEventProducer<PressureSenseEvent>((byte)stopEventID, PressureSenseEvent.PPDN, EventPriority.H);
            SendCmdPSC($"SDP {sensitivity}, {waitTime}");

        }

        /// <summary>
        /// Sends EDF and waits up to 5 s for an Instance message from that function. Any failure
        /// there is accepted if RCS then reports Configuration or Ready; otherwise it throws with
        /// the original exception inside.
        /// </summary>
        private void ConfigureFunctionID(short functionID)
        {
            SendCmdMain($"EDF {functionID}");
            try
            {
                _teControl.WaitForMsg(_axis.ModuleID, functionID, "", IcpMessageType.Instance, 5);
            }
            catch(Exception e)
            {
                var rcs = _teControl.SendCmd(_axis.ModuleID, (byte)functionID, "RCS");
                if (rcs.ErrorCode != 0 || (!rcs.Message.Contains("Configuration") && !rcs.Message.Contains("Ready")))
                    throw new TeMotionException("TeMotion not in expected state: Configuration ; "+
                    "no boot-type message received; possibly caused by using an unsupported FW version", e);
            }
        }

        /// <summary>
        /// Odd module IDs are left unchanged; even ones send CDI 32 to the IO function.
        /// </summary>
        private void SetHighImpedanceIfNeeded(short moduleId)
        {
            //e.g Module 2,4,8 need high impedance for some stuff
            if (moduleId % 2 != 0) return;
            SendCmdIO("CDI 32");
        }
        #endregion


        #region IO-ports

        /// <summary>
        /// Casts the first number in the RPD reply to GPIOFunction, so "RPD5" gives eDigIn; a
        /// number beyond the enum still casts without error.
        /// </summary>
        public GPIOFunction ReportGPIODefinition(int GPIOPin)
        {
            IcpResponse RPD = SendCmdIO($"RPD {GPIOPin}");
            if(int.TryParse(Regex.Match(RPD.Message, @"\d+").Value, out int result ))
            {
                return (GPIOFunction)result;
            }
            else throw new FormatException("Could not parse RPD result: " + RPD.Message);
        }

        /// <summary>
        /// SFD is sent only for an input speed other than normal.
        /// </summary>
        public void ConfigureDigitalInput(int GPIO, int debouncingTime = 0, DigitalIOPortSpeed inputSpeed = DigitalIOPortSpeed.eNORMAL)
        {
            SendCmdIO($"CDI {GPIO},{debouncingTime}");
            if (inputSpeed != DigitalIOPortSpeed.eNORMAL)
            {
                SendCmdIO($"SFD {GPIO},{inputSpeed}");
            }
        }

        /// <summary>
        /// First throws InvalidOperationException when no configured port has that name.
        /// </summary>
        public bool ReadDigitalInput(string name) => ReadDigitalInput(_axis.AxisConfig.IOModule.IOPorts.First(x => x.name == name).IOPort);

        /// <summary>
        /// Reads the input with its timestamp; only a state field of "1" gives true, so an
        /// unmatched reply reads as false. For example, "RDI1,52000" gives true.
        /// </summary>
        public bool ReadDigitalInput(int GPIO)
        {
            var resp = SendCmdIO($"RDI {GPIO},TS");
            var rgx = Regex.Match(resp.Message, @"RDI(?'state'\d+),(?'timeStamp'\d+)", RegexOptions.Compiled);
            return rgx.Groups["state"].Value == "1";
        }

        public void ConfigureDigitalOutput(int GPIO, bool initVal = false)
        {
            SendCmdIO($"CDO {GPIO},{(initVal ? 1 : 0)}");
        }

        public void SetDigitalOutput(string name, bool setVal) => SetDigitalOutput(_axis.AxisConfig.IOModule.IOPorts.First(x => x.name == name).IOPort, setVal);

        /// <summary>
        /// A bool value is sent with a reset time and reset value of 0.
        /// </summary>
        public void SetDigitalOutput(int GPIO, bool setVal) => SetDigitalOutput(GPIO, setVal ? 1 : 0, 0, 0);

        public void SetDigitalOutput(int GPIO, int setVal, int resetTime = 0, int resetVal = 0)
        {
            SendCmdIO($"SDO {GPIO},{setVal},{resetTime},{resetVal}");
        }

        #endregion

        #region PWM-Handling


        /// <summary>
        /// Without PID parameters or an analog port the output is configured unregulated; otherwise
        /// it is regulated on that analog input. Both paths use the port's period and limits.
        /// </summary>
        public PwmPort ConfigureNamedPWM(string name)
        {
            var pwmOut = _axis.AxisConfig.IOModule.PWMOutputs.First(x => x.name == name);
            if ((pwmOut.PIDParamter == null) || !pwmOut.AnalogPortSpecified)
            {
                return ConfigureUnregulatedPWM(pwmOut.IOPort, (int)pwmOut.PWMPeriod, (int)pwmOut.DutyCycleLimit, (int)pwmOut.maxDutyCycleTimeLimit);
            }
            else
            {
                return ConfigureRegulatedPWM(pwmOut.IOPort, (int)pwmOut.AnalogPort.Value, (int)pwmOut.PWMPeriod, pwmOut.PIDParamter, (int)pwmOut.DutyCycleLimit, (int)pwmOut.maxDutyCycleTimeLimit);
            }
        }

        /// <summary>
        /// Enables PWM on the port and sets its duty-cycle limit. A non-positive maxDutyCycle means
        /// the full period, so a period of 1000 with -1 sends a limit of 1000.
        /// </summary>
        public PwmPort ConfigureUnregulatedPWM(int gpioId, int pwmPeriod, int maxDutyCycle = -1, int maxDutyCycleTimeLimit = 0)
        {
            if (maxDutyCycle > pwmPeriod)
            {
                throw new ArgumentOutOfRangeException("maxDutyCycle", "maxDutyCycle cannot be bigger than pwmPeriode");
            }

            SendCmdIO($"CPW PWM, {gpioId},{pwmPeriod}");

            maxDutyCycle = maxDutyCycle > 0 ? maxDutyCycle : pwmPeriod;
            SendCmdIO($"SPW PWMLIMIT, {gpioId},{maxDutyCycle},{maxDutyCycleTimeLimit}");

            return new PwmPort(gpioId, pwmPeriod, false);
        }
        /// <summary>
        /// Like the unregulated form, but first binds the analog input and sends the PID gains,
        /// adding the integral limit only when it is positive; it uses the APWM commands.
        /// </summary>
        public PwmPort ConfigureRegulatedPWM(int gpioId, int analogIn, int pwmPeriod, PIDParameter pidP, int maxDutyCycle = -1, int maxDutyCycleTimeLimit = 0)
        {
            if (maxDutyCycle > pwmPeriod)
            {
                throw new ArgumentOutOfRangeException("maxDutyCycle", "maxDutyCycle cannot be bigger than pwmPeriode");
            }

            SendCmdIO($"CAI {analogIn}");
            SendCmdIO($"CPW APWM, {gpioId},{pwmPeriod},{analogIn}");

            string intlim = (pidP.IntLimit > 0) ? $",{pidP.IntLimit}" : "";

            SendCmdIO($"SPW APWMPID, {gpioId},{pidP.Kp},{pidP.OutMaximum},{pidP.OutMinimum},"
                +$"{pidP.Ki},{pidP.Kd},{pidP.Kp}"+ intlim);

            maxDutyCycle = maxDutyCycle > 0 ? maxDutyCycle : pwmPeriod;
            SendCmdIO($"SPW APWMLIMIT, {gpioId},{maxDutyCycle},{maxDutyCycleTimeLimit}");


            return new PwmPort(gpioId, pwmPeriod, true);
        }

        /// <summary>
        /// Turns a ratio into counts: for example, a period of 1000 and a ratio of 0.2505 give
        /// 250.5, rounded away from zero to 251.
        /// </summary>
        public void SetPWM(PwmPort io, double val_ratio, int timeoutInMs = -1)
        {
            if (val_ratio > 1)
            {
                throw new ArgumentOutOfRangeException("val_ratio", "val_ratio is bigger than 1, "+
                                                     "IT is not possible to set a duty cycle bigger than 1");
            }
            var val = (int) Math.Round(io.pwmPeriod * val_ratio, MidpointRounding.AwayFromZero); //error by +- 1

            SetPWM(io, val, timeoutInMs);
        }
            
        /// <summary>
        /// The regulated flag chooses APWMSET_TO or PWMSET_TO, and the timeout is sent only when it
        /// is positive.
        /// </summary>
        public void SetPWM(PwmPort io, int val, int timeoutInMs = -1)
        {

            if (val > io.pwmPeriod)
            {
                throw new ArgumentOutOfRangeException(nameof(val), "val_ratio is bigger than pwmPeriod, "+
                                                                "It is not possible to set a duty cycle bigger than 1");
            }

            var setCmd = io.isRegulated ? "APWMSET_TO" : "PWMSET_TO";

            if (timeoutInMs > 0)
            {
                SendCmdIO($"SPW {setCmd}, {val},{timeoutInMs}");
            }
            else
            {
                SendCmdIO($"SPW {setCmd}, {val}");
            }
            
        }

        /// <summary>
        /// Sends each (Item1, Item2) pair of the profile as one SPW command, in array order.
        /// </summary>
        public void SetPFGPWM(PwmPort io, (int,int)[] pfgProfil)
        {
            var iocmd = io.isRegulated ? "APWMPFG" : "PWMPFG";
            for (int i=0; i<pfgProfil.Length;i++)
            {
                //set profile
                SendCmdIO($"SPW {iocmd}, {pfgProfil[i].Item1}, {pfgProfil[i].Item2}");
            }
        }

        public void ResetPFGPWM(PwmPort io)
        {
            var iocmd = io.isRegulated ? "APWMPFG_RES" : "PWMPFG_RES";
            SendCmdIO($"SPW {iocmd}");
        }

        /// <summary>
        /// Reads the embedded GPIOMapping.csv line by line. The first two columns of every row must
        /// be integers or KeyNotFoundException is thrown, so a header or blank line also throws. A
        /// repeated ID or GPIO number throws from Map.Add.
        /// </summary>
        private static Map<int, int> ParseIOMappingFile() //returns c_mapping[mikroC]=gpio (only complete gpio region is supported)
        {
            const char csv_delimiter = ',';
            var retMap = new Map<int, int>();
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (var stream = assembly.GetManifestResourceStream("Support.TeMotion.ErrorHandling.GPIOMapping.csv"))
            using (var reader = new StreamReader(stream))
            {
                while (!reader.EndOfStream)
                {
                    string csvRow = reader.ReadLine();
                    var elements = csvRow.Split(csv_delimiter);

                    if (!(int.TryParse(elements[0], out int mc_id)
                        && int.TryParse(elements[1], out int gpio_id)))
                    {
                        throw new KeyNotFoundException("IOMapping Table (.csv) conversion failed");
                    }

                    retMap.Add(mc_id, gpio_id);
                }
            }
            return retMap;
        }

        /// <summary>
        /// Loads the map on first use. Isempty stays true only if the file had no rows, and in that
        /// case every lookup parses the file again.
        /// </summary>
        private static void CheckForInstance()
        {
            if (_ioMap.Isempty)
                _ioMap = ParseIOMappingFile();
        }

        public static int GPIO_to_uCId(int GPIO)
        {
            CheckForInstance();
            // A GPIO number not in the file throws KeyNotFoundException from the Dictionary
            // indexer.
            return _ioMap.Reverse[GPIO] ;

        }

        public static int uCId_to_GPIO(int uCId)
        {
            CheckForInstance();
            return _ioMap.Forward[uCId];
        }

        #endregion

        #region I2C

        /// <summary>
        /// Looks up a configured node by name and throws KeyNotFoundException when there is none.
        /// </summary>
        private int GetNamedNodeAddress(string name)
        {
            var node = _axis.AxisConfig.I2CModule.I2CNodeList
                           .FirstOrDefault(x => x.Name == name);
            if (node == null)
                throw new KeyNotFoundException("The Node " + name + " was not found in the i2C configuration ");
            return node.Address;
        }

        public byte[] ReadDataFromI2C(string name, int nrOfBytes) => ReadDataFromI2C(GetNamedNodeAddress(name), nrOfBytes);

        /// <summary>
        /// Sends RDD with the address and count and returns one byte per capture, so "RDD12, 34,56"
        /// gives 12, 34 and 56; byte.Parse accepts the leading space. A reply that does not match
        /// gives an empty array.
        /// </summary>
        public byte[] ReadDataFromI2C(int adress, int nrOfBytes)  
        {
            var resp = SendCmdI2C($"RDD {adress},{nrOfBytes}");
            var rgx = rxReadData.Match(resp.Message);

            //how do the comma separated bytes enter to rgx match? -> .Captures captures all comma separated values
            return rgx.Groups[1].Captures.Cast<Capture>().Select(c => byte.Parse(c.Value)).ToArray();
        }

        public void WriteDataToI2C(string name, byte[] data) => WriteDataToI2C(GetNamedNodeAddress(name), data);

        /// <summary>
        /// Appends every byte with a leading comma: address 80 with {1, 2} sends "WRD 80,1,2", and
        /// no data sends "WRD 80".
        /// </summary>
        public void WriteDataToI2C(int adress, byte[] dataToWrite)  
        {
            var dataString = dataToWrite.Aggregate("", (x, b) => x + "," + b);
            SendCmdI2C($"WRD {adress}{dataString}");
        }

        public byte[] RWDataToI2C(string name, byte[] dataToWrite, int nrOfBytes) => RWDataToI2C(GetNamedNodeAddress(name), dataToWrite, nrOfBytes);

        /// <summary>
        /// The read count comes before the written bytes, so "TRD 80,2,1,2" writes 1 and 2 and
        /// reads back 2 bytes.
        /// </summary>
        public byte[] RWDataToI2C(int adress, byte[] dataToWrite, int nrOfBytes)  
        {
            var dataString = dataToWrite.Aggregate("", (x, b) => x + "," + b);
            var resp = SendCmdI2C($"TRD {adress},{nrOfBytes}{dataString}");
            var rgx = rxRWData.Match(resp.Message);

            //how do the comma separated bytes enter to rgx match? -> .Captures captures all comma separated values
            return rgx.Groups[1].Captures.Cast<Capture>().Select(c => byte.Parse(c.Value)).ToArray();
        }
        #endregion

        #region TeMotion_genericEventHandling

        #region Producer
        /// <summary>
        /// Used during read-out. It adds a producer, with indx as its slot, only when conditionMsg
        /// names a member of T; otherwise it returns false and adds nothing.
        /// </summary>
        private bool TryAddEventProducer<T>(byte eventId, string conditionMsg, uint param, EventPriority eventPrio, int indx) where T : struct, Enum
        {
            if (Enum.TryParse<T>(conditionMsg, out T EventProducerCondition))
            {
                EventProducer.Add(new ProducerEvent<T>(eventId, EventProducerCondition, param, eventPrio, indx));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Registers a condition with param 0 on the function that owns T, and stores the producer
        /// under the slot named in the reply. A refused SCC throws before the list changes.
        /// </summary>
        public void AddEventProducer<T>(byte eventId, T condition, EventPriority prio) where T : struct, Enum
        {
            var scc = SendCmdFC($"SCC {condition},0,{prio},{eventId}", EventFunctionID(typeof(T)));
            if (scc.ErrorCode != 0)
                throw new TeMotionException($"SCC {condition} was refused", scc.ErrorCode);
            // The board answers the event table slot it filled, e.g. "SCC3".
            EventProducer.Add(new ProducerEvent<T>(eventId, condition, 0, prio, int.Parse(scc.Message.Substring(3))));
        }

        /// <summary>
        /// Events and actions go to the function that owns their type; motion types go to the axis.
        /// </summary>
        private short EventFunctionID(Type eventType)
        {
            if (eventType == typeof(IOEvent) || eventType == typeof(IOAction)) return 0x04;
            if (eventType == typeof(CLLDEvent) || eventType == typeof(CLLDAction)) return 0x06;
            if (eventType == typeof(PressureSenseEvent) || eventType == typeof(PressureSenseAction)) return 0x08;
            // Any other type, including MotionEvent and MotionAction, goes to the axis motion
            // function.
            return _axis.FunctionID;
        }


        #endregion

        #region PID
        /// <summary>
        /// Sends one PID set, e.g. "PID MOVE, POS,..." followed by the gains, output bounds,
        /// integral limit and ON or OFF for integral reset.
        /// </summary>
        private void PIDWrap(string state, string kind, PIDParameter ctrl)
        {
            string intReset = ctrl.IntReset ? "ON" : "OFF";
            SendCmdMotion($"PID {state}, {kind},{ctrl.Kp}," + $"{ctrl.OutMaximum},{ctrl.OutMinimum},"
                          + $"{ctrl.Ki},{ctrl.Kd}," + $"{ctrl.IntLimit},{intReset}");
        }
        #endregion

        #region Consumer
        /// <summary>
        /// Unlike ReadOutActionTable, this writes the slot with the indexer, so any entry already
        /// stored for the same slot is replaced.
        /// </summary>
        public void AddEventConsumer<T>(byte eventId, T action, EventPriority prio, ushort param1 = 0, ushort param2 = 0) where T : struct, Enum
        {
            // Built first, so a refused priority throws before anything is sent.
            var consumer = new ConsumerEvent<T>(eventId, action, param1, param2, prio, 0);
            var sea = SendCmdFC($"SEA {prio},{eventId},{action},{param1},{param2}", EventFunctionID(typeof(T)));
            if (sea.ErrorCode != 0)
                throw new TeMotionException($"SEA {action} was refused", sea.ErrorCode);
            // The board answers the action table slot it filled, e.g. "SEA3".
            EventConsumerDict[int.Parse(sea.Message.Substring(3))] = consumer;
        }

        //defines all possible event actions for motion, IO and touch
        public enum MotionAction
        {
            /// <summary>
            /// Member names are sent in SEA and parsed from REA replies as text, so they must match
            /// the action names the board uses.
            /// </summary>
            RPOS,
            START,
            STOP,
            FS,
            RSTDL,
            RESTDL
        }

        public enum IOAction
        {
            SPWM,  //Set PWM to value
            SDO,   //Set DO to value
            RAD,   //Update analog value
            RDI,   //Update digital value
            START  //Start pulsed frequency gen.
        }

        public enum CLLDAction
        {
            SYM  // set clld-Soll-YPOS modulator (CLLD-modulator) from table
                 // gets different values from psc-consumers (different functionIDs so OK)

        }

        public enum PressureSenseAction
        {
            /// <summary>
            /// The two-letter names fit the REA pattern, which allows two to six capital letters.
            /// </summary>
            ST,
            PD, // Setze PD-Peakdetektor-Filter
            PM, // Setze PMashine-Filter
            DD, // Setze DD-Distanzfilter
            LD, // Setze LD-Lernphasenfilter nach MD
            UD, // Setze UD-Lernphasenfilter nach UD
            PP, // Kalibrierung der Druckempfindlichkeit
            PN // Setze PN-Druckempfindlichkeit
        }

        #endregion


        #endregion

        #region General_Threshold_events

        //defines all possible event actions for motion, IO, CLLD and pressure sensings

        public enum MotionEvent
        {
            /// <summary>
            /// FREE never becomes a producer, because ReadOutEventTable skips that condition before
            /// parsing.
            /// </summary>
            FREE,
            ERR,
            BRAKE,
            RBRAKE,
            RPR
        }

        public enum CLLDEvent
        {
            DETP, //CLLD detection positive (rising threshold)
            DETN, //CLLD detection negative (failing threshold)
            LIMIT, //switchtriger for CLLD-modulator
        }

        public enum IOEvent
        {
            /// <summary>
            /// Names are parsed from RCC replies and fit the three to six capital letters that
            /// rxProducer accepts.
            /// </summary>
            ADU,     //threshold
            ADL,     //threshold
            ADD,

            DIP,     //switch
            DIN,     //switch
            DIA,      //switch any change

            DIPT,    //timeout if pos. edge stable for 9..25700ms 
            DINT,    //timeout if neg. edge stable for 9..25700ms
            DIAT,    //timeout if any edge stable for 9..25700ms

            PWMO,    //PWM Output change of state
            PWMTO    //PWM Output Timout reached
        }

        public enum PressureSenseEvent
        {
            UPPER,
            LOWER,
            PPDP,
            PPDN,
            PLLD
        }

        public enum EventPriority
        {
            /// <summary>
            /// The names match the L, H and A letters the reply patterns accept, and they are sent
            /// by name in SCC and SEA.
            /// </summary>
            L,
            H,
            A
        }
        #endregion


        #region FMS_states
        public enum FMSState
        {
            /// <summary>
            /// Parsed by name from RCS replies and matched by name in ConfigureMotion; NotActive
            /// and NotConfigured are returned only by GetFMSState itself.
            /// </summary>
            Configuration,
            SearchIndex,
            RotorInit,
            Ready,
            RunPFG,
            Error,
            OpenLoopRun,
            HoldCstTorque,
            ZeroGravity,
            PwmOff,
            FatalError,
            SafeHoldPos,
            NotActive,
            NotConfigured,
            
        }
        #endregion

        #region GPIOFunctions
        public enum GPIOFunction
        {
            /// <summary>
            /// Order matters: ReportGPIODefinition casts the board's number to this enum, so eFree
            /// is 0 and eDigIn is 5.
            /// </summary>
            eFree,	// no function                                              
            ePWM,		// PWM                                                      
            eADC,		// Analog input                                             
            eCAN,		// CAN                                                      
            ePWMout,	// PWM output                                               
            eDigIn,	// Digital input                                            
            eDigOut,	// Digital output                                           
            eAnIn,		// analog input x                                           
            eInternal,	// internal use                                             
            eEncoder,	// rotor encoder                                            
            eI2C,		// I2C                                                      
            eSCI,       // SCI                                                      
            eDoesNotExist
        }
        #endregion
    }

}
