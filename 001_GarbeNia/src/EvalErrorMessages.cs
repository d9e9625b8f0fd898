/*
 * Builds the exceptions the expression parser throws, turning a message template plus parser text
 * and a position into a formatted message. In the templates, {0} is the token or operator text,
 * {1} the position, {2} the text near that position and {3} an inner exception's message, and any
 * template may leave some of them out. The Create helpers take the parser text and start position
 * from a TokenInfo, or receive them directly, and pass them to BuildEvalException. That method
 * formats the message and also sets NearText, StartPosition and Token on the new EvalException.
 */
using System;
using System.Text;
using Z.Internal.CodeAnalysis.CSharp;
using Z.Internal.Compiler.Shared;

internal static class EvalErrorMessages
{
    internal const string MissingLeftExpressionForBinary = @"Missing left expression for binary keyword or operator ""{0}"" at position {1} near ""{2}"".";
    internal const string MissingRightExpressionForBinary = @"Missing right expression for binary keyword or operator ""{0}"" at position {1} near ""{2}"".";
    /// <summary>
    /// Templates without {0} still receive the token argument, and string.Format ignores arguments
    /// that have no placeholder.
    /// </summary>
    internal const string MissingSwitchCaseColon = @"Missing colon operator ':' for switch case expression at position {1} near ""{2}"".";
    internal const string MissingTernaryColon = @"Missing colon operator ':' for ternary expression at position {1} near ""{2}"".";
    internal const string MissingGenericCloseOperator = @"Missing operator '>' for generic type at position {1} near ""{2}"".";
    internal const string MissingLeftExpressionForUnary = @"Missing left expression for unary keyword or operator ""{0}"" at position {1} near ""{2}"".";
    internal const string MissingRightExpressionForUnary = @"Missing right expression for unary keyword or operator ""{0}"" at position {1} near ""{2}"".";
    internal const string MissingWhileInDoStatement = @"Missing while keyword in ""do"" statement. Found instead keyword ""{0}"" at position {1} near ""{2}"".";
    /// <summary>
    /// This is the only template with {3}, which is filled from the inner exception's Message, or
    /// with an empty string when no exception is passed.
    /// </summary>
    internal const string UnexpectedGeneralErrorWithToken = @"Unexpected general error occured with token ""{0}"" at position {1} near ""{2}"". See inner exception: {3}";
    internal const string UnexpectedGeneralError = @"Unexpected general error occured.";
    internal const string UnexpectedManyExpressionInSwitch = @"Unexpected many ""{0}"" expression in switch statement at position {1} near ""{2}"".";
    internal const string UnexpectedParserEndWithUnresolvedToken = @"Unexpected parser end  with unresolved token left ""{0}"" at position {1} near ""{2}"".";
    internal const string UnexpectedEndOfStringLiteral = @"Unexpected end of string with unclosed string at position {1} near ""{2}"".";
    internal const string UnexpectedMissingStringInRegion = @"Unexpected text after '#region' or '#endregion' at position {1} near ""{2}"".";
    internal const string UnexpectedUnhandledExpression = @"Unexpected unhandled expression ""{0}"" at position {1} near ""{2}"".";
    internal const string UnexpectedLeftExpressionForPreUnary = @"Unexpected left expression for pre unary keyword or operator ""{0}"" at position {1} near ""{2}"".";
    internal const string UnrecognizedEscapeSequence = @"Unrecognized escape sequence ""{0}"" at position {1} near ""{2}"".";
    internal const string UnsupportedCharacter = @"Unsupported character '{0}' at position {1} near ""{2}"".";
    internal const string UnsupportedKeyword = @"Unsupported keyword ""{0}"" at position {1} near ""{2}"".";
    internal const string UnsupportedOperator = @"Unsupported operator ""{0}"" at position {1} near ""{2}"".";
    internal const string UnsupportedToken = @"Unsupported token ""{0}"" at position {1} near ""{2}"".";
    internal const string UnsupportedParameterList = @"Unsupported parameter list at position {1} near ""{2}"".";
    internal const string TokenMissingText = @"A token is missing ""{0}"" at position {1} near ""{2}"".";
    internal const string ErrorPositionText = @"The error happened at position {1} near ""{2}"".";
    /// <summary>
    /// It has no placeholders and no braces, so string.Format returns it unchanged whatever
    /// arguments it is given.
    /// </summary>
    internal const string InvalidExpressionTermComma = "Invalid expression term ',' (this error is usually caused when a value is missed after a coma such as `MyMethodName(value1,)`.";

    /// <summary>
    /// operatorText fills {0} and Token exactly as given, without the quote escaping that the other
    /// token helpers apply.
    /// </summary>
    internal static EvalException CreateEvalExceptionAtToken(string messageText, string operatorText, TokenInfo tokenInfo)
    {
        return BuildEvalException(messageText, tokenInfo.ParserText, operatorText, tokenInfo.StartPosition);
    }

    /// <summary>
    /// {0} becomes the token's string form with each " changed to \" so it fits inside the quoted
    /// slot of the template.
    /// </summary>
    internal static EvalException CreateEvalExceptionForToken(string messageText, TokenInfo tokenInfo)
    {
        return BuildEvalException(messageText, tokenInfo.ParserText, tokenInfo.ToString().Replace("\"", "\\\""), tokenInfo.StartPosition);
    }

    /// <summary>
    /// startPositionText only fills the {0} slot after quote escaping, while the position and the
    /// near-text excerpt still come from the token's StartPosition.
    /// </summary>
    internal static EvalException CreateEvalExceptionWithText(string messageText, TokenInfo tokenInfo, string startPositionText)
    {
        return BuildEvalException(messageText, tokenInfo.ParserText, startPositionText.Replace("\"", "\\\""), tokenInfo.StartPosition);
    }

    /// <summary>
    /// Only ex.Message reaches the result, through {3}, and ex itself is not attached to the
    /// created exception.
    /// </summary>
    internal static EvalException CreateEvalExceptionWithInner(string messageText, Exception ex, TokenInfo tokenInfo)
    {
        return BuildEvalException(messageText, tokenInfo.ParserText, tokenInfo.ToString().Replace("\"", "\\\""), tokenInfo.StartPosition, ex);
    }

    /// <summary>
    /// With no token, {0} and Token are empty and the excerpt starts at currentPosition in
    /// parserText.
    /// </summary>
    internal static EvalException CreateEvalExceptionAtPosition(string messageText, StringBuilder parserText, int currentPosition)
    {
        return BuildEvalException(messageText, parserText, "", currentPosition);
    }

    /// <summary>
    /// The excerpt holds at most 25 characters from currentPosition: with a 30-character text at
    /// position 10, Math.Min(25, 20) gives characters 10 to 29, and at position 0 of a
    /// 100-character text it gives 25. currentPosition must lie between 0 and parserText.Length, or
    /// StringBuilder.ToString throws ArgumentOutOfRangeException, and at the end of the text the
    /// excerpt is empty.
    /// </summary>
    internal static EvalException BuildEvalException(string messageText, StringBuilder parserText, string operatorText, int currentPosition, Exception ex = null)
    {
        var totalLength = Math.Min(25, parserText.Length - currentPosition);
        var text = parserText.ToString(currentPosition, totalLength);

        return new EvalException(string.Format(messageText, operatorText, currentPosition, text.ToString().Replace("\"", "\\\""), (ex == null ? "" : ex.Message)))
        {
            // NearText holds the same quote-escaped excerpt used for {2}, so the message and the
            // property match.
            NearText = text.ToString().Replace("\"", "\\\""),
            StartPosition = currentPosition,
            Token = operatorText
        };
    }
}
