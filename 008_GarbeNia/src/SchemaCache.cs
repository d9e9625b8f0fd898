/*
 * A NonQueryExecutor whose constructor sets kah to a new ParameterConfigurator;
 * SchemaCacheRegistry uses it as kbi.
 */
using System.Data.SqlClient;

internal class SchemaCache : NonQueryExecutor
{
    public SchemaCache()
    {
        this.kah = new ParameterConfigurator();
    }
}
