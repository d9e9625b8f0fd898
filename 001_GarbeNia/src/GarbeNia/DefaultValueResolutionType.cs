namespace GarbeNia
{
    public enum DefaultValueResolutionType
    {
        None,
        Null,
    }
}
