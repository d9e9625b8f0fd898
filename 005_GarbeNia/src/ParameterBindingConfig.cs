/*
 * Bulk SQL builder whose parameter types are set by a provider-specific binder.
 */
using System;
using System.Data.Common;

internal class ParameterBindingConfig : BulkSqlBuilder
{
    public ParameterBindingConfig() : base()
    {
        DbTypeSetter = new Action<DbParameter, object>(ProviderParameterBinders.SetDevartMySqlType);
    }
}
