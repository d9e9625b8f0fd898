/*
 * Declares LogEntry, a public class with no fields, properties or methods.
 */
namespace GarbeNia
{
    public class LogEntry
    {
    }
}
