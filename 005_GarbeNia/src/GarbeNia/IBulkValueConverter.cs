using System;

namespace GarbeNia
{
    /// <summary>
    /// A bulk value converter interface.
    /// </summary>
    public interface IBulkValueConverter
    {
        /// <summary>
        /// Converts a value to the fromProvider using the specified destination type.
        /// </summary>
        /// <param name="destinationType">The type of the destination.</param>
        /// <param name="value">The value.</param>
        /// <returns>The fromProvider converted.</returns>
        object ConvertFromProvider(Type destinationType, object value);

        /// <summary>
        /// Converts a value to the toProvider.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The toProvider converted.</returns>
        object ConvertToProvider(object value);
    }
}
