/*
 * Base for producer and consumer events, holding an ID and a priority that only its constructor
 * sets.
 */
namespace Support.TeMotion.Communication
{
    public abstract class TeEvent
    {
        protected TeEvent(byte eventID, AxisCommunication.EventPriority prio)
        {
            this.EventID = eventID;
            this.Prio = prio;
        }

        public byte EventID { get; private set; }
        public AxisCommunication.EventPriority Prio { get; private set; }
    }
}
