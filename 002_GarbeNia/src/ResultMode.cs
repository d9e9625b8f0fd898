/*
 * Declares ResultMode with two values: Normal as zero and Alternate as one.
 */
#pragma warning disable 1591

internal enum ResultMode
{
    Normal = 0,
    Alternate = 1
}

#pragma warning restore 1591
