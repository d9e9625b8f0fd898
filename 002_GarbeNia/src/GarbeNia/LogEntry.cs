namespace GarbeNia;

#region using


#endregion

/// <summary>
///     Represents a log entry
/// </summary>
public class LogEntry
{
}
