/*
 * Builds EvalException instances for expression parsing and compilation errors from a set of
 * message constants, most of them String.Format templates. CreateError walks a syntax tree to find
 * a node that carries a token. When it finds one, it appends a position template and hands off to
 * CreateErrorWithContext, which fills in the token text, its start position and up to 25
 * characters of nearby source. CreateTypeError and CreateTwoTypeError put operator and type names
 * into a template and then take the same path. The factories return the exception and the caller
 * throws it, as RequireNonNullExpression does.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Z.Expressions.Compiler.Shared;
using Z.Expressions.CodeAnalysis;

internal class ErrorMessages
{
    #region Messages

    /// <summary>
    /// Constants with no placeholders are used as plain text. Those containing {0}, {1} or {2} are
    /// templates that need String.Format with at least as many arguments as their highest slot.
    /// </summary>
    internal const String ContactSupportNotice = "Contact our support team for more information or if you believe it's an error on our part: support@vendor.example";
    internal const String GeneralErrorMessage = "Oops! A general error has occurred.Contact our support team for more information or if you believe it's an error on our part: support@vendor.example";
    internal const String NotSupportedMessage = "Oops! something is not yet supported.Contact our support team for more information or if you believe it's an error on our part: support@vendor.example";
    internal const String TypeNotFoundMessage = "Oops! The type could not be found. Contact our support team for more information or if you believe it's an error on our part: support@vendor.example";
    internal const String LeftExpressionMessage = "Oops! The expression cannot have a left expression.Contact our support team for more information or if you believe it's an error on our part: support@vendor.example";
    internal const String UnresolvedRightExpressionMessage = "Oops! All expression at the right must be resolved.Contact our support team for more information or if you believe it's an error on our part: support@vendor.example";
    internal const String AmbiguousMemberMessage = "Oops! An ambigious member has been found.Contact our support team for more information or if you believe it's an error on our part: support@vendor.example";
    /// <summary>
    /// {0} appears twice but is filled by a single argument, the type name.
    /// </summary>
    internal const String ShortCircuitOperatorMessage = "In order to be applicable as a short circuit operator a user-defined logical operator ('{0}.operator |({0}, {0})') must have the same return type and parameter types";
    internal const String ParameterCountInvalidMessage = "Oops! The parameter count is invalidContact our support team for more information or if you believe it's an error on our part: support@vendor.example";
    internal const String MethodNotFoundMessage = "Oops! The method could not be found.Contact our support team for more information or if you believe it's an error on our part: support@vendor.example";
    /// <summary>
    /// CreateError appends this after the caller's message, and CreateErrorWithContext fills {0}
    /// with the token text, {1} with its start position and {2} with the nearby source text.
    /// </summary>
    internal const String ExpressionErrorAtPositionMessage = "The error occurred for expression \"{0}\" at position {1} near \"{2}\".";
    /// <summary>
    /// Has the same three slots as ExpressionErrorAtPositionMessage, so it fits the arguments
    /// CreateErrorWithContext supplies.
    /// </summary>
    internal const String UnexpectedJumpKeywordMessage = "Unexpected unresolved jump for keyword or operator \"{0}\" at position {1} near \"{2}\".";
    internal const String UnexpectedJumpMessage = "Unexpected unresolved jump";
    internal const String ManagedTypeSizeMessage = "Cannot take the size of a variable of a managed type {0}";
    /// <summary>
    /// Fits CreateTwoTypeError: {0} is the operator, and {1} and {2} are the two operand types.
    /// </summary>
    internal const String AmbiguousOperatorMessage = "Operator '{0}' is ambiguous on operands of type '{1}' and '{2}'";
    internal const String IntegralConstantTooLargeMessage = "Integral constant is too large";
    internal const String UlongNegationMessage = "Operator '-' cannot be applied to operand of type 'ulong'";
    internal const String InaccessibleMemberMessage = "{0} is inaccessible due to its protection level. At position {1} near \"{2}\"";
    internal const String OperatorNotApplicableToOperandsMessage = "Operator '{0}' cannot be applied to operands of type '{1}' and '{2}'";
    internal const String DecimalToByteConversionMessage = "Cannot implicitly convert type 'decimal' to 'byte'. An explicit conversion exists (are you missing a cast?)";
    internal const String CheckedOverflowMessage = "The operation overflows at compile time in checked mode";
    /// <summary>
    /// Fits CreateTypeError: {0} is the operator and {1} is the operand type.
    /// </summary>
    internal const String OperatorNotApplicableToOperandMessage = "Operator '{0}' cannot be applied to operand of type '{1}'";
    internal const String DecimalConstantFailedMessage = "Evaluation of the decimal constant expression failed";
    internal const String LocalNameConflictMessage = "A local or parameter named '{0}' cannot be declared in this scope because that name is used in an enclosing local scope to define a local or parameter";
    internal const String LabelShadowedMessage = "The label '{0}' shadows another label by the same name in a contained scope";
    internal const String NamedArgumentOrderMessage = "Named argument specifications must appear after all fixed arguments have been specified";
    internal const String NoApplicableMemberMessage = "Oops! No applicable member has been found for the expression";
    internal const String AmbiguousMatchMessage = "Oops! Ambiguous match found for: '{0}'";
    internal const String InvalidRangeExpressionMessage = "Oops! The range expression is invalid. Valid format: '1..100'";
    internal const String MemberNotSafeMessage = "Oops! The following member '{0}' is not supported in safe mode. The member must be registered";
    internal const String TypeNotRegisteredMessage = "Oops! This '{0}' type could not be found. Only common type are registered by default. At position {1} near \"{2}\". Make sure the type you are using is registered: https://docs.example/register-unregister";
    /// <summary>
    /// Unlike TypeNotRegisteredMessage, this has no {0}, so given the three context arguments it
    /// drops the token text and shows only the position and nearby text.
    /// </summary>
    internal const String CommonTypeNotFoundMessage = "Oops! The type could not be found. Only common type are registered by default. At position {1} near \"{2}\". Make sure the type you are using is registered: https://docs.example/register-unregister";
    internal const String UnimplementedMethodMessage = "Oops! We forgot to implement a method required by your scenario. Please report us the full stack trace: support@vendor.example";

    #endregion

    #region CreateError

    /// <summary>
    /// Searches from the node for one that carries a token, trying Left first, then Right, then the
    /// first child, and finally the node's LastOperator. If no token is found, the plain message is
    /// returned without position context.
    /// </summary>
    internal static EvalException CreateError(string msg, SyntaxNode node)
    {
        // This is the result when node is null or no token is found: the message as given, with no
        // position.
        var retval = new EvalException(msg);
        var syntaxNode = node;
        if (syntaxNode != null)
        {
            // throwCurrentNode ends the loop when a tokenless node has no Left, Right or child to
            // descend into. jumpedToLastOperator limits the LastOperator jump to one use, so the
            // walk cannot keep returning to it.
            bool throwCurrentNode = false;
            bool jumpedToLastOperator = false;
            while (syntaxNode.Token == null && !throwCurrentNode)
            {
                if (syntaxNode.Left != null)
                {
                    syntaxNode = syntaxNode.Left;
                    continue;
                }

                if (syntaxNode.Right != null)
                {
                    syntaxNode = syntaxNode.Right;
                    continue;
                }

                if (syntaxNode.Nodes != null && syntaxNode.Nodes.Count > 0)
                {
                    syntaxNode = syntaxNode.Nodes[0];
                    continue;
                }

                // The jump to the original node's LastOperator is taken only once; after it, a
                // node with no token and nothing below it ends the search.
                if (node.LastOperator != null && node.LastOperator != node && !jumpedToLastOperator)
                {
                    // The walk restarts from LastOperator and descends from there in the same
                    // Left, Right, first-child order.
                    syntaxNode = node.LastOperator;
                    jumpedToLastOperator = true;
                    continue;
                }

                throwCurrentNode = true;
            }
            // The loop can also stop on a node without a token, so the token is checked again
            // before any context is added.
            if (syntaxNode.Token != null)
            {
                // The joined text becomes one format string. For example, 'Oops! The current
                // expression is null' with token x at position 4 and nearby text 'x + 1' yields
                // '... is null. The error occurred for expression "x" at position 4 near "x + 1".'
                // Any placeholders already in msg are filled by the same three arguments.
                retval = CreateErrorWithContext(msg + ". " + ExpressionErrorAtPositionMessage, syntaxNode);
            }
        }

        return retval;
    }

    internal static EvalException CreateErrorWithContext(String msg, SyntaxNode node)
    {
        // Requires node.Token to be non-null, which CreateError checks before calling.
        var token = node.Token;

        // Takes at most 25 characters from the token's start, capped by the text that remains. For
        // example, a 40-character text with the token at 30 gives min(25, 10) = 10 characters. A
        // start past the end makes this negative and fails the first test.
        var nearLength = Math.Min(25, token.ParserText.Length - token.startPosition);
        String nearText = "";
        if (nearLength >= 0 && token.ParserText.Length >= token.startPosition + nearLength)
        {
            nearText = token.ParserText.ToString(token.startPosition, nearLength);
        }
        else if (token.ParserText.Length >= token.startPosition + 5)
        {
            nearText = token.ParserText.ToString(token.startPosition, 5);
        }
        else
        {
            // Reached when the token's start position lies beyond the end of the parsed text.
            nearText = "(Unknown)";
        }

        // Double quotes in the token and nearby text are escaped as \" because the templates wrap
        // both in quotes. The same escaped values are stored on the exception's Token and NearText
        // properties, beside the unescaped StartPosition.
        return new EvalException(String.Format(msg, token.ToString().Replace("\"", "\\\""), token.startPosition, nearText.Replace("\"", "\\\"")))
        { NearText = nearText.Replace("\"", "\\\""), StartPosition = token.startPosition, Token = token.ToString().Replace("\"", "\\\"") };
    }

    #endregion

    #region CreateTypeError

    internal static EvalException CreateTypeError(String msg, String type, Type valueA, SyntaxNode node)
    {
        // Fills {0} with type, which serves as the operator text in templates such as
        // OperatorNotApplicableToOperandMessage, and {1} with valueA as rendered by
        // BindingFlagsHelper.FormatCode. CreateError then adds the position context.
        return CreateError(String.Format(msg, type, BindingFlagsHelper.FormatCode(valueA)), node);
    }

    internal static EvalException CreateTwoTypeError(String msg, String type, Type valueA, Type valueB, SyntaxNode node)
    {
        // Works like CreateTypeError but puts a second operand type in {2}, matching two-operand
        // templates such as AmbiguousOperatorMessage.
        return CreateError(String.Format(msg, type, BindingFlagsHelper.FormatCode(valueA), BindingFlagsHelper.FormatCode(valueB)), node);
    }

    #endregion

    #region RequireNonNullExpression

    /// <summary>
    /// Returns true or throws and never returns false, so it can sit inside a boolean condition as
    /// an assertion.
    /// </summary>
    internal static Boolean RequireNonNullExpression(Expression expression, SyntaxNode node)
    {
        if (expression == null) { throw CreateError("Oops! The current expression is null", node); }
        return true;
    }

    #endregion
}
