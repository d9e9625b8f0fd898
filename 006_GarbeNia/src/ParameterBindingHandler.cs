/*
 * Makes the SQL builder set parameter values through ProviderParameterSetters.SetDevartMySqlType.
 */
using System;
using System.Data.Common;

internal class ParameterBindingHandler : BulkSqlBuilder2
{
    public ParameterBindingHandler()
    {
        parameterValueSetter = new Action<DbParameter, object>(ProviderParameterSetters.SetDevartMySqlType);
    }
}
