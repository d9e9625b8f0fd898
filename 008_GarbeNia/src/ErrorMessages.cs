/*
 * Builds parser and lexer errors as EvalException instances from message templates. Each template
 * is filled by string.Format in a fixed order: the token text as {0}, the position as {1}, a short
 * source snippet starting at that position as {2}, and, where used, an inner exception message as
 * {3}. The token-based helpers take the source buffer and position from a TokenInfo and pass them
 * to CreateError. CreateError also stores the snippet, position and token on the exception, so
 * callers can read them without parsing the message.
 */
using System;
using System.Text;
using Z.Internal.CodeAnalysis.CSharp;
using Z.Internal.Compiler.Shared;

#pragma warning disable 1591

internal static class ErrorMessages
{
    #region I18n

    /// <summary>
    /// Every template receives all four arguments, even one that omits a slot such as {0}.
    /// string.Format ignores unused arguments, so all templates can share one argument order.
    /// </summary>
    internal const string MissingLeftBinaryOperand = "Missing left expression for binary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    internal const string MissingRightBinaryOperand = "Missing right expression for binary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    internal const string MissingSwitchColon = "Missing colon operator ':' for switch case expression at position {1} near \"{2}\".";
    internal const string MissingTernaryColon = "Missing colon operator ':' for ternary expression at position {1} near \"{2}\".";
    internal const string MissingGenericCloseOperator = "Missing operator '>' for generic type at position {1} near \"{2}\".";
    internal const string MissingLeftUnaryOperand = "Missing left expression for unary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    internal const string MissingRightUnaryOperand = "Missing right expression for unary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    internal const string MissingWhileInDoStatement = "Missing while keyword in \"do\" statement. Found instead keyword \"{0}\" at position {1} near \"{2}\".";
    internal const string UnexpectedTokenError = "Unexpected general error occured with token \"{0}\" at position {1} near \"{2}\". See inner exception: {3}";
    internal const string UnexpectedGeneralError = "Unexpected general error occured.";
    internal const string UnexpectedManySwitchExpression = "Unexpected many \"{0}\" expression in switch statement at position {1} near \"{2}\".";
    internal const string UnexpectedParserEnd = "Unexpected parser end  with unresolved token left \"{0}\" at position {1} near \"{2}\".";
    internal const string UnclosedString = "Unexpected end of string with unclosed string at position {1} near \"{2}\".";
    internal const string UnexpectedRegionText = "Unexpected text after '#region' or '#endregion' at position {1} near \"{2}\".";
    internal const string UnhandledExpression = "Unexpected unhandled expression \"{0}\" at position {1} near \"{2}\".";
    internal const string UnexpectedPreUnaryOperand = "Unexpected left expression for pre unary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    internal const string UnrecognizedEscapeSequence = "Unrecognized escape sequence \"{0}\" at position {1} near \"{2}\".";
    internal const string UnsupportedCharacter = "Unsupported character '{0}' at position {1} near \"{2}\".";
    internal const string UnsupportedKeyword = "Unsupported keyword \"{0}\" at position {1} near \"{2}\".";
    internal const string UnsupportedOperator = "Unsupported operator \"{0}\" at position {1} near \"{2}\".";
    internal const string UnsupportedToken = "Unsupported token \"{0}\" at position {1} near \"{2}\".";
    internal const string UnsupportedParameterList = "Unsupported parameter list at position {1} near \"{2}\".";
    internal const string MissingToken = "A token is missing \"{0}\" at position {1} near \"{2}\".";

	internal const string ErrorPosition = "The error happened at position {1} near \"{2}\".";
	/// <summary>
	/// Has no placeholders, so formatting returns it unchanged.
	/// </summary>
	internal const string InvalidTrailingComma = "Invalid expression term ','" 
		+ " (this error is usually caused when a value is missed after a coma such as `MyMethodName(value1,)`.";

    #endregion

    #region Exception

    internal static EvalException CreateTokenError(string message, string token, TokenInfo tokenInfo)
    {
        // Unlike the other token helpers, this one passes the token text as given, without
        // escaping its double quotes. That text fills both {0} and the Token property.
        return CreateError(message, tokenInfo.ParserText, token, tokenInfo.Position);
    }

    internal static EvalException CreateTokenDescriptionError(string message, TokenInfo token)
    {
        return CreateError(message, token.ParserText, token.ToString().Replace("\"", "\\\""), token.Position);
    }
    
    internal static EvalException CreateTokenMessageError(string message, TokenInfo token, string actualToken)
    {
        return CreateError(message, token.ParserText, actualToken.Replace("\"", "\\\""), token.Position);
    }

    internal static EvalException CreateTokenExceptionError(string message, Exception innerException, TokenInfo token)
    {
        // Only the inner exception's Message is used, and it fills the {3} slot. The escaped token
        // description fills {0}.
        return CreateError(message, token.ParserText, token.ToString().Replace("\"", "\\\""), token.Position, innerException);
    }
    
    internal static EvalException CreatePositionError(string message, StringBuilder bufferCode, int currentIndex)
    {
        // Passes an empty token, for errors located by a raw index into the buffer rather than by
        // a token. Templates that use {0} then show empty quotes.
        return CreateError(message, bufferCode, "", currentIndex);
    }

    internal static EvalException CreateError(string message, StringBuilder bufferCode, string token, int currentIndex, Exception innerException = null)
    {
        // Takes at most 25 characters from currentIndex onward, cut off at the buffer end. For
        // example, a 30-character buffer and index 20 give a length of 10. currentIndex must lie
        // between 0 and the buffer length, or StringBuilder.ToString throws.
        var length = Math.Min(25, bufferCode.Length - currentIndex);
        var text = bufferCode.ToString(currentIndex, length);

        // Double quotes in the snippet are escaped as \" both in the message and in NearText. This
        // keeps the quoted near-text in the templates balanced.
        return new EvalException(string.Format(message, token, currentIndex, text.Replace("\"", "\\\""), innerException != null ? innerException.Message : ""))
        {
            NearText = text.Replace("\"", "\\\""),
            StartPosition = currentIndex,
            Token = token
        };
    }

    #endregion
}
