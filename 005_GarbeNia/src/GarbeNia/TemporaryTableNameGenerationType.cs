using System;

namespace GarbeNia
{
    /// <summary>
    /// Values that represent TemporaryTableNameGenerationType.
    /// </summary>
    public enum TemporaryTableNameGenerationType
    {
        /// <summary>
        /// An enum constant representing the GUID option.
        /// </summary>
        Guid,
        /// <summary>
        /// An enum constant representing the sequence option.
        /// </summary>
        Sequence,
        /// <summary>
        /// An enum constant representing the hash GUID option.
        /// </summary>
        HashGuid,
    }
}
