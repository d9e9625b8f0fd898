namespace GarbeNia
{
    public enum ErrorModeType
    {
        ThrowException,
        RetrySingleAndContinue,
    }
}
