/*
 * Semicolon constant for delimiting log data fields, visible only inside this assembly.
 */
namespace Support.TeMotion.Logging
{
    internal static class LogDataSeparator
    {
        public const string Character = ";";
    }
}
