/// <summary>
/// Unspecified is zero, so default(ArgumentKind) and unassigned fields read as Unspecified, never
/// Ascending. Random is a separate value, not a direction.
/// </summary>
internal enum ArgumentKind
{
    Unspecified = 0,
    Ascending = 1,
    Descending = 2,
    Random = 3,
    /// <summary>A member read from a dictionary-like object (ExpandoObject) by its name.</summary>
    Dynamic = 4
}

namespace GarbeNia
{

        /// <summary>
        /// Provides a list of case sensitivity modes a user can use.
        /// </summary>
         public enum CaseSensitiveType
        {
            /// <summary>
            /// The bulk-operation is sensitive to the case, any non-corresponding case will result in a error being trown.
            /// </summary>
            Sensitive = 0,
            /// <summary>
            /// The bulk-operation is not sensitive to the case, non-corresponding case will be re-encoded.
            /// </summary>
            Insensitive = 1,
            /// <summary>
            /// The bulk-operation is not sensitive to the case only with respect to the source. Non-corresponding case will be re-encoded
            /// </summary>
            SourceInsensitive = 2,
            /// <summary>
            /// The bulk-operation is not sensitive to the case only with respect to the destination. Non-corresponding case will be re-encoded
            /// </summary>
            DestinationInsensitive = 3
        }
}
