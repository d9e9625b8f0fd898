/*
 * Sets the MySqlConnector DbType binder for parameters of statements this builder creates.
 */
using System;
using System.Data.Common;

internal class MySqlParameterSetup : BulkSqlBuilder
{
    public MySqlParameterSetup()
    {
        DbTypeSetter = new Action<DbParameter, object>(ProviderParameterBinders.SetMySqlConnectorDbType);
    }
}
