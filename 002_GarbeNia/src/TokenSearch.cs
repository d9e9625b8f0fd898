/// <summary>
/// Finds keys in a flat list of lexer tokens laid out as key : value pairs. It then extracts either
/// the value that follows a key or the brace-delimited block after it. FindStringIndex does the
/// locating for both extractors. It tracks bracket depth and, at depth 1, skips strings in the
/// value position so they are not taken for keys. The extractors scan forward from the returned
/// index.
/// </summary>
internal class TokenSearch
{
    /// <summary>
    /// Extract the inner code block between two braces within the tokens list
    /// </summary>
    public static System.Collections.Generic.List<Persistence.Internal.CodeAnalysis.CSharp.TokenInfo> ExtractBraceBlock(System.Collections.Generic.List<Persistence.Internal.CodeAnalysis.CSharp.TokenInfo> tokens, string key)
    {
        // Scanning starts at the key token itself, which is a string and does not affect the brace
        // count.
        var start = FindStringIndex(tokens, key);
        if (start == -1)
        {
            return null;
        }

        // openIndex stays -1 until the first opening brace at or after the key. depth counts
        // braces only, so brackets and parentheses are ignored here.
        int openIndex = -1;
        int closeIndex = -1;
        int depth = 0;
        // Find the first opening brace
        for (int index = start; index < tokens.Count; index++)
        {
            Persistence.Internal.CodeAnalysis.CSharp.TokenInfo token = tokens[index];
            if (openIndex == -1)
            {
                if (token.Kind == Persistence.Internal.CodeAnalysis.SyntaxKind.OpenBraceToken)
                {
                    openIndex = index;
                    depth++;
                }
            }
            else if (closeIndex == -1)
            {
                if (token.Kind == Persistence.Internal.CodeAnalysis.SyntaxKind.OpenBraceToken)
                {
                    depth++;
                }
                else if (token.Kind == Persistence.Internal.CodeAnalysis.SyntaxKind.CloseBraceToken)
                {
                    // A closing brace at depth 1 partners the first opening brace. For tokens "k"
                    // : { { } }, the inner pair takes depth to 2 and back to 1, and the last brace
                    // closes the block.
                    if (depth > 1)
                    {
                        depth--;
                    }
                    else
                    {
                        closeIndex = index;
                        break;
                    }
                }
            }
        }

        // A missing brace after the key, or braces still unbalanced at the end of the list, yield
        // null just like a missing key.
        if (openIndex == -1 || closeIndex == -1)
        {
            return null;
        }

        // The returned range includes both the opening and the closing brace tokens.
        return tokens.GetRange(openIndex, closeIndex - openIndex + 1);
    }

    /// <summary>
    /// Search the value of a left expression
    /// </summary>
    public static string ExtractStringValue(System.Collections.Generic.List<Persistence.Internal.CodeAnalysis.CSharp.TokenInfo> tokens, string key)
    {
        var start = FindStringIndex(tokens, key);
        if (start == -1)
        {
            return null;
        }

        // Tokens are skipped until a colon appears, and the first string or literal after the
        // colon is taken as the value. Tokens of other kinds between the colon and that value are
        // passed over.
        bool waitingForColon = true;
        string value = null;
        for (int index = start; index < tokens.Count; index++)
        {
            Persistence.Internal.CodeAnalysis.CSharp.TokenInfo token = tokens[index];
            // Any bracket, brace or parenthesis stops the scan, whether opening or closing. So a
            // key whose value is an object, an array or a call returns null, as does a key with no
            // colon before the next bracket.
            if (token.Kind == Persistence.Internal.CodeAnalysis.SyntaxKind.OpenBraceToken
                || token.Kind == Persistence.Internal.CodeAnalysis.SyntaxKind.OpenBracketToken
                || token.Kind == Persistence.Internal.CodeAnalysis.SyntaxKind.OpenParenToken
                || token.Kind == Persistence.Internal.CodeAnalysis.SyntaxKind.CloseBraceToken
                || token.Kind == Persistence.Internal.CodeAnalysis.SyntaxKind.CloseBracketToken
                || token.Kind == Persistence.Internal.CodeAnalysis.SyntaxKind.CloseParenToken)
            {
                break;
            }

            if (waitingForColon)
            {
                if (token.Kind == Persistence.Internal.CodeAnalysis.SyntaxKind.ColonToken)
                {
                    waitingForColon = false;
                }

                continue;
            }

            if (token.Kind == Persistence.Internal.CodeAnalysis.SyntaxKind.String || token.Kind == Persistence.Internal.CodeAnalysis.SyntaxKind.Literal)
            {
                value = token.Value;
                break;
            }
        }

        return value;
    }

    /// <summary>
    /// Advanced function tokens searcher with multiple conditions to detect
    /// a key and find the position of this key to extract values
    /// </summary>
    public static int FindStringIndex(System.Collections.Generic.List<Persistence.Internal.CodeAnalysis.CSharp.TokenInfo> tokens, string key)
    {
        // depth counts all three bracket kinds, so the contents of the outermost brace sit at
        // depth 1.
        int depth = 0;
        bool skippingValue = false;
        int found = -1;
        for (int index = 0; index < tokens.Count; index++)
        {
            Persistence.Internal.CodeAnalysis.CSharp.TokenInfo token = tokens[index];
            // At depth 1, once a non-matching string has been seen, later strings are not compared
            // until a comma. For { "a" : "b" }, a search for "b" finds nothing because "b" follows
            // the key "a". At other depths every string and literal is compared.
            if (!(depth == 1 && skippingValue))
            {
                if (token.Kind == Persistence.Internal.CodeAnalysis.SyntaxKind.String || token.Kind == Persistence.Internal.CodeAnalysis.SyntaxKind.Literal)
                {
                    if (token.Value == key)
                    {
                        // The loop does not stop on a match, so when the key occurs more than once
                        // the last index wins. A match does not set skippingValue, so the token
                        // after its colon is compared as well.
                        found = index;
                        continue;
                    }

                    skippingValue = true;
                    continue;
                }
            }

            // The comma ends the skipped value, but only at depth 1. Commas inside nested values
            // leave the flag set.
            if (depth == 1 && skippingValue && token.Kind == Persistence.Internal.CodeAnalysis.SyntaxKind.CommaToken)
            {
                skippingValue = false;
                continue;
            }

            if (token.Kind == Persistence.Internal.CodeAnalysis.SyntaxKind.OpenBraceToken
                || token.Kind == Persistence.Internal.CodeAnalysis.SyntaxKind.OpenBracketToken
                || token.Kind == Persistence.Internal.CodeAnalysis.SyntaxKind.OpenParenToken)
            {
                depth++;
            }
            else if (token.Kind == Persistence.Internal.CodeAnalysis.SyntaxKind.CloseBraceToken
                || token.Kind == Persistence.Internal.CodeAnalysis.SyntaxKind.CloseBracketToken
                || token.Kind == Persistence.Internal.CodeAnalysis.SyntaxKind.CloseParenToken)
            {
                // An unmatched close token drives depth below 0, and the depth-1 skip rule then
                // stays inactive until depth returns to 1.
                depth--;
            }
        }

        return found;
    }
}
