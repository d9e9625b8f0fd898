/*
 * A DatabaseSchemaProvider whose constructor sets kbi to a new SchemaCache and kbj to a new
 * CacheEntryFactory.
 */
using System.Data.SqlClient;

internal class SchemaCacheRegistry : DatabaseSchemaProvider
{
    public SchemaCacheRegistry()
    {
        this.kbi = new SchemaCache();
        this.kbj = new CacheEntryFactory();
    }
}
