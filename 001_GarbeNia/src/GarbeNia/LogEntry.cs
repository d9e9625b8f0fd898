namespace GarbeNia
{
    /// <summary>A log entry with minimum information at which the log record belongs.</summary>
    public class LogEntry
    {
        /// <summary>Initializes the <see cref="LogEntry"/></summary>
        public LogEntry()
        {
        }
    }
}
