/*
 * Scans a source expression held in a StringBuilder and turns the text at a given index into
 * TokenInfo tokens. ReadNextToken skips whitespace and uses the first character to pick a reader
 * for numbers, hexadecimals, identifiers and keywords, or punctuation. The other readers handle
 * comments, region directives, hash-framed literals, and the string and character literal forms.
 * The readers return a token that starts at the given index and ends on the index of its own last
 * character, so a caller continues at End + 1; a reader that does not find its construct at the
 * index returns null through the null-forgiving operator. Interpolated strings are first read
 * whole as one string token, then rewritten by TokenizeStringInterpolation into the tokens of a
 * string.Format call with one argument per hole.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeAnalysis.CSharp;

// ReSharper disable IdentifierTypo
// ReSharper disable StringLiteralTypo
internal static class TokenizerExtensions
{
  /// <summary>
  /// Translates a two-character escape as written in source into the character it denotes; the keys
  /// are verbatim strings, so @"\n" is a backslash followed by 'n'. ReadRegularString and
  /// ReadCharacterLiteral build the key from the backslash and the character after it, and look it
  /// up only after checking that character against their own list. ReadRegularString also uses the
  /// backslash-quote entry to get a plain double quote inside interpolation holes.
  /// </summary>
  internal static readonly System.Collections.Generic.Dictionary<string, string> EscapeSequenceMap = new System.Collections.Generic.Dictionary<string, string> { { @"\\", "\\" },
                                                                                                                                                             { @"\0", "\0" },
                                                                                                                                                             { @"\a", "\a" },
                                                                                                                                                             { @"\b", "\b" },
                                                                                                                                                             { @"\f", "\f" },
                                                                                                                                                             { @"\n", "\n" },
                                                                                                                                                             { @"\r", "\r" },
                                                                                                                                                             { @"\t", "\t" },
                                                                                                                                                             { @"\v", "\v" },
                                                                                                                                                             { "\\\"", "\"" },
                                                                                                                                                             { @"\'", "'" } };

  /// <summary>
  /// Reads a '#region' or '#endregion' line starting at i and returns a HashToken whose value is
  /// the rest of that line without its line break. The value keeps the separating space, so
  /// '#region Foo' followed by CRLF yields " Foo" and the token ends on the '\n'. Returns null when
  /// neither directive starts at i, including when fewer than seven characters remain.
  /// </summary>
  internal static TokenInfo ReadRegionDirective(this StringBuilder me, int i)
  {
    TokenInfo? token = null;
    StringBuilder text = new StringBuilder();

    if (me.Length - i > 6)
    {
      if ((me[i] == '#') && (me[i + 1] == 'r') && (me[i + 2] == 'e') && (me[i + 3] == 'g') && (me[i + 4] == 'i') && (me[i + 5] == 'o') && (me[i + 6] == 'n'))
      {
        var e = i + 7;

        // After '#region' only CRLF, LF, a space or the end of the text may follow; anything else,
        // such as the 's' in '#regions', is rejected.
        if ((e < me.Length) && !((me[e] == '\r' && e + 1 < me.Length && me[e + 1] == '\n') || (me[e] == '\n') || (me[e] == ' ')))
        {
          throw ParseErrorFactory.GenerateException("Unexpected text after '#region' or '#endregion' at position {1} near \"{2}\".", me, i);
        }

        while (e < me.Length)
        {
          var peekChar = me[e++];

          // On CRLF the loop stops with e already on the '\n', so the token ends on it and the
          // '\r' is not added to the value.
          if (peekChar == '\r' && e < me.Length && me[e] == '\n')
          {
            break;
          }

          if (peekChar == '\n')
          {
            // A bare LF: step back so e points at the '\n' itself rather than past it.
            e--;
            break;
          }

          text.Append(peekChar);
        }

        // When the line runs to the end of the text, e is one past the last index; clamping keeps
        // End inside the buffer.
        e = Math.Min(me.Length - 1, e);

        token = new TokenInfo(SyntaxKind.HashToken, text.ToString(), me, i, e);
      }
      else if ((me.Length - i > 9) && (me[i] == '#') && (me[i + 1] == 'e') && (me[i + 2] == 'n') && (me[i + 3] == 'd') && (me[i + 4] == 'r') && (me[i + 5] == 'e') && (me[i + 6] == 'g') && (me[i + 7] == 'i') && (me[i + 8] == 'o') && (me[i + 9] == 'n'))
      {
        var e = i + 10;

        // '#endregion' may carry trailing text only after a space or a line break; when it is the
        // very last thing in the text, the value stays empty and no error is raised.
        if ((e < me.Length) && ((me[e] == '\r' && e + 1 < me.Length && me[e + 1] == '\n') || (me[e] == '\n') || (me[e] == ' ')))
        {
          while (e < me.Length)
          {
            var peekChar = me[e++];

            if (peekChar == '\r' && e < me.Length && me[e] == '\n')
            {
              break;
            }

            if (peekChar == '\n')
            {
              e--;
              break;
            }

            text.Append(peekChar);
          }
        }
        else if (e < me.Length)
        {
          throw ParseErrorFactory.GenerateException("Unexpected text after '#region' or '#endregion' at position {1} near \"{2}\".", me, i);
        }

        e = Math.Min(me.Length - 1, e);

        token = new TokenInfo(SyntaxKind.HashToken, text.ToString(), me, i, e);
      }
    }

    return token!;
  }

  // ReSharper disable once UnusedMethodReturnValue.Global
  internal static TokenInfo ReadMultiLineComment(this StringBuilder me, int i)
  {
    TokenInfo? token = null;
    var text = new StringBuilder();

    if ((i + 1 < me.Length) && (me[i] == '/') && (me[i + 1] == '*'))
    {
      var ii = i + 2;

      while (ii < me.Length)
      {
        var peekChar = me[ii];

        ii++;

        // ii was already advanced, so me[ii] is the character after the '*'; on a match the loop
        // leaves ii on the closing '/'.
        if ((peekChar == '*') && (ii < me.Length) && (me[ii] == '/'))
        {
          break;
        }

        text.Append(peekChar);
      }

      ii = Math.Min(me.Length - 1, ii);

      token = new TokenInfo(SyntaxKind.MultiLineCommentTrivia, text.ToString(), me, i, ii);
    }

    return token!;
  }

  // ReSharper disable once UnusedMethodReturnValue.Global
  internal static TokenInfo ReadSingleLineComment(this StringBuilder me, int i)
  {
    // Reads a '//' comment up to the line break. The break is left out of the value, and the token
    // ends on its '\n', or on the last character of the text, the same way the region reader
    // treats CRLF and LF.
    TokenInfo? token = null;
    var text = new StringBuilder();

    if ((i + 1 < me.Length) && (me[i] == '/') && (me[i + 1] == '/'))
    {
      var ii = i + 2;

      while (ii < me.Length)
      {
        var peekChar = me[ii];

        ii++;

        if (peekChar == '\r' && ii < me.Length && me[ii] == '\n')
        {
          break;
        }

        if (peekChar == '\n')
        {
          ii--;
          break;
        }

        text.Append(peekChar);
      }

      ii = Math.Min(me.Length - 1, ii);

      token = new TokenInfo(SyntaxKind.SingleLineCommentTrivia, text.ToString(), me, i, ii);
    }

    return token!;
  }

  /// <summary>
  /// Reads a literal framed by single '#' characters whose first inner character is a digit, giving
  /// a DateTimeExpression with the text between the hashes and ending on the closing '#'. Without a
  /// closing '#' nothing is returned.
  /// </summary>
  internal static TokenInfo ReadDateTimeLiteral(this StringBuilder me, int i)
  {
    TokenInfo? token = null;
    var text = new StringBuilder();

    if ((i + 1 < me.Length) && (me[i] == '#') && (me[i + 1] >= '0' && me[i + 1] <= '9'))
    {
      // The digit was already checked in the condition, so it is taken here and scanning resumes
      // two characters after i.
      text.Append(me[i + 1]);

      var ii = i + 2;

      while (ii < me.Length)
      {
        var peekChar = me[ii];

        if (peekChar == '#')
        {
          token = new TokenInfo(SyntaxKind.DateTimeExpression, text.ToString(), me, i, ii);
          break;
        }

        text.Append(peekChar);
        ii++;
      }
    }

    return token!;
  }

  /// <summary>
  /// Reads '0x' or '0X' followed by hex digits into a Hexadecimal token whose value holds only the
  /// digits, with the prefix kept in NumberPrefix. Letters after the digits form a suffix looked up
  /// in Tokenizer.KeywordKinds under '{#' + suffix + '}'; for '0xFFul' the value is 'FF' and the
  /// key is '{#ul}'. Because a-f and A-F count as digits until the first other letter, a suffix can
  /// only begin with a letter outside those ranges. Once the suffix has begun, hex letters join the
  /// suffix and a digit ends the token.
  /// </summary>
  internal static TokenInfo ReadHexadecimal(this StringBuilder me, int i)
  {
    TokenInfo? token = null;
    var text = new StringBuilder();

    if ((i + 1 < me.Length) && (me[i] == '0') && ((me[i + 1] == 'x') || (me[i + 1] == 'X')))
    {
      var prefix = me[i] + me[i + 1].ToString();

      var ii = i + 2;

      StringBuilder? suffix = null;
      var containsHex = false;
      var containsLetters = false;

      while (ii < me.Length)
      {
        var peekChar = me[ii];

        if (((peekChar >= '0' && peekChar <= '9') || (peekChar >= 'a' && peekChar <= 'f') || (peekChar >= 'A' && peekChar <= 'F')) && !containsLetters)
        {
          containsHex = true;
          text.Append(peekChar);
        }
        else if ((peekChar >= 'a' && peekChar <= 'z') || (peekChar >= 'A' && peekChar <= 'Z'))
        {
          if (!containsLetters)
          {
            suffix = new StringBuilder();
            containsLetters = true;
          }

          suffix!.Append(peekChar);
        }
        else
        {
          // Step back onto the last consumed character so the token's end is inclusive.
          ii--;
          break;
        }

        ii++;
      }

      ii = Math.Min(me.Length - 1, ii);

      // '0x' with no digits after it, for example '0xu', yields no token.
      if (containsHex)
      {
        token = new TokenInfo(SyntaxKind.Hexadecimal, text.ToString(), me, i, ii) { NumberPrefix = prefix, NumberSuffix = suffix != null ? Tokenizer.KeywordKinds["{#" + suffix + "}"] : SyntaxKind.None };
      }
    }

    return token!;
  }

  internal static TokenInfo ReadIdentifier(this StringBuilder me, int i)
  {
    TokenInfo? token = null;
    var value = new StringBuilder();

    var ii = i;
    var isVerbatim = false;
    var containsLetters = false;

    while (ii < me.Length)
    {
      var c = me[ii];

      if (((c >= 'a') && (c <= 'z')) || ((c >= 'A') && (c <= 'Z')) || (c == '_') || char.IsLetter(c))
      {
        containsLetters = true;
        value.Append(c);
      }
      else if ((c == '\\') && me[ii + 1] == 'u')
      {
        // A decoded escape marks the identifier as verbatim by prefixing '@' once; when the text
        // already began with '@', the flag is already set and nothing more is inserted.
        if (!isVerbatim)
        {
          isVerbatim = true;
          value.Insert(0, '@');
        }

        containsLetters = true;
        value.Append(Regex.Unescape(me.ToString(ii, 6)));
        ii += 5;
      }
      else if ((c >= '0' && c <= '9') && containsLetters)
      {
        value.Append(c);
      }
      else if ((c == '@') && (value.Length == 0))
      {
        isVerbatim = true;
        value.Append(c);
      }
      else
      {
        // The current character is not part of the identifier; stepping back leaves ii on the last
        // character that was.
        ii--;
        break;
      }

      ii++;
    }

    ii = Math.Min(me.Length - 1, ii);

    if (containsLetters)
    {
      var v = value.ToString();

      token = Tokenizer.KeywordKinds.TryGetValue(v, out var keywordToken) ? new TokenInfo(keywordToken, v, me, i, ii) : new TokenInfo(SyntaxKind.Literal, v, me, i, ii);
    }

    return token!;
  }

  /// <summary>
  /// Reads a decimal number starting at i: digits, at most one '.', at most one exponent, then a
  /// letter suffix. The kind is DoubleKeyword when a point or an exponent was seen and IntKeyword
  /// otherwise, and the suffix is mapped like the hexadecimal one. For '1.5e-3f' the value is
  /// '1.5e-3', the kind is DoubleKeyword and the suffix key is '{#f}'. Nothing is returned unless
  /// at least one digit was read.
  /// </summary>
  internal static TokenInfo ReadNumber(this StringBuilder me, int i)
  {
    TokenInfo? token = null;
    var text = new StringBuilder();
    StringBuilder? suffix = null;

    var ii = i;
    var containsDecimalPoint = false;
    var containsExponent = false;
    var containsDigits = false;
    var containsLetters = false;

    for (; ii < me.Length; ii++)
    {
      var c = me[ii];
      if (c >= '0' && c <= '9' && !containsLetters)
      {
        containsDigits = true;
        text.Append(c);
        continue;
      }

      // A point counts only when a digit follows it, so in '1.ToString' the number stops before
      // the '.' and the member access is left for the next token. A second point, or one after an
      // exponent or suffix, ends the number.
      if ((c == '.') && !containsDecimalPoint && !containsExponent && !containsLetters && (ii + 1 < me.Length) && (me[ii + 1] >= '0' && me[ii + 1] <= '9'))
      {
        containsDecimalPoint = true;
        text.Append(c);
        continue;
      }

      if (c == 'e' || c == 'E')
      {
        // The exponent takes the 'e' and the sign or digit after it in one step, which is why ii
        // is advanced inside the loop body. An 'e' not followed by a sign or digit falls through
        // and becomes part of the suffix.
        if (!containsExponent && !containsLetters && (ii + 1 < me.Length) && (me[ii + 1] == '+' || me[ii + 1] == '-' || me[ii + 1] >= '0' && me[ii + 1] <= '9'))
        {
          containsExponent = true;
          text.Append(c);
          ii++;
          text.Append(me[ii]);
          continue;
        }
      }

      // Once a suffix has started, digits no longer pass the first test, so '1u2' stops after the
      // 'u'.
      if (((c >= 'a') && (c <= 'z')) || ((c >= 'A') && (c <= 'Z')))
      {
        if (!containsLetters)
        {
          suffix = new StringBuilder();
          containsLetters = true;
        }

        suffix!.Append(c);
      }
      else
      {
        ii--;
        break;
      }
    }

    ii = Math.Min(me.Length - 1, ii);

    if (containsDigits)
    {
      token = new TokenInfo(containsDecimalPoint || containsExponent ? SyntaxKind.DoubleKeyword : SyntaxKind.IntKeyword, text.ToString(), me, i, ii) { NumberSuffix = suffix != null ? Tokenizer.KeywordKinds["{#" + suffix + "}"] : SyntaxKind.None };
    }

    return token!;
  }

  /// <summary>
  /// Reads the longest punctuation token at i that Tokenizer.KeywordKinds knows. It first gathers a
  /// run of punctuation characters, then drops characters from the right, moving the end back with
  /// them, until the remaining text is a key. If nothing matches, null is returned. For '+=('
  /// followed by a letter, the run is '+=('; if that is not a key but '+=' is, the token is '+='
  /// and ends on the '='.
  /// </summary>
  internal static TokenInfo ReadPunctuation(this StringBuilder me, int i)
  {
    TokenInfo? token = null;
    var text = new StringBuilder();

    var ii = i;

    while (ii < me.Length)
    {
      var c = me[ii];

      // A quote is taken into the run and stops it. A quote directly after other punctuation is
      // trimmed away below unless the combination is a key, while a quote at i becomes a
      // one-character token if KeywordKinds has it.
      if ((c == '\'') || (c == '"'))
      {
        text.Append(c);
        break;
      }

      if ((c == '/') && (ii + 1 < me.Length) && ((me[ii + 1] == '/') || (me[ii + 1] == '*')))
      {
        if (text.Length == 0)
        {
          text.Append(c);
          ii++;
          text.Append(me[ii]);
        }
        else
        {
          ii--;
        }

        break;
      }

      // These four ranges are exactly the printable ASCII characters that are not letters, digits
      // or space, so '@' and '_' are included.
      if ((c >= '!' && c <= '/') ||
          (c >= ':' && c <= '@') ||
          (c >= '[' && c <= '`') ||
          (c >= '{' && c <= '~'))
      {
        text.Append(c);
        ii++;
      }
      else
      {
        ii--;
        break;
      }
    }

    ii = Math.Min(me.Length - 1, ii);

    while ((token is null) && (text.Length > 0))
    {
      var value = text.ToString();

      if (Tokenizer.KeywordKinds.TryGetValue(value, out var keywordToken))
      {
        token = new TokenInfo(keywordToken, value, me, i, ii);
      }
      else
      {
        // Each removed character moves the end back by one, which keeps End on the last character
        // of the shortened text.
        text.Remove(text.Length - 1, 1);
        ii--;
      }
    }

    return token!;
  }

  /// <summary>
  /// Reads a verbatim string '@"..."' into a String token, turning each doubled quote into one and
  /// ending on the closing quote. prefixSkip moves the expected quote further right to step over
  /// characters between '@' and the quote; TokenizeInterpolatedVerbatimString passes 1 for '@$"'.
  /// The token starts at i, the '@'. An unclosed string throws.
  /// </summary>
  internal static TokenInfo ReadVerbatimString(this StringBuilder me, int i, int prefixSkip = 0)
  {
    TokenInfo? token = null;
    var text = new StringBuilder();

    if ((i + 1 + prefixSkip < me.Length) && (me[i] == '@') && (me[i + 1 + prefixSkip] == '"'))
    {
      for (var ii = i + 2 + prefixSkip; ii < me.Length; ii++)
      {
        var peek2 = me[ii];

        // A doubled quote stands for one quote and does not end the string; ii skips the second
        // one.
        if ((peek2 == '"') && (ii + 1 < me.Length) && (me[ii + 1] == '"'))
        {
          text.Append(peek2);
          ii++;
        }
        else if (peek2 == '"')
        {
          token = new TokenInfo(SyntaxKind.String, text.ToString(), me, i, ii);
          break;
        }
        else
        {
          text.Append(peek2);
        }
      }

      if (token is null)
      {
        throw ParseErrorFactory.GenerateException("Unexpected end of string with unclosed string at position {1} near \"{2}\".", me, i);
      }
    }

    return token!;
  }

  /// <summary>
  /// Works like ReadVerbatimString with single quotes: doubled quotes become one and a lone quote
  /// ends the literal. The result is always a String token, whatever its length.
  /// </summary>
  internal static TokenInfo ReadVerbatimCharacterString(this StringBuilder me, int i, int prefixSkip = 0)
  {
    TokenInfo? token = null;
    var text = new StringBuilder();

    if ((i + 1 + prefixSkip < me.Length) && (me[i] == '@') && (me[i + 1 + prefixSkip] == '\''))
    {
      for (var ii = i + 2 + prefixSkip; ii < me.Length; ii++)
      {
        var peek2 = me[ii];

        if ((peek2 == '\'') && (ii + 1 < me.Length) && (me[ii + 1] == '\''))
        {
          text.Append(peek2);
          ii++;
        }
        else if (peek2 == '\'')
        {
          token = new TokenInfo(SyntaxKind.String, text.ToString(), me, i, ii);
          break;
        }
        else
        {
          text.Append(peek2);
        }
      }

      if (token is null)
      {
        throw ParseErrorFactory.GenerateException("Unexpected end of string with unclosed string at position {1} near \"{2}\".", me, i);
      }
    }

    return token!;
  }

  /// <summary>
  /// Recognises three interpolated string openers and returns the token list from
  /// TokenizeStringInterpolation. '$"' is read by ReadRegularString in interpolation mode from the
  /// quote, '$@' by ReadVerbatimString from the '@', and '@$' by ReadVerbatimString from the '@'
  /// with one character skipped. Any other opening, or fewer than two characters left, returns
  /// null.
  /// </summary>
  internal static List<TokenInfo> TokenizeInterpolatedVerbatimString(this StringBuilder me, int i)
  {
    List<TokenInfo>? result = null;

    if (i + 1 < me.Length)
    {
      char c = me[i], peek = me[i + 1];
      TokenInfo? token = null;

      if (c == '$' && peek == '"')
      {
        token = ReadRegularString(me, i + 1, true);
      }
      else if (c == '$' && peek == '@')
      {
        token = ReadVerbatimString(me, i + 1);
      }
      else if ((c == '@') && (peek == '$'))
      {
        token = ReadVerbatimString(me, i, 1);
      }

      if (token is not null)
      {
        result = TokenizeStringInterpolation(token);
      }
    }

    return result!;
  }

  /// <summary>
  /// Single-quote counterpart: '$'' goes through ReadCharacterLiteral, which has no interpolation
  /// mode, while '$@' and '@$' go through ReadVerbatimCharacterString. The resulting token's value
  /// is then split into format text and holes in the same way.
  /// </summary>
  internal static List<TokenInfo> TokenizeInterpolatedCharacterString(this StringBuilder me, int i)
  {
    List<TokenInfo>? result = null;

    if (i + 1 < me.Length)
    {
      char c = me[i], peek = me[i + 1];
      TokenInfo? token = null;

      if (c == '$' && peek == '\'')
      {
        token = me.ReadCharacterLiteral(i + 1);
      }
      else if ((c == '$') && (peek == '@'))
      {
        token = ReadVerbatimCharacterString(me, i + 1);
      }
      else if ((c == '@') && (peek == '$'))
      {
        token = ReadVerbatimCharacterString(me, i, 1);
      }

      if (token is not null)
      {
        result = TokenizeStringInterpolation(token);
      }
    }

    return result!;
  }

  internal static TokenInfo ReadRegularString(this StringBuilder me, int i, bool stringInterpolation = false)
  {
    TokenInfo? token = null;
    var value = new StringBuilder();

    var isStringInterpolationLevel0Escaped = false;
    var braceCount = 0;

    if ((i < me.Length) && (me[i] == '"'))
    {
      for (var z = i + 1; z < me.Length; z++)
      {
        var peek1z = me[z];

        if ((peek1z == '\\') && (z + 1 < me.Length) && ((me[z + 1] == '\\') || ((me[z + 1] == '"') || ((me[z + 1] == '0') || ((me[z + 1] == 'a') || ((me[z + 1] == 'b') || ((me[z + 1] == 'f') || ((me[z + 1] == 'n') || ((me[z + 1] == 'r') || ((me[z + 1] == 't') || (me[z + 1] == 'v')))))))))))
        {
          // Inside a string nested in a hole, the escape is kept as written, so it is decoded only
          // once, when TokenizeStringInterpolation re-reads that inner string.
          if (stringInterpolation && isStringInterpolationLevel0Escaped)
          {
            value.Append(peek1z);
            value.Append(me[z + 1]);

            z++;
          }
          else
          {
            value.Append(EscapeSequenceMap[new string(new[] { peek1z, me[z + 1] })]);

            z++;
          }
        }
        else if ((peek1z == '\\') && (z + 1 < me.Length) && (me[z + 1] == 'u'))
        {
          if (z + 5 >= me.Length)
          {
            throw ParseErrorFactory.GenerateException("Unrecognized escape sequence \"{0}\" at position {1} near \"{2}\".", me, me.ToString(z, me.Length - z), z, null);
          }

          var unicString = me.ToString(z, 6);

          value.Append(Regex.Unescape(unicString));

          z += 5;
        }
        else if (peek1z == '"')
        {
          // At depth zero the quote ends the string; inside a hole it opens or closes a nested
          // string and is stored as a plain quote.
          if (stringInterpolation && braceCount != 0)
          {
            value.Append(EscapeSequenceMap[new string(new[] { '\\', peek1z })]);
            isStringInterpolationLevel0Escaped = !isStringInterpolationLevel0Escaped;
          }
          else
          {
            var text = value.ToString();

            token = new TokenInfo(SyntaxKind.String, text, me, i, z);

            break;
          }
        }
        else if (stringInterpolation && (peek1z == '{'))
        {
          value.Append(peek1z);

          // A doubled brace is copied doubled and never counted, so it survives as literal text
          // for string.Format.
          if (z + 1 < me.Length && me[z + 1] == '{')
          {
            value.Append(me[z + 1]);
            z++;
          }
          else if (!isStringInterpolationLevel0Escaped)
          {
            // Only braces outside nested strings open a hole level.
            braceCount++;
          }
        }
        else if (stringInterpolation && (peek1z == '}'))
        {
          value.Append(peek1z);

          if (z + 1 < me.Length && me[z + 1] == '}')
          {
            value.Append(me[z + 1]);
            z++;
          }
          else if (braceCount > 0 && !isStringInterpolationLevel0Escaped)
          {
            // The depth never drops below zero, so a stray '}' outside any hole is simply copied.
            braceCount--;
          }
        }
        else
        {
          value.Append(peek1z);
        }
      }

      if (token is null)
      {
        throw ParseErrorFactory.GenerateException("Unexpected end of string with unclosed string at position {1} near \"{2}\".", me, i);
      }
    }

    return token!;
  }

  /// <summary>
  /// Reads a single-quoted literal from the quote at i, decoding the same escapes as
  /// ReadRegularString but with \' in place of \". The kind depends on the decoded length: exactly
  /// one character, such as '\n', gives CharKeyword, while an empty value or a longer one such as
  /// 'ab' gives String. An unclosed literal throws.
  /// </summary>
  internal static TokenInfo ReadCharacterLiteral(this StringBuilder me, int i)
  {
    TokenInfo? token = null;
    var text = new StringBuilder();

    if ((i < me.Length) && (me[i] == '\''))
    {
      for (var z = i + 1; z < me.Length; z++)
      {
        var peek1 = me[z];

        if ((peek1 == '\\') && (z + 1 < me.Length) && ((me[z + 1] == '\\') || ((me[z + 1] == '\'') || ((me[z + 1] == '0') || ((me[z + 1] == 'a') || ((me[z + 1] == 'b') || ((me[z + 1] == 'f') || ((me[z + 1] == 'n') || ((me[z + 1] == 'r') || ((me[z + 1] == 't') || (me[z + 1] == 'v')))))))))))
        {
          text.Append(EscapeSequenceMap[new string(new[] { peek1, me[z + 1] })]);
          z++;
        }
        else if ((peek1 == '\\') && (z + 1 < me.Length) && (me[z + 1] == 'u'))
        {
          if (z + 5 >= me.Length)
          {
            throw ParseErrorFactory.GenerateException("Unrecognized escape sequence \"{0}\" at position {1} near \"{2}\".", me, me.ToString(z, me.Length - z), z, null);
          }

          var unicString = me.ToString(z, 6);

          text.Append(Regex.Unescape(unicString));

          z += 5;
        }
        else
        {
          if (peek1 == '\'')
          {
            var value = text.ToString();

            token = new TokenInfo(value.Length == 1 ? SyntaxKind.CharKeyword : SyntaxKind.String, value, me, i, z);

            break;
          }

          text.Append(peek1);
        }
      }

      if (token is null)
      {
        throw ParseErrorFactory.GenerateException("Unexpected end of string with unclosed string at position {1} near \"{2}\".", me, i);
      }
    }

    return token!;
  }

  /// <summary>
  /// Rewrites the value of an interpolated string token into tokens for string.Format. Literal text
  /// goes into a format string whose holes are renumbered {0}, {1} and so on, and each hole's
  /// expression is tokenized with ReadNextToken into its own block. For a{x}b{y:N2} the format is
  /// a{0}b{1}, the first block is x and the second is (y).ToString("N2"). Tokens built here carry
  /// the original token's Start and End, while hole tokens keep their positions within the value.
  /// </summary>
  internal static List<TokenInfo> TokenizeStringInterpolation(this TokenInfo token)
  {
    var blocks = new List<List<TokenInfo>>();
    var sb = new StringBuilder();
    var isFormat = false;
    var me = new StringBuilder(token.Value!);
    var start = token.Start;
    var end = token.End;

    for (var i = 0; i < me.Length; i++)
    {
      var peek = me[i];

      // '{{' is copied doubled so that string.Format prints a single brace.
      if ((peek == '{') && (i + 1 < me.Length) && (me[i + 1] == '{'))
      {
        sb.Append(peek);
        i++;
        sb.Append(peek);
      }
      else if (peek == '{')
      {
        i++;
        var bracketTokens = new List<TokenInfo>();
        var formatTokens = new List<TokenInfo>();
        var parens = 0;
        var braces = 1;

        var i2 = -1;

        while (true)
        {
          // i2 holds where the previous pass started; if a pass ends without moving i, the hole
          // cannot make progress and the loop would never end, so it throws instead.
          if (i == i2)
          {
            throw new Exception(@"Unexpected general error occured with token ""{0}"" at position {1} near ""{2}"". See inner exception: {3}");
          }
          i2 = i;

          // Spaces between hole tokens are skipped here; other whitespace is skipped by
          // ReadNextToken.
          if ((i < me.Length) && (me[i] == ' '))
          {
            i++;
            continue;
          }

          var subtoken = me.ReadNextToken(i);

          if (subtoken is null)
          {
            break;
          }

          // A quote in a hole comes back from ReadNextToken as a one-character token; the whole
          // literal is re-read so that the string is one token and i jumps past its closing quote.
          if (subtoken.Kind == SyntaxKind.RegularStringSingleQuote)
          {
            subtoken = me.ReadCharacterLiteral(subtoken.Start);
          }
          else if (subtoken.Kind == SyntaxKind.RegularStringDoubleQuote)
          {
            subtoken = me.ReadRegularString(subtoken.Start);
          }

          // A nested '{' raises the depth and stays part of the expression.
          if (subtoken.Kind == SyntaxKind.OpenBraceToken)
          {
            braces++;
            bracketTokens.Add(subtoken);
            i = subtoken.End + 1;
          }
          else
          {
            if (subtoken.Kind == SyntaxKind.CloseBraceToken)
            {
              // Only the brace that brings the depth back to zero closes the hole. Braces nested
              // inside the expression stay part of it.
              braces--;

              if (braces != 0)
              {
                bracketTokens.Add(subtoken);
                i = subtoken.End + 1;
                continue;
              }

              // The placeholder number is the index this hole's block will get in blocks.
              sb.Append('{');
              sb.Append(blocks.Count);

              // When the hole ends with a comma or colon followed by one token, such as the
              // alignment in 'x,5', those two tokens are taken out of the expression and appended
              // to the placeholder after the number. More than two tokens are required so that the
              // expression is not left empty.
              if (bracketTokens.Count > 2 && (bracketTokens[bracketTokens.Count - 2].Kind == SyntaxKind.CommaToken || bracketTokens[bracketTokens.Count - 2].Kind == SyntaxKind.ColonToken))
              {
                sb.Append(bracketTokens[bracketTokens.Count - 2]);
                sb.Append(bracketTokens[bracketTokens.Count - 1]);
                bracketTokens.RemoveRange(bracketTokens.Count - 2, 2);
              }

              sb.Append('}');

              // For a format hole, the expression is wrapped as ( expr ) . ToString ( "format" ),
              // where the format is the concatenated values of the tokens after the colon.
              if (isFormat)
              {
                isFormat = false;

                if (formatTokens.Count == 0)
                {
                  throw new Exception("Oops! no format token has been from in the 'TokenizeStringTokenInterpolation' method.");
                }

                var formattedTokens = new List<TokenInfo>
                                      {
                                        new TokenInfo(SyntaxKind.OpenParenToken, "(", me, start, end)
                                      };

                formattedTokens.AddRange(bracketTokens.ToList());
                formattedTokens.Add(new TokenInfo(SyntaxKind.CloseParenToken, ")", sb, start, end));
                formattedTokens.Add(new TokenInfo(SyntaxKind.DotToken, ".", me, start, end));
                formattedTokens.Add(new TokenInfo(SyntaxKind.Literal, "ToString", me, start, end));
                formattedTokens.Add(new TokenInfo(SyntaxKind.OpenParenToken, "(", me, start, end));
                formattedTokens.Add(new TokenInfo(SyntaxKind.String, string.Join("", formatTokens.Select(q => q.Value)), me, start, end));
                formattedTokens.Add(new TokenInfo(SyntaxKind.CloseParenToken, ")", sb, start, end));

                bracketTokens = formattedTokens;
              }

              blocks.Add(bracketTokens);

              break;
            }

            // Only a colon outside parentheses starts the format part, so a colon inside a call's
            // parentheses stays in the expression.
            if ((subtoken.Kind == SyntaxKind.ColonToken) && (parens == 0))
            {
              isFormat = true;
            }
            else if (isFormat)
            {
              formatTokens.Add(subtoken);
            }
            else
            {
              // The parenthesis count only serves the colon test above and never goes below zero.
              if (subtoken.Kind == SyntaxKind.OpenParenToken)
              {
                parens++;
              }

              if (subtoken.Kind == SyntaxKind.CloseParenToken && parens > 0)
              {
                parens--;
              }

              bracketTokens.Add(subtoken);
            }

            i = subtoken.End + 1;
          }
        }
      }
      else
      {
        sb.Append(peek);
      }
    }

    var tokenOutput = new List<TokenInfo>();

    // The result is the call string.Format("format", {block0}, {block1}, ...), with each block
    // framed by an AnonymousBodyContainer '{' and a CloseBraceToken '}'.
    tokenOutput.Add(new TokenInfo(SyntaxKind.StringKeyword, "string", me, start, end));
    tokenOutput.Add(new TokenInfo(SyntaxKind.DotToken, ".", me, start, end));
    tokenOutput.Add(new TokenInfo(SyntaxKind.Literal, "Format", me, start, end));
    tokenOutput.Add(new TokenInfo(SyntaxKind.OpenParenToken, "(", me, start, end));
    tokenOutput.Add(new TokenInfo(SyntaxKind.String, sb.ToString(), me, start, end));

    foreach (var block in blocks)
    {
      tokenOutput.Add(new TokenInfo(SyntaxKind.CommaToken, ",", me, start, end));
      tokenOutput.Add(new TokenInfo(SyntaxKind.AnonymousBodyContainer, "{", me, start, end));
      tokenOutput.AddRange(block);
      tokenOutput.Add(new TokenInfo(SyntaxKind.CloseBraceToken, "}", me, start, end));
    }

    tokenOutput.Add(new TokenInfo(SyntaxKind.CloseParenToken, ")", sb, start, end));

    return tokenOutput;
  }

  /// <summary>
  /// Reads a literal framed by '##' on both sides whose first inner character is a digit. It gives
  /// a TimeExpression with the text in between and ends on the second '#' of the closing pair. A
  /// single '#' inside is kept as text, and without a closing '##' null is returned.
  /// </summary>
  internal static TokenInfo ReadTimeExpression(this StringBuilder me, int i)
  {
    TokenInfo? token = null;
    var text = new StringBuilder();

    if ((i + 2 < me.Length) && (me[i] == '#') && (me[i + 1] == '#') && (me[i + 2] >= '0' && me[i + 2] <= '9'))
    {
      text.Append(me[i + 2]);

      var ie = i + 3;

      while (ie < me.Length)
      {
        var peekChar = me[ie];

        if (peekChar == '#' && ie + 1 < me.Length && me[ie + 1] == '#')
        {
          ie++;
          token = new TokenInfo(SyntaxKind.TimeExpression, text.ToString(), me, i, ie);
          break;
        }

        text.Append(peekChar);
        ie++;
      }
    }

    return token!;
  }

  /// <summary>
  /// Returns the next token at or after i, or null when i is already past the end. Spaces, tabs, CR
  /// and LF are skipped first; if only whitespace remains, a Trivia token with no value is returned
  /// at the end-of-text index. The first remaining character picks the reader: a digit, or a '.'
  /// followed by a digit, starts a number, '0x' a hexadecimal, a letter an identifier, and other
  /// printable ASCII punctuation goes to ReadPunctuation. Any other character throws.
  /// </summary>
  internal static TokenInfo? ReadNextToken(this StringBuilder me, int i)
  {
    if (i >= me.Length)
    {
      return null;
    }

    var peek = me[i];

    while (peek == ' ' ||
           peek == '\r' ||
           peek == '\n' ||
           peek == '\t')
    {
      i++;

      if (i >= me.Length)
      {
        return new TokenInfo(SyntaxKind.Trivia, default, me, i, i);
      }

      peek = me[i];
    }

    TokenInfo? token;

    if (peek == '.')
    {
      if (i + 1 < me.Length && (me[i + 1] >= '0' && me[i + 1] <= '9'))
      {
        token = me.ReadNumber(i);
      }
      else
      {
        token = me.ReadPunctuation(i);
      }
    }
    else if (peek == '0')
    {
      if (i + 1 < me.Length)
      {
        if (me[i + 1] == 'x' || me[i + 1] == 'X')
        {
          token = me.ReadHexadecimal(i);
        }
        else
        {
          token = me.ReadNumber(i);
        }
      }
      else
      {
        token = me.ReadNumber(i);
      }
    }
    else if ((peek >= '0') && (peek <= '9'))
    {
      token = me.ReadNumber(i);
    }
    else if (((peek >= 'a') && (peek <= 'z')) || ((peek >= 'A') && (peek <= 'Z')) || char.IsLetter(peek))
    {
      // char.IsLetter lets non-ASCII letters start an identifier too.
      token = me.ReadIdentifier(i);
    }
    else if (peek == '@')
    {
      // An '@' before a letter or underscore starts a verbatim identifier. ReadIdentifier keeps
      // the '@' and looks the value up with it, and the '@' is cut off here so the value is the
      // bare name.
      if (i + 1 < me.Length && (me[i + 1] == '_' || (me[i + 1] >= 'a' && me[i + 1] <= 'z') || (me[i + 1] >= 'A' && me[i + 1] <= 'Z')))
      {
        var literalToken = me.ReadIdentifier(i);

        if (literalToken is not null)
        {
          literalToken.Value = literalToken.Value!.Substring(1);
        }

        token = literalToken ?? me.ReadPunctuation(i);
      }
      else
      {
        token = me.ReadPunctuation(i);
      }
    }
    else if (peek == '_')
    {
      // A '_' followed by a space, underscore, letter or digit is read as an identifier;
      // otherwise, including a trailing '_', it goes to ReadPunctuation.
      if (i + 1 < me.Length)
      {
        if (me[i + 1] == ' ' || me[i + 1] == '_' || (me[i + 1] >= 'a' && me[i + 1] <= 'z') ||
            (me[i + 1] >= 'A' && me[i + 1] <= 'Z') || (me[i + 1] >= '0' && me[i + 1] <= '9'))
        {
          token = me.ReadIdentifier(i) ?? me.ReadPunctuation(i);
        }
        else
        {
          token = me.ReadPunctuation(i);
        }
      }
      else
      {
        token = me.ReadPunctuation(i);
      }
    }
    else if ((peek >= '!' && peek <= '/') ||
              (peek >= ':' && peek <= '@') ||
              (peek >= '[' && peek <= '`') ||
              (peek >= '{' && peek <= '~'))
    {
      token = me.ReadPunctuation(i);
    }
    else
    {
      throw ParseErrorFactory.GenerateException("Unsupported character '{0}' at position {1} near \"{2}\".", me, peek.ToString(), i, null);
    }

    return token;
  }
}
