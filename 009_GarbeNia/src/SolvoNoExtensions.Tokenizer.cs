/*
 * Turns text held in a StringBuilder into TokenInfo tokens. Each reader takes the buffer and a
 * start index, and returns null when the text there does not begin the construct it reads.
 * NextToken is the general dispatcher: it skips whitespace, then picks the number, hexadecimal,
 * identifier or punctuation reader by the first character. The string, comment, directive and date
 * or time readers are separate entry points. The tokens these readers produce record the buffer
 * with a start and an inclusive end index, so a scan resumes at EndIndex + 1, as
 * SplitInterpolatedString does. The interpolated-string readers first read the whole literal with
 * the regular, verbatim or raw readers, then SplitInterpolatedString rewrites it into the tokens
 * of a string.Format call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Z.Internal.CodeAnalysis;
using Z.Internal.CodeAnalysis.CSharp;

internal static class TokenizerExtensions
{
    internal static readonly Dictionary<string, string> EscapeSequences = new Dictionary<string, string>
    {
        { "\\\\", "\\" },
        { "\\0", "\0" },
        { "\\a", "\a" },
        { "\\b", "\b" },
        { "\\f", "\f" },
        { "\\n", "\n" },
        { "\\r", "\r" },
        { "\\t", "\t" },
        { "\\v", "\v" },
        { "\\\"", "\"" },
        { "\\'", "'" }
    };

    /// <summary>
    /// Reads a raw string literal opened by one or more '$' signs, such as $$"""...""". The
    /// character at s counts as one, and each further '$' adds one, so v ends as the number of
    /// braces that open a hole, while p stops on the first quote. isRaw is set, so fewer than three
    /// quotes throws; isInterpolated is clear, so braces are not tracked while reading, and
    /// SplitInterpolatedString finds the holes using v. Returns null when no '"' follows the '$'
    /// run.
    /// </summary>
    internal static List<TokenInfo> TokenizeDollarRawInterpolatedString(this StringBuilder i, int s)
    {
        List<TokenInfo> l_Res = null;
        int v = 1;
        int p = s + 1;

        for (; p < i.Length; p++)
        {
            if (i[p] != '$')
            {
                break;
            }

            v++;
        }

        TokenInfo token = i.TokenizeRawStringLiteral(p, true, false);

        if (token != null)
        {
            l_Res = token.SplitInterpolatedString(v);
        }

        return l_Res;
    }

    /// <summary>
    /// Single-quote counterpart of TokenizeDollarRawInterpolatedString, reading through
    /// TokenizeRawCharacterLiteral; returns null when no '\'' follows the '$' run.
    /// </summary>
    internal static List<TokenInfo> TokenizeRawInterpolatedString(this StringBuilder i, int s)
    {
        List<TokenInfo> l_Res = null;
        int v = 1;
        int p = s + 1;

        for (; p < i.Length; p++)
        {
            if (i[p] != '$')
            {
                break;
            }

            v++;
        }

        TokenInfo token = i.TokenizeRawCharacterLiteral(p, true);

        if (token != null)
        {
            l_Res = token.SplitInterpolatedString(v);
        }

        return l_Res;
    }

    /// <summary>
    /// Builds the String token for a raw literal. A multi-line literal follows raw-literal layout
    /// rules: the opening line holds only the quotes, the closing line holds only whitespace and
    /// the quotes, and that whitespace is removed from the front of every content line.
    /// </summary>
    internal static TokenInfo CreateRawStringToken(this StringBuilder i, int s, int e, int q)
    {
        // s..e covers the whole literal including q quotes on each side. The lines are split on
        // "\r\n" or "\n", whatever the platform's newline.
        string text = i.ToString(s, e - s + 1);
        string[] lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        string value;

        // One line: q quotes are cut from each end, so """a"b""" with q = 3 gives a"b.
        if (lines.Length == 1)
        {
            value = i.ToString(s + q, e - s + 1 - q - q);
        }
        else
        {
            // TrimEnd lets trailing spaces follow the opening quotes; any other text makes the
            // length differ from q and throws.
            if (lines[0].TrimEnd().Length != q)
            {
                throw ErrorFactory.CreateParserException("A text cannot follow the openining quote for an raw string literal. The error happened at position {1} near \"{2}\".", i, text, s, null);
            }

            // The closing line may be indented, but after that indent it must hold exactly the q
            // quotes.
            if (lines[lines.Length - 1].TrimStart().Length != q)
            {
                throw ErrorFactory.CreateParserException("Raw string literal delimiter must be on its own line. The error happened at position {1} near \"{2}\".", i, text, e - 5, null);
            }

            string lastLine = lines[lines.Length - 1];
            // The indent is everything on the closing line before its quotes, e.g. four spaces for
            // the line made of four spaces and """.
            string indent = lastLine.Substring(0, lastLine.Length - q);
            StringBuilder v = new StringBuilder();
            int position = 0;

            for (int l = 1; l < lines.Length - 1; l++)
            {
                string line = lines[l];
                // position sums the lengths of the content lines read so far, without their line
                // breaks, and is the position the error below reports.
                position += line.Length;

                // An empty line, or a whitespace-only line that the indentation starts with,
                // yields an empty line.
                if (indent.StartsWith(line))
                    line = indent;

                if (!line.StartsWith(indent))
                {
                    throw ErrorFactory.CreateParserException("Line does not start with the same whitespace as the closing line of the raw string literal. The error happened at position {1} near \"{2}\".", i, text, position, null);
                }

                // The last content line gets no line break, so the value ends without one. Earlier
                // lines end through AppendLine, which writes Environment.NewLine rather than the
                // break found in the source: content lines "    a" and "    b" with a four-space
                // indent give a, newline, b.
                if (l == lines.Length - 2)
                {
                    v.Append(line.Substring(indent.Length));
                }
                else
                {
                    v.AppendLine(line.Substring(indent.Length));
                }
            }

            value = v.ToString();
        }

        return new TokenInfo(SyntaxKind.String, value, i, s, e);
    }

    internal static TokenInfo TokenizeMultiLineComment(this StringBuilder i, int s)
    {
        TokenInfo a = null;

        if (s + 1 >= i.Length || i[s] != '/' || i[s + 1] != '*')
        {
            return a;
        }

        StringBuilder v = new StringBuilder();
        int e = s + 2;

        while (e < i.Length)
        {
            char t = i[e];
            e++;

            // e has already moved past the '*', so on a match it points at the '/', which becomes
            // the end index; the '*' is not appended.
            if (t == '*' && e < i.Length && i[e] == '/')
            {
                break;
            }

            v.Append(t);
        }

        // When the loop runs off the end, e equals Length and is pulled back to the last index, so
        // the end index stays inside the buffer.
        e = Math.Min(i.Length - 1, e);
        a = new TokenInfo(SyntaxKind.MultiLineCommentTrivia, v.ToString(), i, s, e);

        return a;
    }

    /// <summary>
    /// Reads a // comment to the end of its line. The value excludes the "//" and the line break,
    /// while the end index lands on the '\n' for both "\r\n" and a bare "\n", so the break is
    /// consumed with the comment. A '\r' that is not followed by '\n' stays in the value.
    /// </summary>
    internal static TokenInfo TokenizeSingleLineComment(this StringBuilder i, int s)
    {
        TokenInfo a = null;

        if (s + 1 >= i.Length || i[s] != '/' || i[s + 1] != '/')
        {
            return a;
        }

        StringBuilder v = new StringBuilder();
        int e = s + 2;

        while (e < i.Length)
        {
            char t = i[e];
            e++;

            if (t == '\r' && e < i.Length && i[e] == '\n')
            {
                break;
            }

            if (t == '\n')
            {
                // t came from index e - 1, so stepping back puts e on the '\n' itself.
                e--;
                break;
            }

            v.Append(t);
        }

        e = Math.Min(i.Length - 1, e);
        a = new TokenInfo(SyntaxKind.SingleLineCommentTrivia, v.ToString(), i, s, e);

        return a;
    }

    /// <summary>
    /// Reads a literal between two '#' characters whose first inner character must be a digit. The
    /// value is the text between them, unchecked, and the end index is the closing '#'. When no
    /// closing '#' follows it returns null rather than throwing.
    /// </summary>
    internal static TokenInfo TokenizeDateTimeLiteral(this StringBuilder i, int s)
    {
        TokenInfo a = null;

        if (s + 1 >= i.Length || i[s] != '#' || i[s + 1] < '0' || i[s + 1] > '9')
        {
            return a;
        }

        StringBuilder v = new StringBuilder();
        v.Append(i[s + 1]);

        for (int e = s + 2; e < i.Length; e++)
        {
            char c = i[e];

            if (c == '#')
            {
                a = new TokenInfo(SyntaxKind.DateTimeExpression, v.ToString(), i, s, e);
                break;
            }

            v.Append(c);
        }

        return a;
    }

    /// <summary>
    /// Reads a #region or #endregion line. The keyword must be followed by a space, a line break or
    /// the end of the buffer; anything else, as in "#regionX", throws. The HashToken value is the
    /// rest of the line after the keyword, leading space included, and the end index lands on the
    /// line's '\n' as in TokenizeSingleLineComment.
    /// </summary>
    internal static TokenInfo TokenizeRegionDirective(this StringBuilder i, int s)
    {
        TokenInfo a = null;
        StringBuilder v = new StringBuilder();
        int e;

        // s + 6 < Length confirms that all seven characters of "#region" exist before they are
        // indexed; the #endregion test does the same with ten.
        if (s + 6 < i.Length && i[s] == '#' && i[s + 1] == 'r' && i[s + 2] == 'e' && i[s + 3] == 'g' && i[s + 4] == 'i' && i[s + 5] == 'o' && i[s + 6] == 'n')
        {
            e = s + 7;
        }
        else if (s + 9 < i.Length && i[s] == '#' && i[s + 1] == 'e' && i[s + 2] == 'n' && i[s + 3] == 'd' && i[s + 4] == 'r' && i[s + 5] == 'e' && i[s + 6] == 'g' && i[s + 7] == 'i' && i[s + 8] == 'o' && i[s + 9] == 'n')
        {
            e = s + 10;
        }
        else
        {
            return a;
        }

        if (e < i.Length)
        {
            // && binds tighter than ||, so this is true for "\r\n" or for a bare '\n'.
            bool lineEnd = i[e] == '\r' && e + 1 < i.Length && i[e + 1] == '\n' || i[e] == '\n';

            if (!lineEnd && i[e] != ' ')
            {
                throw ErrorFactory.CreateParserException("Unexpected text after '#region' or '#endregion' at position {1} near \"{2}\".", i, s);
            }

            while (e < i.Length)
            {
                char c = i[e];
                e++;

                if (c == '\r' && e < i.Length && i[e] == '\n')
                {
                    break;
                }

                if (c == '\n')
                {
                    e--;
                    break;
                }

                v.Append(c);
            }
        }

        e = Math.Min(i.Length - 1, e);
        a = new TokenInfo(SyntaxKind.HashToken, v.ToString(), i, s, e);

        return a;
    }

    /// <summary>
    /// Reads a hexadecimal literal starting with "0x" or "0X". Hex digits go to the value. Once a
    /// letter outside a-f or A-F appears, it and every later letter, hex letters included, form a
    /// suffix, and a digit after the suffix ends the token. For "0xFFul" the value is FF, Raw is
    /// 0x, and the suffix is ul. Returns null when no hex digit follows the prefix.
    /// </summary>
    internal static TokenInfo TokenizeHexadecimal(this StringBuilder i, int s)
    {
        TokenInfo a = null;

        StringBuilder st = null;
        bool q = false;
        bool h = false;

        if (s + 1 >= i.Length || i[s] != '0' || (i[s + 1] != 'x' && i[s + 1] != 'X'))
        {
            return a;
        }

        string l = string.Concat(i[s], i[s + 1]);
        StringBuilder v = new StringBuilder();
        int e = s + 2;

        for (; e < i.Length; e++)
        {
            char p = i[e];

            if (!q && ((p >= '0' && p <= '9') || (p >= 'a' && p <= 'f') || (p >= 'A' && p <= 'F')))
            {
                h = true;
                v.Append(p);
                continue;
            }

            if ((p >= 'a' && p <= 'z') || (p >= 'A' && p <= 'Z'))
            {
                if (!q)
                {
                    st = new StringBuilder();
                    q = true;
                }

                st.Append(p);
                continue;
            }

            e--;
            break;
        }

        e = Math.Min(i.Length - 1, e);

        if (h)
        {
            // Category is EndOfDocument when there is no suffix; otherwise it comes from the
            // Keywords entry keyed "{#" + suffix + "}", "{#ul}" in the example above.
            a = new TokenInfo(SyntaxKind.Hexadecimal, v.ToString(), i, s, e)
            {
                Raw = l,
                Category = st != null ? Tokenizer.Keywords["{#" + st.ToString() + "}"] : SyntaxKind.EndOfDocument
            };
        }

        return a;
    }

    internal static TokenInfo TokenizeIdentifier(this StringBuilder i, int s)
    {
        TokenInfo a = null;

        StringBuilder st = new StringBuilder();
        bool verbatim = false;
        bool q = false;
        int e = s;

        for (; e < i.Length; e++)
        {
            char p = i[e];

            if ((p >= 'a' && p <= 'z') ||
                (p >= 'A' && p <= 'Z') ||
                (p == '_') ||
                char.IsLetter(p))
            {
                q = true;
                st.Append(p);
                continue;
            }

            if (p == '\\' && i[e + 1] == 'u')
            {
                if (!verbatim)
                {
                    verbatim = true;
                    st.Insert(0, '@');
                }

                q = true;
                st.Append(Regex.Unescape(i.ToString(e, 6)));
                // The escape spans six characters: the backslash, the 'u' and four hex digits.
                // Adding five here and one in the loop header moves past it.
                e += 5;
                continue;
            }

            if (p >= '0' && p <= '9' && q)
            {
                st.Append(p);
                continue;
            }

            if (p == '@' && st.Length == 0)
            {
                verbatim = true;
                st.Append(p);
                continue;
            }

            // e steps back to the last consumed character so that it becomes the inclusive end
            // index.
            e--;
            break;
        }

        e = Math.Min(i.Length - 1, e);

        if (q)
        {
            string value = st.ToString();
            SyntaxKind kind;

            // The kind comes from a Keywords lookup on the full value, '@' included; text that is
            // not a key becomes Literal.
            a = Tokenizer.Keywords.TryGetValue(value, out kind)
                ? new TokenInfo(kind, value, i, s, e)
                : new TokenInfo(SyntaxKind.Literal, value, i, s, e);
        }

        return a;
    }

    /// <summary>
    /// Reads a decimal number: digits, at most one '.' that must be followed by a digit and come
    /// before any exponent, and one 'e' or 'E' followed by a sign or digit. Trailing letters form a
    /// suffix as in TokenizeHexadecimal, and a digit after the suffix ends the token. "1.5e-3f"
    /// gives value 1.5e-3 with suffix f; "2.ToString" stops before the '.', giving the integer 2.
    /// Returns null if no digit was read.
    /// </summary>
    internal static TokenInfo TokenizeNumber(this StringBuilder i, int s)
    {
        TokenInfo a = null;

        StringBuilder v = new StringBuilder();
        StringBuilder st = null;
        bool hasDigits = false;
        bool isDecimal = false;
        bool isExponent = false;
        bool q = false;
        int e = s;

        for (; e < i.Length; e++)
        {
            char p = i[e];

            if (p >= '0' && p <= '9' && !q)
            {
                hasDigits = true;
                v.Append(p);
                continue;
            }

            if (p == '.' && !isDecimal && !isExponent && !q && e + 1 < i.Length && i[e + 1] >= '0' && i[e + 1] <= '9')
            {
                isDecimal = true;
                v.Append(p);
                continue;
            }

            if ((p == 'e' || p == 'E') && !isExponent && !q && e + 1 < i.Length &&
                (i[e + 1] == '+' || i[e + 1] == '-' || (i[e + 1] >= '0' && i[e + 1] <= '9')))
            {
                isExponent = true;
                v.Append(p);
                // The sign or first exponent digit is taken together with the 'e', so "1e-3" does
                // not stop at the '-'.
                e++;
                v.Append(i[e]);
                continue;
            }

            if ((p >= 'a' && p <= 'z') || (p >= 'A' && p <= 'Z'))
            {
                if (!q)
                {
                    st = new StringBuilder();
                    q = true;
                }

                st.Append(p);
                continue;
            }

            e--;
            break;
        }

        e = Math.Min(i.Length - 1, e);

        if (hasDigits)
        {
            // A '.' or an exponent makes the token real, so "1e3" is a RealLiteralToken even
            // though it has no '.'.
            a = new TokenInfo(isDecimal || isExponent ? SyntaxKind.RealLiteralToken : SyntaxKind.IntegerLiteralToken, v.ToString(), i, s, e)
            {
                Category = st != null ? Tokenizer.Keywords["{#" + st.ToString() + "}"] : SyntaxKind.EndOfDocument
            };
        }

        return a;
    }

    internal static TokenInfo TokenizePunctuation(this StringBuilder i, int s)
    {
        TokenInfo a = null;
        StringBuilder v = new StringBuilder();
        int e = s;

        while (e < i.Length)
        {
            char c = i[e];

            if (c == '\'' || c == '"')
            {
                v.Append(c);
                break;
            }

            if (c == '/' && e + 1 < i.Length && (i[e + 1] == '/' || i[e + 1] == '*'))
            {
                if (v.Length == 0)
                {
                    v.Append(c);
                    e++;
                    v.Append(i[e]);
                    break;
                }

                e--;
                break;
            }

            if ((c >= '!' && c <= '/') ||
                (c >= ':' && c <= '@') ||
                (c >= '[' && c <= '`') ||
                (c >= '{' && c <= '~'))
            {
                v.Append(c);
                e++;
                continue;
            }

            e--;
            break;
        }

        e = Math.Min(i.Length - 1, e);

        // Everything before index last - 1 is removed, where last is the position of the run's
        // final '$': for "$$$$" last is 3, two characters go and "$$" remains. Neither s nor e
        // moves in this step.
        if (v.Length > 2 && v[0] == '$' && v[1] == '$' && v[2] == '$')
        {
            int last = 2;

            for (int k = 3; k < v.Length; k++)
            {
                if (v[k] == '$')
                {
                    last = k;
                }
            }

            v.Remove(0, last - 1);
        }

        // If, for example, "+=(" is not a key but "+=" is, one character is dropped and e moves
        // back one, so the token ends on the '='.
        while (a == null && v.Length > 0)
        {
            string value = v.ToString();
            SyntaxKind kind;

            if (Tokenizer.Keywords.TryGetValue(value, out kind))
            {
                a = new TokenInfo(kind, value, i, s, e);
            }
            else
            {
                v.Remove(v.Length - 1, 1);
                e--;
            }
        }

        return a;
    }

    /// <summary>
    /// Reads a verbatim string whose '@' is at s and whose quote is at s + 1 + k; the @$" form
    /// passes k = 1 so the '$' is skipped. A doubled "" stands for one quote and nothing else is
    /// unescaped, so @"a""b" gives a"b. The token ends on the closing quote. A missing prefix
    /// returns null; a missing closing quote throws.
    /// </summary>
    internal static TokenInfo TokenizeVerbatimString(this StringBuilder i, int s, int k = 0)
    {
        TokenInfo a = null;
        StringBuilder v = new StringBuilder();

        if (s + 1 + k >= i.Length || i[s] != '@' || i[s + 1 + k] != '"')
        {
            return a;
        }

        int e = s + 2 + k;

        for (; e < i.Length; e++)
        {
            char c = i[e];

            if (c == '"' && e + 1 < i.Length && i[e + 1] == '"')
            {
                v.Append(c);
                e++;
                continue;
            }

            if (c == '"')
            {
                a = new TokenInfo(SyntaxKind.String, v.ToString(), i, s, e);
                break;
            }

            v.Append(c);
        }

        if (a == null)
        {
            throw ErrorFactory.CreateParserException("Unexpected end of string with unclosed string at position {1} near \"{2}\".", i, s);
        }

        return a;
    }

    /// <summary>
    /// Single-quote form of TokenizeVerbatimString: a doubled '' stands for one quote, and the kind
    /// is String whatever the length.
    /// </summary>
    internal static TokenInfo TokenizeCharacterLiteral(this StringBuilder i, int s, int k = 0)
    {
        TokenInfo a = null;
        StringBuilder v = new StringBuilder();

        if (s + 1 + k >= i.Length || i[s] != '@' || i[s + 1 + k] != '\'')
        {
            return a;
        }

        int e = s + 2 + k;

        for (; e < i.Length; e++)
        {
            char c = i[e];

            if (c == '\'' && e + 1 < i.Length && i[e + 1] == '\'')
            {
                v.Append(c);
                e++;
                continue;
            }

            if (c == '\'')
            {
                a = new TokenInfo(SyntaxKind.String, v.ToString(), i, s, e);
                break;
            }

            v.Append(c);
        }

        if (a == null)
        {
            throw ErrorFactory.CreateParserException("Unexpected end of string with unclosed string at position {1} near \"{2}\".", i, s);
        }

        return a;
    }

    /// <summary>
    /// Picks the reader for an interpolated string from its first two characters. $" goes to
    /// TokenizeRawStringLiteral in interpolated mode; $@ and @$ go to TokenizeVerbatimString, with
    /// the index or k set so its '@' and quote checks line up. The literal is then split with
    /// single-brace holes. Any other pair, or a reader that finds no literal, gives null. For $"
    /// the token starts at s + 1.
    /// </summary>
    internal static List<TokenInfo> TokenizeInterpolatedVerbatimString(this StringBuilder i, int s)
    {
        List<TokenInfo> l_Res = null;

        if (s + 1 >= i.Length)
        {
            return l_Res;
        }

        char first = i[s];
        char second = i[s + 1];
        TokenInfo token = null;

        if (first == '$' && second == '"')
        {
            token = i.TokenizeRawStringLiteral(s + 1, false, true);
        }
        else if (first == '$' && second == '@')
        {
            token = i.TokenizeVerbatimString(s + 1, 0);
        }
        else if (first == '@' && second == '$')
        {
            token = i.TokenizeVerbatimString(s, 1);
        }

        if (token != null)
        {
            l_Res = token.SplitInterpolatedString(1);
        }

        return l_Res;
    }

    /// <summary>
    /// Single-quote counterpart of TokenizeInterpolatedVerbatimString, using the character-literal
    /// readers.
    /// </summary>
    internal static List<TokenInfo> TokenizeInterpolatedCharacterLiteral(this StringBuilder i, int s)
    {
        List<TokenInfo> l_Res = null;

        if (s + 1 >= i.Length)
        {
            return l_Res;
        }

        char first = i[s];
        char second = i[s + 1];
        TokenInfo token = null;

        if (first == '$' && second == '\'')
        {
            token = i.TokenizeRawCharacterLiteral(s + 1, false);
        }
        else if (first == '$' && second == '@')
        {
            token = i.TokenizeCharacterLiteral(s + 1, 0);
        }
        else if (first == '@' && second == '$')
        {
            token = i.TokenizeCharacterLiteral(s, 1);
        }

        if (token != null)
        {
            l_Res = token.SplitInterpolatedString(1);
        }

        return l_Res;
    }

    /// <summary>
    /// Reads a double-quoted literal at s. The run of opening quotes sets m: one quote opens a
    /// regular string that decodes escapes, "" is read as an empty regular string, and three or
    /// more open a raw literal that CreateRawStringToken finishes. isRaw makes the regular form
    /// throw. isInterpolated tracks holes so that a quote inside a hole does not end the literal.
    /// Returns null if s is not a '"'; throws if the literal never closes.
    /// </summary>
    internal static TokenInfo TokenizeRawStringLiteral(this StringBuilder i, int s, bool isRaw, bool isInterpolated)
    {
        TokenInfo a = null;
        StringBuilder v = new StringBuilder();
        int depth = 0;
        bool inString = false;

        if (s < i.Length && i[s] == '"')
        {
            int p = s + 1;
            int m = 1;

            while (p < i.Length && i[p] == '"')
            {
                m++;
                p++;
            }

            // For "" the second quote is given back, so p points at it and the loop closes the
            // string at once with an empty value.
            if (m == 2)
            {
                m = 1;
                p--;
            }

            if (isRaw && m == 1)
            {
                throw ErrorFactory.CreateParserException("Not enough quotes for raw string literal. The error happened at position {1} near \"{2}\".", i, i.ToString(p, i.Length - p), p, null);
            }

            for (; p < i.Length; p++)
            {
                char c = i[p];

                if (m == 1)
                {
                    if (c == '\\' && p + 1 < i.Length)
                    {
                        if (i[p + 1] == '\\' ||
                            i[p + 1] == '"' ||
                            i[p + 1] == '0' ||
                            i[p + 1] == 'a' ||
                            i[p + 1] == 'b' ||
                            i[p + 1] == 'f' ||
                            i[p + 1] == 'n' ||
                            i[p + 1] == 'r' ||
                            i[p + 1] == 't' ||
                            i[p + 1] == 'v')
                        {
                            // inString is true between the quotes of a string nested in a hole, as
                            // in $"{f("a\tb")}"; there the backslash is kept in front of the
                            // decoded character. Elsewhere only the decoded character is stored,
                            // so "a\tb" gives a, tab, b.
                            if (isInterpolated && inString)
                            {
                                v.Append(c);
                                v.Append(EscapeSequences[new string(new[] { '\\', i[p + 1] })]);
                            }
                            else
                            {
                                v.Append(EscapeSequences[new string(new[] { c, i[p + 1] })]);
                            }

                            p++;
                            continue;
                        }
                    }

                    if (c == '\\' && p + 1 < i.Length && i[p + 1] == 'u')
                    {
                        if (p + 5 >= i.Length)
                        {
                            throw ErrorFactory.CreateParserException("Unrecognized escape sequence \"{0}\" at position {1} near \"{2}\".", i, i.ToString(p, i.Length - p), p, null);
                        }

                        string code = i.ToString(p, 6);
                        v.Append(Regex.Unescape(code));
                        p += 5;
                        continue;
                    }

                    if (c == '"')
                    {
                        // Inside a hole, where depth is above zero, a quote opens or closes a
                        // nested string and is kept in the value; the EscapeSequences entry for \"
                        // is a bare quote.
                        if (isInterpolated && depth != 0)
                        {
                            v.Append(EscapeSequences[new string(new[] { '\\', c })]);
                            inString = !inString;
                            continue;
                        }

                        a = new TokenInfo(SyntaxKind.String, v.ToString(), i, s, p);
                        break;
                    }

                    if (isInterpolated && c == '{')
                    {
                        v.Append(c);

                        // A doubled brace is a literal brace; both characters are kept so that
                        // SplitInterpolatedString sees them. Only a single '{' outside a nested
                        // string opens a hole.
                        if (p + 1 < i.Length && i[p + 1] == '{')
                        {
                            v.Append(i[p + 1]);
                            p++;
                        }
                        else if (!inString)
                        {
                            depth++;
                        }
                    }
                    else if (isInterpolated && c == '}')
                    {
                        v.Append(c);

                        // A single '}' closes a hole only if one is open, so a stray '}' in text
                        // leaves depth at zero.
                        if (p + 1 < i.Length && i[p + 1] == '}')
                        {
                            v.Append(i[p + 1]);
                            p++;
                        }
                        else if (depth > 0 && !inString)
                        {
                            depth--;
                        }
                    }
                    else
                    {
                        v.Append(c);
                    }
                }
                else if (c == '"' && p + m <= i.Length && i.ToString(p, m) == new string('"', m))
                {
                    // In raw mode characters pass untouched until m quotes appear in a row. The
                    // literal then spans s through the last of them: with m = 3, closing quotes at
                    // 18, 19 and 20 give an end of 20.
                    a = i.CreateRawStringToken(s, p + m - 1, m);
                    break;
                }
            }

            if (a == null)
            {
                throw ErrorFactory.CreateParserException("Unexpected end of string with unclosed string at position {1} near \"{2}\".", i, s);
            }
        }

        return a;
    }

    /// <summary>
    /// Single-quote counterpart of TokenizeRawStringLiteral, without hole tracking. A regular
    /// literal decodes the same escapes, with \' in place of \", and its kind depends on the
    /// decoded length: 'a' and '\n' give CharacterLiteralToken, while 'ab' and '' give
    /// StringLiteralToken. Three or more quotes open a raw literal ended by the same number of
    /// quotes.
    /// </summary>
    internal static TokenInfo TokenizeRawCharacterLiteral(this StringBuilder i, int s, bool isRaw)
    {
        TokenInfo a = null;
        StringBuilder v = new StringBuilder();

        if (s >= i.Length || i[s] != '\'')
        {
            return a;
        }

        int p = s + 1;
        int m = 1;

        while (p < i.Length && i[p] == '\'')
        {
            m++;
            p++;
        }

        if (m == 2)
        {
            m = 1;
            p--;
        }

        if (isRaw && m == 1)
        {
            throw ErrorFactory.CreateParserException("Not enough quotes for raw string literal. The error happened at position {1} near \"{2}\".", i, i.ToString(p, i.Length - p), p, null);
        }

        for (; p < i.Length; p++)
        {
            char c = i[p];

            if (m == 1)
            {
                if (c == '\\' && p + 1 < i.Length)
                {
                    if (i[p + 1] == '\\' ||
                        i[p + 1] == '\'' ||
                        i[p + 1] == '0' ||
                        i[p + 1] == 'a' ||
                        i[p + 1] == 'b' ||
                        i[p + 1] == 'f' ||
                        i[p + 1] == 'n' ||
                        i[p + 1] == 'r' ||
                        i[p + 1] == 't' ||
                        i[p + 1] == 'v')
                    {
                        v.Append(EscapeSequences[new string(new[] { c, i[p + 1] })]);
                        p++;
                        continue;
                    }
                }

                if (c == '\\' && p + 1 < i.Length && i[p + 1] == 'u')
                {
                    if (p + 5 >= i.Length)
                    {
                        throw ErrorFactory.CreateParserException("Unrecognized escape sequence \"{0}\" at position {1} near \"{2}\".", i, i.ToString(p, i.Length - p), p, null);
                    }

                    string code = i.ToString(p, 6);
                    v.Append(Regex.Unescape(code));
                    p += 5;
                    continue;
                }

                if (c == '\'')
                {
                    string tokenStringValue = v.ToString();
                    a = new TokenInfo(tokenStringValue.Length == 1 ? SyntaxKind.CharacterLiteralToken : SyntaxKind.StringLiteralToken, tokenStringValue, i, s, p);
                    break;
                }

                v.Append(c);
            }
            else if (c == '\'' && p + m <= i.Length && i.ToString(p, m) == new string('\'', m))
            {
                a = i.CreateRawStringToken(s, p + m - 1, m);
                break;
            }
        }

        if (a == null)
        {
            throw ErrorFactory.CreateParserException("Unexpected end of string with unclosed string at position {1} near \"{2}\".", i, s);
        }

        return a;
    }

    /// <summary>
    /// Rewrites an interpolated literal into the tokens of string.Format(format, arg0, arg1, ...).
    /// s is the number of braces that open and close a hole: 1 for $"..." and the '$' count for raw
    /// literals. Literal text goes into format string t, and each hole becomes a numbered
    /// placeholder. Its expression, read again from the value with NextToken, is kept in a, one
    /// list per hole. For $"a{x}b" the format is a{0}b with x as the only argument.
    /// </summary>
    internal static List<TokenInfo> SplitInterpolatedString(this TokenInfo i, int s = 1)
    {
        List<List<TokenInfo>> a = new List<List<TokenInfo>>();
        StringBuilder t = new StringBuilder();
        List<TokenInfo> l_Res = new List<TokenInfo>();

        StringBuilder value = new StringBuilder(i.Value);
        int p = 0;

        int start = i.StartIndex;
        int end = i.EndIndex;

        bool f = false;

        for (; p < value.Length; p++)
        {
            char c = value[p];

            // With single-brace holes "{{" is an escaped brace; it is copied doubled, which
            // string.Format also reads as one literal brace.
            if (s == 1 && c == '{' && p + 1 < value.Length && value[p + 1] == '{')
            {
                t.Append(c);
                p++;
                t.Append(c);
                continue;
            }

            // A hole starts at s braces in a row. When s > 1 and one more '{' follows, that extra
            // brace is text and is written doubled, as in $$"""{{{x}}}""", where the first brace
            // is text.
            if (c == '{' && (s == 1 || (p + s <= value.Length && value.ToString(p, s) == new string('{', s))))
            {
                p += s;

                if (s > 1 && value[p] == '{')
                {
                    t.Append(c);
                    t.Append(c);
                    p++;
                }

                List<TokenInfo> exrpTokens = new List<TokenInfo>();
                List<TokenInfo> formatTokens = new List<TokenInfo>();
                int parrenCount = 0;
                int vCount = 1;

                int last = -1;

                // Reads the hole token by token until its closing brace; f turns on at a top-level
                // ':' and sends the rest of the hole to the format part.
                while (true)
                {
                    // A pass that ends without moving p would repeat forever, so it throws
                    // instead.
                    if (p == last)
                    {
                        throw new Exception("Unexpected general error occured.");
                    }

                    last = p;

                    // Spaces between tokens are skipped; in the format part each is kept as a
                    // Trivia token so that it survives in the format text.
                    if (p < value.Length && value[p] == ' ')
                    {
                        if (f)
                        {
                            formatTokens.Add(new TokenInfo(SyntaxKind.Trivia, " ", value, p, p));
                        }

                        p++;
                        continue;
                    }

                    // null means the value has run out, which ends this hole's loop.
                    TokenInfo token = value.NextToken(p);
                    if (token == null)
                    {
                        break;
                    }

                    List<TokenInfo> ws = null;
                    if (!f)
                    {
                        // Expression tokens go through Tokenizer.ReadTokenParts, which receives
                        // token by reference; its result list, not token itself, is what joins the
                        // expression.
                        ws = Tokenizer.ReadTokenParts(value, ref token).ToList();
                    }

                    // vCount counts the braces open within the hole, starting with the hole's own,
                    // so a nested block keeps the hole open until the outer '}'.
                    if (token.Kind == SyntaxKind.OpenBraceToken)
                    {
                        vCount++;
                    }
                    else if (token.Kind == SyntaxKind.CloseBraceToken)
                    {
                        vCount--;
                    }

                    if (token.Kind == SyntaxKind.CloseBraceToken && vCount == 0)
                    {
                        // For raw literals the remaining closing braces are read with NextToken
                        // from p onward, advancing past each, and any token that is not a
                        // CloseBraceToken throws.
                        if (s > 1)
                        {
                            for (int r = 1; r < s; r++)
                            {
                                token = value.NextToken(p);
                                p = token.EndIndex + 1;

                                if (token == null || token.Kind != SyntaxKind.CloseBraceToken)
                                {
                                    throw new Exception("The interpolation must end with the same number of closing braces as the number of '$' characters that the raw string literal started with.");
                                }
                            }
                        }

                        // The placeholder index is the number of holes already stored, so holes
                        // are numbered 0, 1, 2 in order.
                        t.Append("{");
                        t.Append(a.Count);

                        // When the last two expression tokens are a comma or colon and a value,
                        // such as an alignment, they move into the placeholder and leave the
                        // expression. This needs more than two tokens, so at least one stays
                        // behind.
                        if (exrpTokens.Count > 2)
                        {
                            if (exrpTokens[exrpTokens.Count - 2].Kind == SyntaxKind.CommaToken ||
                                exrpTokens[exrpTokens.Count - 2].Kind == SyntaxKind.ColonToken)
                            {
                                t.Append(exrpTokens[exrpTokens.Count - 2]);
                                t.Append(exrpTokens[exrpTokens.Count - 1]);
                                exrpTokens.RemoveRange(exrpTokens.Count - 2, 2);
                            }
                        }

                        t.Append("}");

                        // With a format part the expression becomes (expr).ToString("format"),
                        // where format is joined from the format tokens' values: {x:N2} gives
                        // placeholder {0} and argument (x).ToString("N2"). A ':' followed by
                        // nothing throws.
                        if (f)
                        {
                            f = false;

                            if (formatTokens.Count == 0)
                            {
                                throw new Exception("Oops! no format token has been from in the 'TokenizeStringTokenInterpolation' method.");
                            }

                            List<TokenInfo> wrappedTokens = new List<TokenInfo>
                            {
                                new TokenInfo(SyntaxKind.OpenParenToken, "(", value, start, end)
                            };

                            wrappedTokens.AddRange(exrpTokens.ToList());
                            wrappedTokens.Add(new TokenInfo(SyntaxKind.CloseParenToken, ")", t, start, end));
                            wrappedTokens.Add(new TokenInfo(SyntaxKind.DotToken, ".", value, start, end));
                            wrappedTokens.Add(new TokenInfo(SyntaxKind.Literal, "ToString", value, start, end));
                            wrappedTokens.Add(new TokenInfo(SyntaxKind.OpenParenToken, "(", value, start, end));
                            wrappedTokens.Add(new TokenInfo(SyntaxKind.StringLiteralToken, string.Join("", formatTokens.Select(u => u.Value)), value, start, end));
                            wrappedTokens.Add(new TokenInfo(SyntaxKind.CloseParenToken, ")", t, start, end));
                            exrpTokens = wrappedTokens;
                        }

                        a.Add(exrpTokens);
                        break;
                    }

                    // Only a ':' outside parentheses, with no format part started, begins the
                    // format part; the ':' itself is dropped.
                    if (token.Kind == SyntaxKind.ColonToken && parrenCount == 0 && !f)
                    {
                        f = true;
                        p = token.EndIndex + 1;
                        continue;
                    }

                    if (f)
                    {
                        formatTokens.Add(token);
                    }
                    else
                    {
                        // parrenCount tracks parentheses in the expression, so a ':' inside them
                        // stays in the expression.
                        if (token.Kind == SyntaxKind.OpenParenToken)
                        {
                            parrenCount++;
                        }

                        if (token.Kind == SyntaxKind.CloseParenToken && parrenCount > 0)
                        {
                            parrenCount--;
                        }

                        exrpTokens.AddRange(ws);
                    }

                    // Each token resumes the scan one past its inclusive end index.
                    p = token.EndIndex + 1;
                }

                // With single braces p still points at the hole's closing brace here, and the loop
                // increment steps past it.
                continue;
            }

            // In raw literals a lone brace is plain text, so it is doubled to stay literal for
            // string.Format.
            if (s > 1 && c == '{')
            {
                t.Append(c);
                t.Append(c);
            }
            else if (s > 1 && c == '}')
            {
                t.Append(c);
                t.Append(c);
            }
            else
            {
                t.Append(c);
            }
        }

        // Output order: string, '.', Format, '(' and the format text as a String token, then for
        // each hole a comma and its expression between AnonymousBodyContainer and CloseBraceToken,
        // then ')'. These added tokens carry the literal's start and end, while the tokens read
        // from holes keep their positions within the value.
        l_Res.Add(new TokenInfo(SyntaxKind.StringKeyword, "string", value, start, end));
        l_Res.Add(new TokenInfo(SyntaxKind.DotToken, ".", value, start, end));
        l_Res.Add(new TokenInfo(SyntaxKind.Literal, "Format", value, start, end));
        l_Res.Add(new TokenInfo(SyntaxKind.OpenParenToken, "(", value, start, end));
        l_Res.Add(new TokenInfo(SyntaxKind.String, t.ToString(), value, start, end));

        foreach (List<TokenInfo> tokens in a)
        {
            l_Res.Add(new TokenInfo(SyntaxKind.CommaToken, ",", value, start, end));
            l_Res.Add(new TokenInfo(SyntaxKind.AnonymousBodyContainer, "{", value, start, end));
            l_Res.AddRange(tokens);
            l_Res.Add(new TokenInfo(SyntaxKind.CloseBraceToken, "}", value, start, end));
        }

        l_Res.Add(new TokenInfo(SyntaxKind.CloseParenToken, ")", t, start, end));

        return l_Res;
    }

    /// <summary>
    /// Reads a literal between "##" pairs whose first inner character is a digit. The value is the
    /// text between them, a single '#' inside is kept, and the end index is the second '#' of the
    /// closing pair. Returns null when no closing "##" is found.
    /// </summary>
    internal static TokenInfo TokenizeTimeLiteral(this StringBuilder i, int s)
    {
        TokenInfo a = null;

        if (s + 2 >= i.Length || i[s] != '#' || i[s + 1] != '#' || i[s + 2] < '0' || i[s + 2] > '9')
        {
            return a;
        }

        StringBuilder v = new StringBuilder();
        v.Append(i[s + 2]);

        for (int e = s + 3; e < i.Length; e++)
        {
            char c = i[e];

            if (c == '#' && e + 1 < i.Length && i[e + 1] == '#')
            {
                e++;
                a = new TokenInfo(SyntaxKind.TimeExpression, v.ToString(), i, s, e);
                break;
            }

            v.Append(c);
        }

        return a;
    }

    /// <summary>
    /// Reads the next general token from s. It skips spaces, tabs, CR and LF, then chooses a reader
    /// by the first remaining character. Strings, comments, directives and date or time literals
    /// are not recognized here; quotes and '#' go to the punctuation reader. Returns null when s is
    /// past the end, and a Trivia token with a null value when only whitespace remains. Throws for
    /// any other character, such as '\v' or a non-letter non-ASCII symbol.
    /// </summary>
    internal static TokenInfo NextToken(this StringBuilder i, int s)
    {
        TokenInfo a = null;

        if (s >= i.Length)
        {
            return null;
        }

        int p = s;
        char c = i[p];

        while (c == ' ' || c == '\r' || c == '\n' || c == '\t')
        {
            p++;

            if (p >= i.Length)
            {
                // This Trivia token's start and end are both Length, one past the last index.
                return new TokenInfo(SyntaxKind.Trivia, null, i, p, p);
            }

            c = i[p];
        }

        if (c == '.')
        {
            // ".5" is read as a number; any other '.' is punctuation, as in member access.
            if (p + 1 < i.Length && i[p + 1] >= '0' && i[p + 1] <= '9')
            {
                a = i.TokenizeNumber(p);
            }
            else
            {
                a = i.TokenizePunctuation(p);
            }
        }
        else if (c == '0')
        {
            if (p + 1 < i.Length && (i[p + 1] == 'x' || i[p + 1] == 'X'))
            {
                a = i.TokenizeHexadecimal(p);
            }
            else
            {
                a = i.TokenizeNumber(p);
            }
        }
        else if (c >= '0' && c <= '9')
        {
            a = i.TokenizeNumber(p);
        }
        else if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || char.IsLetter(c))
        {
            a = i.TokenizeIdentifier(p);
        }
        else if (c == '@')
        {
            // An '@' before '_' or an ASCII letter starts a verbatim identifier. The '@' is
            // stripped from the value after TokenizeIdentifier has already chosen the kind from
            // the prefixed text. Any other '@' is read as punctuation.
            if (p + 1 < i.Length && (i[p + 1] == '_' || (i[p + 1] >= 'a' && i[p + 1] <= 'z') || (i[p + 1] >= 'A' && i[p + 1] <= 'Z')))
            {
                TokenInfo identifier = i.TokenizeIdentifier(p);

                if (identifier != null)
                {
                    identifier.Value = identifier.Value.Substring(1);
                }

                a = identifier ?? i.TokenizePunctuation(p);
            }
            else
            {
                a = i.TokenizePunctuation(p);
            }
        }
        else if (c == '_')
        {
            // A '_' followed by a space, '_', letter or digit is read as an identifier, so "_ "
            // yields the identifier "_"; otherwise the '_' goes to the punctuation reader.
            if (p + 1 < i.Length && (i[p + 1] == ' ' || i[p + 1] == '_' || (i[p + 1] >= 'a' && i[p + 1] <= 'z') || (i[p + 1] >= 'A' && i[p + 1] <= 'Z') || (i[p + 1] >= '0' && i[p + 1] <= '9')))
            {
                a = i.TokenizeIdentifier(p) ?? i.TokenizePunctuation(p);
            }
            else
            {
                a = i.TokenizePunctuation(p);
            }
        }
        else if ((c >= '!' && c <= '/') ||
                 (c >= ':' && c <= '@') ||
                 (c >= '[' && c <= '`') ||
                 (c >= '{' && c <= '~'))
        {
            a = i.TokenizePunctuation(p);
        }
        else
        {
            throw ErrorFactory.CreateParserException("Unsupported character '{0}' at position {1} near \"{2}\".", i, c.ToString(), p, null);
        }

        return a;
    }
}
