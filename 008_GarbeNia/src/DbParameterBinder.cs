/*
 * Configures a BulkSqlGenerator2 so that parameter values are applied through a provider-specific
 * setter taken from ProviderParameterSetters.
 */
using GarbeNia;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;
using System;
using System.Data.Common;

internal class DbParameterBinder : BulkSqlGenerator2
{
    public DbParameterBinder()
    {
        ParameterValueSetter = new Action<DbParameter, object>(ProviderParameterSetters.SetDevartMySqlType);
    }
}
