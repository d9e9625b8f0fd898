/*
 * Marks an accessor as special by setting the flag that IsSpecial reports.
 */
using System.Data.Common;

internal class SpecialAccessor : Accessor
{
    public SpecialAccessor() : base()
    {
        SpecialFlag = true;
    }
}
