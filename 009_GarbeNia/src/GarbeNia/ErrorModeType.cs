namespace GarbeNia
{
    /// <summary>
    /// What a bulk operation does when a batch fails: throw, or retry the batch row by row and go on.
    /// </summary>
    public enum ErrorModeType
    {
        ThrowException,
        RetrySingleAndContinue,
    }
}
