using System.Data.Common;

/// <summary>
/// Binds parameter values through ParameterBinding.SetDbType for the bulk copy writer.
/// </summary>
internal class ParameterBinder3 : BulkSqlGenerator
{
    public ParameterBinder3()
    {
        ParameterValueSetter = ParameterBinding.SetDbType;
    }
}
