/*
 * Turns C#-style source text held in a StringBuilder into TokenInfo tokens, one lexeme per call
 * from a given index. NextToken skips whitespace and dispatches on the first character to the
 * number, hexadecimal, identifier or operator readers, whose kinds come from
 * TokenLexer.KeywordKinds. The other readers each recognise one form, such as comments, region
 * directives, '#' expressions or quoted literals. Interpolated and raw literals are read whole,
 * then SplitInterpolation rescans their text with NextToken and rewrites it as the tokens of a
 * string.Format call. Most readers return null when their form is absent and end tokens at the
 * inclusive index of their last character.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Z.Internal.CodeAnalysis;
using Z.Internal.CodeAnalysis.CSharp;

#pragma warning disable 1591
/// <summary>
/// The only shared state is the read-only EscapeSequences table; the readers index into the source
/// StringBuilder but never write to it.
/// </summary>
internal static class TokenExtensions
{
    /// <summary>
    /// Reads a raw string that starts with one or more '$' at position and returns its
    /// string.Format tokens. The number of '$' becomes the brace count of a hole, so with $$ a hole
    /// opens at {{ and a single { is literal text.
    /// </summary>
    internal static List<TokenInfo> ReadDollarRawStringTokens(this StringBuilder @this, int position)
    {
        List<TokenInfo> result = null;
        // Starts at 1 because position holds the first '$'. The loop leaves pos on the first
        // non-'$' char, where the opening quotes must begin.
        int dollarCount = 1;
        int pos = position + 1;

        for (; pos < @this.Length; pos++)
        {
            if (@this[pos] != '$')
            {
                break;
            }

            dollarCount++;
        }

        // With isRaw true, fewer than three quotes throw. Braces are not tracked, because raw
        // content is taken as written by ReadRawStringLiteral and the holes are found later by
        // SplitInterpolation.
        TokenInfo tokenInfo = ReadInterpolatedString(@this, pos, true, false);
        if (tokenInfo != null)
        {
            result = SplitInterpolation(tokenInfo, dollarCount);
        }

        return result;
    }

    /// <summary>
    /// Single-quote variant of ReadDollarRawStringTokens. It counts the '$' the same way but reads
    /// the body with ReadRawCharLiteral in raw mode, so it needs at least three single quotes.
    /// </summary>
    internal static List<TokenInfo> ReadRawStringTokens(this StringBuilder @this, int position)
    {
        List<TokenInfo> result = null;
        int dollarCount = 1;
        int pos = position + 1;

        for (; pos < @this.Length; pos++)
        {
            if (@this[pos] != '$')
            {
                break;
            }

            dollarCount++;
        }

        TokenInfo tokenInfo = ReadRawCharLiteral(@this, pos, true);
        if (tokenInfo != null)
        {
            result = SplitInterpolation(tokenInfo, dollarCount);
        }

        return result;
    }

    /// <summary>
    /// Builds the value of a raw literal spanning start to end, both inclusive, opened and closed
    /// by quoteCount quotes. A single-line literal keeps everything between the delimiters. A
    /// multi-line one drops the delimiter lines and removes the closing line's indentation from
    /// every content line. Layouts that break these rules throw.
    /// </summary>
    internal static TokenInfo ReadRawStringLiteral(this StringBuilder @this, int start, int end, int quoteCount)
    {
        string value;
        // Lines are split on Environment.NewLine only and joined back with AppendLine, which
        // writes Environment.NewLine, so any other line ending stays inside a line.
        string[] lines = @this.ToString(start, end - start + 1).Split(new[] { Environment.NewLine }, StringSplitOptions.None);

        if (lines.Length == 1)
        {
            // Example: """abc""" with start 0, end 8 and quoteCount 3 takes 9 - 3 - 3 = 3 chars
            // from index 3, giving abc.
            value = @this.ToString(start + quoteCount, end - start + 1 - quoteCount - quoteCount);
        }
        else
        {
            // The opening line may hold only the quotes, with trailing whitespace allowed. Any
            // text after them throws.
            if (lines[0].TrimEnd().Length != quoteCount)
            {
                throw ParserErrors.BuildEvalException("A text cannot follow the openining quote for an raw string literal. The error happened at position {1} near \"{2}\".", @this, @this.ToString(start, end - start + 1), start, null);
            }

            if (lines[lines.Length - 1].TrimStart().Length != quoteCount)
            {
                throw ParserErrors.BuildEvalException("Raw string literal delimiter must be on its own line. The error happened at position {1} near \"{2}\".", @this, @this.ToString(start, end - start + 1), end - 5, null);
            }

            StringBuilder builder = new StringBuilder();
            // The indentation is whatever precedes the closing quotes on the last line, which was
            // just checked to be whitespace followed by the quotes.
            string indentation = lines[lines.Length - 1].Substring(0, lines[lines.Length - 1].Length - quoteCount);
            int offset = 0;

            // Only the lines between the two delimiter lines are content. Example: take the lines
            // """, four spaces and a, six spaces and b, and four spaces and """. The indentation
            // is four spaces, so the value is a, a line break, then two spaces and b.
            for (int j = 1; j < lines.Length - 1; j++)
            {
                string line = lines[j];
                offset += line.Length;

                // An empty line, or a whitespace-only line that the indentation starts with,
                // yields an empty line.
                if (indentation.StartsWith(line))
                    line = indentation;

                // Every line must start with the whitespace of the closing line.
                if (!line.StartsWith(indentation))
                {
                    throw ParserErrors.BuildEvalException("Line does not start with the same whitespace as the closing line of the raw string literal. The error happened at position {1} near \"{2}\".", @this, @this.ToString(start, end - start + 1), offset, null);
                }

                // The last content line gets no line break, so the value never ends with the break
                // that precedes the closing delimiter.
                if (j == lines.Length - 2)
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

        return new TokenInfo(SyntaxKind.String, value, @this, start, end);
    }

    internal static TokenInfo ReadMultiLineComment(this StringBuilder @this, int position)
    {
        TokenInfo result = null;
        StringBuilder disabledText = new StringBuilder();
        int pos = position + 2;

        if (@this[position] != '/' || position + 1 >= @this.Length || @this[position + 1] != '*')
        {
            return result;
        }

        while (pos < @this.Length)
        {
            char ch = @this[pos];
            pos++;

            // The comment ends at '*/'.
            if (ch == '*' && pos < @this.Length && @this[pos] == '/')
            {
                break;
            }

            disabledText.Append(ch);
        }

        pos = Math.Min(@this.Length - 1, pos);
        result = new TokenInfo(SyntaxKind.MultiLineCommentTrivia, disabledText.ToString(), @this, position, pos);

        return result;
    }

    /// <summary>
    /// Reads a // comment to the end of its line. The value excludes the slashes and the line
    /// break, but the token's end is the '\n' of either CRLF or LF. A comment that reaches the end
    /// of the text ends at its final char.
    /// </summary>
    internal static TokenInfo ReadSingleLineComment(this StringBuilder @this, int position)
    {
        TokenInfo result = null;
        StringBuilder disabledText = new StringBuilder();
        int pos = position + 2;

        if (position + 1 >= @this.Length || @this[position + 1] != '/' || @this[position] != '/')
        {
            return result;
        }

        while (pos < @this.Length)
        {
            char ch = @this[pos];
            pos++;

            // The comment ends at the end of the line.
            if (ch == '\r' && pos < @this.Length && @this[pos] == '\n')
            {
                break;
            }

            // pos was already advanced past the '\n', so stepping back makes the '\n' the
            // inclusive end, matching the CRLF case. A '\r' not followed by '\n' is kept as
            // comment text.
            if (ch == '\n')
            {
                pos--;
                break;
            }

            disabledText.Append(ch);
        }

        pos = Math.Min(@this.Length - 1, pos);
        result = new TokenInfo(SyntaxKind.SingleLineCommentTrivia, disabledText.ToString(), @this, position, pos);

        return result;
    }

    /// <summary>
    /// Reads #...# where a digit follows the first '#'. The value is everything up to the next '#',
    /// without either delimiter, and the token ends at the closing '#'. For example, #12 3# gives
    /// 12 3. Returns null when no closing '#' follows.
    /// </summary>
    internal static TokenInfo ReadDateTimeExpression(this StringBuilder @this, int position)
    {
        TokenInfo result = null;
        StringBuilder text = new StringBuilder();

        if (position + 1 >= @this.Length ||
            @this[position] != '#' ||
            @this[position + 1] < '0' ||
            @this[position + 1] > '9')
        {
            return result;
        }

        text.Append(@this[position + 1]);

        for (int pos = position + 2; pos < @this.Length; pos++)
        {
            var token = @this[pos];

            if (token == '#')
            {
                result = new TokenInfo(SyntaxKind.DateTimeExpression, text.ToString(), @this, position, pos);
                break;
            }

            text.Append(token);
        }

        return result;
    }

    /// <summary>
    /// Reads a #region or #endregion directive and returns a HashToken whose value is the rest of
    /// its line. The keyword must be followed by a space, LF or CRLF, or end the text; anything
    /// else throws. The value keeps the separating space, so #region Setup gives " Setup". Any
    /// other text returns null.
    /// </summary>
    internal static TokenInfo ReadRegionDirective(this StringBuilder @this, int position)
    {
        TokenInfo result = null;
        StringBuilder hashToken = new StringBuilder();
        int pos;

        // #region directive found...
        if (position + 6 < @this.Length &&
            @this[position] == '#' &&
            @this[position + 1] == 'r' &&
            @this[position + 2] == 'e' &&
            @this[position + 3] == 'g' &&
            @this[position + 4] == 'i' &&
            @this[position + 5] == 'o' &&
            @this[position + 6] == 'n')
        {
            pos = position + 7;

            if (pos < @this.Length)
            {
                // && binds tighter than ||, so this means CR followed by LF, or LF, or a space. A
                // lone CR throws.
                if (@this[pos] == '\r' &&
                    pos + 1 < @this.Length && @this[pos + 1] == '\n' ||
                    @this[pos] == '\n' ||
                    @this[pos] == ' ')
                {
                    // Collects chars up to the line break. As in ReadSingleLineComment, the break
                    // is excluded from the value but its '\n' is the token's inclusive end.
                    while (pos < @this.Length)
                    {
                        char ch = @this[pos];
                        pos++;

                        if (ch == '\r' && pos < @this.Length && @this[pos] == '\n')
                        {
                            break;
                        }

                        if (ch == '\n')
                        {
                            pos--;
                            break;
                        }

                        hashToken.Append(ch);
                    }
                }
                else
                {
                    throw ParserErrors.CreateErrorAtPosition("Unexpected text after '#region' or '#endregion' at position {1} near \"{2}\".", @this, position);
                }
            }

            // When the keyword ends the text, pos equals Length. The clamp makes the keyword's
            // last char the end and leaves the value empty.
            pos = Math.Min(@this.Length - 1, pos);

            result = new TokenInfo(SyntaxKind.HashToken, hashToken.ToString(), @this, position, pos);
        }
        // #endregion directive found...
        else if (position + 9 < @this.Length &&
            @this[position] == '#' &&
            @this[position + 1] == 'e' &&
            @this[position + 2] == 'n' &&
            @this[position + 3] == 'd' &&
            @this[position + 4] == 'r' &&
            @this[position + 5] == 'e' &&
            @this[position + 6] == 'g' &&
            @this[position + 7] == 'i' &&
            @this[position + 8] == 'o' &&
            @this[position + 9] == 'n')
        {
            // Same layout rules as the #region branch, for a keyword three chars longer.
            pos = position + 10;

            if (pos < @this.Length)
            {
                if (@this[pos] == '\r' &&
                    pos + 1 < @this.Length && @this[pos + 1] == '\n' ||
                    @this[pos] == '\n' ||
                    @this[pos] == ' ')
                {
                    while (pos < @this.Length)
                    {
                        char ch = @this[pos];
                        pos++;

                        if (ch == '\r' && pos < @this.Length && @this[pos] == '\n')
                        {
                            break;
                        }

                        if (ch == '\n')
                        {
                            pos--;
                            break;
                        }

                        hashToken.Append(ch);
                    }
                }
                else
                {
                    throw ParserErrors.CreateErrorAtPosition("Unexpected text after '#region' or '#endregion' at position {1} near \"{2}\".", @this, position);
                }
            }

            pos = Math.Min(@this.Length - 1, pos);

            result = new TokenInfo(SyntaxKind.HashToken, hashToken.ToString(), @this, position, pos);
        }

        return result;
    }

    /// <summary>
    /// Reads 0x or 0X followed by hex digits and an optional letter suffix. Value holds only the
    /// digits, NameIdentifierValue holds the prefix as written, and the suffix selects
    /// NameIdentifierSyntaxKind. Returns null when no hex digit follows the prefix, as in a bare
    /// 0x.
    /// </summary>
    internal static TokenInfo ReadHexadecimal(this StringBuilder @this, int position)
    {
        TokenInfo result = null;
        StringBuilder value = new StringBuilder();
        StringBuilder uintType = null;

        if (position + 1 >= @this.Length ||
            @this[position] != '0' ||
            @this[position + 1] != 'x' && @this[position + 1] != 'X')
        {
            return result;
        }

        string nameIdentifierValue = @this[position] + @this[position + 1].ToString();

        bool hexadecimal = false;
        bool hasUIntType = false;

        int i = position + 2;
        while (i < @this.Length)
        {
            char ch = @this[i];
            bool isHexDigit = ch >= '0' && ch <= '9' ||
                              ch >= 'a' && ch <= 'f' ||
                              ch >= 'A' && ch <= 'F';

            // Hex digits count only until a suffix starts; after that, the letters a to f are
            // suffix letters too. Example: 0x1FUL gives digits 1F and suffix UL, since U is the
            // first letter that is not a hex digit.
            if (isHexDigit && !hasUIntType)
            {
                hexadecimal = true;
                value.Append(ch);
            }
            else if (ch >= 'a' && ch <= 'z' || ch >= 'A' && ch <= 'Z')
            {
                if (!hasUIntType)
                {
                    uintType = new StringBuilder();
                    hasUIntType = true;
                }

                uintType.Append(ch);
            }
            else
            {
                // Any other char, including a digit after the suffix, ends the literal. i steps
                // back so it is the index of the last char read.
                i--;
                break;
            }

            i++;
        }

        i = Math.Min(@this.Length - 1, i);

        if (hexadecimal)
        {
            // The suffix is looked up under the key {#suffix}, so it only maps to a kind if
            // KeywordKinds has that key. With no suffix the kind is UIntToken.
            result = new TokenInfo(SyntaxKind.Hexadecimal, value.ToString(), @this, position, i)
            {
                NameIdentifierValue = nameIdentifierValue,
                NameIdentifierSyntaxKind = uintType != null
                    ? TokenLexer.KeywordKinds["{#" + uintType.ToString() + "}"]
                    : SyntaxKind.UIntToken
            };
        }

        return result;
    }

    internal static TokenInfo ReadIdentifier(this StringBuilder @this, int position)
    {
        TokenInfo result = null;
        StringBuilder nameIdentifier = new StringBuilder();
        int pos = position;
        bool isEscaped = false;
        bool hasLetter = false;

        while (pos < @this.Length)
        {
            char ch = @this[pos];

            if ((ch >= 'a' && ch <= 'z') ||
                (ch >= 'A' && ch <= 'Z') ||
                ch == '_' ||
                char.IsLetter(ch))
            {
                hasLetter = true;
                nameIdentifier.Append(ch);
            }
            else if (ch == '\\' && pos + 5 < @this.Length && @this[pos + 1] == 'u')
            {
                // The first unicode escape puts one '@' in front of the text, so an identifier
                // written with an escape never matches a plain keyword key. A text that already
                // began with '@' has isEscaped set and gets no second one.
                if (!isEscaped)
                {
                    isEscaped = true;
                    nameIdentifier.Insert(0, '@');
                }

                hasLetter = true;
                nameIdentifier.Append(Regex.Unescape(@this.ToString(pos, 6)));
                pos += 5;
            }
            else if (ch >= '0' && ch <= '9' && hasLetter)
            {
                // Digits join only after a letter or '_' was seen, so @1 stops at the digit and
                // yields null.
                nameIdentifier.Append(ch);
            }
            else if (ch == '@' && nameIdentifier.Length == 0)
            {
                // '@' is accepted only as the first char; any later '@' ends the identifier.
                isEscaped = true;
                nameIdentifier.Append(ch);
            }
            else
            {
                pos--;
                break;
            }

            pos++;
        }

        pos = Math.Min(@this.Length - 1, pos);

        if (hasLetter)
        {
            string nameIdentifierValue = nameIdentifier.ToString();
            // The text keeps any leading '@', so @class is looked up as "@class". NextToken strips
            // the '@' afterwards but keeps the kind chosen here.
            result = TokenLexer.KeywordKinds.TryGetValue(nameIdentifierValue, out SyntaxKind type)
                ? new TokenInfo(type, nameIdentifierValue, @this, position, pos)
                : new TokenInfo(SyntaxKind.Literal, nameIdentifierValue, @this, position, pos);
        }

        return result;
    }

    /// <summary>
    /// Reads a decimal literal: digits, at most one fraction, at most one exponent, then an
    /// optional run of letters taken as the type suffix. The kind is FloatToken when a fraction or
    /// exponent was read, otherwise LongToken. Example: 1.5e-3f gives the text 1.5e-3, FloatToken
    /// and suffix f.
    /// </summary>
    internal static TokenInfo ReadNumber(this StringBuilder @this, int position)
    {
        TokenInfo result = null;
        StringBuilder number = new StringBuilder();
        StringBuilder uintType = null;
        int pos = position;
        bool isFloat = false;
        bool hasExponent = false;
        bool hasDigits = false;
        bool containsUIntType = false;

        while (pos < @this.Length)
        {
            char ch = @this[pos];

            if (ch >= '0' && ch <= '9' && !containsUIntType)
            {
                hasDigits = true;
                number.Append(ch);
            }
            else if (ch == '.' &&
                !isFloat &&
                !hasExponent &&
                !containsUIntType &&
                pos + 1 < @this.Length &&
                @this[pos + 1] >= '0' &&
                @this[pos + 1] <= '9')
            {
                // A dot joins the number only when a digit follows and no exponent was read. So
                // 1.ToString() stops before the dot and yields 1, and 1..2 stops at the first dot.
                isFloat = true;
                number.Append(ch);
            }
            else if ((ch == 'e' || ch == 'E') &&
                !hasExponent &&
                !containsUIntType &&
                pos + 1 < @this.Length &&
                (@this[pos + 1] == '+' || @this[pos + 1] == '-' || @this[pos + 1] >= '0' && @this[pos + 1] <= '9'))
            {
                // Exponents
                hasExponent = true;
                number.Append(ch);
                // The sign or first exponent digit is appended and skipped here, so 2e-5 reads as
                // 2, e-, 5. An e followed by anything else starts the suffix instead: 2em gives 2
                // with suffix em.
                pos++;
                number.Append(@this[pos]);
            }
            else if (ch >= 'a' && ch <= 'z' || ch >= 'A' && ch <= 'Z')
            {
                // The first letter that is not an exponent starts the suffix. After that, digits,
                // dots and exponents no longer join, so 10UL5 reads as 10 with suffix UL and stops
                // before the 5.
                if (!containsUIntType)
                {
                    uintType = new StringBuilder();
                    containsUIntType = true;
                }

                uintType.Append(ch);
            }
            else
            {
                pos--;
                break;
            }

            pos++;
        }

        pos = Math.Min(@this.Length - 1, pos);

        if (hasDigits)
        {
            // As with hexadecimal literals, the suffix maps through its {#suffix} key, and no
            // suffix yields UIntToken.
            result = new TokenInfo(isFloat || hasExponent ? SyntaxKind.FloatToken : SyntaxKind.LongToken, number.ToString(), @this, position, pos)
            {
                NameIdentifierSyntaxKind = uintType != null
                    ? TokenLexer.KeywordKinds["{#" + uintType.ToString() + "}"]
                    : SyntaxKind.UIntToken
            };
        }

        return result;
    }

    /// <summary>
    /// Reads the longest operator or punctuation key of KeywordKinds at position. It first collects
    /// every consecutive punctuation char, then drops chars from the end until the text is a key.
    /// Returns null if not even the first char is a key.
    /// </summary>
    internal static TokenInfo ReadOperatorToken(this StringBuilder @this, int position)
    {
        int pos = position;
        TokenInfo result = null;
        StringBuilder keyword = new StringBuilder();

        while (pos < @this.Length)
        {
            char ch = @this[pos];
            // A quote ends the run and is included, so the punctuation before a string start can
            // match a key together with its quote.
            if (ch == '\'' || ch == '"')
            {
                keyword.Append(ch);
                break;
            }

            if (ch == '/' && pos + 1 < @this.Length)
            {
                if (@this[pos + 1] == '/' || @this[pos + 1] == '*')
                {
                    if (keyword.Length == 0)
                    {
                        keyword.Append(ch);
                        pos++;
                        keyword.Append(@this[pos]);
                        break;
                    }

                    pos--;
                    break;
                }
            }

            // These four ranges are all printable ASCII chars from ! to ~ except digits and
            // letters. Any other char ends the run, and pos steps back onto the last collected
            // char, the inclusive end.
            if ((ch >= '!' && ch <= '/') ||
                (ch >= ':' && ch <= '@') ||
                (ch >= '[' && ch <= '`') ||
                (ch >= '{' && ch <= '~'))
            {
                keyword.Append(ch);
                pos++;
            }
            else
            {
                pos--;
                break;
            }
        }

        // If the run reached the end of the text, pos equals Length and is clamped to the last
        // index.
        pos = Math.Min(@this.Length - 1, pos);

        //$$$"""My name is '{name}'."""
        if (keyword.Length > 2 && keyword[0] == '$' && keyword[1] == '$' && keyword[2] == '$')
        {
            // With three or more leading '$', everything before the last two dollars is removed.
            // Example: $$$" is collected, lastDollar is 2, one char is removed and $$" remains.
            // pos does not move, so the token still ends at the quote.
            int lastDollar = 2;
            for (int j = 3; j < keyword.Length; j++)
            {
                if (keyword[j] == '$')
                {
                    lastDollar = j;
                }
            }

            keyword = keyword.Remove(0, lastDollar - 1);
        }

        // Longest-match backoff: each miss removes the last char and moves the end index back one.
        // For a run +=- the texts +=-, += and + are tried in turn, stopping at the first key.
        while (result == null && keyword.Length > 0)
        {
            string value = keyword.ToString();
            if (TokenLexer.KeywordKinds.TryGetValue(value, out SyntaxKind type))
            {
                result = new TokenInfo(type, value, @this, position, pos);
            }
            else
            {
                keyword.Remove(keyword.Length - 1, 1);
                pos--;
            }
        }

        return result;
    }

    /// <summary>
    /// Reads a verbatim string @"..." at position. Offset 1 skips one char between '@' and the
    /// quote, so @$"..." is read too. No backslash escapes are decoded. The token spans from
    /// position to the closing quote. Returns null when the prefix does not match and throws when
    /// the closing quote is missing.
    /// </summary>
    internal static TokenInfo ReadVerbatimString(this StringBuilder @this, int position, int offset = 0)
    {
        TokenInfo result = null;
        StringBuilder tokenString = new StringBuilder();

        if (position + 1 + offset >= @this.Length ||
            @this[position] != '@' ||
            @this[position + 1 + offset] != '"')
        {
            return result;
        }

        for (int pos = position + 2 + offset; pos < @this.Length; pos++)
        {
            char ch = @this[pos];

            // A doubled quote stands for a single quote.
            if (ch == '"' && pos + 1 < @this.Length && @this[pos + 1] == '"')
            {
                tokenString.Append(ch);
                // Skipping the second quote keeps it from being taken as the closing quote, so
                // @"a""b" gives a"b.
                pos++;
            }
            else if (ch == '"')
            {
                result = new TokenInfo(SyntaxKind.String, tokenString.ToString(), @this, position, pos);
                break;
            }
            else
            {
                tokenString.Append(ch);
            }
        }

        if (result == null)
        {
            throw ParserErrors.CreateErrorAtPosition("Unexpected end of string with unclosed string at position {1} near \"{2}\".", @this, position);
        }

        return result;
    }

    /// <summary>
    /// Same scan as ReadVerbatimString with single quotes: '' stands for one quote and no escapes
    /// are decoded. The kind is String whatever the length, and an unclosed literal throws.
    /// </summary>
    internal static TokenInfo ReadVerbatimCharLiteral(this StringBuilder @this, int position, int offset = 0)
    {
        TokenInfo result = null;
        StringBuilder tokenString = new StringBuilder();

        if (position + 1 + offset >= @this.Length ||
            @this[position] != '@' ||
            @this[position + 1 + offset] != '\'')
        {
            return result;
        }

        for (int pos = position + 2 + offset; pos < @this.Length; pos++)
        {
            char ch = @this[pos];

            // A doubled quote stands for a single quote.
            if (ch == '\'' && pos + 1 < @this.Length && @this[pos + 1] == '\'')
            {
                tokenString.Append(ch);
                pos++;
            }
            else if (ch == '\'')
            {
                result = new TokenInfo(SyntaxKind.String, tokenString.ToString(), @this, position, pos);
                break;
            }
            else
            {
                tokenString.Append(ch);
            }
        }

        if (result == null)
        {
            throw ParserErrors.CreateErrorAtPosition("Unexpected end of string with unclosed string at position {1} near \"{2}\".", @this, position);
        }

        return result;
    }

    /// <summary>
    /// Reads an interpolated string at index i based on its two-char prefix and returns it as
    /// string.Format tokens through SplitInterpolation with single braces. Returns null if the text
    /// is too short or the prefix is not $", $@ or @$.
    /// </summary>
    internal static List<TokenInfo> TokenizeInterpolatedString(this StringBuilder @this, int i)
    {
        List<TokenInfo> result = null;

        if (i + 1 >= @this.Length)
        {
            return result;
        }

        char prefix = @this[i];
        char typePrefix = @this[i + 1];
        TokenInfo tokenInfo = null;

        if (prefix == '$' && typePrefix == '"')
        {
            // Braces and nested quotes are tracked, so a quote inside a hole does not end the
            // string. isRaw false lets a single quote open it.
            tokenInfo = ReadInterpolatedString(@this, i + 1, false, true);
        }
        else if (prefix == '$' && typePrefix == '@')
        {
            // For $@, the verbatim reader starts at the '@'. For @$, it starts at the '@' with
            // offset 1 to step over the '$'. Either way the token starts at the '@'.
            tokenInfo = ReadVerbatimString(@this, i + 1, 0);
        }
        else if (prefix == '@' && typePrefix == '$')
        {
            tokenInfo = ReadVerbatimString(@this, i, 1);
        }

        if (tokenInfo != null)
        {
            result = tokenInfo.SplitInterpolation(1);
        }

        return result;
    }

    /// <summary>
    /// Same dispatch for single-quoted forms: $' goes to ReadRawCharLiteral in non-raw mode, and
    /// $@' and @$' go to ReadVerbatimCharLiteral. These readers track no braces, so a quote inside
    /// a hole ends the literal.
    /// </summary>
    internal static List<TokenInfo> TokenizeInterpolatedChar(this StringBuilder @this, int i)
    {
        List<TokenInfo> result = null;

        if (i + 1 >= @this.Length)
        {
            return result;
        }

        char prefix = @this[i];
        char typePrefix = @this[i + 1];
        TokenInfo tokenInfo = null;

        if (prefix == '$' && typePrefix == '\'')
        {
            tokenInfo = ReadRawCharLiteral(@this, i + 1, false);
        }
        else if (prefix == '$' && typePrefix == '@')
        {
            tokenInfo = ReadVerbatimCharLiteral(@this, i + 1, 0);
        }
        else if (prefix == '@' && typePrefix == '$')
        {
            tokenInfo = ReadVerbatimCharLiteral(@this, i, 1);
        }

        if (tokenInfo != null)
        {
            result = tokenInfo.SplitInterpolation(1);
        }

        return result;
    }

    /// <summary>
    /// Reads a double-quoted literal whose first quote is at position. One opening quote, or two
    /// meaning an empty string, gives a regular string with escapes decoded; three or more give a
    /// raw literal built by ReadRawStringLiteral. With supportInterpolatedStrings, braces are
    /// tracked so quotes inside holes belong to nested strings. Returns null if position is not a
    /// quote. Throws when the literal is unclosed or isRaw finds fewer than three quotes.
    /// </summary>
    internal static TokenInfo ReadInterpolatedString(this StringBuilder @this, int position, bool isRaw, bool supportInterpolatedStrings)
    {
        TokenInfo result = null;
        StringBuilder tokenString = new StringBuilder();
        // interpolationBrace counts the holes open at this point. outputEscapedQuote stays true
        // while the scan is inside a nested string within a hole.
        int interpolationBrace = 0;
        bool outputEscapedQuote = false;

        if (position < @this.Length && @this[position] == '\"')
        {
            int pos = position + 1;
            int quotes = 1;

            // Counts the opening quote run; pos ends on the first char after it.
            while (pos < @this.Length && @this[pos] == '\"')
            {
                quotes++;
                pos++;
            }

            // Two quotes are an empty string.
            if (quotes == 2)
            {
                // pos steps back onto the second quote, so the loop below closes the string at
                // once with an empty value.
                quotes = 1;
                pos--;
            }

            if (isRaw && quotes == 1)
            {
                throw ParserErrors.BuildEvalException("Not enough quotes for raw string literal. The error happened at position {1} near \"{2}\".", @this, @this.ToString(pos, @this.Length - pos), pos, null);
            }

            for (; pos < @this.Length; pos++)
            {
                char token = @this[pos];

                if (quotes == 1)
                {
                    // Support for escape sequences.
                    if (token == '\\' && pos + 1 < @this.Length)
                    {
                        // Only these escapes are decoded. Any other backslash, including \', stays
                        // in the text, followed by its char as a plain char.
                        if (@this[pos + 1] == '\\' ||
                            @this[pos + 1] == '"' ||
                            @this[pos + 1] == '0' ||
                            @this[pos + 1] == 'a' ||
                            @this[pos + 1] == 'b' ||
                            @this[pos + 1] == 'f' ||
                            @this[pos + 1] == 'n' ||
                            @this[pos + 1] == 'r' ||
                            @this[pos + 1] == 't' ||
                            @this[pos + 1] == 'v')
                        {
                            // Inside a nested string in a hole, escapes are copied as their two
                            // source chars, so the nested literal still holds them when
                            // SplitInterpolation tokenizes the hole again.
                            if (supportInterpolatedStrings && outputEscapedQuote)
                            {
                                tokenString.Append(token);
                                tokenString.Append(@this[pos + 1]);
                            }
                            else
                            {
                                tokenString.Append(EscapeSequences[new string(new[] { token, @this[pos + 1] })]);
                            }
                            pos++;
                            continue;
                        }
                    }

                    // Support for unicode escaping.
                    if (token == '\\' && pos + 1 < @this.Length && @this[pos + 1] == 'u')
                    {
                        if (pos + 5 >= @this.Length)
                        {
                            throw ParserErrors.BuildEvalException("Unrecognized escape sequence \"{0}\" at position {1} near \"{2}\".", @this, @this.ToString(pos, @this.Length - pos), pos, null);
                        }

                        var sliceString = @this.ToString(pos, 6);
                        tokenString.Append(Regex.Unescape(sliceString));
                        pos += 5;
                        continue;
                    }

                    if (token == '\"')
                    {
                        // A quote inside an interpolation opens or closes a nested string.
                        if (supportInterpolatedStrings && interpolationBrace != 0)
                        {
                            // The key backslash-quote maps to a lone quote, so the nested quote is
                            // kept as written and the flag flips on entering and leaving the
                            // nested string. In {d["k"]}, the first inner quote sets it, the
                            // second clears it, and the final quote closes the literal.
                            tokenString.Append(EscapeSequences[new string(new[] { '\\', token })]);
                            outputEscapedQuote = !outputEscapedQuote;
                            continue;
                        }

                        // A quote outside any hole closes the literal. The token runs from the
                        // opening quote to this one, and the value holds the decoded text without
                        // delimiters.
                        result = new TokenInfo(SyntaxKind.String, tokenString.ToString(), @this, position, pos);
                        break;
                    }

                    // A doubled {{ is an escape, kept doubled and not counted. A single { opens a
                    // hole unless it sits inside a nested string.
                    if (supportInterpolatedStrings && token == '{')
                    {
                        tokenString.Append(token);

                        if (pos + 1 < @this.Length && @this[pos + 1] == '{')
                        {
                            tokenString.Append(@this[pos + 1]);
                            pos++;
                        }
                        else if (!outputEscapedQuote)
                        {
                            interpolationBrace++;
                        }
                    }
                    else if (supportInterpolatedStrings && token == '}')
                    {
                        tokenString.Append(token);

                        if (pos + 1 < @this.Length && @this[pos + 1] == '}')
                        {
                            tokenString.Append(@this[pos + 1]);
                            pos++;
                        }
                        else if (interpolationBrace > 0)
                        {
                            if (!outputEscapedQuote)
                            {
                                interpolationBrace--;
                            }
                        }
                    }
                    else
                    {
                        tokenString.Append(token);
                    }
                }
                else if (token == '"' && (pos + quotes <= @this.Length))
                {
                    // In raw mode the literal ends at the first run of quotes as long as the
                    // opening run. The raw reader gets the span from the first opening quote to
                    // the last closing quote.
                    if (@this.ToString(pos, quotes) == new string('"', quotes))
                    {
                        result = ReadRawStringLiteral(@this, position, pos + quotes - 1, quotes);
                        break;
                    }
                }
            }

            if (result == null)
            {
                throw ParserErrors.CreateErrorAtPosition("Unexpected end of string with unclosed string at position {1} near \"{2}\".", @this, position);
            }
        }

        return result;
    }

    /// <summary>
    /// Single-quote counterpart of ReadInterpolatedString, without brace tracking. A regular
    /// literal gives CharacterLiteralToken when its decoded value is exactly one char, otherwise
    /// String: 'a' and '\n' are chars, while 'ab' and '' are strings. Three or more quotes make a
    /// raw literal. Returns null if i is not a quote; throws when unclosed or when isRaw finds
    /// fewer than three quotes.
    /// </summary>
    internal static TokenInfo ReadRawCharLiteral(this StringBuilder @this, int i, bool isRaw)
    {
        TokenInfo result = null;
        StringBuilder tokenString = new StringBuilder();

        if (i >= @this.Length || @this[i] != '\'')
        {
            return result;
        }

        int pos = i + 1;
        int quotes = 1;

        while (pos < @this.Length && @this[pos] == '\'')
        {
            quotes++;
            pos++;
        }

        if (quotes == 2)
        {
            quotes = 1;
            pos--;
        }

        if (isRaw && quotes == 1)
        {
            throw ParserErrors.BuildEvalException("Not enough quotes for raw string literal. The error happened at position {1} near \"{2}\".", @this, @this.ToString(pos, @this.Length - pos), pos, null);
        }

        for (; pos < @this.Length; pos++)
        {
            char token = @this[pos];
            if (quotes == 1)
            {
                // Support for escape sequences.
                if (token == '\\' && pos + 1 < @this.Length)
                {
                    // This list matches the string reader's, except that \' is decoded here and \"
                    // is not.
                    if (@this[pos + 1] == '\\' ||
                        @this[pos + 1] == '\'' ||
                        @this[pos + 1] == '0' ||
                        @this[pos + 1] == 'a' ||
                        @this[pos + 1] == 'b' ||
                        @this[pos + 1] == 'f' ||
                        @this[pos + 1] == 'n' ||
                        @this[pos + 1] == 'r' ||
                        @this[pos + 1] == 't' ||
                        @this[pos + 1] == 'v')
                    {
                        tokenString.Append(EscapeSequences[new string(new[] { token, @this[pos + 1] })]);
                        pos++;
                        continue;
                    }
                }

                // Support for unicode escaping.
                if (token == '\\' && pos + 1 < @this.Length && @this[pos + 1] == 'u')
                {
                    if (pos + 5 >= @this.Length)
                    {
                        throw ParserErrors.BuildEvalException("Unrecognized escape sequence \"{0}\" at position {1} near \"{2}\".", @this, @this.ToString(pos, @this.Length - pos), pos, null);
                    }

                    var sliceString = @this.ToString(pos, 6);
                    tokenString.Append(Regex.Unescape(sliceString));
                    pos += 5;
                    continue;
                }

                if (token == '\'')
                {
                    string unescapeChacter = tokenString.ToString();
                    result = new TokenInfo(unescapeChacter.Length == 1 ? SyntaxKind.CharacterLiteralToken : SyntaxKind.String, unescapeChacter, @this, i, pos);
                    break;
                }

                tokenString.Append(token);
            }
            else if (token == '\'' && (pos + quotes <= @this.Length))
            {
                if (@this.ToString(pos, quotes) == new string('\'', quotes))
                {
                    result = ReadRawStringLiteral(@this, i, pos + quotes - 1, quotes);
                    break;
                }
            }
        }

        if (result == null)
        {
            throw ParserErrors.CreateErrorAtPosition("Unexpected end of string with unclosed string at position {1} near \"{2}\".", @this, i);
        }

        return result;
    }

    /// <summary>
    /// Takes a literal token whose Value still holds interpolation holes and returns replacement
    /// tokens. braceCount is the number of braces that open and close a hole: 1 for ordinary
    /// interpolated strings, the '$' count for raw ones. Hole text is read with NextToken, so
    /// expressions are tokenized by the same readers as other code.
    /// </summary>
    internal static List<TokenInfo> SplitInterpolation(this TokenInfo token, int braceCount = 1)
    {
        // The string is rewritten as a call to string.Format with the interpolations as arguments.
        List<List<TokenInfo>> expressionRaw = new List<List<TokenInfo>>();
        StringBuilder value = new StringBuilder();
        List<TokenInfo> keywords = new List<TokenInfo>();
        // scanString is a copy of the token's value, so positions of tokens read from holes are
        // indices into this copy.
        StringBuilder scanString = new StringBuilder(token.Value);
        int position = 0;
        // Every synthesized token takes the original token's LineIndex and ColumnEndIndex values.
        int line = token.LineIndex;
        int columnEnd = token.ColumnEndIndex;
        // Set by a colon at parenthesis depth 0 inside a hole and cleared when that hole's closing
        // brace is handled. While it is set, tokens go to the format specifier, not the
        // expression.
        var isFormatSpecifier = false;

        while (position < scanString.Length)
        {
            char ch = scanString[position];

            // With braceCount 1, {{ is an escaped brace. It stays doubled in the format string,
            // where string.Format turns it back into one brace.
            if (braceCount == 1 && ch == '{' && position + 1 < scanString.Length && scanString[position + 1] == '{')
            {
                value.Append(ch);
                position++;
                value.Append(ch);
            }
            else if (ch == '{' &&
                (braceCount == 1 ||
                 position + braceCount <= scanString.Length && scanString.ToString(position, braceCount) == new string('{', braceCount)))
            {
                // With braceCount n, a hole opens at a run of n '{'. With 1, a single '{' is
                // enough, since {{ was taken by the branch above. If one more '{' follows the run,
                // it is a literal brace, written doubled.
                position = position + braceCount;

                if (braceCount > 1 && scanString[position] == '{')
                {
                    value.Append(ch);
                    value.Append(ch);
                    position++;
                }

                // Interpolation found, tokenize the expression.
                List<TokenInfo> expression = new List<TokenInfo>();
                List<TokenInfo> formatSpecifierTokens = new List<TokenInfo>();
                int parenCount = 0;
                // Starts at 1 for the hole's own brace, so braces of nested code such as a lambda
                // body do not close the hole. It closes when a close brace brings the count to 0.
                int openBraceCount = 1;
                int lastCheckPosition = -1;
                while (true)
                {
                    // Each pass must move position forward. If it does not, the loop would never
                    // end, so it throws instead.
                    if (position == lastCheckPosition)
                    {
                        throw new Exception("Unexpected general error occured.");
                    }

                    lastCheckPosition = position;

                    // Spaces are skipped here rather than by NextToken, so inside a format
                    // specifier each one is kept as a Trivia token and survives in the format
                    // text. For example, {t:hh mm} keeps the space.
                    if (position < scanString.Length && scanString[position] == ' ')
                    {
                        if (isFormatSpecifier)
                        {
                            formatSpecifierTokens.Add(new TokenInfo(SyntaxKind.Trivia, " ", scanString, position, position));
                        }

                        position++;
                        continue;
                    }

                    var tokenInfo = scanString.NextToken(position);
                    if (tokenInfo == null)
                    {
                        // A null token means the text ended inside the hole. The hole is then
                        // dropped, with no placeholder and no argument.
                        break;
                    }

                    List<TokenInfo> expandedTokens = null;
                    // Outside a format specifier, each token goes through
                    // TokenLexer.ExpandStringToken, which may replace tokenInfo by reference and
                    // returns the tokens added to the expression. Format tokens are kept as read.
                    if (!isFormatSpecifier)
                    {
                        expandedTokens = TokenLexer.ExpandStringToken(scanString, ref tokenInfo).ToList();
                    }

                    if (tokenInfo.Kind == SyntaxKind.OpenBraceToken)
                    {
                        openBraceCount++;
                    }
                    else if (tokenInfo.Kind == SyntaxKind.CloseBraceToken)
                    {
                        openBraceCount--;
                    }

                    if (tokenInfo.Kind == SyntaxKind.CloseBraceToken && openBraceCount == 0)
                    {
                        // When braceCount is above 1, this reads further close-brace tokens and
                        // throws if NextToken finds anything else or nothing.
                        for (var t = 1; t < braceCount; t++)
                        {
                            TokenInfo next = scanString.NextToken(position);
                            if (next == null || next.Kind != SyntaxKind.CloseBraceToken)
                            {
                                throw new Exception("The interpolation must end with the same number of closing braces as the number of '$' characters that the raw string literal started with.");
                            }

                            position = next.ColumnEndIndex + 1;
                        }

                        // Add expression.
                        value.Append("{");
                        // The placeholder number is the count of holes already collected: the
                        // first hole is {0} and the second {1}, matching the order in which
                        // arguments are added at the end.
                        value.Append(expressionRaw.Count);

                        // If the second-to-last expression token is a comma or colon, it and the
                        // last token move into the placeholder and leave the argument. For {x,5},
                        // read as x , 5 when no token is expanded further, the placeholder gets
                        // the comma and 5 and the argument is just x.
                        if (expression.Count > 2)
                        {
                            // $"{value,-10}"
                            if (expression[expression.Count - 2].Kind == SyntaxKind.CommaToken || expression[expression.Count - 2].Kind == SyntaxKind.ColonToken)
                            {
                                value.Append(expression[expression.Count - 2]);
                                value.Append(expression[expression.Count - 1]);

                                expression.RemoveRange(expression.Count - 2, 2);
                            }
                        }

                        value.Append("}");

                        // With a format specifier, the argument becomes ( expr ) . ToString (
                        // "spec" ), the spec being the joined token values. For {d:yyyy-MM-dd},
                        // the tokens yyyy - MM - dd join to yyyy-MM-dd and the placeholder stays
                        // {0}. An empty spec, as in {x:}, throws.
                        if (isFormatSpecifier)
                        {
                            isFormatSpecifier = false;

                            if (formatSpecifierTokens.Count == 0)
                            {
                                throw new Exception("Oops! no format token has been from in the 'TokenizeStringTokenInterpolation' method.");
                            }

                            List<TokenInfo> interpolatedExpressions = new List<TokenInfo>() { new TokenInfo(SyntaxKind.OpenParenToken, "(", scanString, line, columnEnd) };
                            interpolatedExpressions.AddRange(expression.ToList());
                            interpolatedExpressions.Add(new TokenInfo(SyntaxKind.CloseParenToken, ")", value, line, columnEnd));
                            interpolatedExpressions.Add(new TokenInfo(SyntaxKind.DotToken, ".", scanString, line, columnEnd));
                            interpolatedExpressions.Add(new TokenInfo(SyntaxKind.Literal, "ToString", scanString, line, columnEnd));
                            interpolatedExpressions.Add(new TokenInfo(SyntaxKind.OpenParenToken, "(", scanString, line, columnEnd));
                            interpolatedExpressions.Add(new TokenInfo(SyntaxKind.String, string.Join("", formatSpecifierTokens.Select(ti => ti.Value)), scanString, line, columnEnd));
                            interpolatedExpressions.Add(new TokenInfo(SyntaxKind.CloseParenToken, ")", value, line, columnEnd));
                            expression = interpolatedExpressions;
                        }

                        expressionRaw.Add(expression);
                        break;
                    }

                    // Only a colon at parenthesis depth 0 starts a format specifier, so a colon
                    // inside a call's parentheses stays in the expression. The colon token itself
                    // is dropped.
                    if (tokenInfo.Kind == SyntaxKind.ColonToken && parenCount == 0 && !isFormatSpecifier)
                    {
                        // Format specifier found.
                        isFormatSpecifier = true;
                    }
                    else if (isFormatSpecifier)
                    {
                        formatSpecifierTokens.Add(tokenInfo);
                    }
                    else
                    {
                        // Consider parenthesis, e.g. $"{ ConfigurationManager.GetSection("MyThings") }"
                        if (tokenInfo.Kind == SyntaxKind.OpenParenToken)
                            parenCount++;
                        // parenCount never drops below zero, so an extra close parenthesis does
                        // not stop format-specifier detection.
                        if (tokenInfo.Kind == SyntaxKind.CloseParenToken && parenCount > 0)
                            parenCount--;

                        expression.AddRange(expandedTokens);
                    }

                    // Moves past the token just read, using its end index. NextToken skips any
                    // whitespace before the next token itself.
                    position = tokenInfo.ColumnEndIndex + 1;
                }
            }
            else if (braceCount > 1 && ch == '{')
            {
                // With braceCount above 1, a brace that does not form a full run is literal text.
                // string.Format needs literal braces doubled, so each one is written twice: with
                // braceCount 2, {a} becomes {{a}} in the format string.
                value.Append(ch);
                value.Append(ch);
            }
            else if (braceCount > 1 && ch == '}')
            {
                value.Append(ch);
                value.Append(ch);
            }
            else
            {
                value.Append(ch);
            }

            // Moves past the char handled in this pass. With braceCount 1, after a hole this steps
            // over its closing brace.
            position++;
        }

        // The result has the shape string . Format ( "format" , { arg0 } , { arg1 } ). For the
        // text Hi {name}!, the format string is Hi {0}! and one brace-wrapped group holds the
        // tokens of name.
        keywords.Add(new TokenInfo(SyntaxKind.StringKeyword, "string", scanString, line, columnEnd));
        keywords.Add(new TokenInfo(SyntaxKind.DotToken, ".", scanString, line, columnEnd));
        keywords.Add(new TokenInfo(SyntaxKind.Literal, "Format", scanString, line, columnEnd));
        keywords.Add(new TokenInfo(SyntaxKind.OpenParenToken, "(", scanString, line, columnEnd));   //Begin argument list for string.Format
        keywords.Add(new TokenInfo(SyntaxKind.String, value.ToString(), scanString, line, columnEnd)); // Add format string argument for string.Format
        foreach (var exp in expressionRaw)
        {
            keywords.Add(new TokenInfo(SyntaxKind.CommaToken, ",", scanString, line, columnEnd)); // Add , separator before each expression
            keywords.Add(new TokenInfo(SyntaxKind.AnonymousBodyContainer, "{", scanString, line, columnEnd));
            keywords.AddRange(exp); // Add argument expression for string.Format
            keywords.Add(new TokenInfo(SyntaxKind.CloseBraceToken, "}", scanString, line, columnEnd));
        }

        keywords.Add(new TokenInfo(SyntaxKind.CloseParenToken, ")", value, line, columnEnd));     // End argument list for string.Format

        return keywords;
    }

    /// <summary>
    /// Reads ##...## where a digit follows the opening ##. The value is the text up to the next ##,
    /// and the token ends at the second closing '#': ##5## gives 5 and ends at index 4. Returns
    /// null when no closing ## follows.
    /// </summary>
    internal static TokenInfo ReadTimeExpression(this StringBuilder @this, int i)
    {
        TokenInfo result = null;
        StringBuilder directive = new StringBuilder();

        if (i + 2 >= @this.Length ||
            @this[i] != '#' ||
            @this[i + 1] != '#' ||
            @this[i + 2] < '0' ||
            @this[i + 2] > '9')
        {
            return result;
        }

        directive.Append(@this[i + 2]);

        for (int position = i + 3; position < @this.Length; position++)
        {
            char token = @this[position];

            if (token == '#' && position + 1 < @this.Length && @this[position + 1] == '#')
            {
                position++;
                result = new TokenInfo(SyntaxKind.TimeExpression, directive.ToString(), @this, i, position);
                break;
            }

            directive.Append(token);
        }

        return result;
    }

    /// <summary>
    /// Skips spaces, tabs, CR and LF, then picks a reader based on the first remaining char.
    /// Whitespace running to the end yields a Trivia token with a null value, and a position past
    /// the end yields null. The returned token starts after the skipped whitespace.
    /// </summary>
    internal static TokenInfo NextToken(this StringBuilder @this, int position)
    {
        TokenInfo result;

        if (position >= @this.Length) { return null; }

        int pos = position;
        char token = @this[pos];

        while (token == ' ' || token == '\r' || token == '\n' || token == '\t')
        {
            pos++;

            if (pos >= @this.Length)
            {
                // The end of file is reached.
                return new TokenInfo(SyntaxKind.Trivia, null, @this, pos, pos);
            }
            token = @this[pos];
        }

        // A dot starts a number only when a digit follows, so .5 is a number, while the dot in a.b
        // is read as an operator.
        if (token == '.')
        {
            // A number can start with a dot.
            if (pos + 1 < @this.Length && @this[pos + 1] >= '0' && @this[pos + 1] <= '9')
            {
                result = ReadNumber(@this, pos);
            }
            else
            {
                result = ReadOperatorToken(@this, pos);
            }
        }
        else if (token == '0')
        {
            // C# supports hexadecimal numbers.
            if (pos + 1 < @this.Length &&
                (@this[pos + 1] == 'x' ||
                 @this[pos + 1] == 'X'))
            {
                // 0x or 0X goes to the hexadecimal reader; any other leading zero, as in 0.5, goes
                // to the decimal one.
                result = ReadHexadecimal(@this, pos);
            }
            else
            {
                result = ReadNumber(@this, pos);
            }
        }
        else if (token >= '0' && token <= '9')
        {
            result = ReadNumber(@this, pos);
        }
        else if ((token >= 'a' && token <= 'z') ||
            (token >= 'A' && token <= 'Z') ||
            char.IsLetter(token))
        {
            // char.IsLetter lets non-ASCII letters start identifiers; '_' and '@' are handled
            // separately below.
            result = ReadIdentifier(@this, pos);
        }
        else if (token == '@')
        {
            // '@' followed by an ASCII letter or '_' starts a verbatim identifier such as @class.
            // Anything else after '@', such as a quote, goes to the operator reader.
            if (pos + 1 < @this.Length &&
                (@this[pos + 1] == '_' || (@this[pos + 1] >= 'a' && @this[pos + 1] <= 'z') || (@this[pos + 1] >= 'A' && @this[pos + 1] <= 'Z')))
            {
                // '@' is an identifier prefix.
                TokenInfo tempResult = ReadIdentifier(@this, pos);

                if (tempResult != null)
                {
                    // Remove '@' from the start of the text. The char is not part of the identifier itself.
                    tempResult.Value = tempResult.Value.Substring(1);
                }

                // The kind was chosen by ReadIdentifier from the text with its '@', so stripping
                // the '@' changes only the value, not the kind.
                result = tempResult ?? ReadOperatorToken(@this, pos);
            }
            else
            {
                result = ReadOperatorToken(@this, pos);
            }
        }
        else if (token == '_')
        {
            // '_' followed by a space, '_', an ASCII letter or a digit is read as an identifier,
            // so _ before a space is the identifier _. Otherwise, as at the end of the text or
            // before punctuation, it goes to the operator reader.
            if (pos + 1 < @this.Length &&
                (@this[pos + 1] == ' ' ||
                 @this[pos + 1] == '_' ||
                (@this[pos + 1] >= 'a' && @this[pos + 1] <= 'z') ||
                (@this[pos + 1] >= 'A' && @this[pos + 1] <= 'Z') ||
                (@this[pos + 1] >= '0' && @this[pos + 1] <= '9')))
            {
                TokenInfo tempResult = ReadIdentifier(@this, pos);

                result = tempResult ?? ReadOperatorToken(@this, pos);
            }
            else
            {
                result = ReadOperatorToken(@this, pos);
            }
        }
        else if ((token >= '!' && token <= '/') ||
            (token >= ':' && token <= '@') ||
            (token >= '[' && token <= '`') ||
            (token >= '{' && token <= '~'))
        {
            // Operator or grouping.
            result = ReadOperatorToken(@this, pos);
        }
        else
        {
            // Else, unsupported characters.
            throw ParserErrors.BuildEvalException("Unsupported character '{0}' at position {1} near \"{2}\".", @this, token.ToString(), pos, null);
        }

        return result;
    }

    /// <summary>
    /// Maps each two-char escape, as written in source, to the char it stands for. The string and
    /// char readers each check the char after the backslash against their own list before looking
    /// it up here, and every pair they can build is a key.
    /// </summary>
    internal static readonly Dictionary<string, string> EscapeSequences = new Dictionary<string, string>()
    {
        { @"\\", @"\" },
        { @"\0", "\0" },
        { @"\a", "\a" },
        { @"\b", "\b" },
        { @"\f", "\f" },
        { @"\n", "\n" },
        { @"\r", "\r" },
        { @"\t", "\t" },
        { @"\v", "\v" },
        { "\\\"", "\"" },
        { @"\'", "'" }
    };
}
