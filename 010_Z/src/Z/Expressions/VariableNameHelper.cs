/*
 * Renames parameters whose names are not valid identifiers and rewrites the expression code to use
 * the new names. ResolveInvalidVariableName collects the invalid keys with IsValidVariableName,
 * moves each entry under a name from GenerateVariableName, and records new-to-old pairs in
 * aliasVariableNamesDict. It then replaces whole-word occurrences of the trimmed old name in code.
 * When the code holds a quote character, it is tokenized so that matches inside string literals
 * stay unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Z.Expressions
{
    /// <summary>Provides helper methods to handler variable names.</summary>
    public class VariableNameHelper
    {
        internal static bool IsValidVariableName(string variableName)
        {
            if (string.IsNullOrEmpty(variableName))
            {
                return false;
            }

            // Names such as {0}, with an integer between braces, and names starting with
            // zzzexpando; are accepted without the identifier check; {} fails it because its inner
            // text is not an integer.
            if ((!variableName.StartsWith("{") || !variableName.EndsWith("}") || !int.TryParse(variableName.Substring(1, variableName.Length - 2), out var p)) && !variableName.StartsWith("zzzexpando;"))
            {
                // Otherwise the first character must be @, _ or a letter and the rest letters,
                // digits or _, so @x passes while my-var fails at the hyphen.
                if (variableName[0] is not '@' and not '_' && !char.IsLetter(variableName[0]))
                {
                    return false;
                }

                for (int i = 1; i < variableName.Length; i++)
                {
                    char c = variableName[i];
                    if (!char.IsLetterOrDigit(c) && c != '_')
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// The GUID has its hyphens turned into underscores, so the result starts with a letter and
        /// contains only letters, digits and _, which passes IsValidVariableName.
        /// </summary>
        internal static string GenerateVariableName() => $"dralavel_{Guid.NewGuid().ToString().ToLowerInvariant().Replace("-", "_")}";

        /// <summary>Resolves and replace the invalid variable name.</summary>
        /// <param name="parameterTypes">The types of parameters.</param>
        /// <param name="code">The code.</param>
        /// <param name="aliasVariableNamesDict">The alias variable names dictionary.</param>
        /// <param name="syntaxParserOptions">The syntax parser options.</param>
        public static void ResolveInvalidVariableName(IDictionary<string, Type> parameterTypes, ref string code, ref Dictionary<string, string> aliasVariableNamesDict, Z.Expressions.CodeAnalysis.CSharp.SyntaxParserOptions syntaxParserOptions)
        {
            if (parameterTypes is null)
            {
                return;
            }

            // Invalid names are gathered first because the next loop adds and removes keys, and
            // changing a Dictionary while enumerating its Keys throws.
            var invalidVariableNames = new List<string>();
            foreach (string variableName in parameterTypes.Keys)
            {
                if (!IsValidVariableName(variableName))
                {
                    invalidVariableNames.Add(variableName);
                }
            }

            foreach (string item in invalidVariableNames)
            {
                string text = item.Trim();
                // The untrimmed item stays the dictionary key, while the trimmed text is what gets
                // searched for in code; a name made only of spaces throws here.
                if (string.IsNullOrEmpty(text))
                {
                    throw new Exception("Oops! An empty variable name has been passed in parameters.");
                }

                string newVariableName = GenerateVariableName();
                // Add throws if the alias dictionary already holds the generated name as a key.
                parameterTypes[newVariableName] = parameterTypes[item];
                parameterTypes.Remove(item);
                aliasVariableNamesDict.Add(newVariableName, item);
                int num = 0;
                List<Z.Expressions.CodeAnalysis.CSharp.TokenInfo>? tokenInfoList = null;
                bool tokenizeFailed = false;
                bool? hasQuotes = null;

                // num is the search start; IndexOf returns -1 once no occurrence remains, which
                // ends the loop.
                while (num != -1)
                {
                    num = code.IndexOf(text, num, StringComparison.Ordinal);
                    if (num != -1)
                    {
                        // Only whole-word matches count: for name x in x+ax, the x at index 0
                        // qualifies, while the x after a falls through to num++.
                        if (num == 0 || (!char.IsLetterOrDigit(code[num - 1]) && code[num - 1] != '_'))
                        {
                            if (code.Length == num + text.Length || (!char.IsLetterOrDigit(code[num + text.Length]) && code[num + text.Length] != '_'))
                            {
                                // Computed once per name, at its first whole-word match.
                                if (!hasQuotes.HasValue)
                                {
                                    hasQuotes = code.Contains('\'') || code.Contains('"');
                                }

                                // Tokenizing happens at most once between replacements, and only
                                // when quotes exist; a failure is remembered, so later matches are
                                // replaced without the string check.
                                if (hasQuotes.Value && tokenInfoList == null && !tokenizeFailed)
                                {
                                    try
                                    {
                                        tokenInfoList = Z.Expressions.CodeAnalysis.CSharp.SyntaxParser.Tokenize(syntaxParserOptions, code, true);
                                    }
                                    catch (Exception)
                                    {
                                        tokenizeFailed = true;
                                    }
                                }

                                Z.Expressions.CodeAnalysis.CSharp.TokenInfo? tokenInfo;

                                if (hasQuotes.Value && !tokenizeFailed)
                                {
                                    // The token holding the match is taken as the last token
                                    // starting at or before num.
                                    tokenInfo = tokenInfoList!.Where(c => c.startPosition <= num).OrderBy(c => c.startPosition).LastOrDefault();
                                }
                                else
                                {
                                    tokenInfo = null;
                                }

                                // A match inside a string literal that contains the name is left
                                // as it is.
                                if (tokenInfo != null && tokenInfo.Value.Contains(text) && tokenInfo.Kind == Z.Expressions.CodeAnalysis.SyntaxKind.String)
                                {
                                    num++;
                                    continue; // ignore in case the position is relative to a string
                                }

                                code = code.Substring(0, num) + newVariableName + code.Substring(num + text.Length);
                                // Positions after the replacement moved, so the tokens are read
                                // again at the next match.
                                tokenInfoList = null;

                                // Searching resumes just after the inserted name so that none of
                                // its characters are scanned again.
                                num += newVariableName.Length;
                                continue;
                            }
                        }

                        // A match that is part of a longer word is stepped past by one character.
                        num++;
                    }
                }
            }
        }
    }
}
