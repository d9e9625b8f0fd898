/// <summary>
/// Writer for Devart's PostgreSQL provider: the schema is read as for Npgsql, and rows are
/// loaded through Devart's PgSqlLoader instead of Npgsql's binary import.
/// </summary>
internal class PostgreSqlDevArtWriter : PostgreSqlSchemaReader
{
    public PostgreSqlDevArtWriter()
    {
        ResultWriterField = new PostgreSqlDevArtBulkProvider();
    }
}
