using System.Linq;

namespace GarbeNia;

/// <summary>
/// A value converter targeting a specific CLR type.
/// </summary>
/// <typeparam name="T">The CLR type of the value.</typeparam>
public class BulkValueConverter<T>
{
    /// <summary>
    /// Converts from the provider value to the CLR value.
    /// </summary>
    /// <param name="value">The provider value.</param>
    /// <returns>The CLR value.</returns>
    public virtual T ConvertFromProvider(object value)
    {
        // A direct cast, so a value that is not a T throws InvalidCastException; a null provider
        // value becomes default only when T is a reference or nullable type.
        return ((T)value)!;
    }

    /// <summary>
    /// Converts from the CLR value to the provider value.
    /// </summary>
    /// <param name="value">The CLR value.</param>
    /// <returns>The provider value.</returns>
    public virtual object? ConvertToProvider(T value)
    {
        // Passes the value through unchanged, so override this for any conversion.
        return value;
    }
}
