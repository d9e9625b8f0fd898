/*
 * Looks up entries by key in a flat token list shaped like a braced list of "key": value pairs
 * separated by commas. FindTokenIndex locates a key token at nesting level one. ReadValueAfter and
 * TakeBracedBlock both start scanning from that index: the first returns the scalar after the
 * key's colon, the second the tokens of the next brace block. A missing key or a failed scan
 * yields null.
 */
using System.Collections.Generic;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeAnalysis.CSharp;

namespace Z.Expressions;

/// <summary>Utility class to extract case branches from switch expression tokens.</summary>
internal class TokenLocator
{
  /// <summary>Extract the first braced block that follows the token matching value.</summary>
  public static List<TokenInfo> TakeBracedBlock(List<TokenInfo> tokens, string value)
  {
    var braceStart = -1;
    var braceEnd = -1;
    var braceDepth = 0;
    // The scan starts at the key token itself, so if the key's value is not a block, the brace
    // found belongs to a later entry.
    var index = FindTokenIndex(tokens, value);

    if (index == -1) return null;

    for (int i = index; i < tokens.Count; i++)
    {
      var t = tokens[i];

      if (braceStart == -1)
      {
        if (t.Kind == SyntaxKind.OpenBraceToken)
        {
          braceStart = i;
          braceDepth++;
        }
      }
      else
      {
        if (braceEnd == -1)
        {
          if (t.Kind == SyntaxKind.OpenBraceToken)
          {
            braceDepth++;
          }
          else if (t.Kind == SyntaxKind.CloseBraceToken)
          {
            // Only braces change the depth; brackets and parens inside the block pass through. For
            // { a { b } c }, the inner close drops depth from 2 to 1 and the outer close ends the
            // block.
            if (braceDepth > 1)
            {
              braceDepth--;
            }
            else
            {
              braceEnd = i;
              break;
            }
          }
        }
      }
    }

    // Null when no open brace follows the key or the block never closes.
    if (braceStart == -1 || braceEnd == -1) return null;

    // The range includes both braces: braceStart 3 and braceEnd 7 give 5 tokens.
    return tokens.GetRange(braceStart, braceEnd - braceStart + 1);
  }

  /// <summary>Extract the first string or literal value after the colon (:) that follows the token matching value.</summary>
  public static string ReadValueAfter(List<TokenInfo> tokens, string value)
  {
    var i = FindTokenIndex(tokens, value);

    if (i == -1) return null;

    var nextCase = true;

    string result = null;

    for (var j = i; j < tokens.Count; j++)
    {
      var t = tokens[j];

      // Any brace, bracket or paren stops the search, so a block or list value yields null rather
      // than a literal inside it.
      var noSkip = t.Kind switch
      {
        SyntaxKind.OpenBraceToken or SyntaxKind.CloseBraceToken or SyntaxKind.OpenParenToken or SyntaxKind.CloseBracketToken or SyntaxKind.OpenBracketToken or SyntaxKind.CloseParenToken => true,
        _ => false,
      };

      if (noSkip)
      {
        break;
      }

      // Tokens are skipped up to and including the first colon; the key itself sits at index i.
      if (nextCase)
      {
        if (t.Kind == SyntaxKind.ColonToken)
        {
          nextCase = false;
        }
        continue;
      }

      if ((t.Kind == SyntaxKind.String || t.Kind == SyntaxKind.Literal))
      {
        result = t.Value;
        break;
      }
    }

    return result;
  }

  /// <summary>
  /// Returns the index of the last level-one literal in key position that equals value, or -1 if
  /// none does.
  /// </summary>
  public static int FindTokenIndex(List<TokenInfo> tokens, string value)
  {
    var braceLevel = 0;
    var wait = false;
    var j = -1;
    for (var i = 0; i < tokens.Count; i++)
    {
      var t = tokens[i];
      // A mismatch sets wait so the entry's value is not compared. A match leaves wait false, so
      // the literal after it is compared too.
      if ((t.Kind == SyntaxKind.String || t.Kind == SyntaxKind.Literal) &&
        (braceLevel == 1 && !wait))
      {
        if (t.Value != value)
        {
          wait = true;
          continue;
        }
        else
        {
          j = i;
          continue;
        }
      }
      // A comma at level one ends the entry, putting the next literal back in key position.
      if (braceLevel == 1 && wait && t.Kind == SyntaxKind.CommaToken)
      {
        wait = false;
        continue;
      }
      // Braces, brackets and parens all share one level counter.
      if (t.Kind == SyntaxKind.OpenBraceToken || t.Kind == SyntaxKind.OpenBracketToken || t.Kind == SyntaxKind.OpenParenToken)
      {
        braceLevel++;
      }
      else if (t.Kind == SyntaxKind.CloseBraceToken || t.Kind == SyntaxKind.CloseBracketToken || t.Kind == SyntaxKind.CloseParenToken)
      {
        braceLevel--;
      }
    }

    if (j == -1)
    {
      return -1;
    }

    return j;
  }
}
