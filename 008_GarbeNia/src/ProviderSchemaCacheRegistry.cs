/*
 * A SchemaLoader whose constructor sets kbi to a new ProviderSchemaCache and kbj to a new
 * ProviderCacheEntryFactoryAlt.
 */
using System.Data.OleDb;

internal class ProviderSchemaCacheRegistry : SchemaLoader
{
    public ProviderSchemaCacheRegistry()
    {
        this.kbi = new ProviderSchemaCache();
        this.kbj = new ProviderCacheEntryFactoryAlt();
    }
}
