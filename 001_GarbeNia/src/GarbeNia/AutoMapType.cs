namespace GarbeNia
{
    public enum AutoMapType
    {
        ByName,
        ByOrdinal,
        ByIndexerName,
    }
}
