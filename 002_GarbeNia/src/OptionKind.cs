/*
 * Declares OptionKind, whose only value is Default, zero, with doc warnings suppressed.
 */
#pragma warning disable 1591

internal enum OptionKind
{
    Default = 0
}

#pragma warning restore 1591
