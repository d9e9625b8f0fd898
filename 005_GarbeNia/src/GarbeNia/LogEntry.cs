namespace GarbeNia
{
    /// <summary>
    /// Log information
    /// </summary>
    public class LogEntry
    {
        /// <summary>
        /// Create a log
        /// </summary>
        public LogEntry()
        {
            
        }

 
    }
}
