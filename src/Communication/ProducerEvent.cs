/*
 * Represents a producer event: an enum event value, a 32-bit parameter and an index on top of the
 * base ID and priority, and unlike ConsumerEvent it accepts any priority.
 */
using System;
namespace Support.TeMotion.Communication
{
    public class ProducerEvent<T> : TeEvent, IProducer where T : Enum
    {
        public T MEvent { get; private set; }
        public uint Param { get; private set; }
        public int Index { get; private set; }
 

        public ProducerEvent(byte eventID, T mEvent, uint param, AxisCommunication.EventPriority prio, int index) :
            base(eventID, prio)
        {
            this.MEvent = mEvent;
            this.Param = param;
            this.Index = index;
        }
    }
}
