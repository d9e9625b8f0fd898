/*
 * Builds EvalException instances for parser and tokenizer errors from a set of composite format
 * strings. Each Format helper takes the source buffer and start position from a TokenInfo, or
 * receives them directly, and passes them to BuildEvalException. BuildEvalException cuts a short
 * excerpt of the source at the error position, escapes its double quotes, and fills the format
 * string. It also copies the excerpt, position and token text onto the exception. The messages
 * share one placeholder layout: {0} token text, {1} position, {2} nearby excerpt, {3} inner
 * exception message.
 */
using Z.Expressions.Compiler.Shared;
using Z.Expressions.CodeAnalysis.CSharp;
using System;
using System.Text;

// ReSharper disable FormatStringProblem
// ReSharper disable InconsistentNaming

#pragma warning disable RCS1047 // Non-asynchronous method name should not end with 'Async'.
#pragma warning disable IDE1006 // Naming rule violation

internal static class ParserErrors
{
    internal const string MissingBinaryLeftMessage = "Missing left expression for binary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    internal const string MissingBinaryRightMessage = "Missing right expression for binary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    /// <summary>
    /// Messages without {0} still receive the token text, because string.Format ignores arguments
    /// that the format never references.
    /// </summary>
    internal const string MissingSwitchColonMessage = "Missing colon operator ':' for switch case expression at position {1} near \"{2}\".";
    internal const string MissingTernaryColonMessage = "Missing colon operator ':' for ternary expression at position {1} near \"{2}\".";
    internal const string MissingGenericCloseMessage = "Missing operator '>' for generic type at position {1} near \"{2}\".";
    internal const string MissingUnaryLeftMessage = "Missing left expression for unary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    internal const string MissingUnaryRightMessage = "Missing right expression for unary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    internal const string MissingWhileKeywordMessage = "Missing while keyword in \"do\" statement. Found instead keyword \"{0}\" at position {1} near \"{2}\".";
    /// <summary>
    /// This is the only message that uses {3}, so it is the only one that shows the inner
    /// exception's message text.
    /// </summary>
    internal const string UnexpectedErrorWithInnerMessage = "Unexpected general error occured with token \"{0}\" at position {1} near \"{2}\". See inner exception: {3}";
    internal const string UnexpectedGeneralErrorMessage = "Unexpected general error occured.";
    internal const string UnexpectedSwitchExpressionMessage = "Unexpected many \"{0}\" expression in switch statement at position {1} near \"{2}\".";
    internal const string UnexpectedParserEndMessage = "Unexpected parser end  with unresolved token left \"{0}\" at position {1} near \"{2}\".";
    internal const string UnclosedStringMessage = "Unexpected end of string with unclosed string at position {1} near \"{2}\".";
    internal const string UnexpectedRegionTextMessage = "Unexpected text after '#region' or '#endregion' at position {1} near \"{2}\".";
    internal const string UnhandledExpressionMessage = "Unexpected unhandled expression \"{0}\" at position {1} near \"{2}\".";
    internal const string UnexpectedPreUnaryLeftMessage = "Unexpected left expression for pre unary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    internal const string UnrecognizedEscapeMessage = "Unrecognized escape sequence \"{0}\" at position {1} near \"{2}\".";
    internal const string UnsupportedCharacterMessage = "Unsupported character '{0}' at position {1} near \"{2}\".";
    internal const string UnsupportedKeywordMessage = "Unsupported keyword \"{0}\" at position {1} near \"{2}\".";
    internal const string UnsupportedOperatorMessage = "Unsupported operator \"{0}\" at position {1} near \"{2}\".";
    internal const string UnsupportedTokenMessage = "Unsupported token \"{0}\" at position {1} near \"{2}\".";
    internal const string UnsupportedParameterListMessage = "Unsupported parameter list at position {1} near \"{2}\".";
    internal const string MissingTokenMessage = "A token is missing \"{0}\" at position {1} near \"{2}\".";
    internal const string ErrorPositionMessage = "The error happened at position {1} near \"{2}\".";
    /// <summary>
    /// The message has no placeholders, so formatting returns it unchanged apart from the arguments
    /// being ignored.
    /// </summary>
    internal const string InvalidCommaTermMessage = "Invalid expression term ',' (this error is usually caused when a value is missed after a coma such as `MyMethodName(value1,)`.";

    internal static EvalException FormatTokenError(string format, string tokenText, TokenInfo token)
    {
        // The caller's tokenText goes into {0} and the Token property exactly as given, with no
        // quote escaping applied.
        return BuildEvalException(format, token.ParserText, tokenText, token.startPosition);
    }

    internal static EvalException FormatTokenInfoError(string format, TokenInfo token)
    {
        // Double quotes in the token's string form are escaped as \" so they stay distinct inside
        // the quoted "{0}" of the message.
        return BuildEvalException(format, token.ParserText, token.ToString().Replace("\"", "\\\""), token.startPosition);
    }

    internal static EvalException FormatTokenTextError(string format, TokenInfo token, string tokenText)
    {
        // tokenText must be non-null here, since Replace is called on it directly.
        return BuildEvalException(format, token.ParserText, tokenText.Replace("\"", "\\\""), token.startPosition);
    }

    internal static EvalException FormatInnerExceptionError(string format, Exception innerException, TokenInfo token)
    {
        return BuildEvalException(format, token.ParserText, token.ToString().Replace("\"", "\\\""), token.startPosition, innerException);
    }

    internal static EvalException FormatBufferError(string format, StringBuilder parserText, int position)
    {
        // Used where only a raw buffer and an offset are available, so {0} and Token become the
        // empty string.
        return BuildEvalException(format, parserText, "", position);
    }

    internal static EvalException BuildEvalException(string format, StringBuilder parserText, string tokenText, int position, Exception innerException = null)
    {
        // The excerpt is capped at 25 characters or at whatever remains of the buffer. For
        // example, position 90 in a 100-character buffer gives 10 characters, 90 through 99. The
        // position must lie between 0 and the buffer length, or ToString throws
        // ArgumentOutOfRangeException.
        var length = Math.Min(25, parserText.Length - position);
        var nearText = parserText.ToString(position, length);
        // A null innerException fills {3} with an empty string. NearText holds the escaped
        // excerpt, while Token keeps the token text as received.
        return new EvalException(string.Format(format, tokenText, position, nearText.Replace("\"", "\\\""), innerException == null ? "" : innerException.Message)) { NearText = nearText.Replace("\"", "\\\""), StartPosition = position, Token = tokenText };
    }
}
