namespace Support.TeMotion.Communication
{
    /// <summary>
    /// An action the axis consumes, as recorded in the action table.
    /// </summary>
    public interface IConsumer
    {
    }
}
