/*
 * Binds parameter values by assigning DbParameterBinder.SetMySqlConnectorDbType as the value
 * setter.
 */
using System.Data.Common;

internal class ParameterSetter : SqlStatementBuilder2
{
    public ParameterSetter()
    {
        ParameterValueSetter = DbParameterBinder.SetMySqlConnectorDbType;
    }
}
