/// <summary>
/// Lists kinds of batch step, from direct statements to grouped steps.
/// </summary>
internal enum BatchKind
{
    DirectStatement,
    CreateTemporaryTable,
    BulkCopyToTemporaryTable,
    ValidateDuplicateKey,
    Action,
    DropTemporaryTable,
    BulkCopy,
    Parallel,
    Group,
}
