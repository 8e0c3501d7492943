/*
 * Represents a consumer event: an enum action, two 16-bit parameters and a trigger count, added to
 * the base ID and priority, all fixed at construction.
 */
using System;

namespace Support.TeMotion.Communication
{
    public class ConsumerEvent<T> : TeEvent, IConsumer where T : Enum
    {
        public T MAction { get; private set; }
        public ushort Param1 { get; private set; }
        public ushort Param2 { get; private set; }
        public ushort TriggerCount { get; private set; }

        public ConsumerEvent(byte eventID, T mAction, ushort param1, ushort param2, AxisCommunication.EventPriority prio, ushort triggerCount) :
            base(eventID, prio)
        {
            this.MAction = mAction;
            this.Param1 = param1;
            this.Param2 = param2;
            this.TriggerCount = triggerCount;
            // Priority A is rejected after the fields are assigned, so no ConsumerEvent with that
            // priority can ever be obtained.
            if (prio == AxisCommunication.EventPriority.A)
                throw new TeMotionException("Sorry Dave, I can't let you do that");
        }
    }
}
