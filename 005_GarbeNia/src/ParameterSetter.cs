/// <summary>
/// Parameter binder using the Devart Oracle type initializer and no parameter prefix.
/// </summary>
internal class ParameterSetter : ParameterBinderBase {
    public ParameterSetter() : base() 
    {
        ParameterInitializer = ProviderParameterBinders.SetDevartOracleDbType;
        ParameterPrefix = "";
        DefaultDbTypeCode = 19;
    }
}
