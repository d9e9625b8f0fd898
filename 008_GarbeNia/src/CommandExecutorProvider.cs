/*
 * The constructor gives the MySqlDialect base a CommandExecutor as resultWriter and a
 * CommandExecutorFactory as bulkRunner.
 */
using System.Data.SqlClient;

internal class CommandExecutorProvider : MySqlDialect
{
    public CommandExecutorProvider()
    {
        this.resultWriter = new CommandExecutor();
        this.bulkRunner = new CommandExecutorFactory();
    }
}
