internal class ParameterBinder : BulkSqlGenerator
{
    public ParameterBinder()
    {
        // Every instance binds its parameter values through ParameterBinding.SetDbType.
        ParameterValueSetter = ParameterBinding.SetDbType;
    }
}
