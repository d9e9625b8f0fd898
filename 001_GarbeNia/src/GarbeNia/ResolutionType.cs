namespace GarbeNia
{
    public enum ResolutionType
    {
        Smart,
        WorkingTable,
    }
}
