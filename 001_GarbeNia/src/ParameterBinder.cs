internal class ParameterBinder : BulkSqlGenerator
{
    public ParameterBinder()
    {
        // Every instance binds its parameter values through ParameterBinding.BindValue.
        ParameterBinder2 = ParameterBinding.BindValue;
    }
}
