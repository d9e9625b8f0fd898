namespace GarbeNia
{
    /// <summary>How the staging table of an operation is named.</summary>
    public enum TemporaryTableNameGenerationType
    {
        /// <summary>A permanent table named from a new Guid.</summary>
        Guid,

        /// <summary>A name from a process-wide counter and a random number, at most 30 characters.</summary>
        Sequence,

        /// <summary>A temporary (#) table named from a new Guid.</summary>
        HashGuid
    }
}
