/*
 * Runs a bulk command as an array execution when the context's ColumnOrdinal is nonzero, or as a
 * plain ExecuteNonQuery otherwise. When SQL timing is on, the call is logged before it runs and
 * logged again with its row count afterwards. The constructor installs ParameterBinder2 as the
 * statement builder, and CreateContext gives each batch a ConnectionStringSetup.
 */
using System;
using System.Data.Common;
using GarbeNia;
using GarbeNia.Internal;

internal class ArrayCommandWriter : OracleBulkProvider {
    public override int ExecuteBulkCommand(DbCommand command, BulkOperation bulkOperation, int timeout = 0) {
        if (bulkOperation.IsSqlTimingEnabled()) {
            bulkOperation.LogExecutingCommand(command);
        }

        int rows = 0;
        // A ColumnOrdinal of zero means no array binding, so the command falls back to
        // ExecuteNonQuery; a nonzero value is passed as the int argument of ExecuteArray.
        if (bulkOperation.Context.ColumnOrdinal != 0) {
            // A custom ExecuteArray delegate on the operation takes precedence over reflection.
            if (bulkOperation.CustomProvider != null && bulkOperation.CustomProvider.ExecuteArray != null) {
                rows = bulkOperation.CustomProvider.ExecuteArray(command, bulkOperation.Context.ColumnOrdinal);
            } else if (bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracle
                || bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracleManaged
                || bulkOperation.Provider == ProviderType.HibernatingRhinosAppenderOracleDevArt) {
                // For these provider types the command is unwrapped first, so the reflection
                // lookup finds ExecuteArray(int) on the underlying provider command rather than on
                // the wrapper.
                DbCommand providerCommand = CommandFactory.UnwrapCommand(command);
                rows = (int) CoreExtensions.GetMethodCore(providerCommand.GetType(), "ExecuteArray", new Type[] { typeof(int) }).Invoke(providerCommand, new object[] { bulkOperation.Context.ColumnOrdinal });
            } else {
                rows = (int) CoreExtensions.GetMethodCore(command.GetType(), "ExecuteArray", new Type[] { typeof(int) }).Invoke(command, new object[] { bulkOperation.Context.ColumnOrdinal });
            }
        } else {
            rows = command.ExecuteNonQuery();
        }

        if (bulkOperation.IsSqlTimingEnabled()) {
            bulkOperation.LogExecutedCommand(command, rows.ToString());
        }
        return rows;
    }

    public ArrayCommandWriter() {
        Statements = new ParameterBinder2();
    }

    public override OwnedConnection CreateContext(BulkBatch bulkInfo) {
        return new ConnectionStringSetup(bulkInfo.Operation);
    }
}
