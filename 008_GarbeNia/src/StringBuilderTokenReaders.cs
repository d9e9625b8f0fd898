/*
 * Extension methods over a StringBuilder scan C#-like source text from a given index. They return
 * TokenInfo objects holding a kind, a value, the source and an inclusive start and end index.
 * ReadNextToken skips blanks and picks the number, hexadecimal, identifier or punctuation reader
 * from the first character. The string, char, comment, directive and date/time readers are
 * separate entry points and return null when the text at the index does not open their construct.
 * Interpolated and raw literals are first read as one string token. SplitInterpolatedString then
 * rewrites that token into tokens for a string.Format call, reading each hole's text again with
 * ReadNextToken and TokenLexer.ReadTokenAt.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Z.Internal.CodeAnalysis.CSharp;
using Z.Internal.CodeAnalysis;

/// <summary>
/// Holds no mutable state. The only static data is the EscapeSequences table, and keyword and
/// punctuation recognition goes through TokenLexer.KeywordKinds.
/// </summary>
internal static class StringBuilderTokenReaders
{
    /// <summary>
    /// Expects position on the first '$' of a raw interpolated literal. It counts the run of '$',
    /// which sets how many braces open and close a hole, then reads the body from the first
    /// character that is not '$'. Returns null when no '"' follows the dollars. For $$"""a{{x}}"""
    /// the count is 2 and {{x}} is one hole.
    /// </summary>
    internal static List<Z.Internal.CodeAnalysis.CSharp.TokenInfo> ReadDoubleQuoteInterpolatedTokens(this System.Text.StringBuilder source, int position)
    {
        List<Z.Internal.CodeAnalysis.CSharp.TokenInfo> tokens = null;
        int dollarCount = 1;
        // index starts after the first '$', which dollarCount already includes.
        int index = position + 1;

        for (; index < source.Length; index++)
        {
            if (source[index] != '$')
            {
                break;
            }

            dollarCount++;
        }

        // The body is read in raw mode, so fewer than three opening quotes raise an error rather
        // than returning null. In raw mode the body reader does no escape or brace handling, so
        // isInterpolated is false and hole detection is left to SplitInterpolatedString with the
        // dollar count.
        var stringToken = source.ReadInterpolatedStringBody(index, true, false);

        if (stringToken != null)
        {
            tokens = stringToken.SplitInterpolatedString(dollarCount);
        }

        return tokens;
    }

    /// <summary>
    /// Single-quote counterpart of ReadDoubleQuoteInterpolatedTokens: the same dollar counting, but
    /// the body goes through ReadInterpolatedCharBody, also in raw mode.
    /// </summary>
    internal static List<Z.Internal.CodeAnalysis.CSharp.TokenInfo> ReadSingleQuoteInterpolatedTokens(this System.Text.StringBuilder source, int position)
    {
        List<Z.Internal.CodeAnalysis.CSharp.TokenInfo> tokens = null;
        int dollarCount = 1;
        int index = position + 1;

        for (; index < source.Length; index++)
        {
            if (source[index] != '$')
            {
                break;
            }

            dollarCount++;
        }

        var charToken = source.ReadInterpolatedCharBody(index, true);

        if (charToken != null)
        {
            tokens = charToken.SplitInterpolatedString(dollarCount);
        }

        return tokens;
    }

    /// <summary>
    /// start and end are inclusive indexes of the whole literal, including both quote runs, and
    /// quoteCount is the length of each run. A one-line literal just loses its delimiters: for
    /// """abc""" at start 0, end 8 and quoteCount 3, the value is the 3 characters from index 3,
    /// "abc".
    /// </summary>
    internal static Z.Internal.CodeAnalysis.CSharp.TokenInfo ReadRawStringLiteral(this System.Text.StringBuilder source, int start, int end, int quoteCount)
    {
        string value;
        // The text is split on Environment.NewLine only, so the multi-line rules below apply only
        // when the literal uses the platform's line ending.
        string[] lines = source.ToString(start, end - start + 1).Split(new string[] { System.Environment.NewLine }, System.StringSplitOptions.None);

        if (lines.Length == 1)
        {
            value = source.ToString(start + quoteCount, end - start + 1 - quoteCount - quoteCount);
        }
        else
        {
            // In a multi-line literal the opening line may hold only the quotes plus trailing
            // whitespace, and the closing line only leading whitespace plus the quotes.
            if (lines[0].TrimEnd().Length != quoteCount)
            {
                throw ErrorMessages.CreateError("A text cannot follow the openining quote for an raw string literal. The error happened at position {1} near \"{2}\".", source, source.ToString(start, end - start + 1), start, null);
            }

            if (lines[lines.Length - 1].TrimStart().Length != quoteCount)
            {
                throw ErrorMessages.CreateError("Raw string literal delimiter must be on its own line. The error happened at position {1} near \"{2}\".", source, source.ToString(start, end - start + 1), end - 5, null);
            }

            var builder = new System.Text.StringBuilder();
            string lastLine = lines[lines.Length - 1];
            // The whitespace before the closing quotes is the indentation that every content line
            // must start with and then loses. For the lines """, "    a", "    b" and "    """,
            // the indentation is four spaces and the value is "a", a newline, "b".
            string indentation = lastLine.Substring(0, lastLine.Length - quoteCount);
            int position = 0;

            for (int lineIndex = 1; lineIndex < lines.Length - 1; lineIndex++)
            {
                string line = lines[lineIndex];
                position += line.Length;

                if (!line.StartsWith(indentation))
                {
                    throw ErrorMessages.CreateError("Line does not start with the same whitespace as the closing line of the raw string literal. The error happened at position {1} near \"{2}\".", source, source.ToString(start, end - start + 1), position, null);
                }

                // The last content line gets no line break, so the newline just before the closing
                // quotes is not part of the value.
                if (lineIndex == lines.Length - 2)
                {
                    builder.Append(line.Substring(indentation.Length));
                }
                else
                {
                    builder.AppendLine(line.Substring(indentation.Length));
                }
            }

            value = builder.ToString();
        }

        // The token spans the full literal from start to end, although the value holds only the
        // content between the delimiter lines.
        return new Z.Internal.CodeAnalysis.CSharp.TokenInfo(Z.Internal.CodeAnalysis.SyntaxKind.String, value, source, start, end);
    }

    internal static Z.Internal.CodeAnalysis.CSharp.TokenInfo ReadMultiLineComment(this System.Text.StringBuilder source, int position)
    {
        Z.Internal.CodeAnalysis.CSharp.TokenInfo token = null;
        var builder = new System.Text.StringBuilder();

        if (position + 1 < source.Length && source[position] == '/' && source[position + 1] == '*')
        {
            int index = position + 2;

            while (index < source.Length)
            {
                char current = source[index];
                index++;

                // index has already moved past the '*', so when it points at '/' that '/' is the
                // comment's last character and the '*' stays out of the value.
                if (current == '*' && index < source.Length && source[index] == '/')
                {
                    break;
                }

                builder.Append(current);
            }

            // An unclosed comment leaves index at the text's length; clamping keeps End on the
            // last valid index.
            index = System.Math.Min(source.Length - 1, index);
            token = new Z.Internal.CodeAnalysis.CSharp.TokenInfo(Z.Internal.CodeAnalysis.SyntaxKind.MultiLineCommentTrivia, builder.ToString(), source, position, index);
        }

        return token;
    }

    /// <summary>
    /// Returns null unless "//" is at position. Reading stops at a line break, which is left out of
    /// the value, and at the end of the text End is clamped to the last index.
    /// </summary>
    internal static Z.Internal.CodeAnalysis.CSharp.TokenInfo ReadSingleLineComment(this System.Text.StringBuilder source, int position)
    {
        Z.Internal.CodeAnalysis.CSharp.TokenInfo token = null;
        var builder = new System.Text.StringBuilder();

        if (position + 1 < source.Length && source[position] == '/' && source[position + 1] == '/')
        {
            int index = position + 2;

            while (index < source.Length)
            {
                char current = source[index];
                index++;

                // For "\r\n", index now points at the '\n', which becomes End. A '\r' not followed
                // by '\n' is kept as part of the comment text.
                if (current == '\r' && index < source.Length && source[index] == '\n')
                {
                    break;
                }

                if (current == '\n')
                {
                    // Steps back so End is the lone '\n' itself, which matches the "\r\n" case
                    // where End is also the '\n'.
                    index--;
                    break;
                }

                builder.Append(current);
            }

            index = System.Math.Min(source.Length - 1, index);
            token = new Z.Internal.CodeAnalysis.CSharp.TokenInfo(Z.Internal.CodeAnalysis.SyntaxKind.SingleLineCommentTrivia, builder.ToString(), source, position, index);
        }

        return token;
    }

    /// <summary>
    /// Reads '#' followed by a digit up to the next '#'; "#12#" gives the value "12" with End on
    /// the closing '#'. Returns null when the text does not open this way or no closing '#'
    /// follows.
    /// </summary>
    internal static Z.Internal.CodeAnalysis.CSharp.TokenInfo ReadDateTimeExpression(this System.Text.StringBuilder source, int position)
    {
        Z.Internal.CodeAnalysis.CSharp.TokenInfo token = null;
        var builder = new System.Text.StringBuilder();

        if (position + 1 < source.Length && source[position] == '#' && source[position + 1] >= '0' && source[position + 1] <= '9')
        {
            builder.Append(source[position + 1]);

            for (int index = position + 2; index < source.Length; index++)
            {
                char current = source[index];

                if (current == '#')
                {
                    token = new Z.Internal.CodeAnalysis.CSharp.TokenInfo(Z.Internal.CodeAnalysis.SyntaxKind.DateTimeExpression, builder.ToString(), source, position, index);
                    break;
                }

                builder.Append(current);
            }
        }

        return token;
    }

    /// <summary>
    /// Recognizes only the exact lowercase "#region" and "#endregion" at position and returns null
    /// for any other text.
    /// </summary>
    internal static Z.Internal.CodeAnalysis.CSharp.TokenInfo ReadPreprocessorDirective(this System.Text.StringBuilder source, int position)
    {
        Z.Internal.CodeAnalysis.CSharp.TokenInfo token = null;
        var builder = new System.Text.StringBuilder();

        if (position + 6 < source.Length
            && source[position] == '#'
            && source[position + 1] == 'r'
            && source[position + 2] == 'e'
            && source[position + 3] == 'g'
            && source[position + 4] == 'i'
            && source[position + 5] == 'o'
            && source[position + 6] == 'n')
        {
            // position + 7 is the first character after "#region". This branch cannot match
            // "#endregion", because that text has 'e' as its second character.
            token = ReadDirectiveText(source, builder, position, position + 7);
        }
        else if (position + 9 < source.Length
            && source[position] == '#'
            && source[position + 1] == 'e'
            && source[position + 2] == 'n'
            && source[position + 3] == 'd'
            && source[position + 4] == 'r'
            && source[position + 5] == 'e'
            && source[position + 6] == 'g'
            && source[position + 7] == 'i'
            && source[position + 8] == 'o'
            && source[position + 9] == 'n')
        {
            token = ReadDirectiveText(source, builder, position, position + 10);
        }

        return token;
    }

    /// <summary>
    /// Builds the HashToken for a region directive. index is the first character after the keyword,
    /// and the value is the rest of the line including a leading space, so "#region Foo" gives "
    /// Foo". A keyword at the very end of the text gives an empty value, with End clamped to the
    /// keyword's last character.
    /// </summary>
    private static Z.Internal.CodeAnalysis.CSharp.TokenInfo ReadDirectiveText(System.Text.StringBuilder source, System.Text.StringBuilder builder, int position, int index)
    {
        if (index < source.Length)
        {
            char current = source[index];
            bool isSeparator = (current == '\r' && index + 1 < source.Length && source[index + 1] == '\n') || current == '\n' || current == ' ';

            // Only a space or a line break may follow the keyword. A tab or any other character
            // makes "#regionX" and similar text throw instead of being read as a longer word.
            if (!isSeparator)
            {
                throw ErrorMessages.CreatePositionError("Unexpected text after '#region' or '#endregion' at position {1} near \"{2}\".", source, position);
            }

            // Same line-end handling as ReadSingleLineComment: End lands on the '\n' of the break,
            // and the break is left out of the value.
            while (index < source.Length)
            {
                current = source[index];
                index++;

                if (current == '\r' && index < source.Length && source[index] == '\n')
                {
                    break;
                }

                if (current == '\n')
                {
                    index--;
                    break;
                }

                builder.Append(current);
            }
        }

        index = System.Math.Min(source.Length - 1, index);
        return new Z.Internal.CodeAnalysis.CSharp.TokenInfo(Z.Internal.CodeAnalysis.SyntaxKind.HashToken, builder.ToString(), source, position, index);
    }

    /// <summary>
    /// Reads "0x" or "0X" followed by hex digits. The value holds the digits only, RawText keeps
    /// the two-character prefix, and letters outside a–f after the digits form a suffix whose kind
    /// goes into KindHint. For "0xFFul" the value is "FF" and the suffix "ul". Returns null when no
    /// hex digit follows the prefix, as for "0xg".
    /// </summary>
    internal static Z.Internal.CodeAnalysis.CSharp.TokenInfo ReadHexadecimalLiteral(this System.Text.StringBuilder source, int position)
    {
        Z.Internal.CodeAnalysis.CSharp.TokenInfo token = null;
        var builder = new System.Text.StringBuilder();
        System.Text.StringBuilder suffix = null;

        if (position + 1 < source.Length && source[position] == '0' && (source[position + 1] == 'x' || source[position + 1] == 'X'))
        {
            string prefix = source[position].ToString() + source[position + 1];
            int index = position + 2;
            bool hasDigits = false;
            bool hasSuffix = false;

            for (; index < source.Length; index++)
            {
                char current = source[index];
                bool isHexDigit = (current >= '0' && current <= '9') || (current >= 'a' && current <= 'f') || (current >= 'A' && current <= 'F');

                // Once a suffix has started, later a–f letters join the suffix rather than the
                // digits, and a decimal digit ends the literal.
                if (isHexDigit && !hasSuffix)
                {
                    hasDigits = true;
                    builder.Append(current);
                }
                else if ((current >= 'a' && current <= 'z') || (current >= 'A' && current <= 'Z'))
                {
                    if (!hasSuffix)
                    {
                        suffix = new System.Text.StringBuilder();
                        hasSuffix = true;
                    }

                    suffix.Append(current);
                }
                else
                {
                    // Steps back so index is the last consumed character, which is the inclusive
                    // End.
                    index--;
                    break;
                }
            }

            index = System.Math.Min(source.Length - 1, index);

            if (hasDigits)
            {
                // The suffix kind is looked up in TokenLexer.KeywordKinds under "{#" + suffix +
                // "}", so suffixes resolve through entries of that shape in that table.
                token = new Z.Internal.CodeAnalysis.CSharp.TokenInfo(Z.Internal.CodeAnalysis.SyntaxKind.Hexadecimal, builder.ToString(), source, position, index)
                {
                    RawText = prefix,
                    KindHint = suffix != null ? TokenLexer.KeywordKinds["{#" + suffix.ToString() + "}"] : Z.Internal.CodeAnalysis.SyntaxKind.None
                };
            }
        }

        return token;
    }

    internal static Z.Internal.CodeAnalysis.CSharp.TokenInfo ReadIdentifier(this System.Text.StringBuilder source, int position)
    {
        Z.Internal.CodeAnalysis.CSharp.TokenInfo token = null;
        var builder = new System.Text.StringBuilder();
        int index = position;
        bool isVerbatim = false;
        bool isValid = false;

        for (; index < source.Length; index++)
        {
            char current = source[index];

            if ((current >= 'a' && current <= 'z') || (current >= 'A' && current <= 'Z') || current == '_' || char.IsLetter(current))
            {
                isValid = true;
                builder.Append(current);
            }
            else if (current == '\\' && index + 5 < source.Length && source[index + 1] == 'u')
            {
                // The first escape puts a '@' in front of the text, so an escaped spelling of a
                // word is looked up with that prefix instead of as the bare word. If the text
                // already began with '@', isVerbatim is set and no second '@' is added.
                if (!isVerbatim)
                {
                    isVerbatim = true;
                    builder.Insert(0, '@');
                }

                isValid = true;
                builder.Append(System.Text.RegularExpressions.Regex.Unescape(source.ToString(index, 6)));
                index += 5;
            }
            else if (current >= '0' && current <= '9' && isValid)
            {
                builder.Append(current);
            }
            else if (current == '@' && builder.Length == 0)
            {
                isVerbatim = true;
                builder.Append(current);
            }
            else
            {
                index--;
                break;
            }
        }

        index = System.Math.Min(source.Length - 1, index);

        if (isValid)
        {
            string text = builder.ToString();
            Z.Internal.CodeAnalysis.SyntaxKind kind;

            token = TokenLexer.KeywordKinds.TryGetValue(text, out kind)
                ? new Z.Internal.CodeAnalysis.CSharp.TokenInfo(kind, text, source, position, index)
                : new Z.Internal.CodeAnalysis.CSharp.TokenInfo(Z.Internal.CodeAnalysis.SyntaxKind.Literal, text, source, position, index);
        }

        return token;
    }

    /// <summary>
    /// Reads a decimal number made of digits, at most one '.', at most one exponent and a trailing
    /// letter suffix whose kind goes into KindHint. The kind is Real when a dot or exponent was
    /// read, otherwise Integer; "1.5e-3f" gives the Real value "1.5e-3" with suffix "f". Returns
    /// null when no digit was read.
    /// </summary>
    internal static Z.Internal.CodeAnalysis.CSharp.TokenInfo ReadNumericLiteral(this System.Text.StringBuilder source, int position)
    {
        Z.Internal.CodeAnalysis.CSharp.TokenInfo token = null;
        var builder = new System.Text.StringBuilder();
        System.Text.StringBuilder suffix = null;
        int index = position;
        bool hasDot = false;
        bool hasExponent = false;
        bool hasDigits = false;
        bool hasSuffix = false;

        for (; index < source.Length; index++)
        {
            char current = source[index];

            if (current >= '0' && current <= '9' && !hasSuffix)
            {
                hasDigits = true;
                builder.Append(current);
            }
            else if (current == '.' && !hasDot && !hasExponent && !hasSuffix
                && index + 1 < source.Length && source[index + 1] >= '0' && source[index + 1] <= '9')
            {
                // A '.' counts only when a digit follows it. So in "1..2" the number stops at "1",
                // and in "1.ToString" the dot is left for the following member access.
                hasDot = true;
                builder.Append(current);
            }
            else if ((current == 'e' || current == 'E') && !hasExponent && !hasSuffix && index + 1 < source.Length
                && (source[index + 1] == '+' || source[index + 1] == '-' || (source[index + 1] >= '0' && source[index + 1] <= '9')))
            {
                // The exponent letter and the sign or digit after it are taken together, which is
                // why index moves once here in addition to the loop's increment.
                hasExponent = true;
                builder.Append(current);
                index++;
                builder.Append(source[index]);
            }
            else if ((current >= 'a' && current <= 'z') || (current >= 'A' && current <= 'Z'))
            {
                // Any letter not taken as an exponent starts or extends the suffix. After that,
                // digits, dots and exponent letters no longer match their branches, so a digit or
                // dot ends the literal.
                if (!hasSuffix)
                {
                    suffix = new System.Text.StringBuilder();
                    hasSuffix = true;
                }

                suffix.Append(current);
            }
            else
            {
                index--;
                break;
            }
        }

        index = System.Math.Min(source.Length - 1, index);

        if (hasDigits)
        {
            var kind = hasDot || hasExponent ? Z.Internal.CodeAnalysis.SyntaxKind.Real : Z.Internal.CodeAnalysis.SyntaxKind.Integer;

            // KindHint comes from the same "{#" + suffix + "}" lookup used for hexadecimal
            // literals.
            token = new Z.Internal.CodeAnalysis.CSharp.TokenInfo(kind, builder.ToString(), source, position, index)
            {
                KindHint = suffix != null ? TokenLexer.KeywordKinds["{#" + suffix.ToString() + "}"] : Z.Internal.CodeAnalysis.SyntaxKind.None
            };
        }

        return token;
    }

    /// <summary>
    /// Collects a run of ASCII punctuation and returns the longest prefix of it that
    /// TokenLexer.KeywordKinds knows, with End moved back to that prefix's last character. Returns
    /// null when no prefix is known. For "=&gt;(" the result is "=&gt;" whenever the
    /// three-character text has no entry and "=&gt;" does.
    /// </summary>
    internal static Z.Internal.CodeAnalysis.CSharp.TokenInfo ReadPunctuationOrKeyword(this System.Text.StringBuilder source, int position)
    {
        Z.Internal.CodeAnalysis.CSharp.TokenInfo token = null;
        var builder = new System.Text.StringBuilder();
        int index = position;

        while (index < source.Length)
        {
            char current = source[index];

            // A quote ends the run and is kept as its last character. index stays on the quote
            // because it is consumed, so End includes it.
            if (current == '\'' || current == '"')
            {
                builder.Append(current);
                break;
            }

            if (current == '/' && index + 1 < source.Length && (source[index + 1] == '/' || source[index + 1] == '*'))
            {
                if (builder.Length == 0)
                {
                    builder.Append(current);
                    index++;
                    builder.Append(source[index]);
                    break;
                }

                // Steps back onto the last consumed character, so index again matches the
                // inclusive End used by the other readers.
                index--;
                break;
            }

            if (IsPunctuation(current))
            {
                builder.Append(current);
                index++;
            }
            else
            {
                index--;
                break;
            }
        }

        index = System.Math.Min(source.Length - 1, index);

        // A run of three or more '$' is cut so that two '$' remain before the rest: lastDollar - 1
        // characters are removed from the front. For "$$$"" lastDollar is 2 and one '$' goes,
        // giving "$$""; for "$$$$"" two go. index is not changed here, so the token still ends at
        // the last collected character unless the lookup below shortens it.
        if (builder.Length > 2 && builder[0] == '$' && builder[1] == '$' && builder[2] == '$')
        {
            int lastDollar = 2;

            for (int dollarIndex = 3; dollarIndex < builder.Length; dollarIndex++)
            {
                if (builder[dollarIndex] == '$')
                {
                    lastDollar = dollarIndex;
                }
            }

            builder = builder.Remove(0, lastDollar - 1);
        }

        // Longest match: the text loses one character at a time, with index moving back alongside,
        // until an entry is found or nothing is left.
        while (token == null && builder.Length > 0)
        {
            string text = builder.ToString();
            Z.Internal.CodeAnalysis.SyntaxKind kind;

            if (TokenLexer.KeywordKinds.TryGetValue(text, out kind))
            {
                token = new Z.Internal.CodeAnalysis.CSharp.TokenInfo(kind, text, source, position, index);
            }
            else
            {
                builder.Remove(builder.Length - 1, 1);
                index--;
            }
        }

        return token;
    }

    /// <summary>
    /// Reads a verbatim string whose '@' is at position. offset 1 lets the opening quote sit one
    /// character later, as in "@$"". Inside, two quotes in a row stand for one, so @"a""b" gives
    /// a"b, and End is the closing quote. Returns null if the opening does not match and throws if
    /// no closing quote follows.
    /// </summary>
    internal static Z.Internal.CodeAnalysis.CSharp.TokenInfo ReadVerbatimString(this System.Text.StringBuilder source, int position, int offset = 0)
    {
        Z.Internal.CodeAnalysis.CSharp.TokenInfo token = null;
        var builder = new System.Text.StringBuilder();

        if (position + 1 + offset < source.Length && source[position] == '@' && source[position + 1 + offset] == '"')
        {
            for (int index = position + 2 + offset; index < source.Length; index++)
            {
                char current = source[index];

                if (current == '"' && index + 1 < source.Length && source[index + 1] == '"')
                {
                    builder.Append(current);
                    index++;
                }
                else if (current == '"')
                {
                    token = new Z.Internal.CodeAnalysis.CSharp.TokenInfo(Z.Internal.CodeAnalysis.SyntaxKind.String, builder.ToString(), source, position, index);
                    break;
                }
                else
                {
                    builder.Append(current);
                }
            }

            if (token == null)
            {
                throw ErrorMessages.CreatePositionError("Unexpected end of string with unclosed string at position {1} near \"{2}\".", source, position);
            }
        }

        return token;
    }

    /// <summary>
    /// Single-quote form of ReadVerbatimString, where two single quotes stand for one. The result
    /// is a String token whatever its length.
    /// </summary>
    internal static Z.Internal.CodeAnalysis.CSharp.TokenInfo ReadVerbatimCharLiteral(this System.Text.StringBuilder source, int position, int offset = 0)
    {
        Z.Internal.CodeAnalysis.CSharp.TokenInfo token = null;
        var builder = new System.Text.StringBuilder();

        if (position + 1 + offset < source.Length && source[position] == '@' && source[position + 1 + offset] == '\'')
        {
            for (int index = position + 2 + offset; index < source.Length; index++)
            {
                char current = source[index];

                if (current == '\'' && index + 1 < source.Length && source[index + 1] == '\'')
                {
                    builder.Append(current);
                    index++;
                }
                else if (current == '\'')
                {
                    token = new Z.Internal.CodeAnalysis.CSharp.TokenInfo(Z.Internal.CodeAnalysis.SyntaxKind.String, builder.ToString(), source, position, index);
                    break;
                }
                else
                {
                    builder.Append(current);
                }
            }

            if (token == null)
            {
                throw ErrorMessages.CreatePositionError("Unexpected end of string with unclosed string at position {1} near \"{2}\".", source, position);
            }
        }

        return token;
    }

    /// <summary>
    /// Accepts three openings at position. $" goes to the escape-aware body reader with brace
    /// tracking; $@" and @$" are read as verbatim strings, whose holes stay as plain text for
    /// SplitInterpolatedString. All three are split with single-brace holes. Returns null for any
    /// other opening or when the chosen reader finds no opening quote.
    /// </summary>
    internal static List<Z.Internal.CodeAnalysis.CSharp.TokenInfo> ReadVerbatimInterpolatedStringTokens(this System.Text.StringBuilder source, int position)
    {
        List<Z.Internal.CodeAnalysis.CSharp.TokenInfo> tokens = null;

        if (position + 1 < source.Length)
        {
            char first = source[position];
            char second = source[position + 1];
            Z.Internal.CodeAnalysis.CSharp.TokenInfo stringToken = null;

            if (first == '$' && second == '"')
            {
                // position + 1 is the '"'. A run of three or more quotes there still switches the
                // body reader to its raw handling.
                stringToken = source.ReadInterpolatedStringBody(position + 1, false, true);
            }
            else if (first == '$' && second == '@')
            {
                stringToken = source.ReadVerbatimString(position + 1, 0);
            }
            else if (first == '@' && second == '$')
            {
                stringToken = source.ReadVerbatimString(position, 1);
            }

            if (stringToken != null)
            {
                tokens = stringToken.SplitInterpolatedString(1);
            }
        }

        return tokens;
    }

    /// <summary>
    /// Single-quote counterpart of ReadVerbatimInterpolatedStringTokens, using
    /// ReadInterpolatedCharBody and ReadVerbatimCharLiteral.
    /// </summary>
    internal static List<Z.Internal.CodeAnalysis.CSharp.TokenInfo> ReadVerbatimInterpolatedCharTokens(this System.Text.StringBuilder source, int position)
    {
        List<Z.Internal.CodeAnalysis.CSharp.TokenInfo> tokens = null;

        if (position + 1 < source.Length)
        {
            char first = source[position];
            char second = source[position + 1];
            Z.Internal.CodeAnalysis.CSharp.TokenInfo charToken = null;

            if (first == '$' && second == '\'')
            {
                charToken = source.ReadInterpolatedCharBody(position + 1, false);
            }
            else if (first == '$' && second == '@')
            {
                charToken = source.ReadVerbatimCharLiteral(position + 1, 0);
            }
            else if (first == '@' && second == '$')
            {
                charToken = source.ReadVerbatimCharLiteral(position, 1);
            }

            if (charToken != null)
            {
                tokens = charToken.SplitInterpolatedString(1);
            }
        }

        return tokens;
    }

    /// <summary>
    /// Reads a double-quoted body from the '"' at position. One quote opens a regular string with
    /// escapes, three or more open a raw string handed to ReadRawStringLiteral, and exactly two are
    /// an empty string. With isInterpolated, braces are tracked so that quotes inside a hole are
    /// read as a nested string instead of closing the literal. Returns null when position is not on
    /// a quote and throws when the literal never closes.
    /// </summary>
    internal static Z.Internal.CodeAnalysis.CSharp.TokenInfo ReadInterpolatedStringBody(this System.Text.StringBuilder source, int position, bool isRaw, bool isInterpolated)
    {
        Z.Internal.CodeAnalysis.CSharp.TokenInfo token = null;
        var builder = new System.Text.StringBuilder();
        int braceDepth = 0;
        bool inNestedString = false;

        if (position < source.Length && source[position] == '"')
        {
            int index = position + 1;
            int quoteCount = 1;

            while (index < source.Length && source[index] == '"')
            {
                quoteCount++;
                index++;
            }

            // Two quotes are the empty string "", not a raw opener. index moves back onto the
            // second quote, which then closes the literal with an empty value.
            if (quoteCount == 2)
            {
                quoteCount = 1;
                index--;
            }

            // Raw mode needs at least three quotes. This check runs after the two-quote reset, so
            // "" fails it as well.
            if (isRaw && quoteCount == 1)
            {
                throw ErrorMessages.CreateError("Not enough quotes for raw string literal. The error happened at position {1} near \"{2}\".", source, source.ToString(index, source.Length - index), index, null);
            }

            for (; index < source.Length; index++)
            {
                char current = source[index];

                if (quoteCount == 1)
                {
                    // Simple escapes are translated through EscapeSequences. Inside a nested
                    // string in a hole, the backslash is kept in front of the translated
                    // character, which leaves an escape in the hole text that
                    // SplitInterpolatedString reads again; \" thus stays \".
                    if (current == '\\' && index + 1 < source.Length && IsSimpleEscape(source[index + 1], '"'))
                    {
                        if (isInterpolated && inNestedString)
                        {
                            builder.Append(current);
                            builder.Append(EscapeSequences[new string(new[] { '\\', source[index + 1] })]);
                        }
                        else
                        {
                            builder.Append(EscapeSequences[new string(new[] { current, source[index + 1] })]);
                        }

                        index++;
                        continue;
                    }

                    if (current == '\\' && index + 1 < source.Length && source[index + 1] == 'u')
                    {
                        if (index + 5 >= source.Length)
                        {
                            throw ErrorMessages.CreateError("Unrecognized escape sequence \"{0}\" at position {1} near \"{2}\".", source, source.ToString(index, source.Length - index), index, null);
                        }

                        string unicode = source.ToString(index, 6);
                        builder.Append(System.Text.RegularExpressions.Regex.Unescape(unicode));
                        index += 5;
                        continue;
                    }

                    if (current == '"')
                    {
                        // Inside a hole (braceDepth not zero) a quote opens or closes a nested
                        // string and is kept as text. Only outside holes does it end the literal,
                        // with End on that quote.
                        if (isInterpolated && braceDepth != 0)
                        {
                            builder.Append(EscapeSequences["\\\""]);
                            inNestedString = !inNestedString;
                            continue;
                        }

                        token = new Z.Internal.CodeAnalysis.CSharp.TokenInfo(Z.Internal.CodeAnalysis.SyntaxKind.String, builder.ToString(), source, position, index);
                        break;
                    }

                    if (isInterpolated && current == '{')
                    {
                        // A doubled brace is an escaped literal brace: both characters are kept
                        // and the depth does not change. A single brace changes the depth only
                        // outside a nested string, and a '}' never takes it below zero. In
                        // $"a{f("}")}b" the '}' inside the nested string does not close the hole.
                        builder.Append(current);

                        if (index + 1 < source.Length && source[index + 1] == '{')
                        {
                            builder.Append(source[index + 1]);
                            index++;
                        }
                        else if (!inNestedString)
                        {
                            braceDepth++;
                        }
                    }
                    else if (isInterpolated && current == '}')
                    {
                        builder.Append(current);

                        if (index + 1 < source.Length && source[index + 1] == '}')
                        {
                            builder.Append(source[index + 1]);
                            index++;
                        }
                        else if (braceDepth > 0 && !inNestedString)
                        {
                            braceDepth--;
                        }
                    }
                    else
                    {
                        builder.Append(current);
                    }
                }
                else if (current == '"' && index + quoteCount <= source.Length && source.ToString(index, quoteCount) == new string('"', quoteCount))
                {
                    // In raw mode nothing is escaped, and the first place where quoteCount quotes
                    // stand in a row closes the literal. The span from the opening quote to the
                    // last closing quote, inclusive, is what ReadRawStringLiteral expects.
                    token = source.ReadRawStringLiteral(position, index + quoteCount - 1, quoteCount);
                    break;
                }
            }

            if (token == null)
            {
                throw ErrorMessages.CreatePositionError("Unexpected end of string with unclosed string at position {1} near \"{2}\".", source, position);
            }
        }

        return token;
    }

    /// <summary>
    /// Single-quote form of ReadInterpolatedStringBody, without brace tracking. Escapes are
    /// recognized with ' as the quote, two quotes give an empty value, and three or more go through
    /// ReadRawStringLiteral. A one-character body becomes a Char token and any other length a
    /// String, so 'a' is a Char while 'ab' and '' are Strings.
    /// </summary>
    internal static Z.Internal.CodeAnalysis.CSharp.TokenInfo ReadInterpolatedCharBody(this System.Text.StringBuilder source, int position, bool isRaw)
    {
        Z.Internal.CodeAnalysis.CSharp.TokenInfo token = null;
        var builder = new System.Text.StringBuilder();

        if (position < source.Length && source[position] == '\'')
        {
            int index = position + 1;
            int quoteCount = 1;

            while (index < source.Length && source[index] == '\'')
            {
                quoteCount++;
                index++;
            }

            if (quoteCount == 2)
            {
                quoteCount = 1;
                index--;
            }

            if (isRaw && quoteCount == 1)
            {
                throw ErrorMessages.CreateError("Not enough quotes for raw string literal. The error happened at position {1} near \"{2}\".", source, source.ToString(index, source.Length - index), index, null);
            }

            for (; index < source.Length; index++)
            {
                char current = source[index];

                if (quoteCount == 1)
                {
                    // With ' as the quote argument, \' is a simple escape here but \" is not. A
                    // backslash that starts no recognized escape is kept as an ordinary character.
                    if (current == '\\' && index + 1 < source.Length && IsSimpleEscape(source[index + 1], '\''))
                    {
                        builder.Append(EscapeSequences[new string(new[] { current, source[index + 1] })]);
                        index++;
                        continue;
                    }

                    if (current == '\\' && index + 1 < source.Length && source[index + 1] == 'u')
                    {
                        if (index + 5 >= source.Length)
                        {
                            throw ErrorMessages.CreateError("Unrecognized escape sequence \"{0}\" at position {1} near \"{2}\".", source, source.ToString(index, source.Length - index), index, null);
                        }

                        string unicode = source.ToString(index, 6);
                        builder.Append(System.Text.RegularExpressions.Regex.Unescape(unicode));
                        index += 5;
                        continue;
                    }

                    if (current == '\'')
                    {
                        string text = builder.ToString();
                        var kind = text.Length == 1 ? Z.Internal.CodeAnalysis.SyntaxKind.Char : Z.Internal.CodeAnalysis.SyntaxKind.String;
                        token = new Z.Internal.CodeAnalysis.CSharp.TokenInfo(kind, text, source, position, index);
                        break;
                    }

                    builder.Append(current);
                }
                else if (current == '\'' && index + quoteCount <= source.Length && source.ToString(index, quoteCount) == new string('\'', quoteCount))
                {
                    token = source.ReadRawStringLiteral(position, index + quoteCount - 1, quoteCount);
                    break;
                }
            }

            if (token == null)
            {
                throw ErrorMessages.CreatePositionError("Unexpected end of string with unclosed string at position {1} near \"{2}\".", source, position);
            }
        }

        return token;
    }

    /// <summary>
    /// Turns a string token's value into tokens for string . Format ( "format" , { hole tokens }
    /// ... ). Each hole is replaced in the format text by "{N}", where N is the hole's order, and
    /// its expression is tokenized again. tokenInterString is the number of braces that open and
    /// close a hole: 1 for $"..." and the '$' count for raw literals. Every synthesized token gets
    /// the original token's Position and End (aPosi, uPosi). $"a{x}b" becomes
    /// string.Format("a{0}b", {x}).
    /// </summary>
    internal static List<Z.Internal.CodeAnalysis.CSharp.TokenInfo> SplitInterpolatedString(this Z.Internal.CodeAnalysis.CSharp.TokenInfo item, int tokenInterString = 1)
    {
        var interBodyTokenizes = new List<List<Z.Internal.CodeAnalysis.CSharp.TokenInfo>>();
        var newInterBuilder = new System.Text.StringBuilder();
        var list = new List<Z.Internal.CodeAnalysis.CSharp.TokenInfo>();
        System.Text.StringBuilder newMap = new System.Text.StringBuilder(item.Value);
        int index = 0;
        int aPosi = item.Position;
        int uPosi = item.End;
        // Declared outside the hole loop, but it is reset whenever a hole with a format part
        // closes.
        bool isReadingFormat = false;

        while (index < newMap.Length)
        {
            var current = newMap[index];

            // With single-brace holes, "{{" is an escaped brace and is copied as "{{" so
            // string.Format also reads it as a literal brace. "}}" needs no case of its own,
            // because each '}' outside a hole is copied one by one.
            if (tokenInterString == 1 && current == '{' && index + 1 < newMap.Length && newMap[index + 1] == '{')
            {
                newInterBuilder.Append(current);
                index++;
                newInterBuilder.Append(current);
            }
            else if (current == '{'
                && (tokenInterString == 1
                    || (index + tokenInterString <= newMap.Length && newMap.ToString(index, tokenInterString) == new string('{', tokenInterString))))
            {
                // Skips the opening braces. In a raw literal, a further '{' right after them is a
                // literal brace and is written as "{{"; for $$"{{{x}}}" the third '{' becomes "{{"
                // in the format text ahead of the placeholder.
                index += tokenInterString;

                if (tokenInterString > 1)
                {
                    if (newMap[index] == '{')
                    {
                        newInterBuilder.Append(current);
                        newInterBuilder.Append(current);
                        index++;
                    }
                }

                // formatTokenizes gathers the hole's expression tokens and formatInterToken the
                // tokens after a format colon. unmarchCurly counts open braces and starts at 1 for
                // the hole's own brace; lastColon counts open parentheses.
                var formatTokenizes = new List<Z.Internal.CodeAnalysis.CSharp.TokenInfo>();
                var formatInterToken = new List<Z.Internal.CodeAnalysis.CSharp.TokenInfo>();

                int lastColon = 0;
                int unmarchCurly = 1;
                int lastIndex = -1;

                while (true)
                {
                    // If a pass leaves index where it was, the token reader made no progress, and
                    // this throws instead of looping forever.
                    if (index == lastIndex)
                    {
                        throw new System.Exception("Unexpected general error occured.");
                    }

                    lastIndex = index;

                    // Spaces inside a hole are skipped, so format text after a colon loses them:
                    // "{x: N2}" gives the format "N2".
                    if (index < newMap.Length && newMap[index] == ' ')
                    {
                        index++;
                        continue;
                    }

                    var expressionToken = newMap.ReadNextToken(index);

                    if (expressionToken == null)
                    {
                        break;
                    }

                    List<Z.Internal.CodeAnalysis.CSharp.TokenInfo> equateToken = null;

                    if (!isReadingFormat)
                    {
                        // Only expression tokens go through TokenLexer.ReadTokenAt, which receives
                        // expressionToken by ref and returns the tokens added to the hole. Format
                        // tokens are kept as read.
                        equateToken = TokenLexer.ReadTokenAt(newMap, ref expressionToken).ToList();
                    }

                    // Braces inside the expression raise and lower the count, so only the '}' that
                    // brings it back to zero closes the hole.
                    if (expressionToken.Kind == Z.Internal.CodeAnalysis.SyntaxKind.OpenBraceToken)
                    {
                        unmarchCurly++;
                    }
                    else if (expressionToken.Kind == Z.Internal.CodeAnalysis.SyntaxKind.CloseBraceToken)
                    {
                        unmarchCurly--;
                    }

                    if (expressionToken.Kind == Z.Internal.CodeAnalysis.SyntaxKind.CloseBraceToken && unmarchCurly == 0)
                    {
                        // index is still on the first closing brace when this starts. Each read
                        // here sets index just past the brace token it read, and the outer loop's
                        // final increment then moves one character further.
                        if (tokenInterString > 1)
                        {
                            for (int j = 1; j < tokenInterString; j++)
                            {
                                expressionToken = newMap.ReadNextToken(index);

                                if (expressionToken == null || expressionToken.Kind != Z.Internal.CodeAnalysis.SyntaxKind.CloseBraceToken)
                                {
                                    throw new System.Exception("The interpolation must end with the same number of closing braces as the number of '$' characters that the raw string literal started with.");
                                }

                                index = expressionToken.End + 1;
                            }
                        }

                        newInterBuilder.Append("{");
                        newInterBuilder.Append(interBodyTokenizes.Count);

                        // A trailing alignment is moved into the placeholder: when the
                        // second-to-last token is a comma or colon, it and the last token are
                        // appended through their ToString and removed from the expression. At
                        // least three tokens are needed, so the expression keeps one; when {x,5}
                        // tokenizes to x , 5, only x stays.
                        if (formatTokenizes.Count > 2)
                        {
                            if (formatTokenizes[formatTokenizes.Count - 2].Kind == Z.Internal.CodeAnalysis.SyntaxKind.CommaToken ||
                                formatTokenizes[formatTokenizes.Count - 2].Kind == Z.Internal.CodeAnalysis.SyntaxKind.ColonToken)
                            {
                                newInterBuilder.Append(formatTokenizes[formatTokenizes.Count - 2]);
                                newInterBuilder.Append(formatTokenizes[formatTokenizes.Count - 1]);

                                formatTokenizes.RemoveRange(formatTokenizes.Count - 2, 2);
                            }
                        }

                        newInterBuilder.Append("}");

                        // A format part after a top-level colon is applied by rewriting the hole
                        // as ( expression ).ToString( "format" ), where the format is the joined
                        // values of the tokens read after the colon. The placeholder then carries
                        // no format. For {x:N2} the hole becomes ( x ).ToString("N2") and the
                        // placeholder is {0}.
                        if (isReadingFormat)
                        {
                            isReadingFormat = false;

                            // A colon with nothing after it, as in {x:}, reaches here with no
                            // format tokens and throws.
                            if (formatInterToken.Count == 0)
                            {
                                throw new System.Exception("Oops! no format token has been from in the 'TokenizeStringTokenInterpolation' method.");
                            }

                            var wrappedTokenizes = new List<Z.Internal.CodeAnalysis.CSharp.TokenInfo>()
                            {
                                new Z.Internal.CodeAnalysis.CSharp.TokenInfo(
                                    Z.Internal.CodeAnalysis.SyntaxKind.OpenParenToken, "(", newMap, aPosi, uPosi)
                            };

                            wrappedTokenizes.AddRange(
                                formatTokenizes.ToList());

                            wrappedTokenizes.Add(new Z.Internal.CodeAnalysis.CSharp.TokenInfo(
                                Z.Internal.CodeAnalysis.SyntaxKind.CloseParenToken, ")", newInterBuilder, aPosi, uPosi));

                            wrappedTokenizes.Add(new Z.Internal.CodeAnalysis.CSharp.TokenInfo(
                                Z.Internal.CodeAnalysis.SyntaxKind.DotToken, ".", newMap, aPosi, uPosi));

                            wrappedTokenizes.Add(new Z.Internal.CodeAnalysis.CSharp.TokenInfo(
                                Z.Internal.CodeAnalysis.SyntaxKind.Literal, "ToString", newMap, aPosi, uPosi));

                            wrappedTokenizes.Add(new Z.Internal.CodeAnalysis.CSharp.TokenInfo(
                                Z.Internal.CodeAnalysis.SyntaxKind.OpenParenToken, "(", newMap, aPosi, uPosi));

                            wrappedTokenizes.Add(new Z.Internal.CodeAnalysis.CSharp.TokenInfo(
                                Z.Internal.CodeAnalysis.SyntaxKind.String, string.Join("", formatInterToken.Select(F => F.Value)), newMap, aPosi, uPosi));

                            wrappedTokenizes.Add(new Z.Internal.CodeAnalysis.CSharp.TokenInfo(
                                Z.Internal.CodeAnalysis.SyntaxKind.CloseParenToken, ")", newInterBuilder, aPosi, uPosi));

                            formatTokenizes = wrappedTokenizes;
                        }

                        // The hole's position in interBodyTokenizes is the N just written into its
                        // placeholder.
                        interBodyTokenizes.Add(formatTokenizes);
                        break;
                    }

                    //lastColon is responsible for handling ?: expressions
                    if (expressionToken.Kind == Z.Internal.CodeAnalysis.SyntaxKind.ColonToken && lastColon == 0)
                    {
                        // A colon starts the format part only at parenthesis depth zero, so in {(a
                        // ? b : c)} the colon stays in the expression. Once format mode is on,
                        // tokens go to formatInterToken.
                        isReadingFormat = true;
                    }
                    else if (isReadingFormat)
                    {
                        formatInterToken.Add(expressionToken);
                    }
                    else
                    {
                        if (expressionToken.Kind == Z.Internal.CodeAnalysis.SyntaxKind.OpenParenToken)
                        {
                            // lastColon rises on '(' and falls on ')' but never below zero, which
                            // tracks the parenthesis depth of the expression.
                            lastColon++;
                        }

                        if (expressionToken.Kind == Z.Internal.CodeAnalysis.SyntaxKind.CloseParenToken && lastColon > 0)
                        {
                            lastColon--;
                        }

                        formatTokenizes.AddRange(equateToken);
                    }

                    // Moves past the token just read; the next pass skips spaces and reads from
                    // there.
                    index = expressionToken.End + 1;
                }
            }
            else if (tokenInterString > 1 && current == '{')
            {
                // In a raw literal a lone brace that does not start a hole is literal text. It is
                // doubled so string.Format keeps it, so $$"{a}" gives the format text "{{a}}".
                newInterBuilder.Append(current);
                newInterBuilder.Append(current);
            }
            else if (tokenInterString > 1 && current == '}')
            {
                newInterBuilder.Append(current);
                newInterBuilder.Append(current);
            }
            else
            {
                newInterBuilder.Append(current);
            }

            // After a single-brace hole, index was left on the closing '}', and this increment
            // steps over it.
            index++;
        }

        // Assembles string . Format ( "format", then for each hole a comma and the hole tokens
        // between an AnonymousBodyContainer '{' and a '}', and finally ')'. A literal with no
        // holes still becomes a string.Format call with only the format text.
        list.Add(new Z.Internal.CodeAnalysis.CSharp.TokenInfo(
            Z.Internal.CodeAnalysis.SyntaxKind.StringKeyword, "string", newMap, aPosi, uPosi));
        list.Add(new Z.Internal.CodeAnalysis.CSharp.TokenInfo(
            Z.Internal.CodeAnalysis.SyntaxKind.DotToken, ".", newMap, aPosi, uPosi));
        list.Add(new Z.Internal.CodeAnalysis.CSharp.TokenInfo(
            Z.Internal.CodeAnalysis.SyntaxKind.Literal, "Format", newMap, aPosi, uPosi));
        list.Add(new Z.Internal.CodeAnalysis.CSharp.TokenInfo(
            Z.Internal.CodeAnalysis.SyntaxKind.OpenParenToken, "(", newMap, aPosi, uPosi));
        list.Add(new Z.Internal.CodeAnalysis.CSharp.TokenInfo(
            Z.Internal.CodeAnalysis.SyntaxKind.String, newInterBuilder.ToString(), newMap, aPosi, uPosi));

        foreach (var interBodyTokenize in interBodyTokenizes)
        {
            list.Add(new Z.Internal.CodeAnalysis.CSharp.TokenInfo(
                Z.Internal.CodeAnalysis.SyntaxKind.CommaToken, ",", newMap, aPosi, uPosi));
            list.Add(new Z.Internal.CodeAnalysis.CSharp.TokenInfo(
                Z.Internal.CodeAnalysis.SyntaxKind.AnonymousBodyContainer, "{", newMap, aPosi, uPosi));
            list.AddRange(interBodyTokenize);
            list.Add(new Z.Internal.CodeAnalysis.CSharp.TokenInfo(
                Z.Internal.CodeAnalysis.SyntaxKind.CloseBraceToken, "}", newMap, aPosi, uPosi));
        }

        list.Add(new Z.Internal.CodeAnalysis.CSharp.TokenInfo(
            Z.Internal.CodeAnalysis.SyntaxKind.CloseParenToken, ")", newInterBuilder, aPosi, uPosi));

        return list;
    }

    /// <summary>
    /// Reads "##" followed by a digit up to the next "##"; for "##12##" the value is "12" and End
    /// is the second closing '#'. Returns null when the opening does not match or no closing pair
    /// follows.
    /// </summary>
    internal static Z.Internal.CodeAnalysis.CSharp.TokenInfo ReadTimeExpression(this System.Text.StringBuilder source, int position)
    {
        Z.Internal.CodeAnalysis.CSharp.TokenInfo token = null;
        var builder = new System.Text.StringBuilder();

        if (position + 2 < source.Length && source[position] == '#' && source[position + 1] == '#' && source[position + 2] >= '0' && source[position + 2] <= '9')
        {
            builder.Append(source[position + 2]);

            for (int index = position + 3; index < source.Length; index++)
            {
                char current = source[index];

                if (current == '#' && index + 1 < source.Length && source[index + 1] == '#')
                {
                    index++;
                    token = new Z.Internal.CodeAnalysis.CSharp.TokenInfo(Z.Internal.CodeAnalysis.SyntaxKind.TimeExpression, builder.ToString(), source, position, index);
                    break;
                }

                builder.Append(current);
            }
        }

        return token;
    }

    /// <summary>
    /// Skips spaces, tabs, CR and LF and picks a reader from the first non-blank character, so the
    /// token's Position is that character and not position. Returns null at or past the end. Text
    /// that is blank to the end gives a Trivia token with a null value, with Position and End equal
    /// to the text's length. A character no branch accepts, such as a control character or a
    /// non-letter outside ASCII, throws.
    /// </summary>
    internal static Z.Internal.CodeAnalysis.CSharp.TokenInfo ReadNextToken(this System.Text.StringBuilder source, int position)
    {
        Z.Internal.CodeAnalysis.CSharp.TokenInfo token;

        if (position >= source.Length)
        {
            return null;
        }

        int index = position;
        char current = source[index];

        while (current == ' ' || current == '\r' || current == '\n' || current == '\t')
        {
            index++;

            if (index >= source.Length)
            {
                return new Z.Internal.CodeAnalysis.CSharp.TokenInfo(Z.Internal.CodeAnalysis.SyntaxKind.Trivia, null, source, index, index);
            }

            current = source[index];
        }

        // A '.' begins a number only when a digit follows, as in ".5"; otherwise it goes to the
        // punctuation reader.
        if (current == '.')
        {
            if (index + 1 < source.Length && source[index + 1] >= '0' && source[index + 1] <= '9')
            {
                token = source.ReadNumericLiteral(index);
            }
            else
            {
                token = source.ReadPunctuationOrKeyword(index);
            }
        }
        else if (current == '0' && index + 1 < source.Length && (source[index + 1] == 'x' || source[index + 1] == 'X'))
        {
            token = source.ReadHexadecimalLiteral(index);
        }
        else if (current >= '0' && current <= '9')
        {
            token = source.ReadNumericLiteral(index);
        }
        else if ((current >= 'a' && current <= 'z') || (current >= 'A' && current <= 'Z') || char.IsLetter(current))
        {
            token = source.ReadIdentifier(index);
        }
        else if (current == '@')
        {
            // '@' followed by a letter or underscore is a verbatim identifier. ReadIdentifier
            // keeps the '@' while choosing the kind, and the value then drops it, so "@class" has
            // the value "class".
            if (index + 1 < source.Length
                && (source[index + 1] == '_' || (source[index + 1] >= 'a' && source[index + 1] <= 'z') || (source[index + 1] >= 'A' && source[index + 1] <= 'Z')))
            {
                var identifierToken = source.ReadIdentifier(index);

                if (identifierToken != null)
                {
                    // The '@' is removed from the value only, so the token's Position still points
                    // at it.
                    identifierToken.Value = identifierToken.Value.Substring(1);
                }

                token = identifierToken ?? source.ReadPunctuationOrKeyword(index);
            }
            else
            {
                token = source.ReadPunctuationOrKeyword(index);
            }
        }
        else if (current == '_')
        {
            // '_' before a space, underscore, letter or digit is read as an identifier, so "_ "
            // and "_x" are identifiers. Before anything else, '_' goes to the punctuation reader,
            // because it lies in IsPunctuation's '[' to '`' range.
            if (index + 1 < source.Length
                && (source[index + 1] == ' '
                    || source[index + 1] == '_'
                    || (source[index + 1] >= 'a' && source[index + 1] <= 'z')
                    || (source[index + 1] >= 'A' && source[index + 1] <= 'Z')
                    || (source[index + 1] >= '0' && source[index + 1] <= '9')))
            {
                token = source.ReadIdentifier(index) ?? source.ReadPunctuationOrKeyword(index);
            }
            else
            {
                token = source.ReadPunctuationOrKeyword(index);
            }
        }
        else if (IsPunctuation(current))
        {
            // Quotes, backslashes and the other ASCII punctuation land here. A quote is read as
            // part of a punctuation run and ends it.
            token = source.ReadPunctuationOrKeyword(index);
        }
        else
        {
            throw ErrorMessages.CreateError("Unsupported character '{0}' at position {1} near \"{2}\".", source, current.ToString(), index, null);
        }

        return token;
    }

    /// <summary>
    /// True for every printable ASCII character that is not a letter, digit or space, which
    /// includes '_', '$', '@', both quotes and the backslash.
    /// </summary>
    private static bool IsPunctuation(char value)
    {
        return (value >= '!' && value <= '/')
            || (value >= ':' && value <= '@')
            || (value >= '[' && value <= '`')
            || (value >= '{' && value <= '~');
    }

    private static bool IsSimpleEscape(char value, char quote)
    {
        return value == '\\'
            || value == quote
            || value == '0'
            || value == 'a'
            || value == 'b'
            || value == 'f'
            || value == 'n'
            || value == 'r'
            || value == 't'
            || value == 'v';
    }

    /// <summary>
    /// Maps each two-character escape, backslash first, to the character it stands for. Every
    /// character IsSimpleEscape accepts, with either quote, has an entry, so the lookups in the
    /// body readers find a key. The "\\\"" entry also supplies the plain quote kept for nested
    /// strings.
    /// </summary>
    internal static readonly Dictionary<string, string> EscapeSequences =
            new Dictionary<string, string>()
            {
                [@"\\"] = @"\",
                [@"\0"] = "\0",
                [@"\a"] = "\a",
                [@"\b"] = "\b",
                [@"\f"] = "\f",
                [@"\n"] = "\n",
                [@"\r"] = "\r",
                [@"\t"] = "\t",
                [@"\v"] = "\v",
                ["\\\""] = "\"",
                ["\\'"] = "\'"
            };
}
