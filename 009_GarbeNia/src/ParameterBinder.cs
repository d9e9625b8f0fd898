/// <summary>
/// Makes the inherited statement builder set parameter values through
/// `DbParameterBinder.SetDevartMySqlType`.
/// </summary>
internal class ParameterBinder : SqlStatementBuilder2
{
    public ParameterBinder()
    {
        ParameterValueSetter = DbParameterBinder.SetDevartMySqlType;
    }
}
