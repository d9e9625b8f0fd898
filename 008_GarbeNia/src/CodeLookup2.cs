/*
 * Inherits all behaviour from TempTableStrategySelector and declares no members of its own.
 */
#pragma warning disable 1591
internal class CodeLookup2 : TempTableStrategySelector
{
}

#pragma warning restore 1591
