#pragma warning disable 1591

/// <summary>
/// The kind of a segment of a member path; AccessorFactory follows Member segments.
/// </summary>
internal enum ExecutionPhase
{
    Member = 0
}

#pragma warning restore 1591
