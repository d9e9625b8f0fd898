/// <summary>
/// The kind of step a BulkBatch stands for in an operation's plan. The numbers are fixed: the
/// combined save path tests kinds by their values.
/// </summary>
internal enum ColumnKind
{
    /// <summary>Bulk copy straight into the destination table.</summary>
    BulkCopy = 0,
    /// <summary>The statement runs on the destination with the rows sent as parameters.</summary>
    Direct = 1,
    /// <summary>Checks that the staged rows hold no key twice.</summary>
    ValidateDuplicateKey = 2,
    /// <summary>The statement runs on the destination from the staged rows, one index range at a time.</summary>
    FromTemporaryTable = 3,
    /// <summary>Copies the rows into the temporary table.</summary>
    CopyToTemporaryTable = 4,
    DropTemporaryTable = 6,
    CreateTemporaryTable = 7,
    /// <summary>Runs its child steps for each slice of the source.</summary>
    Chunk = 8,
    /// <summary>Runs its child steps in parallel with the other groups.</summary>
    Group = 9,
}
