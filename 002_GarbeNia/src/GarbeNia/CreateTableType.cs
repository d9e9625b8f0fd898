namespace GarbeNia
{
    public enum CreateTableType
    {
        Permanent,
        Temporary,
        GlobalTemporary,
    }
}
