/// <summary>
/// Holds a parameter's name and type name as strings; Name and TypeName read and write the internal
/// fields directly, with no validation or conversion.
/// </summary>
internal class QueryParameter
{
    internal string ParamName;
    
    internal string ParamType;
    
    public string Name
    {
        get
        {
            return ParamName;
        }
        set
        {
            ParamName = value;
        }
    }
    
    public string TypeName
    {
        get
        {
            return ParamType;
        }
        set
        {
            ParamType = value;
        }
    }
}
