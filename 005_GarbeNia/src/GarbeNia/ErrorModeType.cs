namespace GarbeNia
{
    /// <summary>
    /// Values that represent ErrorModeType.
    /// </summary>
    public enum ErrorModeType
    {
        /// <summary>
        /// An enum constant representing the throw exception option.
        /// </summary>
        ThrowException,
        /// <summary>
        /// An enum constant representing the ignore and continue option.
        /// </summary>
        IgnoreAndContinue,
        /// <summary>
        /// An enum constant representing the retry single and continue option.
        /// </summary>
        RetrySingleAndContinue,
    }
}
