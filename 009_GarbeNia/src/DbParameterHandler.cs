/*
 * Points the inherited parameter-type setter at a DbParameterBinder method on construction.
 */
using System;
using System.Data.Common;

internal class DbParameterHandler : SqlStatementBuilder
{
    public DbParameterHandler()
    {
        ParameterDbTypeSetter = new Action<DbParameter, object>(DbParameterBinder.SetDevartPgSqlType);
    }
}
