/*
 * Combinable bits, each a distinct power of two, with None as zero.
 */
using System;

[Flags]
internal enum MemberFlags
{
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 4,
    Append = 8,
    Modify = 16,
    Lock = 32,
    Hidden = 64,
}
