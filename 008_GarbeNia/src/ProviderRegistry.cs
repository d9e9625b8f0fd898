/*
 * An InformationSchemaProvider whose constructor assigns a ProviderCacheHolder as ColumnWriter and
 * a ProviderCacheEntryFactory as ColumnReader.
 */
using System.Data.SqlClient;
using GarbeNia.Internal;

internal class ProviderRegistry : InformationSchemaProvider
{
    public ProviderRegistry()
    {
        this.ColumnWriter = new ProviderCacheHolder();
        this.ColumnReader = new ProviderCacheEntryFactory();
    }
}
