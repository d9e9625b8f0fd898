namespace GarbeNia
{
    /// <summary>Converts a member's value to the form the provider stores, and back.</summary>
    public interface IBulkValueConverter
    {
        object ConvertToProvider(object value);

        object ConvertFromProvider(Type destinationType, object value);
    }
}
