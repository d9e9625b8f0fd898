using System.Collections.Generic;
using Z.Internal.CodeAnalysis;
using Z.Internal.CodeAnalysis.CSharp;

namespace GarbeNia
{
    /// <summary>
    /// Reads sections and values from the tokens of a JSON settings file (appsettings.json).
    /// </summary>
    internal static class Utils
    {
        /// <summary>
        /// The tokens of the object that follows the key ("key": { ... }), braces included, or null
        /// when the key is absent or holds no object.
        /// </summary>
        internal static List<TokenInfo> GetToken(List<TokenInfo> tokens, string key)
        {
            for (var i = 0; i + 2 < tokens.Count; i++)
            {
                if (tokens[i].Value != key || tokens[i + 1].Kind != SyntaxKind.ColonToken || tokens[i + 2].Kind != SyntaxKind.OpenBraceToken)
                {
                    continue;
                }

                var depth = 0;
                for (var j = i + 2; j < tokens.Count; j++)
                {
                    if (tokens[j].Kind == SyntaxKind.OpenBraceToken) depth++;
                    if (tokens[j].Kind == SyntaxKind.CloseBraceToken) depth--;
                    if (depth == 0)
                    {
                        return tokens.GetRange(i + 2, j - i - 1);
                    }
                }
                return null;
            }
            return null;
        }

        /// <summary>The value written after the key ("key": "value"), or null when the key is absent.</summary>
        internal static string GetTokenValue(List<TokenInfo> tokens, string key)
        {
            for (var i = 0; i + 2 < tokens.Count; i++)
            {
                if (tokens[i].Value == key && tokens[i + 1].Kind == SyntaxKind.ColonToken)
                {
                    return tokens[i + 2].Value;
                }
            }
            return null;
        }
    }
}
