#pragma warning disable 1591

/// <summary>
/// Stage values run from 0 to 9 in sequence.
/// </summary>
internal enum StageKind
{
    Stage0 = 0,
    Stage1 = 1,
    Stage2 = 2,
    Stage3 = 3,
    Stage4 = 4,
    Stage5 = 5,
    Stage6 = 6,
    Stage7 = 7,
    Stage8 = 8,
    Stage9 = 9
}

#pragma warning restore 1591
