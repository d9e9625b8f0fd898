using GarbeNia;
using GarbeNia.Internal.InformationSchema;

/// <summary>
/// The operation of a Microsoft.Data.Sqlite connection: SQLite's schema query and statements, as
/// for System.Data.SQLite.
/// </summary>
internal class SQLiteMicrosoftOperation : TableSchemaReader
{
    /// <summary>Reads the schema of the operation's table through a SQLite schema reader.</summary>
    internal static Table GetDatabaseTable(bool excludeCached, BulkOperation operation)
    {
        return new SQLiteMicrosoftOperation { CurrentOperation = operation }.GetTableSchema(excludeCached, operation.Context.TargetName);
    }
}
