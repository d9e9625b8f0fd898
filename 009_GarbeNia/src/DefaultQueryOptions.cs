/// <summary>
/// Gives ArrayCommandWriter a ParameterBinder2 as its Statements when constructed.
/// </summary>
internal class DefaultQueryOptions : ArrayCommandWriter
{
    public DefaultQueryOptions()
    {
        Statements = new ParameterBinder2();
    }
}
