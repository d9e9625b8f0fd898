namespace GarbeNia
{
    /// <summary>Converts the values of one type to what the provider stores, and back.</summary>
    public interface IBulkValueConverter
    {
        object ConvertToProvider(object value);

        object ConvertFromProvider(System.Type destinationType, object value);
    }
}
