/// <summary>
/// Sets up the command builder to bind parameters by DbType, with a ":" parameter prefix and output
/// type 112.
/// </summary>
internal class ColumnTypeMapper : BulkCommandBuilder3
{
    public ColumnTypeMapper()
    {
        ParameterBinder = ParameterBinding.SetDbType;
        ParameterPrefix = ":";
        OutputDbType = 112;
    }
}
