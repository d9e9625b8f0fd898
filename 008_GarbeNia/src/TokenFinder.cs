/*
 * Looks up entries by key in a flat token list that spells an object-like structure of braces,
 * colons and commas. IndexOfToken finds a key at the first nesting level, and the other two
 * lookups start from that index. FindValueAfterToken reads the scalar after the key's colon.
 * FindBracedBlock cuts out the brace block that follows the key. When the key is absent, the
 * lookups return null or -1.
 */
using System.Collections.Generic;
using Z.Internal.CodeAnalysis;
using Z.Internal.CodeAnalysis.CSharp;

internal class TokenFinder
{
    #region Collections

    public static List<TokenInfo> FindBracedBlock(List<TokenInfo> tokens, string item)
    {
        var itemPosition = IndexOfToken(tokens, item);
        if (itemPosition == -1) return null;

        int position = -1;
        int endPosition = -1;
        int itemLevel = 0;

        // The first open brace after the key marks where the block starts. Nested braces are
        // counted, so only the matching close brace ends it. Brackets and parentheses are ignored.
        // For "k" : { { } }, the result runs from the first { to the last }, both included.
        for (var index = itemPosition; index < tokens.Count; index++)
        {
            var token = tokens[index];

            if (position == -1)
            {
                if (token.Kind == SyntaxKind.OpenBraceToken)
                {
                    position = index;
                    itemLevel++;
                }
            }
            else if (endPosition == -1)
            {
                if (token.Kind == SyntaxKind.OpenBraceToken)
                {
                    itemLevel++;
                }
                else if (token.Kind == SyntaxKind.CloseBraceToken)
                {
                    if (itemLevel > 1)
                    {
                        itemLevel--;
                    }
                    else
                    {
                        endPosition = index;
                        break;
                    }
                }
            }
        }

        // Returns null when no brace follows the key or when the braces never balance.
        if (position == -1 || endPosition == -1) return null;

        return tokens.GetRange(position, endPosition - position + 1);
    }

    public static string FindValueAfterToken(List<TokenInfo> tokens, string item)
    {
        var itemPosition = IndexOfToken(tokens, item);
        if (itemPosition == -1) return null;

        var isKey = true;
        string value = null;

        for (var index = itemPosition; index < tokens.Count; index++)
        {
            var token = tokens[index];

            // Any grouping token ends the search, so a key whose value is an object or array
            // yields null.
            if (token.Kind == SyntaxKind.OpenParenToken || token.Kind == SyntaxKind.CloseParenToken
                || token.Kind == SyntaxKind.OpenBracketToken || token.Kind == SyntaxKind.CloseBracketToken
                || token.Kind == SyntaxKind.OpenBraceToken || token.Kind == SyntaxKind.CloseBraceToken)
            {
                break;
            }

            if (isKey)
            {
                if (token.Kind == SyntaxKind.ColonToken)
                {
                    isKey = false;
                }
                continue;
            }

            // The value is the first string or literal after the colon; other token kinds are
            // passed over.
            if (token.Kind == SyntaxKind.String || token.Kind == SyntaxKind.Literal)
            {
                value = token.Value;
                break;
            }
        }

        return value;
    }

    public static int IndexOfToken(List<TokenInfo> tokens, string item)
    {
        var position = -1;
        int itemLevel = 0;
        bool isValue = false;

        // Depth rises and falls with every kind of bracket, and only tokens at depth 1 are
        // candidates. isValue marks a non-matching key, so its value is skipped until the next
        // comma at that depth. For { "a" : 1 , "b" : 2 } and item "b": "a" sets isValue, the comma
        // clears it, and index 5 is returned.
        for (var index = 0; index < tokens.Count; index++)
        {
            var token = tokens[index];

            if (itemLevel == 1 && !isValue)
            {
                if (token.Kind == SyntaxKind.String || token.Kind == SyntaxKind.Literal)
                {
                    if (token.Value == item)
                    {
                        // The scan continues after a match, so a later match replaces this one and
                        // the last occurrence wins.
                        position = index;
                        continue;
                    }

                    isValue = true;
                    continue;
                }
            }

            if (itemLevel == 1 && isValue && token.Kind == SyntaxKind.CommaToken)
            {
                isValue = false;
                continue;
            }

            if (token.Kind == SyntaxKind.OpenBraceToken || token.Kind == SyntaxKind.OpenBracketToken || token.Kind == SyntaxKind.OpenParenToken)
            {
                itemLevel++;
            }
            else if (token.Kind == SyntaxKind.CloseBraceToken || token.Kind == SyntaxKind.CloseBracketToken || token.Kind == SyntaxKind.CloseParenToken)
            {
                itemLevel--;
            }
        }

        return position;
    }

    #endregion
}
