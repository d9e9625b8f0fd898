/*
 * Character-level readers that each take a StringBuilder and a start index and either return a
 * TokenInfo or return null when the text there does not begin that kind of token; most returned
 * tokens end on the last character consumed. ReadNextToken skips whitespace and chooses the
 * number, hexadecimal, identifier or punctuation reader by the first character. The literal
 * readers handle regular, verbatim and raw (three or more quotes) strings and chars, decoding
 * escapes and passing raw spans to CreateRawStringLiteral for indentation stripping. Interpolated
 * forms are then rewritten by TokenizeInterpolation into a string.Format token sequence, using
 * ReadNextToken and SyntaxTokenizer.ExpandToken to tokenize each hole. Keyword, operator and
 * numeric-suffix kinds come from SyntaxTokenizer.KeywordKinds, and malformed input raises
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Z.Internal.CodeAnalysis;
using Z.Internal.CodeAnalysis.CSharp;

/// <summary>
/// Apart from EscapeSequences and lookups into SyntaxTokenizer.KeywordKinds, the methods keep no
/// state; each works only from the builder and indices it is given, so they can be called in any
/// order.
/// </summary>
internal static class LexerExtensions
{
    internal static readonly Dictionary<string, string> EscapeSequences = new Dictionary<string, string>
    {
        {"\\\\", "\\"},
        {"\\0", "\0"},
        {"\\a", "\a"},
        {"\\b", "\b"},
        {"\\f", "\f"},
        {"\\n", "\n"},
        {"\\r", "\r"},
        {"\\t", "\t"},
        {"\\v", "\v"},
        {"\\\"", "\""},
        {"\\\'", "\'"}
    };

    /// <summary>
    /// Expects startIndex on the first '$' of a $-prefixed raw string and returns null when no '"'
    /// follows the dollars.
    /// </summary>
    internal static List<TokenInfo> TokenizeInterpolatedRawStringTokens(this StringBuilder @string, int startIndex)
    {
        List<TokenInfo> result = null;
        // dollarCount starts at 1 for the '$' at startIndex. For $$""" the loop counts the second
        // '$', stops on the first quote, and dollarCount is 2, so holes must open with {{.
        var dollarCount = 1;
        var index = startIndex + 1;

        for (; index < @string.Length; index++)
        {
            if (@string[index] != '$')
                break;
            dollarCount++;
        }

        // Passing true for isRawStringLiteral makes one or two opening quotes an error, so only
        // the three-or-more-quote form reaches TokenizeInterpolation.
        var token = ReadRawStringLiteral(@string, index, true, false);
        if (token != null)
            result = TokenizeInterpolation(token, dollarCount);

        return result;
    }

    /// <summary>
    /// Single-quote counterpart of TokenizeInterpolatedRawStringTokens: counts the leading dollars
    /// the same way, but reads the body with ReadRawCharLiteral.
    /// </summary>
    internal static List<TokenInfo> TokenizeInterpolatedRawCharTokens(this StringBuilder @string, int startIndex)
    {
        List<TokenInfo> result = null;
        var dollarCount = 1;
        var index = startIndex + 1;

        for (; index < @string.Length; index++)
        {
            if (@string[index] != '$')
                break;
            dollarCount++;
        }

        var token = ReadRawCharLiteral(@string, index, true);
        if (token != null)
            result = TokenizeInterpolation(token, dollarCount);

        return result;
    }

    /// <summary>
    /// Builds the String token for a raw literal spanning startIndex to endIndex inclusive, both
    /// ends being runs of quoteCount quote characters.
    /// </summary>
    internal static TokenInfo CreateRawStringLiteral(this StringBuilder @string, int startIndex, int endIndex, int quoteCount)
    {
        var literal = @string.ToString(startIndex, endIndex - startIndex + 1);
        // Lines are split on "\r\n" or "\n", whatever the platform's newline.
        var lines = literal.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        string value;

        // Single-line form: the quotes are cut off both ends. For """abc""" at 0..8 with
        // quoteCount 3, the length is 9 and ToString(3, 3) gives "abc".
        if (lines.Length == 1)
        {
            value = @string.ToString(startIndex + quoteCount, endIndex - startIndex + 1 - quoteCount - quoteCount);
        }
        else
        {
            // In the multi-line form, the opening line may hold only the quotes plus trailing
            // whitespace.
            if (lines[0].TrimEnd().Length != quoteCount)
                throw EvalErrorMessages.BuildEvalException("A text cannot follow the openining quote for an raw string literal. The error happened at position {1} near \"{2}\".", @string, literal, startIndex, null);

            var lastLine = lines[lines.Length - 1];
            // The closing line may hold only leading whitespace and the quotes; that whitespace
            // becomes the indentation removed from every content line.
            if (lastLine.TrimStart().Length != quoteCount)
                throw EvalErrorMessages.BuildEvalException("Raw string literal delimiter must be on its own line. The error happened at position {1} near \"{2}\".", @string, literal, endIndex - 5, null);

            var text = new StringBuilder();
            // Example: lines """, "    a", "      b", "    """ give an indentation of four spaces
            // and the value "a", newline, "  b".
            var indentation = lastLine.Substring(0, lastLine.Length - quoteCount);
            var position = 0;

            // The loop skips the first and last lines, so a literal with only the two delimiter
            // lines yields an empty string.
            for (var lineIndex = 1; lineIndex < lines.Length - 1; lineIndex++)
            {
                var line = lines[lineIndex];
                position += line.Length;

                // An empty line, or a whitespace-only line that the indentation starts with,
                // yields an empty line.
                if (indentation.StartsWith(line))
                    line = indentation;

                if (!line.StartsWith(indentation))
                    throw EvalErrorMessages.BuildEvalException("Line does not start with the same whitespace as the closing line of the raw string literal. The error happened at position {1} near \"{2}\".", @string, literal, position, null);

                // The last content line is appended without a newline. AppendLine writes
                // Environment.NewLine, so line breaks in the value follow the platform rather than
                // the source text.
                if (lineIndex == lines.Length - 2)
                    text.Append(line.Substring(indentation.Length));
                else
                    text.AppendLine(line.Substring(indentation.Length));
            }

            value = text.ToString();
        }

        return new TokenInfo(SyntaxKind.String, value, @string, startIndex, endIndex);
    }

    internal static TokenInfo ReadMultiLineComment(this StringBuilder @string, int startIndex)
    {
        var text = new StringBuilder();

        if (startIndex + 1 >= @string.Length || @string[startIndex] != '/' || @string[startIndex + 1] != '*')
            return null;

        var index = startIndex + 2;

        while (index < @string.Length)
        {
            var currentChar = @string[index];
            index++;

            // index was already advanced past '*', so breaking here leaves it on the closing '/',
            // which becomes the token's end.
            if (currentChar == '*' && index < @string.Length && @string[index] == '/')
                break;

            text.Append(currentChar);
        }

        index = Math.Min(@string.Length - 1, index);
        return new TokenInfo(SyntaxKind.MultiLineCommentTrivia, text.ToString(), @string, startIndex, index);
    }

    /// <summary>
    /// Reads from // to the end of the line. The newline is not part of the text, but the token's
    /// end index is set to the '\n'.
    /// </summary>
    internal static TokenInfo ReadSingleLineComment(this StringBuilder @string, int startIndex)
    {
        var text = new StringBuilder();

        if (startIndex + 1 >= @string.Length || @string[startIndex] != '/' || @string[startIndex + 1] != '/')
            return null;

        var index = startIndex + 2;

        while (index < @string.Length)
        {
            var currentChar = @string[index];
            index++;

            // For "\r\n", index already points at the '\n'. For a bare '\n', it is stepped back
            // onto it. Either way the token ends on the '\n', and a lone '\r' is kept as text.
            if (currentChar == '\r' && index < @string.Length && @string[index] == '\n')
                break;

            if (currentChar == '\n')
            {
                index--;
                break;
            }

            text.Append(currentChar);
        }

        index = Math.Min(@string.Length - 1, index);
        return new TokenInfo(SyntaxKind.SingleLineCommentTrivia, text.ToString(), @string, startIndex, index);
    }

    /// <summary>
    /// Reads #&lt;digit&gt;...# and returns the text between the hashes, with the token ending on
    /// the closing '#'. If no closing '#' is found, the result is null.
    /// </summary>
    internal static TokenInfo ReadDateTimeExpression(this StringBuilder @string, int startIndex)
    {
        TokenInfo token = null;
        var text = new StringBuilder();

        if (startIndex + 1 >= @string.Length || @string[startIndex] != '#' || @string[startIndex + 1] < '0' || @string[startIndex + 1] > '9')
            return null;

        text.Append(@string[startIndex + 1]);

        for (var index = startIndex + 2; index < @string.Length; index++)
        {
            var currentChar = @string[index];

            if (currentChar == '#')
            {
                token = new TokenInfo(SyntaxKind.DateTimeExpression, text.ToString(), @string, startIndex, index);
                break;
            }

            text.Append(currentChar);
        }

        return token;
    }

    /// <summary>
    /// Recognizes #region or #endregion, which must be spelled out in full, and returns the rest of
    /// that line as the HashToken value.
    /// </summary>
    internal static TokenInfo ReadRegionDirective(this StringBuilder @string, int startIndex)
    {
        var text = new StringBuilder();
        int index;

        if (startIndex + 6 < @string.Length && @string[startIndex] == '#' && @string[startIndex + 1] == 'r' && @string[startIndex + 2] == 'e' &&
            @string[startIndex + 3] == 'g' && @string[startIndex + 4] == 'i' && @string[startIndex + 5] == 'o' && @string[startIndex + 6] == 'n')
        {
            index = startIndex + 7;
        }
        else if (startIndex + 9 < @string.Length && @string[startIndex] == '#' && @string[startIndex + 1] == 'e' && @string[startIndex + 2] == 'n' &&
                 @string[startIndex + 3] == 'd' && @string[startIndex + 4] == 'r' && @string[startIndex + 5] == 'e' && @string[startIndex + 6] == 'g' &&
                 @string[startIndex + 7] == 'i' && @string[startIndex + 8] == 'o' && @string[startIndex + 9] == 'n')
        {
            index = startIndex + 10;
        }
        else
        {
            return null;
        }

        // Right after the keyword, only a space or a line end is allowed, so "#regionX" throws
        // instead of being read as something else.
        if (index < @string.Length)
        {
            var isLineEnd = @string[index] == '\r' && index + 1 < @string.Length && @string[index + 1] == '\n' || @string[index] == '\n';

            if (!isLineEnd && @string[index] != ' ')
                throw EvalErrorMessages.CreateEvalExceptionAtPosition("Unexpected text after '#region' or '#endregion' at position {1} near \"{2}\".", @string, startIndex);

            // The leading space is kept in the text. The line ending is handled as in
            // ReadSingleLineComment, so the token ends on the '\n' or, at end of input, on the
            // last character.
            while (index < @string.Length)
            {
                var currentChar = @string[index];
                index++;

                if (currentChar == '\r' && index < @string.Length && @string[index] == '\n')
                    break;

                if (currentChar == '\n')
                {
                    index--;
                    break;
                }

                text.Append(currentChar);
            }
        }

        index = Math.Min(@string.Length - 1, index);
        return new TokenInfo(SyntaxKind.HashToken, text.ToString(), @string, startIndex, index);
    }

    /// <summary>
    /// Reads 0x/0X followed by hex digits and an optional letter suffix. The digits go into the
    /// value and the prefix into PrefixValue. The result is null when no digit follows the prefix.
    /// </summary>
    internal static TokenInfo ReadHexadecimal(this StringBuilder @string, int startIndex)
    {
        TokenInfo token = null;
        var text = new StringBuilder();
        StringBuilder suffix = null;

        if (startIndex + 1 >= @string.Length || @string[startIndex] != '0' || @string[startIndex + 1] != 'x' && @string[startIndex + 1] != 'X')
            return null;

        var numberValue = "" + @string[startIndex] + @string[startIndex + 1];
        var index = startIndex + 2;
        var hasDigits = false;
        var isCollectingSuffix = false;

        for (; index < @string.Length; index++)
        {
            var character = @string[index];

            // Hex digits include a-f, so those letters count as digits until the first letter that
            // is not a hex digit starts the suffix; after that every letter joins the suffix.
            // "0x1Ful" gives digits "1F" and suffix "ul".
            if (!isCollectingSuffix && Uri.IsHexDigit(character))
            {
                hasDigits = true;
                text.Append(character);
                continue;
            }

            if (character >= 'a' && character <= 'z' || character >= 'A' && character <= 'Z')
            {
                if (!isCollectingSuffix)
                {
                    suffix = new StringBuilder();
                    isCollectingSuffix = true;
                }

                suffix.Append(character);
            }
            else
            {
                // Stepping back leaves index on the last consumed character, which is the end
                // index the token needs.
                index--;
                break;
            }
        }

        index = Math.Min(@string.Length - 1, index);

        // The suffix is looked up with the key "{#" + suffix + "}", for example "{#ul}", using the
        // indexer rather than TryGetValue.
        if (hasDigits)
        {
            token = new TokenInfo(SyntaxKind.Hexadecimal, text.ToString(), @string, startIndex, index)
            {
                PrefixValue = numberValue,
                SuffixKind = suffix != null ? SyntaxTokenizer.KeywordKinds["{#" + suffix + "}"] : SyntaxKind.NoSuffix
            };
        }

        return token;
    }

    internal static TokenInfo ReadIdentifier(this StringBuilder @string, int startIndex)
    {
        TokenInfo token = null;
        var text = new StringBuilder();
        var index = startIndex;
        var hasAtPrefix = false;
        var hasContent = false;

        for (; index < @string.Length; index++)
        {
            var character = @string[index];

            if (character >= 'a' && character <= 'z' || character >= 'A' && character <= 'Z' || character == '_' || char.IsLetter(character))
            {
                hasContent = true;
                text.Append(character);
            }
            else if (character == '\\' && index + 5 < @string.Length && @string[index + 1] == 'u')
            {
                if (!hasAtPrefix)
                {
                    hasAtPrefix = true;
                    text.Insert(0, '@');
                }

                hasContent = true;
                text.Append(Regex.Unescape(@string.ToString(index, 6)));
                index += 5;
            }
            else if (character >= '0' && character <= '9' && hasContent)
            {
                text.Append(character);
            }
            else if (character == '@' && text.Length == 0)
            {
                hasAtPrefix = true;
                text.Append(character);
            }
            else
            {
                index--;
                break;
            }
        }

        index = Math.Min(@string.Length - 1, index);

        if (hasContent)
        {
            var value = text.ToString();
            token = SyntaxTokenizer.KeywordKinds.TryGetValue(value, out var kind)
                ? new TokenInfo(kind, value, @string, startIndex, index)
                : new TokenInfo(SyntaxKind.Literal, value, @string, startIndex, index);
        }

        return token;
    }

    /// <summary>
    /// Reads decimal integers and reals, including exponents and a trailing letter suffix looked up
    /// as "{#suffix}". "1.5e-3f" becomes a Real with text "1.5e-3" and suffix "f".
    /// </summary>
    internal static TokenInfo ReadNumber(this StringBuilder @string, int startIndex)
    {
        TokenInfo token = null;
        var text = new StringBuilder();
        StringBuilder suffix = null;
        var index = startIndex;
        var isReal = false;
        var hasExponent = false;
        var hasDigits = false;
        var isCollectingSuffix = false;

        for (; index < @string.Length; index++)
        {
            var character = @string[index];

            if (character >= '0' && character <= '9' && !isCollectingSuffix)
            {
                hasDigits = true;
                text.Append(character);
                continue;
            }

            // A '.' counts only when a digit follows, so in "1.ToString" the number stops at "1"
            // and the dot is left for member access. A second '.', or a '.' after the exponent,
            // also ends the number.
            if (character == '.' && !isReal && !hasExponent && !isCollectingSuffix && index + 1 < @string.Length &&
                @string[index + 1] >= '0' && @string[index + 1] <= '9')
            {
                isReal = true;
                text.Append(character);
                continue;
            }

            // The character after e/E, whether a sign or a digit, is consumed together with it. An
            // 'e' not followed by either falls through and becomes the start of a suffix.
            if ((character == 'e' || character == 'E') && !hasExponent && !isCollectingSuffix && index + 1 < @string.Length &&
                (@string[index + 1] == '+' || @string[index + 1] == '-' || @string[index + 1] >= '0' && @string[index + 1] <= '9'))
            {
                hasExponent = true;
                text.Append(character);
                index++;
                text.Append(@string[index]);
                continue;
            }

            if (character >= 'a' && character <= 'z' || character >= 'A' && character <= 'Z')
            {
                if (!isCollectingSuffix)
                {
                    suffix = new StringBuilder();
                    isCollectingSuffix = true;
                }

                suffix.Append(character);
            }
            else
            {
                index--;
                break;
            }
        }

        index = Math.Min(@string.Length - 1, index);

        if (hasDigits)
        {
            // Either a fraction or an exponent makes the token Real. Otherwise it is Integer.
            token = new TokenInfo(isReal || hasExponent ? SyntaxKind.Real : SyntaxKind.Integer, text.ToString(), @string, startIndex, index)
            {
                SuffixKind = suffix != null ? SyntaxTokenizer.KeywordKinds["{#" + suffix + "}"] : SyntaxKind.NoSuffix
            };
        }

        return token;
    }

    /// <summary>
    /// Collects a run of ASCII punctuation, then trims it from the end until it matches a
    /// KeywordKinds entry. This gives the longest known operator at startIndex, or null if none
    /// matches.
    /// </summary>
    internal static TokenInfo ReadPunctuationToken(this StringBuilder @string, int startIndex)
    {
        TokenInfo token = null;
        var text = new StringBuilder();
        var index = startIndex;

        while (index < @string.Length)
        {
            var currentChar = @string[index];

            // A quote is taken as the last character, so prefixes such as @" or $" come back as
            // one token ending on the quote.
            if (currentChar == '\'' || currentChar == '"')
            {
                text.Append(currentChar);
                break;
            }

            if (currentChar == '/' && index + 1 < @string.Length && (@string[index + 1] == '/' || @string[index + 1] == '*'))
            {
                if (text.Length == 0)
                {
                    text.Append(currentChar);
                    index++;
                    text.Append(@string[index]);
                    break;
                }

                index--;
                break;
            }

            if ((currentChar >= '!' && currentChar <= '/') || // !"#$%&'()*+,-./
                (currentChar >= ':' && currentChar <= '@') || // :;<=>?@
                (currentChar >= '[' && currentChar <= '`') || // []^_`
                (currentChar >= '{' && currentChar <= '~'))
            {
                text.Append(currentChar);
                index++;
            }
            else
            {
                index--;
                break;
            }
        }

        index = Math.Min(@string.Length - 1, index);

        // Three or more leading dollars are collapsed to two by cutting everything before the last
        // '$'. "$$$$\"" gives lastDollarIndex 3 and becomes "$$\"", while the end index still
        // covers the full source span.
        if (text.Length > 2 && text[0] == '$' && text[1] == '$' && text[2] == '$')
        {
            var lastDollarIndex = 2;

            for (var i = 3; i < text.Length; i++)
            {
                if (text[i] == '$')
                    lastDollarIndex = i;
            }

            text.Remove(0, lastDollarIndex - 1);
        }

        // Each character dropped from the end also moves the end index back by one. For example,
        // if "+=" is a key but "+=-" is not, then "+=-" yields "+=" ending one character earlier.
        while (token == null && text.Length > 0)
        {
            var value = text.ToString();

            if (SyntaxTokenizer.KeywordKinds.TryGetValue(value, out var kind))
            {
                token = new TokenInfo(kind, value, @string, startIndex, index);
            }
            else
            {
                text.Remove(text.Length - 1, 1);
                index--;
            }
        }

        return token;
    }

    /// <summary>
    /// Reads a verbatim string whose '@' is at startIndex and whose opening quote is 1 + offset
    /// characters later. offset is 1 for @$" and 0 when startIndex already points at the '@' of
    /// $@". Backslashes are kept as typed.
    /// </summary>
    internal static TokenInfo ReadInterpolatedVerbatimString(this StringBuilder @string, int startIndex, int offset = 0)
    {
        TokenInfo token = null;
        var text = new StringBuilder();

        if (startIndex + 1 + offset >= @string.Length || @string[startIndex] != '@' || @string[startIndex + 1 + offset] != '"')
            return null;

        for (var index = startIndex + 2 + offset; index < @string.Length; index++)
        {
            var character = @string[index];

            // A doubled quote stands for one quote character and does not close the string.
            if (character == '"' && index + 1 < @string.Length && @string[index + 1] == '"')
            {
                text.Append(character);
                index++;
            }
            else if (character == '"')
            {
                token = new TokenInfo(SyntaxKind.String, text.ToString(), @string, startIndex, index);
                break;
            }
            else
            {
                text.Append(character);
            }
        }

        if (token == null)
            throw EvalErrorMessages.CreateEvalExceptionAtPosition("Unexpected end of string with unclosed string at position {1} near \"{2}\".", @string, startIndex);

        return token;
    }

    /// <summary>
    /// Single-quote form of ReadInterpolatedVerbatimString with the same offset rule and doubling;
    /// the result kind is String.
    /// </summary>
    internal static TokenInfo ReadVerbatimCharLiteral(this StringBuilder @string, int startIndex, int offset = 0)
    {
        TokenInfo token = null;
        var text = new StringBuilder();

        if (startIndex + 1 + offset >= @string.Length || @string[startIndex] != '@' || @string[startIndex + 1 + offset] != '\'')
            return null;

        for (var index = startIndex + 2 + offset; index < @string.Length; index++)
        {
            var character = @string[index];

            if (character == '\'' && index + 1 < @string.Length && @string[index + 1] == '\'')
            {
                text.Append(character);
                index++;
            }
            else if (character == '\'')
            {
                token = new TokenInfo(SyntaxKind.String, text.ToString(), @string, startIndex, index);
                break;
            }
            else
            {
                text.Append(character);
            }
        }

        if (token == null)
            throw EvalErrorMessages.CreateEvalExceptionAtPosition("Unexpected end of string with unclosed string at position {1} near \"{2}\".", @string, startIndex);

        return token;
    }

    /// <summary>
    /// Chooses a reader by the first two characters. $" goes to the regular interpolated reader; $@
    /// and @$ go to the verbatim reader. Any other pair, or a reader returning null, makes the
    /// result null.
    /// </summary>
    internal static List<TokenInfo> TokenizeInterpolatedVerbatimStringTokens(this StringBuilder @string, int startIndex)
    {
        List<TokenInfo> result = null;

        if (startIndex + 1 >= @string.Length)
            return null;

        var first = @string[startIndex];
        var second = @string[startIndex + 1];
        TokenInfo token = null;

        if (first == '$' && second == '"')
            token = ReadRawStringLiteral(@string, startIndex + 1, false, true);
        else if (first == '$' && second == '@')
            token = ReadInterpolatedVerbatimString(@string, startIndex + 1, 0);
        else if (first == '@' && second == '$')
            token = ReadInterpolatedVerbatimString(@string, startIndex, 1);

        // These forms use single braces for holes, so dollarCount is 1.
        if (token != null)
            result = TokenizeInterpolation(token, 1);

        return result;
    }

    /// <summary>
    /// Char counterpart: $' uses ReadRawCharLiteral without the raw requirement; $@ and @$ use
    /// ReadVerbatimCharLiteral.
    /// </summary>
    internal static List<TokenInfo> TokenizeInterpolatedVerbatimCharTokens(this StringBuilder @string, int startIndex)
    {
        List<TokenInfo> result = null;

        if (startIndex + 1 >= @string.Length)
            return null;

        var first = @string[startIndex];
        var second = @string[startIndex + 1];
        TokenInfo token = null;

        if (first == '$' && second == '\'')
            token = ReadRawCharLiteral(@string, startIndex + 1, false);
        else if (first == '$' && second == '@')
            token = ReadVerbatimCharLiteral(@string, startIndex + 1, 0);
        else if (first == '@' && second == '$')
            token = ReadVerbatimCharLiteral(@string, startIndex, 1);

        if (token != null)
            result = TokenizeInterpolation(token, 1);

        return result;
    }

    /// <summary>
    /// Reads a string starting at a '"' and returns null if there is none. One opening quote means
    /// a regular string with escapes and optional interpolation tracking. Three or more mean a raw
    /// literal handed to CreateRawStringLiteral. Unclosed input throws.
    /// </summary>
    internal static TokenInfo ReadRawStringLiteral(this StringBuilder @string, int startIndex, bool isRawStringLiteral, bool isInterpolated)
    {
        TokenInfo token = null;
        var text = new StringBuilder();
        var braceDepth = 0;
        var inNestedString = false;

        if (startIndex < @string.Length && @string[startIndex] == '"')
        {
            var index = startIndex + 1;
            var quoteCount = 1;

            while (index < @string.Length && @string[index] == '"')
            {
                quoteCount++;
                index++;
            }

            // Exactly two quotes form the empty string "". Stepping index back makes the second
            // quote the closing one, so the value is "".
            if (quoteCount == 2)
            {
                quoteCount = 1;
                index--;
            }

            if (isRawStringLiteral && quoteCount == 1)
                throw EvalErrorMessages.BuildEvalException("Not enough quotes for raw string literal. The error happened at position {1} near \"{2}\".", @string, @string.ToString(index, @string.Length - index), index, null);

            for (; index < @string.Length; index++)
            {
                var character = @string[index];

                if (quoteCount == 1)
                {
                    // Only the listed escapes are decoded. Any other backslash, such as "\q", is
                    // kept as typed along with the next character.
                    if (character == '\\' && index + 1 < @string.Length && "\\\"0abfnrtv".IndexOf(@string[index + 1]) >= 0)
                    {
                        // Inside a string nested in a hole, the backslash is kept in front of the
                        // decoded character, so the hole text can be tokenized again as a literal
                        // later.
                        if (isInterpolated && inNestedString)
                            text.Append(character);

                        text.Append(EscapeSequences[new string(new[] { '\\', @string[index + 1] })]);
                        index++;
                        continue;
                    }

                    if (character == '\\' && index + 1 < @string.Length && @string[index + 1] == 'u')
                    {
                        if (index + 5 >= @string.Length)
                            throw EvalErrorMessages.BuildEvalException("Unrecognized escape sequence \"{0}\" at position {1} near \"{2}\".", @string, @string.ToString(index, @string.Length - index), index, null);

                        text.Append(Regex.Unescape(@string.ToString(index, 6)));
                        index += 5;
                        continue;
                    }

                    // Inside a hole (braceDepth not 0), a quote only toggles inNestedString and is
                    // copied, so a string within the expression does not end the outer literal.
                    if (character == '"')
                    {
                        if (isInterpolated && braceDepth != 0)
                        {
                            text.Append(EscapeSequences["\\\""]);
                            inNestedString = !inNestedString;
                            continue;
                        }

                        token = new TokenInfo(SyntaxKind.String, text.ToString(), @string, startIndex, index);
                        break;
                    }

                    // Braces are copied into the text so TokenizeInterpolation can find the holes.
                    // {{ and }} are copied as pairs and leave braceDepth unchanged, and braces
                    // inside a nested string are not counted.
                    if (isInterpolated && character == '{')
                    {
                        text.Append(character);

                        if (index + 1 < @string.Length && @string[index + 1] == '{')
                        {
                            text.Append(@string[index + 1]);
                            index++;
                        }
                        else if (!inNestedString)
                        {
                            braceDepth++;
                        }
                    }
                    else if (isInterpolated && character == '}')
                    {
                        text.Append(character);

                        if (index + 1 < @string.Length && @string[index + 1] == '}')
                        {
                            text.Append(@string[index + 1]);
                            index++;
                        }
                        else if (braceDepth > 0 && !inNestedString)
                        {
                            braceDepth--;
                        }
                    }
                    else
                    {
                        text.Append(character);
                    }
                }
                else if (character == '"' && index + quoteCount <= @string.Length && @string.ToString(index, quoteCount) == new string('"', quoteCount))
                {
                    // In raw mode, characters are not collected. The whole span up to the last
                    // closing quote is passed on so indentation can be checked and removed there.
                    token = CreateRawStringLiteral(@string, startIndex, index + quoteCount - 1, quoteCount);
                    break;
                }
            }

            // Reached only when the loop ran out of input without finding the closing quotes.
            if (token == null)
                throw EvalErrorMessages.CreateEvalExceptionAtPosition("Unexpected end of string with unclosed string at position {1} near \"{2}\".", @string, startIndex);
        }

        return token;
    }

    /// <summary>
    /// Single-quote counterpart of ReadRawStringLiteral without interpolation tracking. The escape
    /// list allows \' instead of \". Raw forms with three or more quotes also use
    /// CreateRawStringLiteral and produce a String kind.
    /// </summary>
    internal static TokenInfo ReadRawCharLiteral(this StringBuilder @string, int startIndex, bool isRawStringLiteral)
    {
        TokenInfo token = null;
        var text = new StringBuilder();

        if (startIndex >= @string.Length || @string[startIndex] != '\'')
            return null;

        var index = startIndex + 1;
        var quoteCount = 1;

        while (index < @string.Length && @string[index] == '\'')
        {
            quoteCount++;
            index++;
        }

        if (quoteCount == 2)
        {
            quoteCount = 1;
            index--;
        }

        if (isRawStringLiteral && quoteCount == 1)
            throw EvalErrorMessages.BuildEvalException("Not enough quotes for raw string literal. The error happened at position {1} near \"{2}\".", @string, @string.ToString(index, @string.Length - index), index, null);

        for (; index < @string.Length; index++)
        {
            var character = @string[index];

            if (quoteCount == 1)
            {
                if (character == '\\' && index + 1 < @string.Length && "\\'0abfnrtv".IndexOf(@string[index + 1]) >= 0)
                {
                    text.Append(EscapeSequences[new string(new[] { character, @string[index + 1] })]);
                    index++;
                    continue;
                }

                if (character == '\\' && index + 1 < @string.Length && @string[index + 1] == 'u')
                {
                    if (index + 5 >= @string.Length)
                        throw EvalErrorMessages.BuildEvalException("Unrecognized escape sequence \"{0}\" at position {1} near \"{2}\".", @string, @string.ToString(index, @string.Length - index), index, null);

                    text.Append(Regex.Unescape(@string.ToString(index, 6)));
                    index += 5;
                    continue;
                }

                // A one-character body becomes CharLiteral, and any other length, including the
                // empty '', becomes StringLiteral.
                if (character == '\'')
                {
                    var value = text.ToString();
                    token = new TokenInfo(value.Length == 1 ? SyntaxKind.CharLiteral : SyntaxKind.StringLiteral, value, @string, startIndex, index);
                    break;
                }

                text.Append(character);
            }
            else if (character == '\'' && index + quoteCount <= @string.Length && @string.ToString(index, quoteCount) == new string('\'', quoteCount))
            {
                token = CreateRawStringLiteral(@string, startIndex, index + quoteCount - 1, quoteCount);
                break;
            }
        }

        if (token == null)
            throw EvalErrorMessages.CreateEvalExceptionAtPosition("Unexpected end of string with unclosed string at position {1} near \"{2}\".", @string, startIndex);

        return token;
    }

    /// <summary>
    /// Turns an interpolated literal's decoded value into tokens for string.Format(format, {hole0},
    /// {hole1}, ...). Text outside holes goes into the format string with {n} placeholders, and
    /// each hole is tokenized with ReadNextToken. dollarCount is the number of braces that open and
    /// close a hole.
    /// </summary>
    internal static List<TokenInfo> TokenizeInterpolation(this TokenInfo token, int dollarCount = 1)
    {
        var holes = new List<List<TokenInfo>>();
        var format = new StringBuilder();
        var result = new List<TokenInfo>();
        var text = new StringBuilder(token.Value);
        var startIndex = token.StartIndex;
        var endIndex = token.EndIndex;
        // inFormat is true while reading the part of a hole after a top-level ':'. It is reset
        // when that hole closes.
        var inFormat = false;

        for (var index = 0; index < text.Length; index++)
        {
            var character = text[index];

            // With single-brace holes, {{ is a literal brace and is copied still doubled, since
            // string.Format needs the same escape.
            if (dollarCount == 1 && character == '{' && index + 1 < text.Length && text[index + 1] == '{')
            {
                format.Append(character);
                index++;
                format.Append(character);
                continue;
            }

            if (character == '{' && (dollarCount == 1 || index + dollarCount <= text.Length && text.ToString(index, dollarCount) == new string('{', dollarCount)))
            {
                index += dollarCount;

                // With raw holes, a brace just before the opening run is literal text. For content
                // {{{x}}} with dollarCount 2, the format becomes "{{{0}}}", which string.Format
                // renders as {value}.
                if (dollarCount > 1 && text[index] == '{')
                {
                    format.Append(character);
                    format.Append(character);
                    index++;
                }

                var holeTokens = new List<TokenInfo>();
                var formatTokens = new List<TokenInfo>();
                var parenDepth = 0;
                var braceDepth = 1;
                var lastIndex = -1;

                while (true)
                {
                    // If a pass neither consumed a token nor skipped a space, the loop would never
                    // end, so it throws instead.
                    if (index == lastIndex)
                        throw new Exception("Unexpected general error occured.");

                    lastIndex = index;

                    // Spaces are skipped between hole tokens, but in the format part they are kept
                    // as Trivia so a format such as "N 2" keeps its spacing.
                    if (index < text.Length && text[index] == ' ')
                    {
                        if (inFormat)
                        {
                            formatTokens.Add(new TokenInfo(SyntaxKind.Trivia, " ", text, index, index));
                        }

                        index++;
                        continue;
                    }

                    // ReadNextToken returns null only when index is past the end, so a hole left
                    // open at the end stops being read.
                    var next = ReadNextToken(text, index);
                    if (next == null)
                        break;

                    // Only expression tokens are expanded by SyntaxTokenizer.ExpandToken, which
                    // may replace next through the ref parameter. Format-part tokens are kept as
                    // read.
                    List<TokenInfo> expanded = null;
                    if (!inFormat)
                        expanded = SyntaxTokenizer.ExpandToken(text, ref next).ToList();

                    // Braces inside the expression, such as in an anonymous object, raise the
                    // depth, so only the brace that returns it to 0 closes the hole.
                    if (next.Kind == SyntaxKind.OpenBraceToken)
                        braceDepth++;
                    else if (next.Kind == SyntaxKind.CloseBraceToken)
                        braceDepth--;

                    if (next.Kind == SyntaxKind.CloseBraceToken && braceDepth == 0)
                    {
                        // Raw holes need dollarCount closing braces. Each pass reads from the
                        // current index and moves index past the token. The outer loop's increment
                        // then steps past the brace index is left on.
                        for (var braceIndex = 1; braceIndex < dollarCount; braceIndex++)
                        {
                            next = ReadNextToken(text, index);

                            if (next == null || next.Kind != SyntaxKind.CloseBraceToken)
                                throw new Exception("The interpolation must end with the same number of closing braces as the number of '$' characters that the raw string literal started with.");

                            index = next.EndIndex + 1;
                        }

                        format.Append("{");
                        format.Append(holes.Count);

                        // A hole ending in a comma or colon plus one more token, like the
                        // alignment in {x,5}, has those two tokens moved into the format item and
                        // removed from the hole.
                        if (holeTokens.Count > 2 &&
                            (holeTokens[holeTokens.Count - 2].Kind == SyntaxKind.CommaToken || holeTokens[holeTokens.Count - 2].Kind == SyntaxKind.ColonToken))
                        {
                            format.Append(holeTokens[holeTokens.Count - 2]);
                            format.Append(holeTokens[holeTokens.Count - 1]);
                            holeTokens.RemoveRange(holeTokens.Count - 2, 2);
                        }

                        format.Append("}");

                        // A format such as {x:N2} is applied inside the hole, which becomes
                        // string.Format("{0:N2}", x), while the outer format gets a plain {n} for
                        // it. An empty format after the colon throws.
                        if (inFormat)
                        {
                            inFormat = false;

                            if (formatTokens.Count == 0)
                                throw new Exception("Oops! no format token has been from in the 'TokenizeStringTokenInterpolation' method.");

                            var formatCall = new List<TokenInfo>
                            {
                                new TokenInfo(SyntaxKind.StringKeyword, "string", text, startIndex, endIndex),
                                new TokenInfo(SyntaxKind.DotToken, ".", text, startIndex, endIndex),
                                new TokenInfo(SyntaxKind.Literal, "Format", text, startIndex, endIndex),
                                new TokenInfo(SyntaxKind.OpenParenToken, "(", text, startIndex, endIndex),
                                new TokenInfo(SyntaxKind.StringLiteral, "{0:" + string.Join("", formatTokens.Select(x => x.Value)) + "}", text, startIndex, endIndex),
                                new TokenInfo(SyntaxKind.CommaToken, ",", text, startIndex, endIndex)
                            };
                            formatCall.AddRange(holeTokens.ToList());
                            formatCall.Add(new TokenInfo(SyntaxKind.CloseParenToken, ")", text, startIndex, endIndex));
                            holeTokens = formatCall;
                        }

                        holes.Add(holeTokens);
                        break;
                    }

                    // Only a colon outside parentheses starts the format part, so a conditional
                    // such as (a ? b : c) stays in the expression.
                    if (next.Kind == SyntaxKind.ColonToken && parenDepth == 0 && !inFormat)
                    {
                        inFormat = true;
                    }
                    else if (inFormat)
                    {
                        formatTokens.Add(next);
                    }
                    else
                    {
                        if (next.Kind == SyntaxKind.OpenParenToken)
                            parenDepth++;

                        if (next.Kind == SyntaxKind.CloseParenToken && parenDepth > 0)
                            parenDepth--;

                        holeTokens.AddRange(expanded);
                    }

                    index = next.EndIndex + 1;
                }

                continue;
            }

            // With raw holes, single braces in the text are literal and are doubled so
            // string.Format prints them.
            if (dollarCount > 1 && (character == '{' || character == '}'))
            {
                format.Append(character);
                format.Append(character);
            }
            else
            {
                format.Append(character);
            }
        }

        // All the generated tokens reuse the original literal's start and end indices, so any
        // later error points at the literal as a whole.
        result.Add(new TokenInfo(SyntaxKind.StringKeyword, "string", text, startIndex, endIndex));
        result.Add(new TokenInfo(SyntaxKind.DotToken, ".", text, startIndex, endIndex));
        result.Add(new TokenInfo(SyntaxKind.Literal, "Format", text, startIndex, endIndex));
        result.Add(new TokenInfo(SyntaxKind.OpenParenToken, "(", text, startIndex, endIndex));
        result.Add(new TokenInfo(SyntaxKind.String, format.ToString(), text, startIndex, endIndex));

        foreach (var hole in holes)
        {
            result.Add(new TokenInfo(SyntaxKind.CommaToken, ",", text, startIndex, endIndex));
            // Each hole's tokens are wrapped in an AnonymousBodyContainer brace and a closing
            // brace, keeping each argument's tokens grouped.
            result.Add(new TokenInfo(SyntaxKind.AnonymousBodyContainer, "{", text, startIndex, endIndex));
            result.AddRange(hole);
            result.Add(new TokenInfo(SyntaxKind.CloseBraceToken, "}", text, startIndex, endIndex));
        }

        result.Add(new TokenInfo(SyntaxKind.CloseParenToken, ")", format, startIndex, endIndex));
        return result;
    }

    /// <summary>
    /// Reads ##&lt;digit&gt;...## and returns the text between the markers, with the token ending
    /// on the second '#' of the closing pair. If no closing pair is found, the result is null.
    /// </summary>
    internal static TokenInfo ReadTimeExpression(this StringBuilder @string, int startIndex)
    {
        TokenInfo token = null;
        var text = new StringBuilder();

        if (startIndex + 2 >= @string.Length || @string[startIndex] != '#' || @string[startIndex + 1] != '#' ||
            @string[startIndex + 2] < '0' || @string[startIndex + 2] > '9')
            return null;

        text.Append(@string[startIndex + 2]);

        for (var index = startIndex + 3; index < @string.Length; index++)
        {
            var currentChar = @string[index];

            if (currentChar == '#' && index + 1 < @string.Length && @string[index + 1] == '#')
            {
                index++;
                token = new TokenInfo(SyntaxKind.TimeExpression, text.ToString(), @string, startIndex, index);
                break;
            }

            text.Append(currentChar);
        }

        return token;
    }

    internal static TokenInfo ReadNextToken(this StringBuilder @string, int startIndex)
    {
        TokenInfo token;

        if (startIndex >= @string.Length)
            return null;

        var localIndex = startIndex;
        var current = @string[localIndex];

        while (current == ' ' || current == '\r' || current == '\n' || current == '\t')
        {
            localIndex++;

            if (localIndex >= @string.Length)
            {
                // If only whitespace remains, a Trivia token with a null value is returned at an
                // index one past the end.
                return new TokenInfo(SyntaxKind.Trivia, null, @string, localIndex, localIndex);
            }

            current = @string[localIndex];
        }

        // A leading '.' starts a number only when a digit follows, so ".5" is a Real while ".x"
        // goes to punctuation.
        if (current == '.')
        {
            if (localIndex + 1 < @string.Length && @string[localIndex + 1] >= '0' && @string[localIndex + 1] <= '9')
                token = ReadNumber(@string, localIndex);
            else
                token = ReadPunctuationToken(@string, localIndex);
        }
        else if (current == '0')
        {
            if (localIndex + 1 < @string.Length && (@string[localIndex + 1] == 'x' || @string[localIndex + 1] == 'X'))
                token = ReadHexadecimal(@string, localIndex);
            else
                token = ReadNumber(@string, localIndex);
        }
        else if (current >= '0' && current <= '9')
        {
            token = ReadNumber(@string, localIndex);
        }
        else if (current >= 'a' && current <= 'z' || current >= 'A' && current <= 'Z' || char.IsLetter(current))
        {
            token = ReadIdentifier(@string, localIndex);
        }
        else if (current == '@')
        {
            // '@' before a letter or '_' is read as an escaped identifier and the '@' is dropped
            // from the value, so "@class" yields "class". Before anything else, '@' is
            // punctuation, such as @" for a verbatim string.
            if (localIndex + 1 < @string.Length &&
                (@string[localIndex + 1] == '_' || (@string[localIndex + 1] >= 'a' && @string[localIndex + 1] <= 'z') || (@string[localIndex + 1] >= 'A' && @string[localIndex + 1] <= 'Z')))
            {
                token = ReadIdentifier(@string, localIndex);
                if (token != null)
                {
                    token.Value = token.Value.Substring(1);
                }
                token = token ?? ReadPunctuationToken(@string, localIndex);
            }
            else
            {
                token = ReadPunctuationToken(@string, localIndex);
            }
        }
        else if (current == '_')
        {
            // '_' followed by a space, letter, digit or '_' is read as an identifier, so a
            // standalone "_ " gives "_". At the end of input or before punctuation, it goes to the
            // punctuation reader.
            if (localIndex + 1 < @string.Length &&
                (@string[localIndex + 1] == ' ' || @string[localIndex + 1] == '_' || (@string[localIndex + 1] >= 'a' && @string[localIndex + 1] <= 'z') ||
                 (@string[localIndex + 1] >= 'A' && @string[localIndex + 1] <= 'Z') || (@string[localIndex + 1] >= '0' && @string[localIndex + 1] <= '9')))
            {
                token = ReadIdentifier(@string, localIndex) ?? ReadPunctuationToken(@string, localIndex);
            }
            else
            {
                token = ReadPunctuationToken(@string, localIndex);
            }
        }
        else if ((current >= '!' && current <= '/') || // !"#$%&'()*+,-./
                 (current >= ':' && current <= '@') || // :;<=>?@
                 (current >= '[' && current <= '`') || // []^_`
                 (current >= '{' && current <= '~'))
        {
            token = ReadPunctuationToken(@string, localIndex);
        }
        else
        {
            // Reached for control characters other than the skipped whitespace, and for non-letter
            // characters outside ASCII.
            throw EvalErrorMessages.BuildEvalException("Unsupported character '{0}' at position {1} near \"{2}\".", @string, current.ToString(), localIndex, null);
        }

        return token;
    }
}
