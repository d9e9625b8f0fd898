using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using GarbeNia;
using GarbeNia.Internal.InformationSchema;
using Xunit;

/// <summary>Statements and parameters the dialects build for servers that don't run here, read from a plain command.</summary>
public class CommandBuilderTests
{
    private static BulkOperationContext Context(params ColumnMapping2[] keys)
    {
        var operation = new BulkOperation { Context = new MappingContext { DestinationTableName = "t" } };
        operation.CustomProvider = new CustomProvider(ProviderType.Oracle) { SetBindByName = (c, b) => { } };
        operation.Context.PrimaryKeyMappings.AddRange(keys);
        return new BulkOperationContext { BulkOperation = operation };
    }

    private static ColumnMapping2 Column(string name)
    {
        return new ColumnMapping2 { SourceName = name, DestinationName = name, ParameterName = name, DestinationColumn = new Column() };
    }

    [Fact]
    public void Oracle_binds_the_columns_listed_after_the_index_column()
    {
        var builder = new OracleBulkCommandBuilder { ParameterValueSetter = (p, t) => { } };
        using (var command = new SQLiteCommand())
        {
            builder.BindParameters(Context(), command, new List<ColumnMapping2> { Column("ZZZ_INDEX"), Column("P_1") });

            Assert.Equal(":P_1", Assert.Single(command.Parameters.Cast<SQLiteParameter>()).ParameterName);
        }
    }

    [Fact]
    public void Audit_query_joins_the_key_columns_with_AND()
    {
        using (var command = new SQLiteCommand())
        {
            new BulkSqlBuilder3().PrepareAuditQuery(Context(Column("A"), Column("B")), command);

            Assert.Contains(" AND DestinationTable.B = ", command.CommandText);
        }
    }

    [Fact]
    public void Oracle_merge_rerun_passes_over_an_insert_formula_of_a_column_left_out_of_the_insert()
    {
        var context = Context();
        context.BulkOperation.Context.ColumnMappings.Add(new ColumnMapping { FormulaInsert = "1" });
        var provider = new RerunCounter();
        using (var command = new SQLiteCommand("UPDATE t" + Environment.NewLine + "--INSERT INTO t (A) VALUES(:P_0)"))
        {
            command.Parameters.Add(new SQLiteParameter(":P_0", new object[] { 1 }));
            command.Parameters.Add(new SQLiteParameter(":P_1", new object[] { 2 }));
            command.Parameters.Add(new SQLiteParameter(":ZZZ_IS_UPDATED", new object[] { DBNull.Value }));

            provider.AfterMerge(context, command);

            Assert.Equal(1, provider.RerunParameters);
        }
    }

    private class RerunCounter : OracleBulkProvider2
    {
        internal int RerunParameters;

        public override int ExecuteBulkCommand(DbCommand command, BulkOperation bulk, int arrayBindCount = 0)
        {
            RerunParameters = command.Parameters.Count;
            return 0;
        }
    }
}
