/*
 * Supplies the table schema, the schema cache key and the batch plan for a MySQL bulk operation.
 * Planning goes to LocalInfileDetector. The planned batches run on the same MySqlBulkCopyWriter
 * instance that BatchExecutor returns.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using GarbeNia;
using GarbeNia.Internal.InformationSchema;

internal class BulkCopySchemaProvider : MySqlDialect
{
    private readonly MySqlBulkCopyWriter _bulkInsert = new MySqlBulkCopyWriter();
    private readonly LocalInfileDetector _upsertMerge = new LocalInfileDetector();

    internal override string GetSchemaCacheKey()
    {
        using (var connectionInitializer = new ConnectionInitializer(Operation))
        {
            DbConnection connection = connectionInitializer.Connection;
            // The key joins type name, data source, database and table, e.g.
            // "BulkCopySchemaProvider;localhost.shop.Orders", so a cached schema is per server,
            // database and table.
            return string.Concat(new string[] {
                GetType().FullName,
                ";",
                connection.DataSource,
                ".",
                connection.Database,
                ".",
                Operation.Context.TableName
            });
        }
    }

    internal override Table GetTable()
    {
        Table schema = new Table() { Name = Operation.Context.TableName };
        using (var mainConnection = new ConnectionInitializer(Operation))
            PopulateColumns(mainConnection, schema, true);
        return schema;
    }

    internal static bool HasUnknownDbType(ColumnMapping2 column)
    {
        // Returns false when the mapping has no column or no DbType; only a DbType whose text is
        // exactly "Unknown" counts.
        return column.Column != null && column.Column.DbType != null && column.Column.DbType.ToString() == "Unknown";
    }

    internal override BulkExecutor4 BatchExecutor
    {
        get { return this._bulkInsert; }
    }

    internal override List<BulkBatch> PlanBatches()
    {
        return this._upsertMerge.Execute(Operation);
    }

    internal override void RunBatches(List<BulkBatch> list)
    {
        this._bulkInsert.Execute(list);
    }
}
