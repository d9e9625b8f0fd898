/*
 * Checks variable names against identifier rules and gives generated names to parameters that fail
 * them, changing both the parameter dictionary and the code text. ResolveInvalidVariableName uses
 * IsValidIdentifier to pick the names and GenerateVariableName to make each replacement. It
 * records every generated-to-original pair in the caller's alias dictionary. An occurrence in the
 * code is replaced only when it stands as a whole word and, when tokenizing succeeds, is not
 * inside a string literal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeAnalysis.CSharp;

namespace Z.Expressions
{
    /// <summary>Represents a series of helper methods to handle variable names.</summary>
    public class VariableNameHelper
    {
        /// <summary>
        /// Accepts three forms: a brace-wrapped integer such as "{0}" (but not "{a}" or "{}"), any
        /// name with the "zzzexpando;" prefix, or a name that starts with '@', a letter or '_' and
        /// then has only letters, digits or '_'. For example, "my-var" fails at '-'.
        /// </summary>
        internal static bool IsValidIdentifier(string itemName)
        {
            var resultIsValid = !string.IsNullOrEmpty(itemName);

            if (!resultIsValid)
                return false;

            do
            {
                if (itemName.StartsWith("{"))
                {
                    if (itemName.EndsWith("}") && int.TryParse(itemName.Substring(1, itemName.Length - 2), out _))
                        break;

                    return false;
                }

                if (itemName.StartsWith("zzzexpando;"))
                    break;

                var isValid = itemName[0] == '@' || char.IsLetter(itemName[0]) || itemName[0] == '_';

                if (!isValid)
                    return false;

                var i = 1;

                while (i < itemName.Length)
                {
                    var c = itemName[i];

                    if (char.IsLetterOrDigit(c) || c == '_')
                        i++;
                    else
                    {
                        isValid = false;
                        break;
                    }
                }
                resultIsValid = isValid;
            }
            while (false);

            return resultIsValid;
        }

        /// <summary>
        /// Produces "zzz_" followed by a lower-case GUID with hyphens turned into underscores, 40
        /// characters in all, which passes IsValidIdentifier.
        /// </summary>
        internal static string GenerateVariableName()
        {
            return $"zzz_{Guid.NewGuid().ToString().ToLowerInvariant().Replace("-", "_")}";
        }

        /// <summary>Allows to resolve invalid variable names and replace each invalid name with a valid alias.</summary>
        /// <param name="parameterTypes">The parameter types (the key is the variable name).</param>
        /// <param name="code">The code where to replace the variable names.</param>
        /// <param name="aliasVariableNamesDict">An alias variable names dictionary to store the correspondences.</param>
        /// <param name="syntaxParserOptions">The syntax parser options instance to create the token.</param>
        public static void ResolveInvalidVariableName(IDictionary<string, Type> parameterTypes, ref string code, ref Dictionary<string, string> aliasVariableNamesDict, SyntaxParserOptions syntaxParserOptions)
        {
            if (parameterTypes == null)
                return;

            // Invalid names are gathered first because the dictionary is changed below, and that
            // cannot happen while its Keys are being enumerated.
            var parameterKeyList = new List<string>();

            foreach (var parameterName in parameterTypes.Keys)
            {
                if (IsValidIdentifier(parameterName))
                    continue;

                parameterKeyList.Add(parameterName);
            }

            foreach (var itemName in parameterKeyList)
            {
                // The trimmed name is what gets searched for in the code, so spaces around the key
                // do not have to appear there.
                var resultIsInvalid = itemName.Trim();

                if (string.IsNullOrEmpty(resultIsInvalid))
                    throw new Exception("Oops! An empty variable name has been passed in parameters.");

                var temporaryKey = GenerateVariableName();

                // The type moves to the new key. aliasVariableNamesDict must not be null, since it
                // maps each generated name back to the original.
                parameterTypes[temporaryKey] = parameterTypes[itemName];
                parameterTypes.Remove(itemName);
                aliasVariableNamesDict.Add(temporaryKey, itemName);

                var pos = 0;
                List<TokenInfo> containsStringTokenInfoList = null;
                var cannotRetrieveTokenInfo = false;
                var containsString = default(bool?);

                while (pos != -1)
                {
                    pos = code.IndexOf(resultIsInvalid, pos, StringComparison.Ordinal);

                    if (pos == -1)
                        continue;

                    // A match with a letter, digit or '_' just before or after it is part of a
                    // longer name, so it is skipped by moving on one character. For example, "my
                    // var" inside "my var1" is left alone.
                    if (pos != 0 && (char.IsLetterOrDigit(code[pos - 1]) || code[pos - 1] == '_'))
                    {
                        pos++;
                        continue;
                    }

                    if (code.Length != pos + resultIsInvalid.Length && (char.IsLetterOrDigit(code[pos + resultIsInvalid.Length]) || code[pos + resultIsInvalid.Length] == '_'))
                    {
                        pos++;
                        continue;
                    }

                    // Tokenizing is done again after each replacement, and only when the code has a
                    // quote character.
                    if (containsString == null)
                        containsString = code.Contains('\'') || code.Contains('"');

                    if ((bool)containsString && containsStringTokenInfoList == null && !cannotRetrieveTokenInfo)
                    {
                        try
                        {
                            containsStringTokenInfoList = SyntaxParser.Tokenize(syntaxParserOptions, code, true);
                        }
                        catch (Exception)
                        {
                            cannotRetrieveTokenInfo = true;
                        }
                    }
                    // The token checked is the last one starting at or before the match. If
                    // tokenizing threw, no token is checked, and matches inside strings are
                    // replaced too.
                    TokenInfo tokenInfo = (bool)containsString && !cannotRetrieveTokenInfo ? containsStringTokenInfoList.Where(t => t.Start <= pos).OrderBy(t => t.Start).LastOrDefault() : null;

                    if (tokenInfo != null && tokenInfo.Value.Contains(resultIsInvalid)
                        && tokenInfo.Kind == SyntaxKind.String)
                    {
                        pos++;
                        continue;
                    }

                    // Example: in "a + my var" the match at 4 becomes the 40-character generated
                    // name, and the search resumes at 44, past the inserted text. The token list
                    // is cleared because every later position has shifted.
                    code = code.Substring(0, pos) + temporaryKey + code.Substring(pos + resultIsInvalid.Length);
                    pos += temporaryKey.Length;
                    containsStringTokenInfoList = null;
                }
            }
        }
    }
}
