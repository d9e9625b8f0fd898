/// <summary>
/// Gives AppenderCommandExecutor an OracleParameterBinder as its Statements when constructed.
/// </summary>
internal class SqlTableOptions : AppenderCommandExecutor
{
    public SqlTableOptions()
    {
        Statements = new OracleParameterBinder();
    }
}
