/*
 * An OracleBulkProvider whose constructor sets Helpers to a new OracleBulkCommandBuilder;
 * ProviderRegistry uses it as ColumnWriter.
 */
using System.Data.SqlClient;

internal class ProviderCacheHolder : OracleBulkProvider
{
    public ProviderCacheHolder()
    {
        this.Helpers = new OracleBulkCommandBuilder();
    }
}
