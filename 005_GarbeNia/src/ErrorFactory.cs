/*
 * Builds EvalException objects for parse errors from the message templates below. Every helper
 * funnels into CreateEvalException, which fills {0} with the token text, {1} with the start
 * position, {2} with up to 25 characters of source from that position and {3} with an inner
 * exception's message. It also stores the near text, position and token text on the exception. A
 * template that omits a placeholder ignores that argument.
 */
using System;
using System.Linq;
using System.Text;
using Z.Internal.CodeAnalysis.CSharp;
using Z.Internal.Compiler.Shared;

internal static class ErrorFactory
{
    internal const string MissingLeftBinaryExpression = "Missing left expression for binary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    internal const string MissingRightBinaryExpression = "Missing right expression for binary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    internal const string MissingCaseColon = "Missing colon operator ':' for switch case expression at position {1} near \"{2}\".";
    internal const string MissingTernaryColon = "Missing colon operator ':' for ternary expression at position {1} near \"{2}\".";
    internal const string MissingGenericCloseOperator = "Missing operator '>' for generic type at position {1} near \"{2}\".";
    internal const string MissingLeftUnaryExpression = "Missing left expression for unary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    internal const string MissingRightUnaryExpression = "Missing right expression for unary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    internal const string MissingWhileKeyword = "Missing while keyword in \"do\" statement. Found instead keyword \"{0}\" at position {1} near \"{2}\".";
    /// <summary>
    /// {3} is the only slot for the inner exception's message, and it is empty when no exception is
    /// passed.
    /// </summary>
    internal const string UnexpectedGeneralErrorWithInner = "Unexpected general error occured with token \"{0}\" at position {1} near \"{2}\". See inner exception: {3}";
    internal const string UnexpectedGeneralError = "Unexpected general error occured.";
    internal const string UnexpectedManySwitchExpression = "Unexpected many \"{0}\" expression in switch statement at position {1} near \"{2}\".";
    internal const string UnexpectedParserEnd = "Unexpected parser end  with unresolved token left \"{0}\" at position {1} near \"{2}\".";
    internal const string UnclosedString = "Unexpected end of string with unclosed string at position {1} near \"{2}\".";
    internal const string UnexpectedRegionText = "Unexpected text after '#region' or '#endregion' at position {1} near \"{2}\".";
    internal const string UnhandledExpression = "Unexpected unhandled expression \"{0}\" at position {1} near \"{2}\".";
    internal const string UnexpectedPreUnaryExpression = "Unexpected left expression for pre unary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    internal const string UnrecognizedEscapeSequence = "Unrecognized escape sequence \"{0}\" at position {1} near \"{2}\".";
    internal const string UnsupportedCharacter = "Unsupported character '{0}' at position {1} near \"{2}\".";
    internal const string UnsupportedKeyword = "Unsupported keyword \"{0}\" at position {1} near \"{2}\".";
    internal const string UnsupportedOperator = "Unsupported operator \"{0}\" at position {1} near \"{2}\".";
    internal const string UnsupportedToken = "Unsupported token \"{0}\" at position {1} near \"{2}\".";
    internal const string UnsupportedParameterList = "Unsupported parameter list at position {1} near \"{2}\".";

    internal const string MissingToken = "A token is missing \"{0}\" at position {1} near \"{2}\".";

    /// <summary>
    /// Uses only the position and near text, so it reads correctly even when the token text is
    /// empty, as with CreateErrorAtPosition.
    /// </summary>
    internal const string ErrorPosition = "The error happened at position {1} near \"{2}\".";

    /// <summary>
    /// Has no placeholders, so formatting returns it unchanged.
    /// </summary>
    internal const string InvalidTrailingComma = "Invalid expression term ',' (this error is usually caused when a value is missed after a coma such as `MyMethodName(value1,)`.";

    /// <summary>
    /// The caller's text becomes {0} as given, without quote escaping. The near text comes from the
    /// token's ParserText at its StartIndex.
    /// </summary>
    internal static EvalException CreateErrorWithToken(string message, string text,
        TokenInfo tok)
    {
        return CreateEvalException(message, tok.ParserText, text, tok.StartIndex);
    }

    /// <summary>
    /// The token's string form becomes {0}, with double quotes escaped as \" in the same way the
    /// near text is escaped.
    /// </summary>
    internal static EvalException CreateErrorForToken(string message, TokenInfo token)
    {
        return CreateEvalException(message, token.ParserText, token.ToString().Replace("\"", "\\\""),
            token.StartIndex);
    }

    /// <summary>
    /// Works like CreateErrorForToken, but the caller supplies the {0} text.
    /// </summary>
    internal static EvalException CreateErrorWithText(string message, TokenInfo token, string text)
    {
        return CreateEvalException(message, token.ParserText, text.Replace("\"", "\\\""),
            token.StartIndex);
    }

    /// <summary>
    /// Also fills {3} with the exception's Message.
    /// </summary>
    internal static EvalException CreateErrorWithInner(string message, Exception exception,
        TokenInfo token)
    {
        return CreateEvalException(message, token.ParserText, token.ToString().Replace("\"", "\\\""),
            token.StartIndex, exception);
    }

    /// <summary>
    /// Used where there is no token: {0} formats as an empty string, and Token is set to "".
    /// </summary>
    internal static EvalException CreateErrorAtPosition(string message, StringBuilder text,
        int startPosition)
    {
        return CreateEvalException(message, text, "", startPosition);
    }

    internal static EvalException CreateEvalException(string message, StringBuilder text,
        string parserText, int startPosition, Exception exception = null)
    {
        // The near-text window is capped at 25 characters and shortened at the end of the source.
        // With a 30-character text and startPosition 10, size is min(25, 20) = 20, which covers
        // characters 10 through 29.
        var maxSize = 25;

        var size = Math.Min(maxSize, text.Length - startPosition);
        // startPosition must lie between 0 and text.Length; otherwise StringBuilder.ToString
        // throws ArgumentOutOfRangeException.
        var nearText = text.ToString(startPosition, size);

        var innerMessage = exception != null ? exception.Message : "";

        // Only the near text is escaped here, while parserText is used as passed. This is why the
        // helpers escape token text before calling.
        return new EvalException(String.Format(message, parserText,
            startPosition, nearText.Replace("\"", "\\\""), innerMessage))
        {
            // Token holds the same text as {0}, and StartPosition holds the raw index, so callers
            // can read the error location without parsing the message.
            NearText = nearText.Replace("\"", "\\\""),
            StartPosition = startPosition,
            Token = parserText
        };
    }
}
