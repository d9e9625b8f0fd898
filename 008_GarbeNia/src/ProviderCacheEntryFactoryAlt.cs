/*
 * Adds no members to DefaultSchemaProvider; ProviderSchemaCacheRegistry assigns it to kbj.
 */
using System.Data.OleDb;

internal class ProviderCacheEntryFactoryAlt : DefaultSchemaProvider
{
}
