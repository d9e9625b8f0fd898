/*
 * Supplies a table-schema reader with what it needs for the current bulk operation. It provides
 * the database table, a name string built from a live connection, and a command executor. It also
 * loads contexts through EntityLoader and saves them through CommandExecutor.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using GarbeNia;
using GarbeNia.Internal.InformationSchema;

internal class ConnectionStringProvider : TableSchemaReader
{
    private readonly CommandExecutor commandExecutor = new CommandExecutor();
    private readonly EntityLoader entityLoader = new EntityLoader();

    internal override Table GetSubsetTable()
    {
        return SQLiteMicrosoftOperation.GetDatabaseTable(true, this.CurrentOperation);
    }

    internal override string GetSubsetName()
    {
        string hash;
        // The opener exists only long enough to read the connection's DataSource and Database, and
        // the using block releases it before the name is returned.
        using (var opener = new FactoryConnectionOpener(this.CurrentOperation))
        {
            DbConnection connection = opener.Connection;

            StringBuilder hashClass = new StringBuilder();

            // The result looks like "TypeName;server.database.target", joining this reader's type,
            // the data source, the database and the target name.
            hashClass.Append(this.GetType().FullName); //Engine
            hashClass.Append(";"); //Delim
            hashClass.Append(connection.DataSource); //SQL Server Name
            hashClass.Append("."); //delim
            hashClass.Append(connection.Database); //Database
            hashClass.Append("."); //delim
            hashClass.Append(this.CurrentOperation.Context.TargetName);

            hash = hashClass.ToString();
        }

        return hash;
    }

    internal override BulkExecutor TargetContext
    {
        get
        {
            return commandExecutor;
        }
    }

    internal override List<BulkContext> GetSubsetColumns()
    {
        return entityLoader.Execute(this.CurrentOperation);
    }

    internal override void SetSubsetColumns(List<BulkContext> contexts)
    {
        commandExecutor.Execute(contexts);
    }
}
