using System.Collections.Generic;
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
        operation.Context.UpdateColumns.AddRange(keys);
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
}
