/// <summary>The executor of a Devart PostgreSQL operation: the statements and copy of PostgreSqlBulkWriter.</summary>
internal class SchemaWriter : PostgreSqlBulkWriter
{
}
