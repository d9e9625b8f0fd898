/*
 * Reads values out of a flat token list that holds brace-and-bracket structured data with key :
 * value entries separated by commas. FindStringTokenIndex walks the tokens and tracks bracket
 * depth to find a key at the first nesting level. The other two methods start from that index: one
 * returns the brace-delimited token range that follows the key, and the other returns the first
 * string or literal value after the key's colon. All three report failure as -1 or null instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using Z.Internal.CodeAnalysis;
using Z.Internal.CodeAnalysis.CSharp;

internal class TokenExtractor
{
    #region Method GetBracedTokens

    /// <summary>
    /// Returns the tokens from the first '{' at or after the key through its matching '}',
    /// inclusive. Only braces are counted here; brackets and parentheses inside the range are
    /// ignored. It returns null if the key is missing, no '{' follows it, or the braces never
    /// close.
    /// </summary>
    public static List<TokenInfo> GetBracedTokens(List<TokenInfo> tokens, string startNode)
    {
        int startIndex = FindStringTokenIndex(tokens, startNode);
        if (startIndex == -1) return null;

        var openIndex = -1;
        var endIndex = -1;
        var group   = 0;

        for (var i  = startIndex; i < tokens.Count; i++)
        {
            var token = tokens[i];

            if (openIndex == -1)
            {
                if (token.Kind == SyntaxKind.OpenBraceToken)
                {
                    openIndex = i;
                    group++;
                }
            }
            else if (endIndex == -1)
            {
                if (token.Kind == SyntaxKind.OpenBraceToken)
                {
                    group++;
                }
                else if (token.Kind == SyntaxKind.CloseBraceToken)
                {
                    // A '}' that closes an inner brace only lowers the count. The '}' met while
                    // the count is 1 is the one that matches the opening brace.
                    if (group > 1)
                    {
                        group--;
                    }
                    else
                    {
                        endIndex = i;
                        break;
                    }
                }
            }
        }

        if (openIndex == -1 || endIndex == -1) return null;

        // Example: an opening brace at index 3 and its match at index 7 give GetRange(3, 5), both
        // braces included.
        return tokens.GetRange(openIndex, endIndex - openIndex + 1);
    }

    #endregion

    #region Method GetKeywordStringValue

    /// <summary>
    /// Returns the value after a key, as in "name" : "abc" → "abc". Any bracket, brace or
    /// parenthesis met first stops the search with null, so a key whose value is an object or array
    /// yields null.
    /// </summary>
    public static string GetKeywordStringValue(List<TokenInfo> tokens, string startNode)
    {
        var startIndex = FindStringTokenIndex(tokens, startNode);
        if (startIndex == -1) return null;

        var hasColumn = true;
        string result = null;

        for (var  i = startIndex; i < tokens.Count; i++)
        {
            var token = tokens[i];

            if (token.Kind == SyntaxKind.OpenBraceToken
                || token.Kind == SyntaxKind.OpenBracketToken
                || token.Kind == SyntaxKind.OpenParenToken
                || token.Kind == SyntaxKind.CloseBraceToken
                || token.Kind == SyntaxKind.CloseBracketToken
                || token.Kind == SyntaxKind.CloseParenToken)
            {
                break;
            }

            // hasColumn is true until the first ':' after the key. Every token up to and including
            // that colon is skipped, and the first string or literal after it becomes the result.
            if (hasColumn)
            {
                if (token.Kind == SyntaxKind.ColonToken)
                {
                    hasColumn = false;
                }
                continue;
            }

            if (token.Kind == SyntaxKind.String || token.Kind == SyntaxKind.Literal)
            {
                result = token.Value;
                break;
            }
        }
        return result;
    }

    #endregion

    #region Method FindStringTokenIndex

    /// <summary>
    /// Returns the index of a string or literal token equal to text that sits in key position at
    /// depth 1. The token list is expected to start with an opening bracket so that depth 1 is
    /// reached. If several keys match, later matches overwrite position, so the last one wins. It
    /// returns -1 when there is no match.
    /// </summary>
    public static int FindStringTokenIndex(List<TokenInfo> tokens, string text)
    {
        var position = -1;
        var group    = 0;
        var found    = false;

        for (var i = 0; i < tokens.Count; i++)
        {
            var token = tokens[i];

            // At depth 1, the first string or literal after the opening bracket or after a comma
            // is taken as the key. Setting found stops the value and any later strings in the same
            // entry from being taken as keys.
            if (group == 1 && !found)
            {
                if (token.Kind == SyntaxKind.String || token.Kind == SyntaxKind.Literal)
                {
                    if (token.Value == text)
                    {
                        position = i;
                        // found is set here, so the value in the same entry is not checked as a
                        // key.
                        found = true;
                        continue;
                    }

                    found = true;
                    continue;
                }
            }

            // A comma at depth 1 ends the current entry, so the next string or literal is once
            // again treated as a key.
            if (group == 1 && found && token.Kind == SyntaxKind.CommaToken)
            {
                found = false;
                continue;
            }

            // Depth is counted after the key checks and across all three bracket kinds together.
            // Strings nested deeper than depth 1 are therefore never matched.
            if (token.Kind == SyntaxKind.OpenBraceToken
                || token.Kind == SyntaxKind.OpenBracketToken
                || token.Kind == SyntaxKind.OpenParenToken)
            {
                group++;
            }
            else if (token.Kind == SyntaxKind.CloseBraceToken
                     || token.Kind == SyntaxKind.CloseBracketToken
                     || token.Kind == SyntaxKind.CloseParenToken)
            {
                group--;
            }
        }
        return position;
    }

    #endregion
}
