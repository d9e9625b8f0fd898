/*
 * Builds the parser's error exceptions from fixed message templates. Each template takes the token
 * text as {0}, the start position as {1} and a snippet of source near that position as {2}; the
 * general-error template also takes {3} for an inner exception's message. Every helper passes its
 * arguments on to CreateError. CreateError cuts the snippet from the parser's text, formats the
 * message and fills the exception's NearText, StartPosition and Token.
 */
using System;
using System.Text;
using Z.Expressions.CodeAnalysis.CSharp;
using Z.Expressions.Compiler.Shared;

internal static class ParserErrorMessages
{
    internal const string MissingLeftBinaryOperand = "Missing left expression for binary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    internal const string MissingRightBinaryOperand = "Missing right expression for binary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    /// <summary>
    /// Templates such as this one leave out {0}; string.Format ignores the unused token argument,
    /// so they still format correctly.
    /// </summary>
    internal const string MissingSwitchColon = "Missing colon operator ':' for switch case expression at position {1} near \"{2}\".";
    internal const string MissingTernaryColon = "Missing colon operator ':' for ternary expression at position {1} near \"{2}\".";
    internal const string MissingGenericCloseBracket = "Missing operator '>' for generic type at position {1} near \"{2}\".";

    internal const string MissingLeftUnaryOperand = "Missing left expression for unary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    internal const string MissingRightUnaryOperand = "Missing right expression for unary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    internal const string MissingWhileInDoStatement = "Missing while keyword in \"do\" statement. Found instead keyword \"{0}\" at position {1} near \"{2}\".";

    /// <summary>
    /// {3} receives the inner exception's message when ErrorWithInner supplies one; with no inner
    /// exception it is filled with an empty string.
    /// </summary>
    internal const string UnexpectedGeneralError = "Unexpected general error occured with token \"{0}\" at position {1} near \"{2}\". See inner exception: {3}";
    internal const string UnexpectedManySwitchExpression = "Unexpected many \"{0}\" expression in switch statement at position {1} near \"{2}\".";
    internal const string UnexpectedParserEnd = "Unexpected parser end  with unresolved token left \"{0}\" at position {1} near \"{2}\".";
    internal const string UnclosedString = "Unexpected end of string with unclosed string at position {1} near \"{2}\".";
    internal const string UnexpectedRegionText = "Unexpected text after '#region' or '#endregion' at position {1} near \"{2}\".";
    internal const string UnhandledExpression = "Unexpected unhandled expression \"{0}\" at position {1} near \"{2}\".";

    internal const string UnexpectedPreUnaryOperand = "Unexpected left expression for pre unary keyword or operator \"{0}\" at position {1} near \"{2}\".";

    internal const string UnrecognizedEscape = "Unrecognized escape sequence \"{0}\" at position {1} near \"{2}\".";
    internal const string UnsupportedCharacter = "Unsupported character '{0}' at position {1} near \"{2}\".";
    internal const string UnsupportedKeyword = "Unsupported keyword \"{0}\" at position {1} near \"{2}\".";
    internal const string UnsupportedOperator = "Unsupported operator \"{0}\" at position {1} near \"{2}\".";
    internal const string UnsupportedToken = "Unsupported token \"{0}\" at position {1} near \"{2}\".";
    internal const string UnsupportedParameterList = "Unsupported parameter list at position {1} near \"{2}\".";
    internal const string MissingToken = "A token is missing \"{0}\" at position {1} near \"{2}\".";

    /// <summary>
    /// Uses tokenText as given, without escaping its double quotes, unlike the other token-based
    /// helpers.
    /// </summary>
    internal static EvalException ErrorAtToken(string message, string tokenText, TokenInfo token)
    {
        return CreateError(message, token.ParserText, tokenText, token.StartPosition);
    }

    /// <summary>
    /// Uses the token's own string form as {0}, with each double quote escaped as \" so it does not
    /// break the quoted token in the message.
    /// </summary>
    internal static EvalException ErrorAtTokenQuoted(string message, TokenInfo token)
    {
        return CreateError(message, token.ParserText, token.ToString().Replace("\"", "\\\""), token.StartPosition);
    }

    /// <summary>
    /// Same as ErrorAtTokenQuoted, but the caller supplies the text shown as {0} instead of the
    /// token's string form.
    /// </summary>
    internal static EvalException ErrorWithText(string message, TokenInfo token, string text)
    {
        return CreateError(message, token.ParserText, text.Replace("\"", "\\\""), token.StartPosition);
    }

    /// <summary>
    /// The exception's Message fills {3}, so this pairs with templates that have that slot.
    /// </summary>
    internal static EvalException ErrorWithInner(string message, Exception exception, TokenInfo token)
    {
        return CreateError(message, token.ParserText, token.ToString().Replace("\"", "\\\""), token.StartPosition, exception);
    }

    /// <summary>
    /// Takes the text and position directly instead of a token; the token slot is filled with an
    /// empty string.
    /// </summary>
    internal static EvalException ErrorAtPosition(string message, StringBuilder builder, int startPosition)
    {
        return CreateError(message, builder, "", startPosition);
    }

    internal static EvalException CreateError(string message, StringBuilder builder, string token, int startPosition, Exception? innerException = null)
    {
        // Despite its name this is a length: at most 25 characters from startPosition to the end
        // of the text. For example, text of length 30 with startPosition 10 gives min(25, 20) = 20
        // characters. A position at the very end gives an empty snippet.
        var startIndex = Math.Min(25, builder.Length - startPosition);

        var nearText = builder.ToString(startPosition, startIndex);

        // Quotes in the snippet are escaped before it goes into {2}. Only the inner exception's
        // message is passed, and {3} is an empty string when there is none.
        return new EvalException(string.Format(message, token, startPosition, nearText.Replace("\"", "\\\""), innerException is not null ? innerException.Message : ""))
        {
            // Holds the same escaped snippet that appears in the message, so callers can read it
            // without parsing the message text.
            NearText = nearText.Replace("\"", "\\\""),
            StartPosition = startPosition,
            Token = token
        };
    }
}
