/*
 * Creates parser rules that report an empty node as found when the current token matches given
 * kinds or when a predicate holds for the parser. Each rule stores its check as a delegate in
 * Handlers. The delegate receives a callback, sets Result to ExpressionParser.NoNode for the
 * parser state and sets Found. Both factory methods leave the three boolean flags false.
 */
using System;
using System.Linq;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeAnalysis.CSharp;

internal class SyntaxFixupRules
{
    /// <summary>
    /// Multicast delegate; += on the initially null field creates it, and more handlers can be
    /// chained onto it.
    /// </summary>
    internal Action<ParserCallback<SyntaxParser, SyntaxNode>> Handlers;
    internal bool IsCallArgumentList;
    internal bool IsGenericArgumentList;
    internal bool IsInitializer;

    internal static SyntaxFixupRules ForKinds(params SyntaxKind[] kinds)
    {
        var result = new SyntaxFixupRules();

        // Handlers for one, two and three kinds test the captured array directly with ||; longer
        // lists fall back to LINQ Any.
        if (kinds.Length == 1)
        {
            result.Handlers += t =>
            {
                if (t.State.IsCurrentToken(kinds[0]))
                {
                    t.Result = ExpressionParser.NoNode(t.State);
                    t.Found = true;
                }
            };
        }
        else if (kinds.Length == 2)
        {
            result.Handlers += t =>
            {
                if (t.State.IsCurrentToken(kinds[0]) || t.State.IsCurrentToken(kinds[1]))
                {
                    t.Result = ExpressionParser.NoNode(t.State);
                    t.Found = true;
                }
            };
        }
        else if (kinds.Length == 3)
        {
            result.Handlers += t =>
            {
                if (t.State.IsCurrentToken(kinds[0]) || t.State.IsCurrentToken(kinds[1]) || t.State.IsCurrentToken(kinds[2]))
                {
                    t.Result = ExpressionParser.NoNode(t.State);
                    t.Found = true;
                }
            };
        }
        else
        {
            result.Handlers += t =>
            {
                // With an empty kinds array Any returns false, so this rule never matches.
                if (kinds.Any(kind => t.State.IsCurrentToken(kind)))
                {
                    t.Result = ExpressionParser.NoNode(t.State);
                    t.Found = true;
                }
            };
        }

        return result;
    }

    internal static SyntaxFixupRules ForPredicate(Func<SyntaxParser, bool> predicate)
    {
        var result = new SyntaxFixupRules();
        result.Handlers += t =>
        {
            // The predicate sees the whole parser, so it can test conditions beyond the kind of
            // the current token.
            if (predicate.Invoke(t.State))
            {
                t.Result = ExpressionParser.NoNode(t.State);
                t.Found = true;
            }
        };
        return result;
    }
}
