/*
 * Turns parser failures into EvalException objects whose messages show the failing token, its
 * position and a short stretch of the source text that follows it. Each factory method reads the
 * source text and start position from a TokenInfo, or takes them directly, and passes them to
 * BuildEvalException with the token text. BuildEvalException cuts out the nearby text, escapes its
 * double quotes and fills it into one of the message templates below. It also copies the same
 * values onto the exception's properties.
 */
using System;
using System.Text;
using Z.Internal.CodeAnalysis.CSharp;
using Z.Internal.Compiler.Shared;

internal static class ParserErrors
{
    /// <summary>
    /// Templates share one argument order: {0} is the token text, {1} the start position, {2} the
    /// nearby source text and {3} the inner exception's message. A template that leaves out a
    /// placeholder simply does not show that value, because string.Format ignores unused arguments.
    /// </summary>
    internal const string MissingLeftBinaryOperandMessage =
        "Missing left expression for binary keyword or operator \"{0}\" at position {1} near \"{2}\".";

    internal const string MissingRightBinaryOperandMessage =
        "Missing right expression for binary keyword or operator \"{0}\" at position {1} near \"{2}\".";

    internal const string MissingSwitchColonMessage =
        "Missing colon operator ':' for switch case expression at position {1} near \"{2}\".";

    internal const string MissingTernaryColonMessage =
        "Missing colon operator ':' for ternary expression at position {1} near \"{2}\".";

    internal const string MissingGenericGreaterThanMessage =
        "Missing operator '>' for generic type at position {1} near \"{2}\".";

    internal const string MissingLeftUnaryOperandMessage =
        "Missing left expression for unary keyword or operator \"{0}\" at position {1} near \"{2}\".";

    internal const string MissingRightUnaryOperandMessage =
        "Missing right expression for unary keyword or operator \"{0}\" at position {1} near \"{2}\".";

    internal const string MissingWhileKeywordMessage =
        "Missing while keyword in \"do\" statement. Found instead keyword \"{0}\" at position {1} near \"{2}\".";

    /// <summary>
    /// This is the only template that uses {3}, so it is the only one that shows the inner
    /// exception's message text.
    /// </summary>
    internal const string UnexpectedGeneralErrorWithInnerMessage =
        "Unexpected general error occured with token \"{0}\" at position {1} near \"{2}\". See inner exception: {3}";

    /// <summary>
    /// This has no placeholders, so string.Format returns it unchanged whatever arguments
    /// BuildEvalException passes.
    /// </summary>
    internal const string UnexpectedGeneralErrorMessage = "Unexpected general error occured.";

    internal const string UnexpectedManySwitchExpressionMessage =
        "Unexpected many \"{0}\" expression in switch statement at position {1} near \"{2}\".";

    internal const string UnexpectedParserEndMessage =
        "Unexpected parser end  with unresolved token left \"{0}\" at position {1} near \"{2}\".";

    internal const string UnclosedStringMessage =
        "Unexpected end of string with unclosed string at position {1} near \"{2}\".";

    internal const string UnexpectedRegionTextMessage =
        "Unexpected text after '#region' or '#endregion' at position {1} near \"{2}\".";

    internal const string UnhandledExpressionMessage =
        "Unexpected unhandled expression \"{0}\" at position {1} near \"{2}\".";

    internal const string UnexpectedPreUnaryLeftExpressionMessage =
        "Unexpected left expression for pre unary keyword or operator \"{0}\" at position {1} near \"{2}\".";

    internal const string UnrecognizedEscapeSequenceMessage =
        "Unrecognized escape sequence \"{0}\" at position {1} near \"{2}\".";

    internal const string UnsupportedCharacterMessage = "Unsupported character '{0}' at position {1} near \"{2}\".";

    internal const string UnsupportedKeywordMessage =
        "Unsupported keyword \"{0}\" at position {1} near \"{2}\".";

    internal const string UnsupportedOperatorMessage =
        "Unsupported operator \"{0}\" at position {1} near \"{2}\".";

    internal const string UnsupportedTokenMessage = "Unsupported token \"{0}\" at position {1} near \"{2}\".";

    internal const string UnsupportedParameterListMessage = "Unsupported parameter list at position {1} near \"{2}\".";

    internal const string MissingTokenMessage = "A token is missing \"{0}\" at position {1} near \"{2}\".";

    internal const string ErrorPositionMessage = "The error happened at position {1} near \"{2}\".";

    /// <summary>
    /// This also has no placeholders, so the position and nearby text appear only on the
    /// exception's properties.
    /// </summary>
    internal const string InvalidTrailingCommaMessage =
        "Invalid expression term ',' (this error is usually caused when a value is missed after a coma such as `MyMethodName(value1,)`.";

    #region Methods

    /// <summary>
    /// The caller's token string goes into the message as given, with its double quotes left
    /// unescaped. The other factories escape the token text they build.
    /// </summary>
    internal static EvalException CreateErrorAtToken(string message, string token, TokenInfo tokenInfo)
    {
        return BuildEvalException(message, tokenInfo.ParserText, token, tokenInfo.Start, null);
    }

    /// <summary>
    /// The token text is the TokenInfo's ToString() result, with each " turned into \" so it does
    /// not break the quoted {0} in the templates.
    /// </summary>
    internal static EvalException CreateErrorFromTokenText(string message, TokenInfo tokenInfo)
    {
        return BuildEvalException(message, tokenInfo.ParserText, tokenInfo.ToString().Replace("\"", "\\\""), tokenInfo.Start, null);
    }

    /// <summary>
    /// localScript fills the {0} token slot, not the "near" slot. The {2} text is still taken from
    /// the token's ParserText at its start position.
    /// </summary>
    internal static EvalException CreateErrorNearText(string message, TokenInfo tokenInfo, string localScript)
    {
        return BuildEvalException(message, tokenInfo.ParserText, localScript.Replace("\"", "\\\""), tokenInfo.Start, null);
    }

    internal static EvalException CreateErrorWithInner(string message, System.Exception innerException,
        TokenInfo token)
    {
        return BuildEvalException(message, token.ParserText, token.ToString().Replace("\"", "\\\""), token.Start, innerException);
    }

    /// <summary>
    /// No token text is given, so this suits templates that use only {1} and {2}, such as
    /// MissingSwitchColonMessage.
    /// </summary>
    internal static EvalException CreateErrorAtPosition(string message, StringBuilder source, int startPosition)
    {
        return BuildEvalException(message, source, "", startPosition, null);
    }

    internal static EvalException BuildEvalException(string message, StringBuilder source, string token, int startPosition, System.Exception innerException = null)
    {
        // This takes at most 25 characters from startPosition onward. For a 100-character source
        // and start 90, it takes Min(25, 10) = 10 characters. When start equals the length, it
        // takes none. When start is past the end, the count is negative and StringBuilder.ToString
        // throws ArgumentOutOfRangeException.
        var start    = Math.Min(25, source.Length - startPosition);
        var nearText = source.ToString(startPosition, start);
        return new EvalException(string.Format(message, token, startPosition,
            nearText.Replace("\"", "\\\""), innerException == null ? "" : innerException.Message))
        {
            // NearText keeps the escaped form that appears in the message, while Token keeps the
            // string exactly as passed in.
            NearText = nearText.Replace("\"", "\\\""), StartPosition = startPosition, Token = token
        };
    }

    #endregion
}
