/*
 * Holds three independent optional flags, each null until assigned.
 */
using System;

internal class NullableFlags
{
    internal Boolean? FirstFlag { get; set; }

    internal Boolean? SecondFlag { get; set; }

    internal Boolean? ThirdFlag { get; set; }
}
