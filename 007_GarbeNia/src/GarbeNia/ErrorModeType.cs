namespace GarbeNia
{
    /// <summary>
    /// What a bulk operation does when a batch fails: throw (zero), or retry the batch one row at
    /// a time and go on with the next rows.
    /// </summary>
    public enum ErrorModeType
    {
        ThrowException,
        RetrySingleAndContinue
    }
}
