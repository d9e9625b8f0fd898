/*
 * Breaks expression source text held in a StringBuilder into TokenInfo objects, each with a kind,
 * a value and the positions of its first and last character. ReadNextToken skips whitespace and
 * uses the first character to choose among the readers for numbers, hexadecimal numbers,
 * identifiers and punctuation. The comment, date, time, region, string and character readers are
 * separate entry points that return null when the text at start does not open their construct. The
 * Tokenize methods read a string or character literal and hand its decoded value to
 * SplitInterpolatedTokens. That method turns the value into the tokens of a string.Format call and
 * reads each hole with ReadNextToken. Keyword, operator and suffix kinds come from
 * SourceTokenizer.KeywordKinds, and failures go through ParserErrors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeAnalysis.CSharp;

internal static class TokenizerExtensions
{
    /// <summary>
    /// Maps each written escape, a backslash followed by one character, to the character it
    /// produces. ReadRawString and ReadRawCharacter look up only pairs whose second character is in
    /// their own escape lists, and every such pair has an entry here.
    /// </summary>
    internal static readonly Dictionary<string, string> EscapeSequenceMap = new Dictionary<string, string>() { { @"\\", @"\" }, { @"\0", "\0" }, { "\\a", "\a" }, { "\\b", "\b" }, { "\\f", "\f" }, { "\\n", "\n" }, { "\\r", "\r" }, { "\\t", "\t" }, { "\\v", "\v" }, { "\\\"", "\"" }, { "\\'", "'" } };

    /// <summary>
    /// Reads a raw interpolated string starting at the first of its $ signs; the character at start
    /// is assumed to be one and is not checked. until counts the $ run, places the opening quotes
    /// and sets how many braces open a hole. In $$"""a{{x}}""" until is 2, the quotes begin at
    /// start + 2, and a single brace is plain text. Returns null when no quote follows the run;
    /// ReadRawString throws when fewer than three quotes open it.
    /// </summary>
    internal static List<TokenInfo> TokenizeRawInterpolatedString(this StringBuilder source, int start)
    {
        var until = 1; while (start + until < source.Length && source[start + until] == '$') until++;

        TokenInfo startDelimiter; if ((startDelimiter = ReadRawString(source, start + until, true, false)) != null) return startDelimiter.SplitInterpolatedTokens(until); else return null;
    }

    /// <summary>
    /// Counterpart of TokenizeRawInterpolatedString for single-quote delimiters. The $ run sets
    /// until, ReadRawCharacter with raw set reads the literal, and SplitInterpolatedTokens builds
    /// the string.Format tokens. Null means no single quote follows.
    /// </summary>
    internal static List<TokenInfo> TokenizeRawInterpolatedCharacter(this StringBuilder source, int start)
    {
        var until = 1; while (start + until < source.Length && source[start + until] == '$') until++;

        TokenInfo startDelimiter; if ((startDelimiter = ReadRawCharacter(source, start + until, true)) != null) return startDelimiter.SplitInterpolatedTokens(until); else return null;
    }

    /// <summary>
    /// Makes the String token of a raw literal from the source between start, its first opening
    /// quote, and end, its last closing quote; until is the number of quotes on each side. The span
    /// is split on Environment.NewLine, so only that sequence separates lines. A one-line literal
    /// keeps what lies between the delimiters: """abc""" at 0 has end 8 and yields the three
    /// characters from index 3.
    /// </summary>
    internal static TokenInfo BuildRawStringToken(this StringBuilder source, int start, int end, int until)
    {
        string text; var value = source.ToString(start, end - start + 1).Split(new[] { Environment.NewLine }, StringSplitOptions.None);

        if (value.Length == 1)
        {
            text = source.ToString(start + until, end - start + 1 - until - until);
        }
        else
        {
            // In the multi-line form the opening line may contain only the quotes plus trailing
            // whitespace, and the closing line only leading whitespace plus the quotes. Either
            // violation throws before any content is read.
            if (value[0].TrimEnd().Length != until) throw ParserErrors.BuildEvalException("A text cannot follow the openining quote for an raw string literal. The error happened at position {1} near \"{2}\".", source, source.ToString(start, end - start + 1), start, null);
            if (value[value.Length - 1].TrimStart().Length != until) throw ParserErrors.BuildEvalException("Raw string literal delimiter must be on its own line. The error happened at position {1} near \"{2}\".", source, source.ToString(start, end - start + 1), end - 5, null);

            // The whitespace before the closing quotes is the indentation. Each content line must
            // begin with it, and it is removed from each: a closing line of two spaces and the
            // quotes turns a content line of five spaces and y into three spaces and y. length
            // adds the lengths of the lines seen so far and is reported as the error position
            // below.
            var sb = new StringBuilder(); var length = 0; var indentation = value[value.Length - 1].Substring(0, value[value.Length - 1].Length - until);

            // Content is only the lines between the opening and the closing line. With no such
            // lines the loop is skipped and the text is empty.
            for (var i = 1; i < value.Length - 1; i++)
            {
                var line = value[i];
                length += line.Length;

                // An empty line, or a whitespace-only line that the indentation starts with,
                // yields an empty line.
                if (indentation.StartsWith(line)) line = indentation;

                if (!line.StartsWith(indentation)) throw ParserErrors.BuildEvalException("Line does not start with the same whitespace as the closing line of the raw string literal. The error happened at position {1} near \"{2}\".", source, source.ToString(start, end - start + 1), length, null);

                // The final content line gets no break, so the break before the closing delimiter
                // is dropped from the value. Earlier lines end through AppendLine, which adds
                // Environment.NewLine.
                if (i == value.Length - 2) sb.Append(line.Substring(indentation.Length));
                else sb.AppendLine(line.Substring(indentation.Length));
            }

            text = sb.ToString();
        }

        return new TokenInfo(SyntaxKind.String, text, source, start, end);
    }

    internal static TokenInfo ReadMultiLineComment(this StringBuilder source, int start)
    {
        var sb = new StringBuilder();

        if (start + 1 >= source.Length || source[start] != '/' || source[start + 1] != '*') return null;

        var i = start + 2;

        // With no closing star and slash, the loop reaches the end of the input and the clamp
        // below puts End on the last character. An unclosed comment therefore takes the rest of
        // the text without failing.
        while (i < source.Length)
        {
            var ch = source[i];
            i++;

            if (ch == '*' && i < source.Length && source[i] == '/') break;

            sb.Append(ch);
        }

        i = Math.Min(source.Length - 1, i);
        return new TokenInfo(SyntaxKind.MultiLineCommentTrivia, sb.ToString(), source, start, i);
    }

    /// <summary>
    /// Reads a line comment opening with two slashes. The value stops before the line break, and
    /// End is placed on the line feed, so the token includes a CRLF pair or a lone LF. A carriage
    /// return without a following line feed is kept in the value. At the end of the input End is
    /// the last character.
    /// </summary>
    internal static TokenInfo ReadSingleLineComment(this StringBuilder source, int start)
    {
        var sb = new StringBuilder();

        if (start + 1 >= source.Length || source[start] != '/' || source[start + 1] != '/') return null;

        var i = start + 2;

        while (i < source.Length)
        {
            var ch = source[i];
            i++;

            // After a carriage return, i is already on the line feed that follows, so breaking
            // leaves End there.
            if (ch == '\r' && i < source.Length && source[i] == '\n') break;

            if (ch == '\n')
            {
                // For a lone line feed i has moved one past it and is stepped back so that End is
                // the line feed.
                i--;
                break;
            }

            sb.Append(ch);
        }

        i = Math.Min(source.Length - 1, i);
        return new TokenInfo(SyntaxKind.SingleLineCommentTrivia, sb.ToString(), source, start, i);
    }

    /// <summary>
    /// Reads a literal enclosed in single hash signs whose first inner character is a digit; #7#
    /// yields the value 7 with End on the closing hash. Nothing between the hashes is checked.
    /// Returns null when start is not a hash and a digit or when no closing hash exists, so the
    /// caller can try another reader.
    /// </summary>
    internal static TokenInfo ReadDateTimeLiteral(this StringBuilder source, int start)
    {
        var sb = new StringBuilder(); TokenInfo startDelimiter = null;

        if (start + 1 >= source.Length || source[start] != '#' || source[start + 1] < '0' || source[start + 1] > '9') return null;

        sb.Append(source[start + 1]);

        for (var i = start + 2; i < source.Length; i++)
        {
            var ch = source[i];

            if (ch == '#')
            {
                startDelimiter = new TokenInfo(SyntaxKind.DateTimeExpression, sb.ToString(), source, start, i);
                break;
            }

            sb.Append(ch);
        }

        return startDelimiter;
    }

    /// <summary>
    /// Reads #region or #endregion at start as a HashToken whose value is the remainder of the line
    /// after the keyword, including the separating space. End follows the rule of
    /// ReadSingleLineComment: the line feed, or the last character. Any other text returns null.
    /// </summary>
    internal static TokenInfo ReadPreprocessorDirective(this StringBuilder source, int start)
    {
        var sb = new StringBuilder(); TokenInfo startDelimiter = null;

        if (start + 6 < source.Length && source[start] == '#' && source[start + 1] == 'r' && source[start + 2] == 'e' && source[start + 3] == 'g' && source[start + 4] == 'i' && source[start + 5] == 'o' && source[start + 6] == 'n')
        {
            var i = start + 7;

            // Only a line break, a space or the end of the input may follow the keyword. Any other
            // character, a tab included, throws, so #regions is not taken as a region.
            if (i < source.Length && !(source[i] == '\r' && i + 1 < source.Length && source[i + 1] == '\n' || source[i] == '\n' || source[i] == ' '))
                throw ParserErrors.FormatBufferError("Unexpected text after '#region' or '#endregion' at position {1} near \"{2}\".", source, start);

            while (i < source.Length)
            {
                var ch = source[i];
                i++;

                if (ch == '\r' && i < source.Length && source[i] == '\n') break;

                if (ch == '\n')
                {
                    i--;
                    break;
                }

                sb.Append(ch);
            }

            i = Math.Min(source.Length - 1, i);
            return new TokenInfo(SyntaxKind.HashToken, sb.ToString(), source, start, i);
        }

        // Tested only when #region did not match; the second characters differ, so at most one
        // branch can apply. The line is read the same way as above.
        if (start + 9 < source.Length && source[start] == '#' && source[start + 1] == 'e' && source[start + 2] == 'n' && source[start + 3] == 'd' && source[start + 4] == 'r' && source[start + 5] == 'e' && source[start + 6] == 'g' && source[start + 7] == 'i' && source[start + 8] == 'o' && source[start + 9] == 'n')
        {
            var j = start + 10;

            if (j < source.Length && !(source[j] == '\r' && j + 1 < source.Length && source[j + 1] == '\n' || source[j] == '\n' || source[j] == ' '))
                throw ParserErrors.FormatBufferError("Unexpected text after '#region' or '#endregion' at position {1} near \"{2}\".", source, start);

            while (j < source.Length)
            {
                var ch = source[j];
                j++;

                if (ch == '\r' && j < source.Length && source[j] == '\n') break;

                if (ch == '\n')
                {
                    j--;
                    break;
                }

                sb.Append(ch);
            }

            j = Math.Min(source.Length - 1, j);
            startDelimiter = new TokenInfo(SyntaxKind.HashToken, sb.ToString(), source, start, j);
        }

        return startDelimiter;
    }

    /// <summary>
    /// Reads a hexadecimal literal opening with 0x or 0X, keeping those two characters in Prefix.
    /// Hex digits form the value. The first non-hex letter starts a suffix that only further
    /// letters extend: 0xABu yields the value AB, the prefix 0x and the suffix u, whose kind is
    /// looked up under {#u} in SourceTokenizer.KeywordKinds. Returns null when the prefix has no
    /// hex digit after it.
    /// </summary>
    internal static TokenInfo ReadHexadecimalLiteral(this StringBuilder source, int start)
    {
        StringBuilder sb = new StringBuilder(), sb2 = null; string prefix;
        bool hasDigits = false, hasSuffix = false;

        if (start + 1 >= source.Length || source[start] != '0' || source[start + 1] != 'x' && source[start + 1] != 'X') return null;

        prefix = source.ToString(start, 2);

        var i = start + 2;

        while (i < source.Length)
        {
            var c = source[i];

            // Once the suffix has started, a to f are suffix letters and not digits, and a digit
            // ends the token: 0x2L5 stops after the L.
            if (!hasSuffix && (c >= '0' && c <= '9' || c >= 'a' && c <= 'f' || c >= 'A' && c <= 'F'))
            {
                hasDigits = true;
                sb.Append(c);
            }
            else if (c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z')
            {
                if (!hasSuffix) { sb2 = new StringBuilder(); hasSuffix = true; }
                sb2.Append(c);
            }
            else
            {
                // Stepping back leaves i on the last character taken, which becomes End. A loop
                // that runs off the end instead leaves i at Length, and the clamp below corrects
                // it to the last index. The other loops in this class finish the same way.
                i--;
                break;
            }

            i++;
        }

        i = Math.Min(source.Length - 1, i);

        if (hasDigits) return new TokenInfo(SyntaxKind.Hexadecimal, sb.ToString(), source, start, i) { Prefix = prefix, SuffixKind = sb2 != null ? SourceTokenizer.KeywordKinds["{#" + sb2.ToString() + "}"] : SyntaxKind.None };

        return null;
    }

    internal static TokenInfo ReadIdentifier(this StringBuilder source, int start)
    {
        StringBuilder sb = new StringBuilder();
        string identifier;
        var i = start; var escaped = false; var found = false;

        while (i < source.Length)
        {
            var c = source[i];

            if (c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c == '_' || char.IsLetter(c))
            {
                found = true;
                sb.Append(c);
            }
            else if (c == '\\' && i + 5 < source.Length && source[i + 1] == 'u')
            {
                // Regex.Unescape decodes the escape. The @ goes to index 0 only on the first
                // escape and only when none was read, so an escaped name carries exactly one
                // leading @.
                if (!escaped) { escaped = true; sb.Insert(0, '@'); }
                found = true;
                sb.Append(Regex.Unescape(source.ToString(i, 6)));
                i += 5;
            }
            else if (c >= '0' && c <= '9' && found)
            {
                sb.Append(c);
            }
            else if (c == '@' && sb.Length == 0)
            {
                escaped = true;
                sb.Append(c);
            }
            else
            {
                i--;
                break;
            }

            i++;
        }

        i = Math.Min(source.Length - 1, i);

        if (found)
        {
            identifier = sb.ToString();
            // The lookup is made with the text as built, so any leading @ is part of the key.
            return SourceTokenizer.KeywordKinds.TryGetValue(identifier, out var keywordKind) ? new TokenInfo(keywordKind, identifier, source, start, i) : new TokenInfo(SyntaxKind.Literal, identifier, source, start, i);
        }

        return null;
    }

    /// <summary>
    /// Reads a decimal number: digits, at most one point with a digit after it, at most one
    /// exponent letter with a sign or digit after it, then suffix letters. The kind is Real when a
    /// point or exponent was read and Number otherwise. The suffix is left out of the value and its
    /// kind is looked up as {#suffix}, so 2.0E+4d gives 2.0E+4 and the suffix d. Returns null
    /// without digits.
    /// </summary>
    internal static TokenInfo ReadNumericLiteral(this StringBuilder source, int start)
    {
        StringBuilder sb = new StringBuilder(), sb2 = null;
        var i = start; var isDecimal = false; var isExponent = false; var found = false; var hasSuffix = false;

        while (i < source.Length)
        {
            var c = source[i];

            if (c >= '0' && c <= '9' && !hasSuffix)
            {
                found = true;
                sb.Append(c);
            }
            else if (c == '.' && !isDecimal && !isExponent && !hasSuffix && i + 1 < source.Length && source[i + 1] >= '0' && source[i + 1] <= '9')
            {
                // A point counts only before any exponent or suffix and only with a digit after
                // it, so in 3.Equals(x) the number stops before the point and the member access
                // comes next.
                isDecimal = true;
                sb.Append(c);
            }
            else if ((c == 'e' || c == 'E') && !isExponent && !hasSuffix && i + 1 < source.Length && (source[i + 1] == '+' || source[i + 1] == '-' || source[i + 1] >= '0' && source[i + 1] <= '9'))
            {
                // The character after the exponent letter is taken in the same step, so a sign is
                // never read on its own. An e not followed by a sign or digit becomes a suffix
                // letter instead.
                isExponent = true;
                sb.Append(c);
                i++;
                sb.Append(source[i]);
            }
            else if (c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z')
            {
                // From the first suffix letter on, digits end the token because the digit branch
                // requires that no suffix has started: 5f6 stops after f.
                if (!hasSuffix) { sb2 = new StringBuilder(); hasSuffix = true; }
                sb2.Append(c);
            }
            else
            {
                i--;
                break;
            }

            i++;
        }

        i = Math.Min(source.Length - 1, i);

        if (found) return new TokenInfo(isDecimal || isExponent ? SyntaxKind.Real : SyntaxKind.Number, sb.ToString(), source, start, i) { SuffixKind = sb2 != null ? SourceTokenizer.KeywordKinds["{#" + sb2.ToString() + "}"] : SyntaxKind.None };

        return null;
    }

    /// <summary>
    /// Reads the longest run of punctuation at start, then trims it from the right until it is a
    /// key of SourceTokenizer.KeywordKinds, pulling End back with each character removed. A quote
    /// stops the run but is kept in it, so punctuation and a quote can match together as one key.
    /// Returns null when no prefix of the run is a key.
    /// </summary>
    internal static TokenInfo ReadKeywordOrOperator(this StringBuilder source, int start)
    {
        TokenInfo startDelimiter = null; var sb = new StringBuilder(); var i = start;

        while (i < source.Length)
        {
            var ch = source[i];

            if (ch == '\'' || ch == '"')
            {
                // The quote is added without advancing i, so i rests on the last character of the
                // run, which holds at every exit of this loop.
                sb.Append(ch);
                break;
            }

            // Comment openers are kept apart from operators. At the start of the run the two
            // characters form the whole run; after other punctuation the run stops before the
            // slash.
            if (ch == '/' && i + 1 < source.Length && (source[i + 1] == '/' || source[i + 1] == '*'))
            {
                if (sb.Length == 0)
                {
                    sb.Append(ch);
                    i++;
                    sb.Append(source[i]);
                    break;
                }

                i--;
                break;
            }

            // Together the four ranges are all printable ASCII characters other than letters,
            // digits and the space.
            if (ch >= '!' && ch <= '/' || ch >= ':' && ch <= '@' || ch >= '[' && ch <= '`' || ch >= '{' && ch <= '~')
            {
                sb.Append(ch);
                i++;
            }
            else
            {
                i--;
                break;
            }
        }

        i = Math.Min(source.Length - 1, i);

        // Three or more leading dollar signs are reduced so that the run begins with two: three
        // dollar signs and a quote become two dollar signs and the quote. i stays put, so End
        // still reaches the end of the full run in the source.
        if (sb.Length > 2 && sb[0] == '$' && sb[1] == '$' && sb[2] == '$')
        {
            var last = 2;

            for (var j = 3; j < sb.Length; j++)
            {
                if (sb[j] == '$') last = j;
            }

            sb = sb.Remove(0, last - 1);
        }

        // Longest match: each lookup that fails removes the last character and moves i back by
        // one. If the run is ]; and only ] is a key, the token is ] and End is one before where
        // the run ended.
        while (startDelimiter == null && sb.Length > 0)
        {
            var s = sb.ToString();
            if (SourceTokenizer.KeywordKinds.TryGetValue(s, out var keywordKind))
            {
                startDelimiter = new TokenInfo(keywordKind, s, source, start, i);
            }
            else
            {
                sb.Remove(sb.Length - 1, 1);
                i--;
            }
        }

        return startDelimiter;
    }

    /// <summary>
    /// Reads a verbatim string with its @ at start and its opening quote at start + 1 + offset;
    /// offset 1 steps over the $ in the @$ form. Nothing is unescaped: two quotes in a row yield
    /// one, and the first quote that is not doubled closes the literal and becomes End. The token
    /// begins at the @, and an unclosed literal throws.
    /// </summary>
    internal static TokenInfo ReadVerbatimString(this StringBuilder source, int start, int offset = 0)
    {
        var sb = new StringBuilder(); TokenInfo startDelimiter = null;

        if (start + 1 + offset >= source.Length || source[start] != '@' || source[start + 1 + offset] != '"') return null;

        for (var i = start + 2 + offset; i < source.Length; i++)
        {
            var ch = source[i];

            if (ch == '"' && i + 1 < source.Length && source[i + 1] == '"')
            {
                sb.Append(ch);
                i++;
            }
            else if (ch == '"')
            {
                startDelimiter = new TokenInfo(SyntaxKind.String, sb.ToString(), source, start, i);
                break;
            }
            else sb.Append(ch);
        }

        if (startDelimiter == null) throw ParserErrors.FormatBufferError("Unexpected end of string with unclosed string at position {1} near \"{2}\".", source, start);

        return startDelimiter;
    }

    /// <summary>
    /// The single-quote version of ReadVerbatimString: two single quotes give one, and the first
    /// lone single quote ends the literal. The kind is always String, regardless of how many
    /// characters the value has.
    /// </summary>
    internal static TokenInfo ReadVerbatimCharacter(this StringBuilder source, int start, int offset = 0)
    {
        var sb = new StringBuilder(); TokenInfo startDelimiter = null;

        if (start + 1 + offset >= source.Length || source[start] != '@' || source[start + 1 + offset] != '\'') return null;

        for (var i = start + 2 + offset; i < source.Length; i++)
        {
            var ch = source[i];

            if (ch == '\'' && i + 1 < source.Length && source[i + 1] == '\'')
            {
                sb.Append(ch);
                i++;
            }
            else if (ch == '\'')
            {
                startDelimiter = new TokenInfo(SyntaxKind.String, sb.ToString(), source, start, i);
                break;
            }
            else sb.Append(ch);
        }

        if (startDelimiter == null) throw ParserErrors.FormatBufferError("Unexpected end of string with unclosed string at position {1} near \"{2}\".", source, start);

        return startDelimiter;
    }

    /// <summary>
    /// Chooses by the first two characters: $ and a quote read a regular string with hole tracking;
    /// $@ reads a verbatim string starting at the @; @$ reads one from start with offset 1. The
    /// value is then split with single braces as holes. Returns null for any other pair, when fewer
    /// than two characters remain, or when no quote follows.
    /// </summary>
    internal static List<TokenInfo> TokenizeInterpolatedString(this StringBuilder source, int start)
    {
        if (start + 1 >= source.Length) return null;

        var c = source[start]; var c2 = source[start + 1]; TokenInfo end = null;

        if (c == '$' && c2 == '"') end = ReadRawString(source, start + 1, false, true);
        else if (c == '$' && c2 == '@') end = ReadVerbatimString(source, start + 1, 0);
        else if (c == '@' && c2 == '$') end = ReadVerbatimString(source, start, 1);

        return end != null ? end.SplitInterpolatedTokens(1) : null;
    }

    /// <summary>
    /// Counterpart of TokenizeInterpolatedString for single quotes. ReadRawCharacter takes no
    /// interpolated flag, so nested quotes and braces in holes are not tracked, and the first
    /// unescaped single quote closes the literal.
    /// </summary>
    internal static List<TokenInfo> TokenizeInterpolatedCharacter(this StringBuilder source, int start)
    {
        if (start + 1 >= source.Length) return null;

        var c = source[start]; var c2 = source[start + 1]; TokenInfo end = null;

        if (c == '$' && c2 == '\'') end = ReadRawCharacter(source, start + 1, false);
        else if (c == '$' && c2 == '@') end = ReadVerbatimCharacter(source, start + 1, 0);
        else if (c == '@' && c2 == '$') end = ReadVerbatimCharacter(source, start, 1);

        return end != null ? end.SplitInterpolatedTokens(1) : null;
    }

    /// <summary>
    /// Reads a double-quoted literal at start; the opening quote run sets until. With one quote the
    /// literal is regular, its value is decoded, and End is the closing quote. With three or more
    /// it is raw, ends at an equal run of quotes, and is built from the source by
    /// BuildRawStringToken. raw requires the raw form; interpolated keeps quotes and braces of
    /// holes in the value. Unclosed literals throw.
    /// </summary>
    internal static TokenInfo ReadRawString(this StringBuilder source, int start, bool raw, bool interpolated)
    {
        TokenInfo endDelimiter = null; StringBuilder sb = new StringBuilder(); var curly = 0; var inQuote = false;

        if (start >= source.Length || source[start] != '"') return null;

        var i = start + 1; var until = 1;
        while (i < source.Length && source[i] == '"')
        {
            until++;
            i++;
        }

        // Two quotes mean an empty string. until returns to 1 and i moves back onto the second
        // quote, which the loop reads as the closing quote, so the value is empty.
        if (until == 2) { until = 1; i--; }

        // With raw set, one or two opening quotes throw; two are caught because the line above has
        // already reduced them to one.
        if (raw && until == 1) throw ParserErrors.BuildEvalException("Not enough quotes for raw string literal. The error happened at position {1} near \"{2}\".", source, source.ToString(i, source.Length - i), i, null);

        while (i < source.Length)
        {
            var c = source[i];

            // until of 1 is the regular form. In the raw form nothing is copied here; the loop
            // only searches for the closing run, since the text is later taken from the source.
            if (until == 1)
            {
                if (c == '\\' && i + 1 < source.Length && "\\\"0abfnrtv".IndexOf(source[i + 1]) >= 0)
                {
                    // Inside a quoted string within an interpolation, the escape is kept as
                    // written so that the inner literal can be tokenized again later.
                    if (interpolated && inQuote) sb.Append(c).Append(source[i + 1]);
                    else sb.Append(EscapeSequenceMap[new string(new char[] { c, source[i + 1] })]);
                    i++;
                }
                else if (c == '\\' && i + 1 < source.Length && source[i + 1] == 'u')
                {
                    if (i + 5 >= source.Length) throw ParserErrors.BuildEvalException("Unrecognized escape sequence \"{0}\" at position {1} near \"{2}\".", source, source.ToString(i, source.Length - i), i, null);

                    var escapeSequence = source.ToString(i, 6);
                    sb.Append(Regex.Unescape(escapeSequence));
                    i += 5;
                }
                else if (c == '"')
                {
                    // Outside any hole a quote closes the literal. Inside a hole it is stored as a
                    // plain quote and flips inQuote, so a brace within a nested string, as in
                    // {g("{")}, leaves the depth unchanged.
                    if (!interpolated || curly == 0)
                    {
                        endDelimiter = new TokenInfo(SyntaxKind.String, sb.ToString(), source, start, i);
                        break;
                    }

                    sb.Append(EscapeSequenceMap[new string(new char[] { '\\', c })]);
                    inQuote = !inQuote;
                }
                else if (interpolated && c == '{')
                {
                    sb.Append(c);

                    // A doubled brace is an escaped literal brace. Both characters are kept and
                    // the depth is not touched, so SplitInterpolatedTokens still finds the pair.
                    if (i + 1 < source.Length && source[i + 1] == '{')
                    {
                        sb.Append(source[i + 1]);
                        i++;
                    }
                    else if (!inQuote) curly++;
                }
                else if (interpolated && c == '}')
                {
                    sb.Append(c);

                    // The depth cannot go negative. A stray closing brace outside a hole therefore
                    // does not stop a later quote from closing the literal.
                    if (i + 1 < source.Length && source[i + 1] == '}')
                    {
                        sb.Append(source[i + 1]);
                        i++;
                    }
                    else if (curly > 0 && !inQuote) curly--;
                }
                else sb.Append(c);
            }
            else if (c == '"' && i + until <= source.Length && source.ToString(i, until) == new string('"', until))
            {
                // In the raw form the literal closes at the first run of until quotes. The end
                // passed on is the last quote of that run: with three quotes starting at i, the
                // span ends at i + 2.
                endDelimiter = BuildRawStringToken(source, start, i + until - 1, until);
                break;
            }

            i++;
        }

        // Every form throws when the input ends before the closing delimiter.
        if (endDelimiter == null) throw ParserErrors.FormatBufferError("Unexpected end of string with unclosed string at position {1} near \"{2}\".", source, start);

        return endDelimiter;
    }

    /// <summary>
    /// Reads a single-quoted literal like ReadRawString but without interpolation. One quote opens
    /// a regular literal with escapes, two give an empty one, and three or more a raw one built by
    /// BuildRawStringToken. A regular literal whose decoded value is exactly one character gets the
    /// kind Char, any other length String: 'z' and '\t' are Char, while 'xy' and '' are String.
    /// </summary>
    internal static TokenInfo ReadRawCharacter(this StringBuilder source, int start, bool raw)
    {
        var sb = new StringBuilder(); TokenInfo endDelimiter = null;

        if (start >= source.Length || source[start] != '\'') return null;

        var i = start + 1; var until = 1;
        while (i < source.Length && source[i] == '\'')
        {
            until++;
            i++;
        }

        if (until == 2) { until = 1; i--; }

        if (raw && until == 1) throw ParserErrors.BuildEvalException("Not enough quotes for raw string literal. The error happened at position {1} near \"{2}\".", source, source.ToString(i, source.Length - i), i, null);

        while (i < source.Length)
        {
            var c = source[i];

            if (until == 1)
            {
                // This list carries the single quote where ReadRawString carries the double quote;
                // any other escape is copied as written.
                if (c == '\\' && i + 1 < source.Length && "\\'0abfnrtv".IndexOf(source[i + 1]) >= 0)
                {
                    sb.Append(EscapeSequenceMap[new string(new char[] { c, source[i + 1] })]);
                    i++;
                }
                else if (c == '\\' && i + 1 < source.Length && source[i + 1] == 'u')
                {
                    if (i + 5 >= source.Length) throw ParserErrors.BuildEvalException("Unrecognized escape sequence \"{0}\" at position {1} near \"{2}\".", source, source.ToString(i, source.Length - i), i, null);

                    var escapeSequence = source.ToString(i, 6);
                    sb.Append(Regex.Unescape(escapeSequence));
                    i += 5;
                }
                else if (c == '\'')
                {
                    var ss2 = sb.ToString();
                    endDelimiter = new TokenInfo(ss2.Length == 1 ? SyntaxKind.Char : SyntaxKind.String, ss2, source, start, i);
                    break;
                }
                else sb.Append(c);
            }
            else if (c == '\'' && i + until <= source.Length && source.ToString(i, until) == new string('\'', until))
            {
                endDelimiter = BuildRawStringToken(source, start, i + until - 1, until);
                break;
            }

            i++;
        }

        if (endDelimiter == null) throw ParserErrors.FormatBufferError("Unexpected end of string with unclosed string at position {1} near \"{2}\".", source, start);

        return endDelimiter;
    }

    /// <summary>
    /// Turns the value of an interpolated literal into the tokens of a string.Format call. The
    /// output is string . Format (, a String token with each hole replaced by {0}, {1} and so on,
    /// then for every hole a comma and the hole's tokens between an AnonymousBodyContainer { and a
    /// closing brace, then ). For n={n} the text becomes n={0} and the single hole holds n. until
    /// is the number of braces that open a hole.
    /// </summary>
    internal static List<TokenInfo> SplitInterpolatedTokens(this TokenInfo tokenInfo, int until = 1)
    {
        var interpolations = new List<List<TokenInfo>>();
        var fixedString = new StringBuilder();
        var tokens = new List<TokenInfo>();
        // Holes are read from a copy of the value, so tokens taken from holes have positions
        // inside the value. The tokens created here all carry the startPosition and endPosition of
        // the whole literal.
        var sb = new StringBuilder(tokenInfo.Value);
        var i = 0;
        var start = tokenInfo.startPosition;
        var end = tokenInfo.endPosition;
        // isFormat persists across holes and is cleared when a hole with a format is closed.
        var isFormat = false;

        while (i < sb.Length)
        {
            var c = sb[i];

            // With single-brace holes a doubled brace is copied as a pair, since string.Format
            // reads {{ as one literal brace.
            if (until == 1 && c == '{' && i + 1 < sb.Length && sb[i + 1] == '{')
            {
                fixedString.Append(c);
                i++;
                fixedString.Append(c);
            }
            else if (c == '{' && (until == 1 || i + until <= sb.Length && sb.ToString(i, until) == new string('{', until)))
            {
                // i now sits on the first character of the expression. For raw literals a brace
                // directly after the opening run makes the first brace literal: with until 2,
                // {{{y}} produces a literal brace, written {{, then the hole y.
                i += until;

                if (until > 1 && sb[i] == '{')
                {
                    fixedString.Append(c);
                    fixedString.Append(c);
                    i++;
                }

                // sl1 gathers the expression tokens and sl2 the format tokens after a colon. round
                // tracks parenthesis depth, and curly tracks brace depth, starting at 1 for the
                // brace that opened the hole.
                var sl1 = new List<TokenInfo>();
                var sl2 = new List<TokenInfo>();
                var round = 0;
                var curly = 1;
                var i2 = -1;

                while (true)
                {
                    // i2 holds the position where the previous pass began. A pass that leaves i
                    // unchanged would loop forever, so it throws instead.
                    if (i == i2) throw new Exception("Unexpected general error occured.");

                    i2 = i;

                    if (i < sb.Length && sb[i] == ' ')
                    {
                        // A space inside the format, such as in "dd MM yyyy", belongs to the format.
                        if (isFormat) sl2.Add(new TokenInfo(SyntaxKind.Trivia, " ", sb, i, i));
                        i++;
                        continue;
                    }

                    var token = sb.ReadNextToken(i);

                    // When the value ends before the hole closes, the inner loop stops and this
                    // hole leaves no placeholder and no expression.
                    if (token == null) break;

                    List<TokenInfo> sl6 = null;
                    // Token parts are read only while in the expression; format tokens are kept as
                    // read. ReadTokenParts takes token by reference, so token may be replaced by
                    // the call, and the checks and the next position use the replacement.
                    if (!isFormat) sl6 = SourceTokenizer.ReadTokenParts(sb, ref token).ToList();

                    if (token.Kind == SyntaxKind.OpenBraceToken) curly++;
                    else if (token.Kind == SyntaxKind.CloseBraceToken) curly--;

                    // Only the brace that brings the depth back to zero closes the hole. Braces of
                    // blocks or initializers inside the expression just raise and lower the depth.
                    if (token.Kind == SyntaxKind.CloseBraceToken && curly == 0)
                    {
                        // i still points at the brace that closed the hole, so each pass reads
                        // from i and steps over one brace. With the outer loop's i++ this consumes
                        // until closing braces. Any other token there throws.
                        for (var i3 = 1; i3 < until; i3++)
                        {
                            token = sb.ReadNextToken(i);

                            if (token == null || token.Kind != SyntaxKind.CloseBraceToken)
                                throw new Exception("The interpolation must end with the same number of closing braces as the number of '$' characters that the raw string literal started with.");

                            i = token.endPosition + 1;
                        }

                        // The placeholder index equals the number of holes already stored, giving
                        // 0, 1, 2 in order of appearance.
                        fixedString.Append("{");
                        fixedString.Append(interpolations.Count);

                        // An expression that ends in a comma or colon followed by one token, as in
                        // {v,-8}, has those two tokens moved into the placeholder. At least three
                        // tokens are required, so one or more remain as the expression.
                        if (sl1.Count > 2 && (sl1[sl1.Count - 2].Kind == SyntaxKind.CommaToken || sl1[sl1.Count - 2].Kind == SyntaxKind.ColonToken))
                        {
                            fixedString.Append(sl1[sl1.Count - 2]);
                            fixedString.Append(sl1[sl1.Count - 1]);
                            sl1.RemoveRange(sl1.Count - 2, 2);
                        }

                        fixedString.Append("}");

                        // A format becomes part of the expression rather than the placeholder.
                        // {t:mm ss} turns into the hole string.Format("{0:mm ss}", t) and the
                        // outer text keeps only {0}. The format is the format token values joined
                        // with no separator, which is why spaces were stored as tokens.
                        if (isFormat)
                        {
                            isFormat = false;

                            // A colon with no format tokens after it throws.
                            if (sl2.Count == 0) throw new Exception("Oops! no format token has been from in the 'TokenizeStringTokenInterpolation' method.");

                            var sl3 = new List<TokenInfo>()
                            {
                                new TokenInfo(SyntaxKind.StringKeyword, "string", sb, start, end),
                                new TokenInfo(SyntaxKind.DotToken, ".", sb, start, end),
                                new TokenInfo(SyntaxKind.Literal, "Format", sb, start, end),
                                new TokenInfo(SyntaxKind.OpenParenToken, "(", sb, start, end)
                            };
                            sl3.Add(new TokenInfo(SyntaxKind.String, "{0:" + string.Join("", sl2.Select(sl4 => sl4.Value)) + "}", sb, start, end));
                            sl3.Add(new TokenInfo(SyntaxKind.CommaToken, ",", sb, start, end));
                            sl3.AddRange(sl1.ToList());
                            sl3.Add(new TokenInfo(SyntaxKind.CloseParenToken, ")", sb, start, end));
                            sl1 = sl3;
                        }

                        interpolations.Add(sl1);

                        break;
                    }

                    // A colon starts the format only outside parentheses. This keeps a colon
                    // inside the expression, such as in (a ? b : c), as part of the expression.
                    // A colon inside the format, such as in HH:mm, belongs to the format.
                    if (token.Kind == SyntaxKind.ColonToken && round == 0 && !isFormat)
                    {
                        isFormat = true;
                    }
                    else if (isFormat)
                    {
                        sl2.Add(token);
                    }
                    else
                    {
                        // round counts only the expression's parentheses and never goes below
                        // zero.
                        if (token.Kind == SyntaxKind.OpenParenToken) round++;
                        if (token.Kind == SyntaxKind.CloseParenToken && round > 0) round--;
                        // The expression receives the parts from ReadTokenParts, not the token
                        // from ReadNextToken.
                        sl1.AddRange(sl6);
                    }

                    // The next pass begins right after the token just processed.
                    i = token.endPosition + 1;
                }
            }
            else if (until > 1 && c == '{')
            {
                // In a raw literal, a brace that opens no hole is text and is doubled for
                // string.Format; the next branch does the same for a closing brace.
                fixedString.Append(c);
                fixedString.Append(c);
            }
            else if (until > 1 && c == '}')
            {
                fixedString.Append(c);
                fixedString.Append(c);
            }
            else
            {
                // Every other character, including a closing brace in the single-brace form, is
                // copied unchanged.
                fixedString.Append(c);
            }

            i++;
        }

        // The output is assembled only after the whole value is scanned, so the text token already
        // contains every placeholder.
        tokens.Add(new TokenInfo(SyntaxKind.StringKeyword, "string", sb, start, end));
        tokens.Add(new TokenInfo(SyntaxKind.DotToken, ".", sb, start, end));
        tokens.Add(new TokenInfo(SyntaxKind.Literal, "Format", sb, start, end));
        tokens.Add(new TokenInfo(SyntaxKind.OpenParenToken, "(", sb, start, end));
        tokens.Add(new TokenInfo(SyntaxKind.String, fixedString.ToString(), sb, start, end));

        foreach (var sl5 in interpolations)
        {
            tokens.Add(new TokenInfo(SyntaxKind.CommaToken, ",", sb, start, end));
            tokens.Add(new TokenInfo(SyntaxKind.AnonymousBodyContainer, "{", sb, start, end));
            tokens.AddRange(sl5);
            tokens.Add(new TokenInfo(SyntaxKind.CloseBraceToken, "}", sb, start, end));
        }

        tokens.Add(new TokenInfo(SyntaxKind.CloseParenToken, ")", fixedString, start, end));

        return tokens;
    }

    /// <summary>
    /// Reads a literal enclosed in double hash signs whose first inner character is a digit; ##8##
    /// gives the value 8, with End on the last hash of the closing pair. A single hash inside stays
    /// in the value. Returns null when the opening is not two hashes and a digit, or when no
    /// closing pair is found.
    /// </summary>
    internal static TokenInfo ReadTimeLiteral(this StringBuilder source, int start)
    {
        var sb = new StringBuilder(); TokenInfo startDelimiter = null;

        if (start + 2 >= source.Length || source[start] != '#' || source[start + 1] != '#' || source[start + 2] < '0' || source[start + 2] > '9') return null;

        sb.Append(source[start + 2]);

        for (var i = start + 3; i < source.Length; i++)
        {
            var ch = source[i];

            if (ch == '#' && i + 1 < source.Length && source[i + 1] == '#')
            {
                i++;
                startDelimiter = new TokenInfo(SyntaxKind.TimeExpression, sb.ToString(), source, start, i);
                break;
            }

            sb.Append(ch);
        }

        return startDelimiter;
    }

    /// <summary>
    /// Reads one token after skipping spaces, tabs and line breaks, picking the reader from the
    /// first character. A digit, or a point with a digit after it, starts a number; 0x or 0X a
    /// hexadecimal number; a letter an identifier; @ or _ an identifier or punctuation; any other
    /// printable ASCII character an operator. Returns null at or past the end, or when the chosen
    /// reader finds nothing.
    /// </summary>
    internal static TokenInfo ReadNextToken(this StringBuilder source, int start)
    {
        TokenInfo startDelimiter;

        if (start >= source.Length) return null;

        var i = start; var c = source[i];

        while (c == ' ' || c == '\r' || c == '\n' || c == '\t')
        {
            i++;
            // Whitespace that lasts to the end of the input still yields a token: Trivia with a
            // null value at the end position.
            if (i >= source.Length) return new TokenInfo(SyntaxKind.Trivia, null, source, i, i);
            c = source[i];
        }

        if (c == '.')
        {
            // A point with a digit after it, as in .25, starts a number; any other point is an
            // operator.
            if (i + 1 < source.Length && source[i + 1] >= '0' && source[i + 1] <= '9') startDelimiter = source.ReadNumericLiteral(i);
            else startDelimiter = source.ReadKeywordOrOperator(i);
        }
        else if (c == '0' && i + 1 < source.Length && (source[i + 1] == 'x' || source[i + 1] == 'X'))
        {
            startDelimiter = source.ReadHexadecimalLiteral(i);
        }
        else if (c >= '0' && c <= '9')
        {
            startDelimiter = source.ReadNumericLiteral(i);
        }
        else if (c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || char.IsLetter(c))
        {
            startDelimiter = source.ReadIdentifier(i);
        }
        else if (c == '@')
        {
            // @ before a letter or underscore is a verbatim identifier. The @ is read with the
            // name and then removed from the value, so @event gives the value event, though its
            // kind was looked up with the @ included.
            if (i + 1 < source.Length && (source[i + 1] == '_' || source[i + 1] >= 'a' && source[i + 1] <= 'z' || source[i + 1] >= 'A' && source[i + 1] <= 'Z'))
            {
                var identifier = source.ReadIdentifier(i);
                if (identifier != null) identifier.Value = identifier.Value.Substring(1);
                startDelimiter = identifier ?? source.ReadKeywordOrOperator(i);
            }
            else startDelimiter = source.ReadKeywordOrOperator(i);
        }
        else if (c == '_')
        {
            // An underscore followed by a letter, digit, underscore or space is read as an
            // identifier. An underscore followed by anything else is read as punctuation, since _
            // falls in the punctuation ranges.
            if (i + 1 < source.Length && (source[i + 1] == ' ' || source[i + 1] == '_' || source[i + 1] >= 'a' && source[i + 1] <= 'z' || source[i + 1] >= 'A' && source[i + 1] <= 'Z' || source[i + 1] >= '0' && source[i + 1] <= '9'))
            {
                startDelimiter = source.ReadIdentifier(i) ?? source.ReadKeywordOrOperator(i);
            }
            else startDelimiter = source.ReadKeywordOrOperator(i);
        }
        else if (c >= '!' && c <= '/' || c >= ':' && c <= '@' || c >= '[' && c <= '`' || c >= '{' && c <= '~')
        {
            startDelimiter = source.ReadKeywordOrOperator(i);
        }
        else
        {
            // Any other character, for example a control character or a non-letter beyond ASCII,
            // throws with the character and its position.
            throw ParserErrors.BuildEvalException("Unsupported character '{0}' at position {1} near \"{2}\".", source, c.ToString(), i, null);
        }

        return startDelimiter;
    }
}
