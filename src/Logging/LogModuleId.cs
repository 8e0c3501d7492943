namespace Support.TeMotion.Logging
{
    /// <summary> Id of the module to identify in log.</summary>
    public enum LogModuleId : short
    {
        /// <summary>
        /// Zero means no module; the others count up from one, stored as a short.
        /// </summary>
        None = 0,
        First,
        Second,
        Third
    }
}
