namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Marker attribute with no members; the shown code only declares it and gives it no usage
    /// restrictions.
    /// </summary>
    sealed class EmbeddedAttribute : System.Attribute
    {
        public EmbeddedAttribute()
        {
        }
    }
}
