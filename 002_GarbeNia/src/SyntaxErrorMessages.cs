/// <summary>
/// This class is all about Errors and Exception for operations simple lexical/syntax/code analysis and more.
/// </summary>
internal static class SyntaxErrorMessages
{
    /// <summary>
    /// Placeholders are filled by CreateErrorCore: {0} is the token value, {1} is the position, {2}
    /// is the near text and {3} is the inner exception message. A message may leave any of them
    /// out. For example, ErrorPositionMessage uses only {1} and {2}.
    /// </summary>
    internal const string MissingBinaryLeftMessage = "Missing left expression for binary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    internal const string MissingBinaryRightMessage = "Missing right expression for binary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    /// <summary>
    /// This message has no {0}, so the token value passed in is dropped from the text. It is still
    /// kept in the Token property.
    /// </summary>
    internal const string MissingSwitchColonMessage = "Missing colon operator ':' for switch case expression at position {1} near \"{2}\".";
    internal const string MissingTernaryColonMessage = "Missing colon operator ':' for ternary expression at position {1} near \"{2}\".";
    internal const string MissingGenericCloseMessage = "Missing operator '>' for generic type at position {1} near \"{2}\".";
    internal const string MissingUnaryLeftMessage = "Missing left expression for unary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    /// <summary>
    /// Have you forgot to give a expression after this token?
    /// </summary>
    internal const string MissingUnaryRightMessage = "Missing right expression for unary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    internal const string MissingWhileKeywordMessage = "Missing while keyword in \"do\" statement. Found instead keyword \"{0}\" at position {1} near \"{2}\".";
    /// <summary>
    /// {0} represent the token value near the error position
    /// {1} represent the position on the string expression where the error occured
    /// {2} represent the token value from the position where the text is displayed
    /// {3} represent the error message from the inner exception
    /// </summary>
    internal const string UnexpectedTokenErrorMessage = "Unexpected general error occured with token \"{0}\" at position {1} near \"{2}\". See inner exception: {3}";
    internal const string UnexpectedGeneralErrorMessage = "Unexpected general error occured.";
    internal const string UnexpectedManySwitchExpressionMessage = "Unexpected many \"{0}\" expression in switch statement at position {1} near \"{2}\".";
    /// <summary>
    /// The double space is part of the message text, so any matching against this text must include
    /// it.
    /// </summary>
    internal const string UnexpectedParserEndMessage = "Unexpected parser end  with unresolved token left \"{0}\" at position {1} near \"{2}\".";
    /// <summary>
    /// When parsing a string online per example "str1" + "str2" where str2 is not closed
    /// the final string became \"str1\" + "str2 without the close double quote
    /// Per example the "str2 should normally become \"str2\"
    /// </summary>
    internal const string UnclosedStringMessage = "Unexpected end of string with unclosed string at position {1} near \"{2}\".";
    internal const string UnexpectedRegionTextMessage = "Unexpected text after '#region' or '#endregion' at position {1} near \"{2}\".";
    /// <summary>
    /// In general, this error occurs due to missing punctuation, brace, parenthesis or improper arrangement
    /// of left and right expression
    /// </summary>
    internal const string UnhandledExpressionMessage = "Unexpected unhandled expression \"{0}\" at position {1} near \"{2}\".";
    internal const string UnexpectedPreUnaryLeftMessage = "Unexpected left expression for pre unary keyword or operator \"{0}\" at position {1} near \"{2}\".";
    internal const string UnrecognizedEscapeMessage = "Unrecognized escape sequence \"{0}\" at position {1} near \"{2}\".";
    /// <summary>
    /// This error handles characters that are not part of the tokenization
    /// right sub chars and operators for the lexical analysis.
    /// </summary>
    internal const string UnsupportedCharacterMessage = "Unsupported character '{0}' at position {1} near \"{2}\".";
    internal const string UnsupportedKeywordMessage = "Unsupported keyword \"{0}\" at position {1} near \"{2}\".";
    internal const string UnsupportedOperatorMessage = "Unsupported operator \"{0}\" at position {1} near \"{2}\".";
    internal const string UnsupportedTokenMessage = "Unsupported token \"{0}\" at position {1} near \"{2}\".";
    /// <summary>
    /// This error is used when a parameter is misordered and therefore raise a syntax analysis error
    /// Per example UnitTestMethodWithTheories(\"data 1\", myValue => {}, false) is correct
    /// but the same unit test method with the same parameters arranged in a wrong order could raise this error. 
    /// </summary>
    internal const string UnsupportedParameterListMessage = "Unsupported parameter list at position {1} near \"{2}\".";
    /// <summary>
    /// A token can be a left expression, a comma, a curly brace, a parenthesis
    /// or can be any kind of right and left expression symbol token.
    /// </summary>
    internal const string MissingTokenMessage = "A token is missing \"{0}\" at position {1} near \"{2}\".";
    internal const string ErrorPositionMessage = "The error happened at position {1} near \"{2}\".";
    /// <summary>
    /// This message has no placeholders, so string.Format leaves it as written.
    /// </summary>
    internal const string InvalidCommaTermMessage = "Invalid expression term ',' (this error is usually caused when a value is missed after a coma such as `MyMethodName(value1,)`.";
    /// <summary>
    /// Generate a new EvalException with a token and a custom message
    /// </summary>
    /// <param name="message">Custom message error</param>
    /// <param name="errorTokenValue">Custom token error value</param>
    /// <param name="token">Token that is responsible of the error</param>
    /// <returns>A new EvalException</returns>
    internal static Persistence.Internal.Compiler.Shared.EvalException CreateTokenError(string message, string errorTokenValue, Persistence.Internal.CodeAnalysis.CSharp.TokenInfo token)
    {
        // The token value is used as given, with no quote escaping, unlike CreateTextError. The
        // position comes from token.avz.
        return CreateErrorCore(message, token.ParserText, errorTokenValue, token.avz);
    }

    /// <summary>
    /// Generate a new EvalException with a token and a predefined message constant
    /// </summary>
    /// <param name="message">Predefined message constant (see SyntaxErrorMessages)</param>
    /// <param name="token">Token token that is responsible of the error</param>
    /// <returns>A new EvalException</returns>
    internal static Persistence.Internal.Compiler.Shared.EvalException CreateTokenTextError(string message, Persistence.Internal.CodeAnalysis.CSharp.TokenInfo token)
    {
        // Quotes in the token text are escaped so they read clearly inside the quoted {0}
        // placeholder.
        return CreateErrorCore(message, token.ParserText, token.ToString().Replace("\"", "\\\""), token.avz);
    }

    /// <summary>
    /// Generate a new EvalException with a token, a predefined message constant and a custom token error
    /// </summary>
    /// <param name="message">Predefined message constant (see SyntaxErrorMessages)</param>
    /// <param name="token">token that is responsible of the error</param>
    /// <param name="errorTokenValue">Custom token error value</param>
    /// <returns>A new EvalException</returns>
    internal static Persistence.Internal.Compiler.Shared.EvalException CreateTextError(string message, Persistence.Internal.CodeAnalysis.CSharp.TokenInfo token, string errorTokenValue)
    {
        // errorTokenValue must not be null, since Replace is called on it.
        return CreateErrorCore(message, token.ParserText, errorTokenValue.Replace("\"", "\\\""), token.avz);
    }

    /// <summary>
    /// Generate a new EvalException with a token, a predefined message constant and a custom token error plus an inner exception
    /// </summary>
    /// <param name="message">Predefined message constant (see SyntaxErrorMessages)</param>
    /// <param name="ex">Inner exception which raised the error</param>
    /// <param name="token">token that is responsible of the error</param>
    /// <returns>A new EvalException</returns>
    internal static Persistence.Internal.Compiler.Shared.EvalException CreateWrappedTokenError(string message, System.Exception ex, Persistence.Internal.CodeAnalysis.CSharp.TokenInfo token)
    {
        // The inner exception message fills {3}. Only UnexpectedTokenErrorMessage uses that slot.
        return CreateErrorCore(message, token.ParserText, token.ToString().Replace("\"", "\\\""), token.avz, ex);
    }

    /// <summary>
    /// Generate a new EvalException with a predefined message constant and an overview string where the error happened
    /// </summary>
    /// <param name="message">Predefined message constant (see SyntaxErrorMessages)</param>
    /// <param name="overview">Overview string expression to evaluate</param>
    /// <param name="pos">Last position in the string expression</param>
    /// <returns>A new EvalException</returns>
    internal static Persistence.Internal.Compiler.Shared.EvalException CreatePositionError(string message, System.Text.StringBuilder overview, int pos)
    {
        // Passes an empty token value, so messages that use {0} show an empty quoted token.
        return CreateErrorCore(message, overview, "", pos);
    }

    /// <summary>
    /// Generate a new EvalException with a predefined message constant, an overview string and more additional custom message and inner exception info if necessary
    /// </summary>
    /// <param name="message">Predefined message constant (see SyntaxErrorMessages)</param>
    /// <param name="overview">Overview string expression to evaluate</param>
    /// <param name="errorTokenValue">Custom token token error value to evaluate</param>
    /// <param name="pos">Last position in the string expression</param>
    /// <param name="ex">Inner exception which raise the error of this exception</param>
    /// <returns>A new EvalException</returns>
    internal static Persistence.Internal.Compiler.Shared.EvalException CreateErrorCore(string message, System.Text.StringBuilder overview, string errorTokenValue, int pos, System.Exception ex = null)
    {
        // The near text is at most 25 characters from pos. pos must lie between 0 and
        // overview.Length, or ToString throws. For example, if pos equals Length, the length is 0
        // and the near text is empty.
        int length = System.Math.Min(25, overview.Length - pos);
        string nearText = overview.ToString(pos, length);
        string text = message;
        // Quotes in the near text are escaped to match the escaped token value. A missing {3} slot
        // just leaves the inner message unused.
        text = string.Format(text, errorTokenValue, pos, nearText.Replace("\"", "\\\""), (ex == null ? "" : ex.Message));
        // NearText holds the escaped text, while Token keeps errorTokenValue exactly as passed.
        return new Persistence.Internal.Compiler.Shared.EvalException(text)
        {
            NearText = nearText.Replace("\"", "\\\""),
            StartPosition = pos,
            Token = errorTokenValue
        };
    }
}
