/*
 * Declares an empty attribute type, internal and sealed, carrying no data.
 */
namespace Microsoft.CodeAnalysis
{
    using System;

    internal sealed class EmbeddedAttribute : Attribute
    {
    }
}
