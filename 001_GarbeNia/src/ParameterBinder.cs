internal class ParameterBinder : BulkSqlGenerator
{
    public ParameterBinder()
    {
        // Every instance binds its parameter values through ParameterBinding.SetDbType.
        ParameterBinder2 = ParameterBinding.SetDbType;
    }
}
