/*
 * Looks up an entry in a token list of bracketed key/value entries, where a string or literal key
 * at the outermost depth is followed by a colon and a value, and commas separate entries.
 * IndexOfToken finds the key's index. GetValueAfter and GetBlockTokens both scan forward from that
 * index and return null when the key or the expected value is absent.
 */
using System;
using System.Collections.Generic;
using Z.Internal.CodeAnalysis;
using Z.Internal.CodeAnalysis.CSharp;

internal class ErrorCodes
{
    /// <summary>
    /// Returns the span from the first '{' at or after the key through its matching '}', both
    /// included. Only braces are counted, so for key : { a { b } } the inner '}' drops the depth
    /// from 2 to 1 and the outer one ends the block.
    /// </summary>
    public static List<TokenInfo> GetBlockTokens(List<TokenInfo> list, string columnName)
    {
        var setValuesPosition = IndexOfToken(list, columnName);

        if (setValuesPosition == -1)
        {
            return null;
        }

        var countBracket = 0;
        var startPosition = -1;
        var endPosition = -1;

        for (var i = setValuesPosition; i < list.Count; i++)
        {
            var tok = list[i];

            if (startPosition == -1)
            {
                if (tok.Kind == SyntaxKind.OpenBraceToken)
                {
                    startPosition = i;
                    countBracket++;
                }
            }
            else if (endPosition == -1)
            {
                if (tok.Kind == SyntaxKind.OpenBraceToken)
                {
                    countBracket++;
                }
                else if (tok.Kind == SyntaxKind.CloseBraceToken)
                {
                    if (countBracket > 1)
                    {
                        countBracket--;
                    }
                    else
                    {
                        endPosition = i;
                        break;
                    }
                }
            }
        }

        // Null also covers a key with no '{' after it and a block still open when the list ends.
        if (startPosition == -1 || endPosition == -1)
        {
            return null;
        }

        return list.GetRange(startPosition, endPosition - startPosition + 1);
    }

    /// <summary>
    /// Returns the Value of the first string or literal token after the colon that follows the key.
    /// </summary>
    public static string GetValueAfter(List<TokenInfo> list, string columnName)
    {
        var setValuesPosition = IndexOfToken(list, columnName);

        if (setValuesPosition == -1)
        {
            return null;
        }

        var isFirst = true;
        string tabName = null;

        for (var i = setValuesPosition; i < list.Count; i++)
        {
            var tok = list[i];

            // Any bracket ends the search with null, because tabName is set only just before the
            // loop breaks; a value that is a nested block or call therefore yields null.
            switch (tok.Kind)
            {
                case SyntaxKind.OpenBraceToken:
                case SyntaxKind.OpenBracketToken:
                case SyntaxKind.OpenParenToken:
                case SyntaxKind.CloseBraceToken:
                case SyntaxKind.CloseBracketToken:
                case SyntaxKind.CloseParenToken:
                    return tabName;
            }

            // The key itself and every token up to and including the colon are skipped.
            if (isFirst)
            {
                if (tok.Kind == SyntaxKind.ColonToken)
                {
                    isFirst = false;
                }

                continue;
            }

            if (tok.Kind == SyntaxKind.String || tok.Kind == SyntaxKind.Literal)
            {
                tabName = tok.Value;
                break;
            }
        }

        return tabName;
    }

    /// <summary>
    /// Returns the index of the key equal to columnName at bracket depth 1, or -1. The loop never
    /// stops early, so a repeated key gives its last index.
    /// </summary>
    public static int IndexOfToken(List<TokenInfo> list, string columnName)
    {
        var keywordPosition = -1;
        var countBracket = 0;
        var hasSetValues = false;

        for (var i = 0; i < list.Count; i++)
        {
            var tok = list[i];

            // At depth 1, the first string or literal of an entry is its key. hasSetValues marks a
            // non-matching key, so that entry's value strings are not read as keys.
            if (countBracket == 1 && !hasSetValues)
            {
                if (tok.Kind == SyntaxKind.String || tok.Kind == SyntaxKind.Literal)
                {
                    // hasSetValues stays false after a match, so a following value that also
                    // equals columnName moves keywordPosition onto that value.
                    if (tok.Value == columnName)
                    {
                        keywordPosition = i;
                        continue;
                    }

                    hasSetValues = true;
                    continue;
                }
            }

            if (countBracket == 1 && hasSetValues && tok.Kind == SyntaxKind.CommaToken)
            {
                hasSetValues = false;
                continue;
            }

            // Braces, brackets and parentheses all share one depth counter.
            switch (tok.Kind)
            {
                case SyntaxKind.OpenBraceToken:
                case SyntaxKind.OpenBracketToken:
                case SyntaxKind.OpenParenToken:
                    countBracket++;
                    continue;
                case SyntaxKind.CloseBraceToken:
                case SyntaxKind.CloseBracketToken:
                case SyntaxKind.CloseParenToken:
                    countBracket--;
                    continue;
                default:
                    continue;
            }
        }

        return keywordPosition;
    }
}
