/*
 * Turns source text held in a StringBuilder into TokenInfo tokens, one token per call. Each reader
 * starts at a given index and mostly returns null when its kind of token does not begin there.
 * ReadNextToken skips white space and picks a reader from the first character, while the string,
 * character, comment, directive and date or time readers take their start index straight from the
 * caller. String and character readers decode escapes through EscapeSequences and hand raw
 * literals to ReadRawStringLiteral. The interpolated entry points pass the resulting token to
 * SplitInterpolation, which rewrites it into the tokens of a string.Format call by reading each
 * hole again with ReadNextToken and Lexer.ExpandToken. Malformed literals raise errors built by
 * ErrorFactory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Z.Internal.CodeAnalysis;
using Z.Internal.CodeAnalysis.CSharp;

/// <summary>
/// Has a single static field, the EscapeSequences table, and no other state. A returned token's
/// EndIndex is the index of the last character it covers, so a caller continues at EndIndex + 1, as
/// SplitInterpolation does.
/// </summary>
internal static class TokenScanner {
  #region Tokenizing - methods

  /// <summary>
  /// This is the list of escape sequences recognized in regular string and character literals.
  /// </summary>
  internal static readonly Dictionary<string, string> EscapeSequences = new Dictionary<string, string> {
    { @"\\", @"\" },
    { @"\0", "\0" },
    { @"\a", "\a" },
    { @"\b", "\b" },
    { @"\f", "\f" },
    { @"\n", "\n" },
    { @"\r", "\r" },
    { @"\t", "\t" },
    { @"\v", "\v" },
    { @"\""", "\"" },
    { @"\'", "'" },
  };

  /// <summary>
  /// Tokenizes an interpolated raw string literal that starts with one or more '$' characters.
  /// </summary>
  internal static List<TokenInfo> TokenizeInterpolatedRawString(this StringBuilder textStringBuilder, int startIndex) {
    List<TokenInfo> result = null;
    // startIndex is the first '$' and the loop counts the rest, so for $$""" the count is 2 and
    // position stops on the first quote.
    int dollarCount = 1;
    int position = startIndex + 1;
    for (; position < textStringBuilder.Length; position++) {
      if (textStringBuilder[position] != '$') {
        break;
      }
      dollarCount++;
    }

    // With isRaw true, ReadStringLiteral throws unless at least three quotes follow the dollars.
    // isInterpolated can stay false because the brace tracking in ReadStringLiteral only runs for
    // single-quote literals, which isRaw rules out.
    TokenInfo token = textStringBuilder.ReadStringLiteral(position, true, false);
    // When the character after the dollars is not a double quote, or the text ends there, the
    // token is null and so is the result.
    if (token != null) {
      // The dollar count becomes the number of braces that open and close each hole, so after $$ a
      // hole is written {{x}}.
      result = token.SplitInterpolation(dollarCount);
    }
    return result;
  }

  /// <summary>
  /// Tokenizes an interpolated raw character literal that starts with one or more '$' characters.
  /// </summary>
  internal static List<TokenInfo> TokenizeInterpolatedRawChar(this StringBuilder textStringBuilder, int startIndex) {
    List<TokenInfo> result = null;
    // Counts the dollars the same way as TokenizeInterpolatedRawString, here ahead of a run of
    // single quotes.
    int dollarCount = 1;
    int position = startIndex + 1;
    for (; position < textStringBuilder.Length; position++) {
      if (textStringBuilder[position] != '$') {
        break;
      }
      dollarCount++;
    }

    // With isRaw true, fewer than three single quotes after the dollars makes ReadRawCharLiteral
    // throw; a character other than a single quote there yields null.
    TokenInfo token = textStringBuilder.ReadRawCharLiteral(position, true);
    if (token != null) {
      result = token.SplitInterpolation(dollarCount);
    }
    return result;
  }

  /// <summary>
  /// Returns the string token of a raw string literal delimited by the given number of quotes.
  /// A multi-line raw string literal has its delimiters on their own lines and the indentation
  /// of the closing line is removed from every content line.
  /// </summary>
  internal static TokenInfo ReadRawStringLiteral(this StringBuilder value, int startIndex, int endIndex, int quoteCount) {
    // startIndex is the first opening quote and endIndex the last closing quote, so the segment
    // split below includes both delimiters.
    string text;
    // Lines are split on "\r\n" or "\n", whatever the platform's newline.
    string[] lines = value.ToString(startIndex, endIndex - startIndex + 1).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);

    // A one-line literal keeps its content unchanged. For """abc""" at index 0, endIndex is 8 and
    // the content is the 3 characters from index 3.
    if (lines.Length == 1) {
      text = value.ToString(startIndex + quoteCount, endIndex - startIndex + 1 - quoteCount - quoteCount);
    }
    else {
      // TrimEnd lets white space follow the opening quotes, but any other text on that line is an
      // error.
      if (lines[0].TrimEnd().Length != quoteCount) {
        throw ErrorFactory.CreateEvalException("A text cannot follow the openining quote for an raw string literal. The error happened at position {1} near \"{2}\".",
                                             value, value.ToString(startIndex, endIndex - startIndex + 1), startIndex, null);
      }

      // TrimStart allows only white space before the closing quotes on the last line.
      if (lines[lines.Length - 1].TrimStart().Length != quoteCount) {
        throw ErrorFactory.CreateEvalException("Raw string literal delimiter must be on its own line. The error happened at position {1} near \"{2}\".",
                                             value, value.ToString(startIndex, endIndex - startIndex + 1), endIndex - 5, null);
      }

      StringBuilder sb = new StringBuilder();
      string lastLine = lines[lines.Length - 1];
      // The white space in front of the closing quotes is the indentation removed from every
      // content line.
      string indentation = lastLine.Substring(0, lastLine.Length - quoteCount);
      // offset only sums the lengths of the content lines read so far and is passed as the
      // position of the indentation error.
      int offset = 0;
      // Only the lines between the two delimiter lines are content; with just two lines the loop
      // does not run and the value is empty.
      for (int lineIndex = 1; lineIndex < lines.Length - 1; lineIndex++) {
        string line = lines[lineIndex];
        offset += line.Length;
        // An empty line, or a whitespace-only line that the indentation starts with, yields an
        // empty line.
        if (indentation.StartsWith(line)) {
          line = indentation;
        }

        if (!line.StartsWith(indentation)) {
          throw ErrorFactory.CreateEvalException("Line does not start with the same whitespace as the closing line of the raw string literal. The error happened at position {1} near \"{2}\".",
                                               value, value.ToString(startIndex, endIndex - startIndex + 1), offset, null);
        }

        // The last content line gets no line break, so the newline before the closing quotes is
        // not part of the value; earlier lines end with AppendLine, which writes
        // Environment.NewLine whatever newline the source used. With four spaces before the
        // closing quotes, content lines of four spaces plus a and six spaces plus b give a, a
        // newline, then two spaces plus b.
        if (lineIndex == lines.Length - 2) {
          sb.Append(line.Substring(indentation.Length));
        }
        else {
          sb.AppendLine(line.Substring(indentation.Length));
        }
      }

      text = sb.ToString();
    }

    return new TokenInfo(SyntaxKind.String, text, value, startIndex, endIndex);
  }

  /// <summary>
  /// Returns the token of a comment that starts with "/*" and ends with "*/".
  /// </summary>
  internal static TokenInfo ReadMultiLineComment(this StringBuilder value, int startIndex) {
    TokenInfo r = null;
    StringBuilder sb = new StringBuilder();
    if (startIndex + 1 < value.Length && value[startIndex] == '/' && value[startIndex + 1] == '*') {
      int position = startIndex + 2;
      while (position < value.Length) {
        char c = value[position];
        position++;
        if (c == '*' && position < value.Length && value[position] == '/') {
          break;
        }
        sb.Append(c);
      }

      // An unclosed comment runs to the end of the text without an error; position then equals the
      // length and is pulled back to the last index.
      position = Math.Min(value.Length - 1, position);
      r = new TokenInfo(SyntaxKind.MultiLineCommentTrivia, sb.ToString(), value, startIndex, position);
    }
    return r;
  }

  /// <summary>
  /// Returns the token of a comment that starts with "//" and runs to the end of the line.
  /// </summary>
  internal static TokenInfo ReadSingleLineComment(this StringBuilder value, int startIndex) {
    TokenInfo r = null;
    StringBuilder sb = new StringBuilder();
    if (startIndex + 1 < value.Length && value[startIndex] == '/' && value[startIndex + 1] == '/') {
      int position = startIndex + 2;
      while (position < value.Length) {
        char c = value[position];
        position++;
        // For "\r\n" the break leaves position on the '\n'.
        if (c == '\r' && position < value.Length && value[position] == '\n') {
          break;
        }
        if (c == '\n') {
          // After a lone '\n' position is one past it, so stepping back puts position on it too;
          // either way the token ends on the line feed and the value excludes the line break. A
          // '\r' without a following '\n' is kept in the value.
          position--;
          break;
        }
        sb.Append(c);
      }

      // When the line runs to the end of the text, position equals the length and is clamped to
      // the last index.
      position = Math.Min(value.Length - 1, position);
      r = new TokenInfo(SyntaxKind.SingleLineCommentTrivia, sb.ToString(), value, startIndex, position);
    }
    return r;
  }

  /// <summary>
  /// This token can tokenize date-time values which start with "#" followed by a digit and
  /// end with "#".
  /// </summary>
  internal static TokenInfo ReadDateTimeLiteral(this StringBuilder value, int startIndex) {
    TokenInfo r = null;
    StringBuilder sb = new StringBuilder();
    // Only a digit right after '#' starts this literal, so "#region" and other '#' text return
    // null here.
    if (startIndex + 1 < value.Length && value[startIndex] == '#' && value[startIndex + 1] >= '0' && value[startIndex + 1] <= '9') {
      sb.Append(value[startIndex + 1]);
      for (int position = startIndex + 2; position < value.Length; position++) {
        char c = value[position];
        // The value is everything between the two '#' characters, so "#12#" gives 12 with EndIndex
        // on the closing '#'. Without a closing '#' the loop ends and null is returned rather than
        // an error.
        if (c == '#') {
          r = new TokenInfo(SyntaxKind.DateTimeExpression, sb.ToString(), value, startIndex, position);
          break;
        }
        sb.Append(c);
      }
    }
    return r;
  }

  /// <summary>
  /// Returns the token of a "#region" or "#endregion" directive with the text that follows it on the same line.
  /// </summary>
  internal static TokenInfo ReadRegionDirective(this StringBuilder value, int startIndex) {
    TokenInfo r = null;
    StringBuilder sb = new StringBuilder();
    int position;

    // startIndex + 6 < value.Length guarantees all seven characters of "#region" exist; the
    // "#endregion" branch checks its ten characters the same way.
    if (startIndex + 6 < value.Length && value[startIndex] == '#' && value[startIndex + 1] == 'r' && value[startIndex + 2] == 'e' &&
        value[startIndex + 3] == 'g' && value[startIndex + 4] == 'i' && value[startIndex + 5] == 'o' && value[startIndex + 6] == 'n') {
      position = startIndex + 7;
    }
    else if (startIndex + 9 < value.Length && value[startIndex] == '#' && value[startIndex + 1] == 'e' && value[startIndex + 2] == 'n' &&
             value[startIndex + 3] == 'd' && value[startIndex + 4] == 'r' && value[startIndex + 5] == 'e' && value[startIndex + 6] == 'g' &&
             value[startIndex + 7] == 'i' && value[startIndex + 8] == 'o' && value[startIndex + 9] == 'n') {
      position = startIndex + 10;
    }
    else {
      return null;
    }

    // The keyword must be followed by a line break, a space or the end of the text; "#regionX"
    // throws instead of returning null.
    if (position < value.Length &&
        !(value[position] == '\r' && position + 1 < value.Length && value[position + 1] == '\n' || value[position] == '\n' || value[position] == ' ')) {
      throw ErrorFactory.CreateErrorAtPosition("Unexpected text after '#region' or '#endregion' at position {1} near \"{2}\".", value, startIndex);
    }

    // The rest of the line is read like a single-line comment, so the value keeps its leading
    // space: "#region Foo" followed by '\n' gives " Foo" with EndIndex on the '\n'.
    while (position < value.Length) {
      char c = value[position];
      position++;
      if (c == '\r' && position < value.Length && value[position] == '\n') {
        break;
      }
      if (c == '\n') {
        position--;
        break;
      }
      sb.Append(c);
    }

    position = Math.Min(value.Length - 1, position);
    // Both directives give a HashToken whose value is only the trailing text; the text at
    // StartIndex tells them apart.
    r = new TokenInfo(SyntaxKind.HashToken, sb.ToString(), value, startIndex, position);
    return r;
  }

  /// <summary>
  /// This returns the token at the current index as long as the current character sequence is a hexadecimal literal.
  /// A hexadecimal literal starts with "0x" or "0X" and may end with a letter suffix.
  /// </summary>
  internal static TokenInfo ReadHexLiteral(this StringBuilder value, int startIndex) {
    TokenInfo r = null;
    StringBuilder sb = new StringBuilder();
    StringBuilder suffix = null;

    if (startIndex + 1 >= value.Length || value[startIndex] != '0' || value[startIndex + 1] != 'x' && value[startIndex + 1] != 'X') {
      return null;
    }

    // The prefix keeps the case of the x and is stored as RawText, while the value holds only the
    // digits.
    string prefix = string.Concat(value[startIndex], value[startIndex + 1]);
    int position = startIndex + 2;
    bool hasDigits = false;
    bool hasSuffix = false;

    while (position < value.Length) {
      char c = value[position];
      // Letters a to f count as digits, so a suffix only starts at another letter such as u or L;
      // once it has started every later letter joins it and a digit ends the token.
      bool isHexDigit = c >= '0' && c <= '9' || c >= 'a' && c <= 'f' || c >= 'A' && c <= 'F';
      if (isHexDigit && !hasSuffix) {
        hasDigits = true;
        sb.Append(c);
      }
      else if (c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z') {
        if (!hasSuffix) {
          suffix = new StringBuilder();
          hasSuffix = true;
        }
        suffix.Append(c);
      }
      else {
        // Stepping back leaves position on the last character consumed, which becomes EndIndex.
        // For "0x1Fu+" at index 0 the digits are 1F, the suffix is u and EndIndex is 4.
        position--;
        break;
      }

      position++;
    }

    position = Math.Min(value.Length - 1, position);
    // A bare "0x", or "0x" followed straight by a letter beyond f, has no digits and yields null.
    if (hasDigits) {
      // The suffix is looked up in Lexer.KeywordKinds under "{#" + suffix + "}", for example
      // "{#u}", and the result becomes KindHint; with no suffix KindHint is SyntaxKind.Empty.
      r = new TokenInfo(SyntaxKind.Hexadecimal, sb.ToString(), value, startIndex, position) {
        RawText = prefix,
        KindHint = suffix != null ? Lexer.KeywordKinds["{#" + suffix.ToString() + "}"] : SyntaxKind.Empty
      };
    }

    return r;
  }

  /// <summary>
  /// This returns the token of an identifier or keyword, including verbatim identifiers that start with "@"
  /// and identifiers with unicode escape sequences.
  /// </summary>
  internal static TokenInfo ReadIdentifier(this StringBuilder value, int startIndex) {
    TokenInfo r = null;
    StringBuilder sb = new StringBuilder();
    int position = startIndex;
    bool isVerbatim = false;
    bool hasCharacters = false;

    while (position < value.Length) {
      char c = value[position];
      // char.IsLetter admits non-ASCII letters; ASCII digits are accepted only after a letter,
      // underscore or escape has been read.
      if (c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c == '_' || char.IsLetter(c)) {
        hasCharacters = true;
        sb.Append(c);
      }
      else if (c == '\\' && position + 5 < value.Length && value[position + 1] == 'u') {
        if (!isVerbatim) {
          isVerbatim = true;
          sb.Insert(0, '@');
        }
        hasCharacters = true;
        sb.Append(Regex.Unescape(value.ToString(position, 6)));
        position += 5;
      }
      else if (c >= '0' && c <= '9' && hasCharacters) {
        sb.Append(c);
      }
      else if (c == '@' && sb.Length == 0) {
        isVerbatim = true;
        sb.Append(c);
      }
      else {
        // Any other character ends the identifier; stepping back leaves position on the last
        // character taken.
        position--;
        break;
      }

      position++;
    }

    position = Math.Min(value.Length - 1, position);
    // A lone '@', or text starting with a digit, never sets hasCharacters and returns null.
    if (hasCharacters) {
      string s = sb.ToString();
      // The lookup uses the text with its '@', so @class is looked up as @class rather than class;
      // text that is not a key becomes a Literal token.
      r = Lexer.KeywordKinds.TryGetValue(s, out var syntaxKind)
        ? new TokenInfo(syntaxKind, s, value, startIndex, position)
        : new TokenInfo(SyntaxKind.Literal, s, value, startIndex, position);
    }

    return r;
  }

  /// <summary>
  /// This returns the token at the current index as long as the current character sequence is a numeric literal.
  /// A numeric literal can start with numbers or the decimal character ".", can use exponent notation and
  /// may end with a letter suffix.
  /// </summary>
  internal static TokenInfo ReadNumericLiteral(this StringBuilder value, int startIndex) {
    TokenInfo r = null;
    StringBuilder sb = new StringBuilder();
    StringBuilder suffix = null;
    int position = startIndex;
    bool hasDot = false;
    bool hasExponent = false;
    bool hasDigits = false;
    bool hasSuffix = false;

    while (position < value.Length) {
      char c = value[position];
      // Digits are taken until a suffix starts; after that a digit ends the token.
      if (c >= '0' && c <= '9' && !hasSuffix) {
        hasDigits = true;
        sb.Append(c);
      }
      else if (c == '.' && !hasDot && !hasExponent && !hasSuffix &&
               position + 1 < value.Length && value[position + 1] >= '0' && value[position + 1] <= '9') {
        hasDot = true;
        sb.Append(c);
      }
      else if ((c == 'e' || c == 'E') && !hasExponent && !hasSuffix && position + 1 < value.Length &&
               (value[position + 1] == '+' || value[position + 1] == '-' || value[position + 1] >= '0' && value[position + 1] <= '9')) {
        hasExponent = true;
        sb.Append(c);
        position++;
        sb.Append(value[position]);
      }
      else if (c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z') {
        if (!hasSuffix) {
          suffix = new StringBuilder();
          hasSuffix = true;
        }
        suffix.Append(c);
      }
      else {
        position--;
        break;
      }

      position++;
    }

    position = Math.Min(value.Length - 1, position);
    if (hasDigits) {
      // A dot or exponent makes the token Decimal, otherwise Literal. For "1.5e-3f;" the value is
      // 1.5e-3, the suffix is f, the kind is Decimal and EndIndex is on the f.
      r = new TokenInfo(hasDot || hasExponent ? SyntaxKind.Decimal : SyntaxKind.Literal, sb.ToString(), value, startIndex, position) {
        KindHint = suffix != null ? Lexer.KeywordKinds["{#" + suffix.ToString() + "}"] : SyntaxKind.Empty
      };
    }

    return r;
  }

  /// <summary>
  /// This returns the token of the longest known punctuation sequence at the current index.
  /// </summary>
  internal static TokenInfo ReadPunctuation(this StringBuilder value, int startIndex) {
    TokenInfo r = null;
    StringBuilder sb = new StringBuilder();
    int position = startIndex;

    while (position < value.Length) {
      char c = value[position];
      // A quote is kept as the last character of the run and ends it with position on the quote,
      // so the key lookup below can match a run ending in a quote.
      if (c == '\'' || c == '"') {
        sb.Append(c);
        break;
      }

      if (c == '/' && position + 1 < value.Length) {
        if (value[position + 1] == '/' || value[position + 1] == '*') {
          if (sb.Length == 0) {
            sb.Append(c);
            position++;
            sb.Append(value[position]);
            break;
          }

          position--;
          break;
        }
      }

      // These ranges are the printable ASCII characters other than letters, digits and space.
      // position moves past each one taken, so a run reaching the end of the text leaves position
      // equal to the length, which is then clamped.
      if (c >= '!' && c <= '/' || c >= ':' && c <= '@' || c >= '[' && c <= '`' || c >= '{' && c <= '~') {
        sb.Append(c);
        position++;
      }
      else {
        // The character that ended the run is not consumed; stepping back leaves position on the
        // last one appended.
        position--;
        break;
      }
    }

    position = Math.Min(value.Length - 1, position);

    // A run starting with three or more '$' keeps only the text from one character before its last
    // '$'. For $$$$" the last '$' is at index 3, two characters are removed and $$" remains.
    if (sb.Length > 2 && sb[0] == '$' && sb[1] == '$' && sb[2] == '$') {
      int lastDollar = 2;
      for (int index = 3; index < sb.Length; index++) {
        if (sb[index] == '$') {
          lastDollar = index;
        }
      }
      sb = sb.Remove(0, lastDollar - 1);
    }

    // The longest prefix of the run that is a key of Lexer.KeywordKinds wins: each miss drops the
    // last character and moves position back one. For a run +- where only + were a key, the token
    // would be + ending one index earlier. If no prefix is a key, null is returned.
    while (r == null && sb.Length > 0) {
      string s = sb.ToString();
      if (Lexer.KeywordKinds.TryGetValue(s, out var syntaxKind)) {
        r = new TokenInfo(syntaxKind, s, value, startIndex, position);
      }
      else {
        sb.Remove(sb.Length - 1, 1);
        position--;
      }
    }

    return r;
  }

  /// <summary>
  /// Returns the token of a verbatim string literal that starts with "@" and a quote.
  /// </summary>
  internal static TokenInfo ReadVerbatimString(this StringBuilder value, int startIndex, int offset = 0) {
    TokenInfo r = null;
    StringBuilder sb = new StringBuilder();

    // offset is the number of characters between the '@' and the opening quote; it is 1 for a
    // literal written @$", so the '$' is skipped.
    if (startIndex + 1 + offset < value.Length && value[startIndex] == '@' && value[startIndex + 1 + offset] == '"') {
      int position = startIndex + 2 + offset;
      for (; position < value.Length; position++) {
        char c = value[position];
        // A doubled quote stands for one quote in the value; backslashes get no escape handling
        // here.
        if (c == '"' && position + 1 < value.Length && value[position + 1] == '"') {
          sb.Append(c);
          position++;
        }
        else if (c == '"') {
          r = new TokenInfo(SyntaxKind.String, sb.ToString(), value, startIndex, position);
          break;
        }
        else {
          sb.Append(c);
        }
      }

      // Reaching the end of the text without a closing quote is an error, while a missing opening
      // quote only yields null.
      if (r == null) {
        throw ErrorFactory.CreateErrorAtPosition("Unexpected end of string with unclosed string at position {1} near \"{2}\".", value, startIndex);
      }
    }

    return r;
  }

  /// <summary>
  /// Returns the token of a verbatim character literal that starts with "@" and a single quote.
  /// </summary>
  internal static TokenInfo ReadVerbatimChar(this StringBuilder value, int startIndex, int offset = 0) {
    TokenInfo r = null;
    StringBuilder sb = new StringBuilder();

    // Works like ReadVerbatimString with single quotes; the result is always a String token, even
    // for a single character.
    if (startIndex + 1 + offset < value.Length && value[startIndex] == '@' && value[startIndex + 1 + offset] == '\'') {
      int position = startIndex + 2 + offset;
      for (; position < value.Length; position++) {
        char c = value[position];
        if (c == '\'' && position + 1 < value.Length && value[position + 1] == '\'') {
          sb.Append(c);
          position++;
        }
        else if (c == '\'') {
          r = new TokenInfo(SyntaxKind.String, sb.ToString(), value, startIndex, position);
          break;
        }
        else {
          sb.Append(c);
        }
      }

      if (r == null) {
        throw ErrorFactory.CreateErrorAtPosition("Unexpected end of string with unclosed string at position {1} near \"{2}\".", value, startIndex);
      }
    }

    return r;
  }

  /// <summary>
  /// Tokenizes an interpolated string literal: $"...", $@"..." or @$"...".
  /// </summary>
  internal static List<TokenInfo> ReadInterpolatedString(this StringBuilder textStringBuilder, int startIndex) {
    List<TokenInfo> result = null;
    // Fewer than two characters from startIndex cannot begin an interpolated string.
    if (startIndex + 1 >= textStringBuilder.Length) {
      return null;
    }

    char first = textStringBuilder[startIndex];
    char second = textStringBuilder[startIndex + 1];
    TokenInfo token = null;

    // For $" the reader starts on the quote, which becomes the token's StartIndex, and
    // isInterpolated makes it track holes.
    if (first == '$' && second == '"') {
      token = textStringBuilder.ReadStringLiteral(startIndex + 1, false, true);
    }
    else if (first == '$' && second == '@') {
      token = textStringBuilder.ReadVerbatimString(startIndex + 1, 0);
    }
    else if (first == '@' && second == '$') {
      token = textStringBuilder.ReadVerbatimString(startIndex, 1);
    }

    // Any other pair of characters leaves the token null and the method returns null; otherwise
    // holes open and close with single braces.
    if (token != null) {
      result = token.SplitInterpolation(1);
    }
    return result;
  }

  /// <summary>
  /// Tokenizes an interpolated character literal: $'...', $@'...' or @$'...'.
  /// </summary>
  internal static List<TokenInfo> ReadInterpolatedChar(this StringBuilder textStringBuilder, int startIndex) {
    List<TokenInfo> result = null;
    if (startIndex + 1 >= textStringBuilder.Length) {
      return null;
    }

    char first = textStringBuilder[startIndex];
    char second = textStringBuilder[startIndex + 1];
    TokenInfo token = null;

    // Mirrors ReadInterpolatedString for single quotes; isRaw false lets $'...' use the regular
    // escape rules.
    if (first == '$' && second == '\'') {
      token = textStringBuilder.ReadRawCharLiteral(startIndex + 1, false);
    }
    else if (first == '$' && second == '@') {
      token = textStringBuilder.ReadVerbatimChar(startIndex + 1, 0);
    }
    else if (first == '@' && second == '$') {
      token = textStringBuilder.ReadVerbatimChar(startIndex, 1);
    }

    if (token != null) {
      result = token.SplitInterpolation(1);
    }
    return result;
  }

  /// <summary>
  /// This returns the token at the current index as long as the current character sequence is a string literal.
  /// It can tokenize regular strings and raw strings.
  /// </summary>
  internal static TokenInfo ReadStringLiteral(this StringBuilder value, int startIndex, bool isRaw, bool isInterpolated) {
    TokenInfo r = null;
    StringBuilder sb = new StringBuilder();
    int braceDepth = 0;
    bool inNestedString = false;

    if (startIndex < value.Length && value[startIndex] == '"') {
      int position = startIndex + 1;
      int quoteCount = 1;
      // The run of opening quotes decides the form: one quote is a regular string, and three or
      // more a raw string closed by the same number of quotes.
      while (position < value.Length && value[position] == '"') {
        quoteCount++;
        position++;
      }
      // Two quotes are an empty regular string, not a raw delimiter: position steps back to the
      // second quote, which the loop reads as the closing one, so "" gives an empty value with
      // EndIndex on the second quote.
      if (quoteCount == 2) {
        quoteCount = 1;
        position--;
      }
      // isRaw demands a raw delimiter; a call with isRaw false still reads a raw literal when
      // three or more quotes are present.
      if (isRaw && quoteCount == 1) {
        throw ErrorFactory.CreateEvalException(@"Not enough quotes for raw string literal. The error happened at position {1} near ""{2}"".",
                                             value, value.ToString(position, value.Length - position), position, null);
      }

      for (; position < value.Length; position++) {
        char c = value[position];
        if (quoteCount == 1) {
          // Only the escapes listed in EscapeSequences are decoded here; a backslash before any
          // other character except u is appended as it stands and the next character is read
          // normally.
          if (c == '\\' && position + 1 < value.Length && (
              value[position + 1] == '\\' ||
              value[position + 1] == '"' ||
              value[position + 1] == '0' ||
              value[position + 1] == 'a' ||
              value[position + 1] == 'b' ||
              value[position + 1] == 'f' ||
              value[position + 1] == 'n' ||
              value[position + 1] == 'r' ||
              value[position + 1] == 't' ||
              value[position + 1] == 'v')) {
            // Inside a string nested within a hole, the backslash is kept along with the escape
            // character. The nested literal is read again later by ReadNextToken on this value, so
            // it must stay in escaped form there.
            if (isInterpolated && inNestedString) {
              sb.Append(c);
              sb.Append(value[position + 1]);
            }
            else {
              sb.Append(EscapeSequences[new string(new[] { c, value[position + 1] })]);
            }
            position++;
            continue;
          }

          if (c == '\\' && position + 1 < value.Length && value[position + 1] == 'u') {
            if (position + 5 >= value.Length) {
              throw ErrorFactory.CreateEvalException(@"Unrecognized escape sequence ""{0}"" at position {1} near ""{2}"".",
                                                   value, value.ToString(position, value.Length - position), position, null);
            }
            string escape = value.ToString(position, 6);
            sb.Append(Regex.Unescape(escape));
            position += 5;
            continue;
          }

          if (c == '"') {
            // Inside a hole, a quote belongs to a nested string: it is kept in the value and flips
            // inNestedString instead of closing the literal. For $"a{f("x")}b" the value becomes
            // a{f("x")}b and the literal ends at the quote after b.
            if (isInterpolated && braceDepth != 0) {
              sb.Append(EscapeSequences[new string(new[] { '\\', c })]);
              inNestedString = !inNestedString;
              continue;
            }

            r = new TokenInfo(SyntaxKind.String, sb.ToString(), value, startIndex, position);
            break;
          }

          // A doubled brace is copied as both characters so SplitInterpolation still sees it as
          // escaped. A single '{' outside a nested string opens a hole; braces inside a nested
          // string are copied without changing braceDepth.
          if (isInterpolated && c == '{') {
            sb.Append(c);
            if (position + 1 < value.Length && value[position + 1] == '{') {
              sb.Append(value[position + 1]);
              position++;
            }
            else if (!inNestedString) {
              braceDepth++;
            }
          }
          else if (isInterpolated && c == '}') {
            sb.Append(c);
            if (position + 1 < value.Length && value[position + 1] == '}') {
              sb.Append(value[position + 1]);
              position++;
            }
            else if (braceDepth > 0) {
              if (!inNestedString) {
                braceDepth--;
              }
            }
          }
          else {
            sb.Append(c);
          }
        }
        else if (c == '"' && position + quoteCount <= value.Length &&
                 value.ToString(position, quoteCount) == new string('"', quoteCount)) {
          // A raw literal gets no escape or hole processing; the first run of quoteCount quotes
          // closes it, and ReadRawStringLiteral builds the token from startIndex to the last of
          // those quotes.
          r = value.ReadRawStringLiteral(startIndex, position + quoteCount - 1, quoteCount);
          break;
        }
      }

      // Running out of text in either form throws rather than returning null.
      if (r == null) {
        throw ErrorFactory.CreateErrorAtPosition(@"Unexpected end of string with unclosed string at position {1} near ""{2}"".", value, startIndex);
      }
    }
    return r;
  }

  /// <summary>
  /// This returns the token at the current index as long as the current character sequence is a character literal.
  /// It can tokenize regular and raw character literals; a literal with more than one character becomes a string.
  /// </summary>
  internal static TokenInfo ReadRawCharLiteral(this StringBuilder value, int startIndex, bool isRaw) {
    TokenInfo r = null;
    StringBuilder sb = new StringBuilder();

    // Reads like ReadStringLiteral with single quotes and without hole tracking; the escape list
    // accepts \' in place of \".
    if (startIndex < value.Length && value[startIndex] == '\'') {
      int position = startIndex + 1;
      int quoteCount = 1;
      while (position < value.Length && value[position] == '\'') {
        quoteCount++;
        position++;
      }
      if (quoteCount == 2) {
        quoteCount = 1;
        position--;
      }
      if (isRaw && quoteCount == 1) {
        throw ErrorFactory.CreateEvalException(@"Not enough quotes for raw string literal. The error happened at position {1} near ""{2}"".",
                                             value, value.ToString(position, value.Length - position), position, null);
      }

      for (; position < value.Length; position++) {
        char c = value[position];
        if (quoteCount == 1) {
          if (c == '\\' && position + 1 < value.Length && (
              value[position + 1] == '\\' ||
              value[position + 1] == '\'' ||
              value[position + 1] == '0' ||
              value[position + 1] == 'a' ||
              value[position + 1] == 'b' ||
              value[position + 1] == 'f' ||
              value[position + 1] == 'n' ||
              value[position + 1] == 'r' ||
              value[position + 1] == 't' ||
              value[position + 1] == 'v')) {
            sb.Append(EscapeSequences[new string(new[] { c, value[position + 1] })]);
            position++;
            continue;
          }

          if (c == '\\' && position + 1 < value.Length && value[position + 1] == 'u') {
            if (position + 5 >= value.Length) {
              throw ErrorFactory.CreateEvalException(@"Unrecognized escape sequence ""{0}"" at position {1} near ""{2}"".",
                                                   value, value.ToString(position, value.Length - position), position, null);
            }
            string escape = value.ToString(position, 6);
            sb.Append(Regex.Unescape(escape));
            position += 5;
            continue;
          }

          if (c == '\'') {
            string s = sb.ToString();
            // One character after decoding gives a CharacterLiteralToken; none or several give a
            // String, so 'ab' is a String with value ab and '' an empty String.
            r = new TokenInfo(s.Length == 1 ? SyntaxKind.CharacterLiteralToken : SyntaxKind.String, s, value, startIndex, position);
            break;
          }

          sb.Append(c);
        }
        else if (c == '\'' && position + quoteCount <= value.Length &&
                 value.ToString(position, quoteCount) == new string('\'', quoteCount)) {
          // A raw form closed by quoteCount single quotes is built by ReadRawStringLiteral and is
          // always a String token.
          r = value.ReadRawStringLiteral(startIndex, position + quoteCount - 1, quoteCount);
          break;
        }
      }

      if (r == null) {
        throw ErrorFactory.CreateErrorAtPosition(@"Unexpected end of string with unclosed string at position {1} near ""{2}"".", value, startIndex);
      }
    }

    return r;
  }

  /// <summary>
  /// Splits the value of an interpolated string token into the tokens of a string.Format call.
  /// </summary>
  /// <param name="i">The string token to split.</param>
  /// <param name="s">The number of braces that open and close an interpolation.</param>
  /// <returns>The list of tokens of the string.Format call.</returns>
  internal static List<TokenInfo> SplitInterpolation(this TokenInfo i, int s = 1) {
    // stringList collects one token list per hole, and sb builds the format string in which each
    // hole becomes a numbered item.
    List<List<TokenInfo>> stringList = new List<List<TokenInfo>>();
    StringBuilder sb = new StringBuilder();
    List<TokenInfo> l = new List<TokenInfo>();
    // The scan runs over the token's decoded value, so tokens read from holes carry indexes into
    // that value, not into the source text.
    StringBuilder value = new StringBuilder(i.Value);
    int position = 0;
    int startIndex = i.StartIndex;
    // Every token this method creates carries the StartIndex and EndIndex of the whole literal.
    int endIndex = i.EndIndex;
    bool isFormatSpecifier = false;

    while (position < value.Length) {
      char c = value[position];

      // With single braces a doubled '{' is literal text and is copied as "{{", which
      // string.Format also reads as one brace.
      if (s == 1 && c == '{' && position + 1 < value.Length && value[position + 1] == '{') {
        sb.Append(c);
        position++;
        sb.Append(c);
      }
      else if (c == '{' && (s == 1 || position + s <= value.Length && value.ToString(position, s) == new string('{', s))) {
        position += s;
        // One more '{' after the s opening braces is a literal brace; it is written as "{{" ahead
        // of the format item so string.Format prints one '{'.
        if (s > 1 && value[position] == '{') {
          sb.Append(c);
          sb.Append(c);
          position++;
        }

        List<TokenInfo> tokens = new List<TokenInfo>();
        List<TokenInfo> formattingTokens = new List<TokenInfo>();
        int innerParenthesisCount = 0;
        int braceCount = 1;
        int lastPosition = -1;

        while (true) {
          // If a pass ends without moving position, reading this hole is stuck, so it throws
          // instead of looping forever.
          if (position == lastPosition) {
            throw new Exception("Unexpected general error occured.");
          }

          lastPosition = position;

          // Only the space character is skipped here; other white space is skipped by
          // ReadNextToken itself.
          if (position < value.Length && value[position] == ' ') {
            // A space inside the format, such as in "dd MM yyyy", belongs to the format.
            if (isFormatSpecifier) {
              formattingTokens.Add(new TokenInfo(SyntaxKind.Trivia, " ", value, position, position));
            }
            position++;
            continue;
          }

          TokenInfo t = value.ReadNextToken(position);
          // Running out of text ends the hole without a closing brace; it then adds neither a
          // format item nor an argument.
          if (t == null) {
            break;
          }

          List<TokenInfo> expandedTokens = null;
          if (!isFormatSpecifier) {
            // Expression tokens go through Lexer.ExpandToken, which may also replace t through the
            // ref argument; format text is kept as read.
            expandedTokens = Lexer.ExpandToken(value, ref t).ToList();
          }

          // Braces inside the expression, such as those of a collection initializer, raise and
          // lower braceCount, so only the brace matching the opening one ends the hole.
          if (t.Kind == SyntaxKind.OpenBraceToken) {
            braceCount++;
          }
          else if (t.Kind == SyntaxKind.CloseBraceToken) {
            braceCount--;
          }

          if (t.Kind == SyntaxKind.CloseBraceToken && braceCount == 0) {
            // Each pass reads from position and moves it past the token read; the first pass
            // starts at the closing brace already counted, and the increment at the end of the
            // outer loop moves past the last one.
            if (s > 1) {
              for (int j = 1; j < s; j++) {
                t = value.ReadNextToken(position);
                position = t.EndIndex + 1;
                if (t == null || t.Kind != SyntaxKind.CloseBraceToken) {
                  throw new Exception("The interpolation must end with the same number of closing braces as the number of '$' characters that the raw string literal started with.");
                }
              }
            }

            // The item number is the count of holes already finished, so holes are numbered 0, 1,
            // 2 in order of appearance.
            sb.Append("{");
            sb.Append(stringList.Count);

            // When a hole ends with a comma or colon followed by one more token, such as an
            // alignment after a comma, those two tokens move from the expression into the format
            // item.
            if (tokens.Count > 2) {
              if (tokens[tokens.Count - 2].Kind == SyntaxKind.CommaToken || tokens[tokens.Count - 2].Kind == SyntaxKind.ColonToken) {
                sb.Append(tokens[tokens.Count - 2]);
                sb.Append(tokens[tokens.Count - 1]);
                tokens.RemoveRange(tokens.Count - 2, 2);
              }
            }

            sb.Append("}");

            // With a format, the expression becomes (expr).ToString("format") and the item stays
            // plain, so {d:HH mm} yields {0} with the argument (d).ToString("HH mm"); the format
            // text is the values of the format tokens joined without separators, spaces included.
            if (isFormatSpecifier) {
              isFormatSpecifier = false;

              // A colon with nothing after it before the closing brace throws.
              if (formattingTokens.Count == 0) {
                throw new Exception("Oops! no format token has been from in the 'TokenizeStringTokenInterpolation' method.");
              }

              List<TokenInfo> formattedTokens = new List<TokenInfo> {
                new TokenInfo(SyntaxKind.OpenParenToken, "(", value, startIndex, endIndex)
              };
              formattedTokens.AddRange(tokens.ToList());
              formattedTokens.Add(new TokenInfo(SyntaxKind.CloseParenToken, ")", sb, startIndex, endIndex));
              formattedTokens.Add(new TokenInfo(SyntaxKind.DotToken, ".", value, startIndex, endIndex));
              formattedTokens.Add(new TokenInfo(SyntaxKind.Literal, "ToString", value, startIndex, endIndex));
              formattedTokens.Add(new TokenInfo(SyntaxKind.OpenParenToken, "(", value, startIndex, endIndex));
              formattedTokens.Add(new TokenInfo(SyntaxKind.String, string.Join("", formattingTokens.Select(j => j.Value)), value, startIndex, endIndex));
              formattedTokens.Add(new TokenInfo(SyntaxKind.CloseParenToken, ")", sb, startIndex, endIndex));
              tokens = formattedTokens;
            }

            stringList.Add(tokens);
            break;
          }

          // Only a colon outside parentheses starts a format specifier. A colon inside a call such
          // as f(a ? b : c) stays part of the expression, and one inside the format, such as in
          // HH:mm, belongs to the format.
          if (t.Kind == SyntaxKind.ColonToken && innerParenthesisCount == 0 && !isFormatSpecifier) {
            // The colon itself is not kept; from here on tokens go to formattingTokens.
            isFormatSpecifier = true;
            position = t.EndIndex + 1;
            continue;
          }

          if (isFormatSpecifier) {
            formattingTokens.Add(t);
          }
          else {
            if (t.Kind == SyntaxKind.OpenParenToken) {
              innerParenthesisCount++;
            }
            // The depth never drops below zero, so a stray ')' does not hide a later format colon.
            if (t.Kind == SyntaxKind.CloseParenToken && innerParenthesisCount > 0) {
              innerParenthesisCount--;
            }
            tokens.AddRange(expandedTokens);
          }

          // Both expression and format reading continue right after the token just read.
          position = t.EndIndex + 1;
        }
      }
      else if (s > 1 && c == '{') {
        // With s above 1, a single brace that does not open a hole is literal text and is doubled
        // so string.Format prints it once; a '}' is doubled the same way.
        sb.Append(c);
        sb.Append(c);
      }
      else if (s > 1 && c == '}') {
        sb.Append(c);
        sb.Append(c);
      }
      else {
        // With s equal to 1, single '}' and all other characters are copied unchanged, so "}}"
        // stays escaped for string.Format.
        sb.Append(c);
      }

      position++;
    }

    // The result reads string . Format ( "format" followed, for each hole, by a comma and the
    // hole's tokens between an AnonymousBodyContainer and a CloseBraceToken, then ). For a value
    // a{x}b with s equal to 1 that is string.Format("a{0}b", {x}).
    l.Add(new TokenInfo(SyntaxKind.StringKeyword, "string", value, startIndex, endIndex));
    l.Add(new TokenInfo(SyntaxKind.DotToken, ".", value, startIndex, endIndex));
    l.Add(new TokenInfo(SyntaxKind.Literal, "Format", value, startIndex, endIndex));
    l.Add(new TokenInfo(SyntaxKind.OpenParenToken, "(", value, startIndex, endIndex));
    l.Add(new TokenInfo(SyntaxKind.String, sb.ToString(), value, startIndex, endIndex));
    foreach (var j in stringList) {
      l.Add(new TokenInfo(SyntaxKind.CommaToken, ",", value, startIndex, endIndex));
      l.Add(new TokenInfo(SyntaxKind.AnonymousBodyContainer, "{", value, startIndex, endIndex));
      l.AddRange(j);
      l.Add(new TokenInfo(SyntaxKind.CloseBraceToken, "}", value, startIndex, endIndex));
    }
    l.Add(new TokenInfo(SyntaxKind.CloseParenToken, ")", sb, startIndex, endIndex));
    return l;
  }

  /// <summary>
  /// This token can tokenize time values which start with "##" followed by a digit and
  /// end with "##".
  /// </summary>
  internal static TokenInfo ReadTimeLiteral(this StringBuilder value, int startIndex) {
    TokenInfo r = null;
    StringBuilder sb = new StringBuilder();
    // Needs "##" and then a digit; a single '#' followed by a digit is the form
    // ReadDateTimeLiteral reads.
    if (startIndex + 2 < value.Length && value[startIndex] == '#' && value[startIndex + 1] == '#' &&
        value[startIndex + 2] >= '0' && value[startIndex + 2] <= '9') {
      sb.Append(value[startIndex + 2]);
      for (int position = startIndex + 3; position < value.Length; position++) {
        char c = value[position];
        // The first "##" after the start closes the literal, and position moves to its second '#',
        // which becomes EndIndex; a lone '#' inside is kept in the value. For "##12##" the value
        // is 12, and without a closing pair null is returned.
        if (c == '#' && position + 1 < value.Length && value[position + 1] == '#') {
          position++;
          r = new TokenInfo(SyntaxKind.TimeExpression, sb.ToString(), value, startIndex, position);
          break;
        }
        sb.Append(c);
      }
    }
    return r;
  }

  /// <summary>
  /// Returns the next token at or after the given position, skipping white space.
  /// </summary>
  internal static TokenInfo ReadNextToken(this StringBuilder textStringBuilder, int position) {
    // At or past the end of the text there is no token and null is returned.
    if (position >= textStringBuilder.Length) {
      return null;
    }

    int startIndex = position;
    char c = textStringBuilder[startIndex];
    // Spaces, tabs, carriage returns and line feeds are skipped; if only these remain, a Trivia
    // token with a null value and both indexes equal to the text length is returned instead of
    // null.
    while (c == ' ' || c == '\r' || c == '\n' || c == '\t') {
      startIndex++;
      if (startIndex >= textStringBuilder.Length) {
        return new TokenInfo(SyntaxKind.Trivia, null, textStringBuilder, startIndex, startIndex);
      }
      c = textStringBuilder[startIndex];
    }

    TokenInfo r = null;
    // A '.' starts a number only when a digit follows, as in .5; otherwise it is punctuation such
    // as a member access.
    if (c == '.') {
      if (startIndex + 1 < textStringBuilder.Length && textStringBuilder[startIndex + 1] >= '0' && textStringBuilder[startIndex + 1] <= '9') {
        r = textStringBuilder.ReadNumericLiteral(startIndex);
      }
      else {
        r = textStringBuilder.ReadPunctuation(startIndex);
      }
    }
    else if (c == '0') {
      // A '0' followed by x or X goes to ReadHexLiteral, which returns null when no hex digit
      // follows.
      if (startIndex + 1 < textStringBuilder.Length &&
          (textStringBuilder[startIndex + 1] == 'x' || textStringBuilder[startIndex + 1] == 'X')) {
        r = textStringBuilder.ReadHexLiteral(startIndex);
      }
      else {
        r = textStringBuilder.ReadNumericLiteral(startIndex);
      }
    }
    else if (c >= '0' && c <= '9') {
      r = textStringBuilder.ReadNumericLiteral(startIndex);
    }
    else if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || char.IsLetter(c)) {
      r = textStringBuilder.ReadIdentifier(startIndex);
    }
    else if (c == '@') {
      // '@' starts a verbatim identifier only before an underscore or ASCII letter; anything else
      // after it, such as a quote, is read as punctuation.
      if (startIndex + 1 < textStringBuilder.Length &&
          (textStringBuilder[startIndex + 1] == '_' || (textStringBuilder[startIndex + 1] >= 'a' && textStringBuilder[startIndex + 1] <= 'z') ||
                                                       (textStringBuilder[startIndex + 1] >= 'A' && textStringBuilder[startIndex + 1] <= 'Z'))) {
        TokenInfo t = textStringBuilder.ReadIdentifier(startIndex);
        if (t != null) {
          // The '@' is removed only after the keyword lookup inside ReadIdentifier, so @class
          // comes back as a Literal token with value class.
          t.Value = t.Value.Substring(1);
        }
        r = t ?? textStringBuilder.ReadPunctuation(startIndex);
      }
      else {
        r = textStringBuilder.ReadPunctuation(startIndex);
      }
    }
    else if (c == '_') {
      // '_' before a space, underscore, letter or digit is read as an identifier such as _ or _a;
      // before anything else it is read as punctuation, whose ranges include '_'.
      if (startIndex + 1 < textStringBuilder.Length && (
          textStringBuilder[startIndex + 1] == ' ' ||
          textStringBuilder[startIndex + 1] == '_' ||
          (textStringBuilder[startIndex + 1] >= 'a' && textStringBuilder[startIndex + 1] <= 'z') ||
          (textStringBuilder[startIndex + 1] >= 'A' && textStringBuilder[startIndex + 1] <= 'Z') ||
          (textStringBuilder[startIndex + 1] >= '0' && textStringBuilder[startIndex + 1] <= '9'))) {
        r = textStringBuilder.ReadIdentifier(startIndex) ?? textStringBuilder.ReadPunctuation(startIndex);
      }
      else {
        r = textStringBuilder.ReadPunctuation(startIndex);
      }
    }
    else if (c >= '!' && c <= '/' || c >= ':' && c <= '@' || c >= '[' && c <= '`' || c >= '{' && c <= '~') {
      // The remaining printable ASCII characters, including quotes, '$' and '#', are read as
      // punctuation.
      r = textStringBuilder.ReadPunctuation(startIndex);
    }
    else {
      // Any other character, such as a control character other than the skipped white space or a
      // non-letter outside ASCII, is an error.
      throw ErrorFactory.CreateEvalException(@"Unsupported character '{0}' at position {1} near ""{2}"".",
                                           textStringBuilder, c.ToString(), startIndex, null);
    }

    return r;
  }

  #endregion
}
