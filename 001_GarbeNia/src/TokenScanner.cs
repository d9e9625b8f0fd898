/*
 * Searches a flat list of lexer tokens laid out as a bracketed key/value structure, where keys are
 * string or literal tokens followed by a colon and entries are separated by commas.
 * FindStringTokenIndex finds the index of the key token, and the other two methods start from that
 * index. ExtractBraceBlock returns the first balanced brace block found from there, and
 * FindStringValueAfterColon returns the first string or literal value after the colon. Each
 * returns -1 or null when nothing matches, and none changes the list.
 */
using System.Collections.Generic;
using System.Linq;
using Z.Internal.CodeAnalysis.CSharp;
using SyntaxKind = Z.Internal.CodeAnalysis.SyntaxKind;

internal class TokenScanner
{
    /// <summary>
    /// Only braces count for nesting, and brackets and parentheses are passed over. The block taken
    /// is the first open brace at or after the key token, even if it lies past that key's own
    /// value.
    /// </summary>
    public static List<TokenInfo> ExtractBraceBlock(List<TokenInfo> tokenList, string text)
    {
        var index = FindStringTokenIndex(tokenList, text);
        if (index == -1)
            return null;

        int startOpenBraceIndex = -1;
        int endCloseBraceIndex = -1;

        // step is the brace depth: for tokens "k" : { { } }, the first brace sets step 1, the
        // second 2, the first close brace brings it back to 1, and the next close brace at step 1
        // ends the block.
        int step = 0;
        for (int i = index; i < tokenList.Count; i++)
        {
            var token = tokenList[i];
            if (startOpenBraceIndex == -1)
            {
                if (token.Kind == SyntaxKind.OpenBraceToken)
                {
                    startOpenBraceIndex = i;
                    step++;
                }
            }
            else if (endCloseBraceIndex == -1)
            {
                if (token.Kind == SyntaxKind.OpenBraceToken)
                    step++;
                else if (token.Kind == SyntaxKind.CloseBraceToken)
                {
                    if (step > 1)
                        step--;
                    else
                    {
                        endCloseBraceIndex = i;
                        break;
                    }
                }
            }
        }

        // Returns null when no open brace follows the key or when its matching close brace never
        // comes.
        if (startOpenBraceIndex == -1 || endCloseBraceIndex == -1)
            return null;

        // The range includes both the opening and the closing brace.
        var response = tokenList.GetRange(startOpenBraceIndex, endCloseBraceIndex - startOpenBraceIndex + 1);
        return response;
    }

    public static string FindStringValueAfterColon(List<TokenInfo> tokenList, string text)
    {
        var index = FindStringTokenIndex(tokenList, text);
        if (index == -1)
            return null;

        string response = null;

        bool isFirst = true;
        for (int i = index; i < tokenList.Count; i++)
        {
            var token = tokenList[i];
            SyntaxKind[] valid = new SyntaxKind[] { SyntaxKind.OpenParenToken, SyntaxKind.OpenBraceToken, SyntaxKind.OpenBracketToken };
            SyntaxKind[] valid2 = new SyntaxKind[] { SyntaxKind.CloseParenToken, SyntaxKind.CloseBraceToken, SyntaxKind.CloseBracketToken };

            // Any opening or closing bracket, brace or parenthesis ends the search, so a value
            // that is an object, array or call gives null.
            if (valid.Contains(token.Kind) || valid2.Contains(token.Kind))
                break;

            // The key token and everything before the first colon are skipped.
            if (isFirst)
            {
                if (token.Kind == SyntaxKind.ColonToken)
                    isFirst = false;
                continue;
            }

            // For "name" : "Bob" , the colon clears isFirst and "Bob" is returned; with no string
            // or literal before a bracket, null is returned.
            if (token.Kind == SyntaxKind.String || token.Kind == SyntaxKind.Literal)
            {
                response = token.Value;
                break;
            }
        }

        return response;
    }

    /// <summary>
    /// Only tokens at depth 1 are looked at. For { "a" : 1 , "b" : "x" } and text "b": "a" does not
    /// match, so isValue skips to the comma, which resets it, then "b" matches at index 5, and "x"
    /// sets isValue again.
    /// </summary>
    public static int FindStringTokenIndex(List<TokenInfo> tokenList, string text)
    {
        int response = -1;
        int depth = 0;
        bool isValue = false;
        for (int i = 0; i < tokenList.Count; i++)
        {
            var token = tokenList[i];

            if (depth == 1 && !isValue)
            {
                if (token.Kind == SyntaxKind.String || token.Kind == SyntaxKind.Literal)
                {
                    // There is no break, so the last match in the list wins. A match leaves
                    // isValue false, so the next string at depth 1 is compared as a key too.
                    if (token.Value == text)
                        response = i;
                    else
                        isValue = true;
                    continue;
                }
            }

            if (depth == 1 && isValue && token.Kind == SyntaxKind.CommaToken)
            {
                isValue = false;
                continue;
            }

            if (token.Kind == SyntaxKind.OpenBraceToken || token.Kind == SyntaxKind.OpenBracketToken || token.Kind == SyntaxKind.OpenParenToken)
                depth++;
            else if (token.Kind == SyntaxKind.CloseBraceToken || token.Kind == SyntaxKind.CloseBracketToken || token.Kind == SyntaxKind.CloseParenToken)
                depth--;
        }

        return response;
    }
}
