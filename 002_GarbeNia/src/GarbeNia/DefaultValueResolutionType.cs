namespace GarbeNia
{
    public enum DefaultValueResolutionType
    {
        Default,
        None,
        Null,
    }
}
