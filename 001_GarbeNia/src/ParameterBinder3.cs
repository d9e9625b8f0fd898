using System.Data.Common;

/// <summary>
/// Binds parameter values through ParameterBinding.SetParameterValue for the bulk copy writer.
/// </summary>
internal class ParameterBinder3 : BulkSqlGenerator
{
    public ParameterBinder3()
    {
        ParameterBinder2 = ParameterBinding.SetParameterValue;
    }
}
