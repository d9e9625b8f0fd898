/*
 * Combinable bit flags, each member a distinct power of two.
 */
using System;

[Flags]
internal enum AccessFlags
{
    None = 0,
    Read = 1,
    Write = 2,
    Execute = 4,
    Hidden = 8,
    Locked = 16,
    Archived = 32,
    Reserved = 64
}
