/*
 * An ArrayBindCommandExecutor whose constructor sets kah to a new SqlParameterConfigurator;
 * ProviderSchemaCacheRegistry uses it as kbi.
 */
using System.Data.OleDb;

internal class ProviderSchemaCache : ArrayBindCommandExecutor
{
    public ProviderSchemaCache()
    {
        this.kah = new SqlParameterConfigurator();
    }
}
