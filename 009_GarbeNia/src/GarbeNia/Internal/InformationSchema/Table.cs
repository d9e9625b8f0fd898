namespace GarbeNia.Internal.InformationSchema
{
    public class Table
    {
    }
}
