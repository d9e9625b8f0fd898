namespace GarbeNia
{
    /// <summary>
    /// Represents an log entry for generated SQL queries.
    /// </summary>
    public class LogEntry
    {
    }
}
