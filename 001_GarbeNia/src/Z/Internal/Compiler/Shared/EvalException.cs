/*
 * Evaluation error that carries the failing token, its start position and nearby text, with ways
 * to rewrap or prefix an existing error while keeping those details.
 */
using System;

namespace Z.Internal.Compiler.Shared;

public class EvalException : Exception
{
    public EvalException(string message) : base(message)
    {
    }

    public EvalException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// Copies Token, StartPosition and NearText but not OriginalCode or ParsedCode; exception must
    /// be non-null because its Message is read.
    /// </summary>
    public EvalException(EvalException exception, Exception innerException) : base(exception.Message, innerException)
    {
        StartPosition = exception.StartPosition;
        Token = exception.Token;
        NearText = exception.NearText;
    }

    /// <summary>
    /// The new message is message followed directly by the old one, with no separator, and no inner
    /// exception is set.
    /// </summary>
    internal static EvalException WithPrefix(string message, EvalException exception)
    {
        EvalException newException = new(message + exception.Message)
        {
            StartPosition = exception.StartPosition, NearText = exception.NearText, Token = exception.Token
        };

        return newException;
    }

    #region Properties

    public string OriginalCode { get; set; }
    public string ParsedCode { get; set; }

    public string Token { get; set; }
    public int StartPosition { get; set; }
    public string NearText { get; set; }

    #endregion
}
