namespace Support.TeMotion.Communication
{
    /// <summary>
    /// An event the axis produces, as recorded in the event table.
    /// </summary>
    public interface IProducer
    {
    }
}
