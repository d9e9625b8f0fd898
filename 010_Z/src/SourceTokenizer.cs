/*
 * Turns source text into a flat list of TokenInfo entries. EnumerateTokens walks a StringBuilder
 * from the start, asks TokenizerExtensions.ReadNextToken for the token at the current offset, and
 * passes it to ReadTokenParts. ReadTokenParts widens quoted literals, comments and hash-led text
 * to their full extent, expands interpolated forms into the parts their readers return, and drops
 * comments and preprocessor directives. The scan then resumes one past the end of whatever token
 * ReadTokenParts hands back through its ref parameter. KeywordKinds is a shared static table from
 * keyword, punctuation and prefix text to SyntaxKind, and InternalPublic.Tokens can read or
 * replace it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Text;
using Z.Expressions;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeAnalysis.CSharp;

// ReSharper disable InconsistentNaming

#pragma warning disable 1591
#pragma warning disable 1573
#pragma warning disable 0659
#pragma warning disable 162
#pragma warning disable 219
#pragma warning disable 660
#pragma warning disable 661
// ReSharper disable RedundantUsingDirective
#pragma warning disable IDE0079
// ReSharper disable RedundantNameQualifier

using System.Runtime;
using System.Security;

/// <summary>
/// Has only static members, so the one piece of state shared between calls is the KeywordKinds
/// table.
/// </summary>
internal class SourceTokenizer { // Lexer

  /// <summary>Support method for Lexer.</summary>
  internal static List<TokenInfo> Tokenize(string text) {
    // Wraps the text in a new StringBuilder and passes true, so an offset where ReadNextToken
    // finds nothing is stepped over instead of reaching ReadTokenParts; ToList then copies the
    // finished list that EnumerateTokens returns.
    return EnumerateTokens(new System.Text.StringBuilder(text), true).ToList();
  }

  /// <summary>
  /// Builds the whole list before returning, so despite the IEnumerable return type nothing is
  /// deferred: the source is scanned fully during the call, and the exception for a run of '@' and
  /// '$' characters surfaces there. With skipNullTokens left false, whatever ReadNextToken returns
  /// goes straight to ReadTokenParts, which reads its Kind.
  /// </summary>
  internal static IEnumerable<TokenInfo> EnumerateTokens(System.Text.StringBuilder source, bool skipNullTokens = false) {
    int position = 0;
    TokenInfo tokenInfo = null;
    var tokens = new List<TokenInfo>();

    // An empty builder skips the loop and returns an empty list without calling ReadNextToken.
    while (position < source.Length) {
      tokenInfo = TokenizerExtensions.ReadNextToken(source, position);

      if (skipNullTokens) {
        if (tokenInfo == null) {
          // Advancing by one keeps the loop moving when nothing is recognized: a null at offset 3
          // leads to the next attempt at offset 4.
          position++;
          continue;
        }
      }

      var infos = ReadTokenParts(source, ref tokenInfo);
      tokens.AddRange(infos);
      // ReadTokenParts may swap in the full token (whole string or comment), so the scan resumes
      // after its end, endPosition; reading tokenInfo before that call would rescan the string's contents.
      position = tokenInfo.endPosition + 1;
    }

    return tokens;
  }

  /// <summary>
  /// Turns one recognized token into the tokens to emit and, through the ref parameter, into the
  /// token whose endPosition marks where the consumed text ends. The returned list is empty for
  /// trivia, comments and directives, holds one token for plain tokens and widened literals, and
  /// holds the readers' parts for interpolated forms; an '@' and '$' run throws instead.
  /// </summary>
  internal static IEnumerable<TokenInfo> ReadTokenParts(System.Text.StringBuilder source, ref TokenInfo token) {
    var tokens = new List<TokenInfo>();

    bool valid = true;

    // Every case ends in one of three ways: break keeps token, a jump to the Trivia case drops it,
    // or a throw aborts the scan.
    switch (token.Kind) {
      #region Comments

      // Every case that jumps here has either discarded its text or already added its parts, so
      // clearing valid keeps token out of the result.
      case SyntaxKind.Trivia:
        valid = false;
        goto endOfWhile;

      case SyntaxKind.SingleLineCommentTrivia:
        // The two-character opener is replaced by a token spanning the whole comment so the caller
        // resumes after it, and the Trivia jump then drops it.
        token = TokenizerExtensions.ReadSingleLineComment(source, token.startPosition);
        goto case SyntaxKind.Trivia;

      case SyntaxKind.MultiLineCommentTrivia:
        token = TokenizerExtensions.ReadMultiLineComment(source, token.startPosition);
        goto case SyntaxKind.Trivia;

      #endregion

      case SyntaxKind.HashToken: {
        // A hash may begin a date-time literal: a non-null result from ReadDateTimeLiteral is kept
        // as one token. Otherwise the text is read as a preprocessor directive, which moves the
        // resume point past it, and is then dropped.
        var dateTimeLiteral = TokenizerExtensions.ReadDateTimeLiteral(source, token.startPosition);
        if (dateTimeLiteral != null) {
          token = dateTimeLiteral;
          break;
        }
        token = TokenizerExtensions.ReadPreprocessorDirective(source, token.startPosition);
        goto case SyntaxKind.Trivia;
      }

      case SyntaxKind.RegularStringSingleQuote:
        // Quote-opened literals are swapped for a token covering the whole literal and kept
        // through break, so their contents are never scanned as separate tokens.
        token = TokenizerExtensions.ReadRawCharacter(source, token.startPosition, false);
        break;

      case SyntaxKind.RegularStringDoubleQuote:
        token = TokenizerExtensions.ReadRawString(source, token.startPosition, false, false);
        break;

      case SyntaxKind.VerbatimStringSingleQuote:
        token = TokenizerExtensions.ReadVerbatimCharacter(source, token.startPosition, 0);
        break;

      case SyntaxKind.VerbatimStringDoubleQuote:
        token = TokenizerExtensions.ReadVerbatimString(source, token.startPosition, 0);
        break;

      case SyntaxKind.InvalidVerbatimInterpolated:
        // KeywordKinds gives this kind to "@$$" and "$$@"; the throw leaves ReadTokenParts and
        // ends the whole EnumerateTokens call, so no partial list is returned.
        throw ParserErrors.FormatBufferError(
          "Sequence of '@' characters is not allowed. A verbatim string or identifier can only have one '@' character and a raw string cannot have any. The error happened at position {1} near \"{2}\".",
          source, token.startPosition);

      // KeywordKinds maps "$'", "@$'" and "$@'" to this kind, so all three prefixes take this
      // path.
      case SyntaxKind.InterpolatedStringSingleQuote: {
        var tokenInfos = TokenizerExtensions.TokenizeInterpolatedCharacter(source, token.startPosition);
        tokens.AddRange(tokenInfos);
        // Parts were already added, so jumping to Trivia skips adding again; the first part is
        // kept only to give the caller the end position through endPosition.
        token = tokenInfos[0];
        goto case SyntaxKind.Trivia;
      }

      case SyntaxKind.MultiInterpolatedStringSingleQuote: {
        var tokenInfos = TokenizerExtensions.TokenizeRawInterpolatedCharacter(source, token.startPosition);
        tokens.AddRange(tokenInfos);
        token = tokenInfos[0];
        goto case SyntaxKind.Trivia;
      }

      case SyntaxKind.MultiInterpolatedStringDoubleQuote: {
        var tokenInfos = TokenizerExtensions.TokenizeRawInterpolatedString(source, token.startPosition);
        tokens.AddRange(tokenInfos);
        token = tokenInfos[0];
        goto case SyntaxKind.Trivia;
      }

      // Likewise reached for "$\"", "@$\"" and "$@\"", which share this kind in KeywordKinds.
      case SyntaxKind.InterpolatedStringDoubleQuote: {
        var tokenInfos = TokenizerExtensions.TokenizeInterpolatedString(source, token.startPosition);
        tokens.AddRange(tokenInfos);
        token = tokenInfos[0];
        goto case SyntaxKind.Trivia;
      }

      case SyntaxKind.HashHashToken:
        // Text opened by "##" is read only with ReadTimeLiteral and kept as one token; unlike the
        // single-hash case, there is no directive fallback.
        token = TokenizerExtensions.ReadTimeLiteral(source, token.startPosition);
        break;

      // Keywords, punctuation and every other kind without a case are returned unchanged as a
      // single token.
      default:
        break;
    }

    // Shared exit for every case except the throw; token is appended last, and only when no Trivia
    // jump cleared valid.
    endOfWhile:
    if (valid) {
      tokens.Add(token);
    }

    return tokens;
  }

  /// <summary>
  /// Static and not readonly, so InternalPublic.Tokens can edit or replace it, and the change
  /// applies to every later use in the process. Several spellings share one kind: "!=" and
  /// "&lt;&gt;" both give NotEqualsExpression, and all eight letter-case mixes of "{#ul}" and
  /// "{#lu}" give NumberUL. Some symbols map to expression kinds, such as "+=" to
  /// AddAssignmentExpression. A repeated key in this initializer would make the class's static
  /// initialization throw.
  /// </summary>
  internal static Dictionary<string, SyntaxKind> KeywordKinds = new Dictionary<string, SyntaxKind>() {
    // Keywords
    {"false", SyntaxKind.FalseKeyword},
    {"null", SyntaxKind.NullKeyword},
    {"true", SyntaxKind.TrueKeyword},
    {"bool", SyntaxKind.BoolKeyword},
    {"byte", SyntaxKind.ByteKeyword},
    {"char", SyntaxKind.CharKeyword},
    {"decimal", SyntaxKind.DecimalKeyword},
    {"double", SyntaxKind.DoubleKeyword},
    {"float", SyntaxKind.FloatKeyword},
    {"int", SyntaxKind.IntKeyword},
    {"long", SyntaxKind.LongKeyword},
    {"object", SyntaxKind.ObjectKeyword},
    {"sbyte", SyntaxKind.SByteKeyword},
    {"short", SyntaxKind.ShortKeyword},
    {"string", SyntaxKind.StringKeyword},
    {"uint", SyntaxKind.UIntKeyword},
    {"ulong", SyntaxKind.ULongKeyword},
    {"ushort", SyntaxKind.UShortKeyword},
    {"void", SyntaxKind.VoidKeyword},
    {"as", SyntaxKind.AsKeyword},
    {"await", SyntaxKind.AwaitKeyword},
    {"break", SyntaxKind.BreakKeyword},
    {"case", SyntaxKind.CaseKeyword},
    {"catch", SyntaxKind.CatchKeyword},
    {"checked", SyntaxKind.CheckedKeyword},
    {"const", SyntaxKind.ConstKeyword},
    {"continue", SyntaxKind.ContinueKeyword},
    {"default", SyntaxKind.DefaultKeyword},
    {"do", SyntaxKind.DoKeyword},
    {"else", SyntaxKind.ElseKeyword},
    {"finally", SyntaxKind.FinallyKeyword},
    {"for", SyntaxKind.ForKeyword},
    {"foreach", SyntaxKind.ForEachKeyword},
    {"goto", SyntaxKind.GotoKeyword},
    {"if", SyntaxKind.IfKeyword},
    {"in", SyntaxKind.InKeyword},
    {"is", SyntaxKind.IsKeyword},
    {"new", SyntaxKind.NewKeyword},
    {"out", SyntaxKind.OutKeyword},
    {"ref", SyntaxKind.RefKeyword},
    {"return", SyntaxKind.ReturnKeyword},
    {"sizeof", SyntaxKind.SizeOfKeyword},
    {"switch", SyntaxKind.SwitchKeyword},
    {"this", SyntaxKind.ThisKeyword},
    {"throw", SyntaxKind.ThrowKeyword},
    {"try", SyntaxKind.TryKeyword},
    {"typeof", SyntaxKind.TypeOfKeyword},
    {"unchecked", SyntaxKind.UncheckedKeyword},
    {"using", SyntaxKind.UsingKeyword},
    {"while", SyntaxKind.WhileKeyword},
    {"defined", SyntaxKind.DefinedKeyword},
    {"not", SyntaxKind.NotKeyword},
    {"abstract", SyntaxKind.AbstractKeyword},
    {"base", SyntaxKind.BaseKeyword},
    {"class", SyntaxKind.ClassKeyword},
    {"delegate", SyntaxKind.DelegateKeyword},
    {"enum", SyntaxKind.EnumKeyword},
    {"event", SyntaxKind.EventKeyword},
    {"explicit", SyntaxKind.ExplicitKeyword},
    {"extern", SyntaxKind.ExternKeyword},
    {"fixed", SyntaxKind.FixedKeyword},
    {"implicit", SyntaxKind.ImplicitKeyword},
    {"interface", SyntaxKind.InterfaceKeyword},
    {"internal", SyntaxKind.InternalKeyword},
    {"lock", SyntaxKind.LockKeyword},
    {"nameof", SyntaxKind.NameofKeyword},
    {"namespace", SyntaxKind.NamespaceKeyword},
    {"operator", SyntaxKind.OperatorKeyword},
    {"override", SyntaxKind.OverrideKeyword},
    {"params", SyntaxKind.ParamsKeyword},
    {"private", SyntaxKind.PrivateKeyword},
    {"protected", SyntaxKind.ProtectedKeyword},
    {"public", SyntaxKind.PublicKeyword},
    {"readonly", SyntaxKind.ReadOnlyKeyword},
    {"sealed", SyntaxKind.SealedKeyword},
    {"stackalloc", SyntaxKind.StackAllocKeyword},
    {"static", SyntaxKind.StaticKeyword},
    {"struct", SyntaxKind.StructKeyword},
    {"unsafe", SyntaxKind.UnsafeKeyword},
    {"virtual", SyntaxKind.VirtualKeyword},
    {"volatile", SyntaxKind.VolatileKeyword},
    {"async", SyntaxKind.AsyncKeyword},
    // Punctuation
    {"~", SyntaxKind.TildeToken},
    {"!", SyntaxKind.ExclamationToken},
    {"(", SyntaxKind.OpenParenToken},
    {")", SyntaxKind.CloseParenToken},
    {"-", SyntaxKind.MinusToken},
    {"+", SyntaxKind.PlusToken},
    {"=", SyntaxKind.EqualsToken},
    {"{", SyntaxKind.OpenBraceToken},
    {"}", SyntaxKind.CloseBraceToken},
    {"[", SyntaxKind.OpenBracketToken},
    {"]", SyntaxKind.CloseBracketToken},
    {":", SyntaxKind.ColonToken},
    {";", SyntaxKind.SemicolonToken},
    {"<", SyntaxKind.LessThanToken},
    {",", SyntaxKind.CommaToken},
    {">", SyntaxKind.GreaterThanToken},
    {".", SyntaxKind.DotToken},
    {"?", SyntaxKind.QuestionToken},
    {"++", SyntaxKind.PlusPlusToken},
    {"--", SyntaxKind.MinusMinusToken},
    {"+=", SyntaxKind.AddAssignmentExpression},
    {"-=", SyntaxKind.SubtractAssignmentExpression},
    {"*=", SyntaxKind.MultiplyAssignmentExpression},
    {"/=", SyntaxKind.DivideAssignmentExpression},
    {"%=", SyntaxKind.ModuloAssignmentExpression},
    {"&=", SyntaxKind.AndAssignmentExpression},
    {"^=", SyntaxKind.ExclusiveOrAssignmentExpression},
    {"|=", SyntaxKind.OrAssignmentExpression},
    {"<<=", SyntaxKind.LeftShiftAssignmentExpression},
    {">>=", SyntaxKind.RightShiftAssignmentExpression},
    {"??", SyntaxKind.CoalesceExpression},
    {"=>", SyntaxKind.SimpleLambdaExpression},
    {"||", SyntaxKind.LogicalOrExpression},
    {"&&", SyntaxKind.LogicalAndExpression},
    {"|", SyntaxKind.BitwiseOrExpression},
    {"^", SyntaxKind.ExclusiveOrExpression},
    {"&", SyntaxKind.BitwiseAndExpression},
    {"==", SyntaxKind.EqualsExpression},
    {"!=", SyntaxKind.NotEqualsExpression},
    {"<=", SyntaxKind.LessThanOrEqualExpression},
    {">=", SyntaxKind.GreaterThanOrEqualExpression},
    {"<<", SyntaxKind.LeftShiftExpression},
    {"*", SyntaxKind.MultiplyExpression},
    {"/", SyntaxKind.DivideExpression},
    {"%", SyntaxKind.ModuloExpression},
    {"?.", SyntaxKind.ConditionalMemberAccessExpression},
    {"?[", SyntaxKind.ConditionalIndexAccessExpression},
    {"'", SyntaxKind.RegularStringSingleQuote},
    {"\"", SyntaxKind.RegularStringDoubleQuote},
    {"@'", SyntaxKind.VerbatimStringSingleQuote},
    {"@\"", SyntaxKind.VerbatimStringDoubleQuote},
    {"$'", SyntaxKind.InterpolatedStringSingleQuote},
    {"$\"", SyntaxKind.InterpolatedStringDoubleQuote},
    {"$$'", SyntaxKind.MultiInterpolatedStringSingleQuote},
    {"$$\"", SyntaxKind.MultiInterpolatedStringDoubleQuote},
    {"@$$", SyntaxKind.InvalidVerbatimInterpolated},
    {"$$@", SyntaxKind.InvalidVerbatimInterpolated},
    {"//", SyntaxKind.SingleLineCommentTrivia},
    {"/*", SyntaxKind.MultiLineCommentTrivia},
    {"#", SyntaxKind.HashToken},
    {"::", SyntaxKind.ColonColonToken},
    {"->", SyntaxKind.MinusGreaterThanToken},
    {"AddMethodKeywordZZZ", SyntaxKind.AddMethodKeyword},
    {"^|", SyntaxKind.ExclusiveOrAlternativeExpression},
    {"^|=", SyntaxKind.ExclusiveOrAssignmentAlternativeExpression},
    {"^^", SyntaxKind.ExponentExpression},
    {"^^=", SyntaxKind.ExponentAssignmentExpression},
    {"<>", SyntaxKind.NotEqualsExpression},
    {"..", SyntaxKind.RangeArrayExpression},
    {"@$'", SyntaxKind.InterpolatedStringSingleQuote},
    {"@$\"", SyntaxKind.InterpolatedStringDoubleQuote},
    {"$@'", SyntaxKind.InterpolatedStringSingleQuote},
    {"$@\"", SyntaxKind.InterpolatedStringDoubleQuote},
    {"##", SyntaxKind.HashHashToken},
    // Literals
    {"{#u}", SyntaxKind.NumberU},
    {"{#U}", SyntaxKind.NumberU},
    {"{#l}", SyntaxKind.NumberL},
    {"{#L}", SyntaxKind.NumberL},
    {"{#ul}", SyntaxKind.NumberUL},
    {"{#uL}", SyntaxKind.NumberUL},
    {"{#Ul}", SyntaxKind.NumberUL},
    {"{#UL}", SyntaxKind.NumberUL},
    {"{#lu}", SyntaxKind.NumberUL},
    {"{#lU}", SyntaxKind.NumberUL},
    {"{#Lu}", SyntaxKind.NumberUL},
    {"{#LU}", SyntaxKind.NumberUL},
    {"{#f}", SyntaxKind.NumberF},
    {"{#F}", SyntaxKind.NumberF},
    {"{#d}", SyntaxKind.NumberD},
    {"{#D}", SyntaxKind.NumberD},
    {"{#m}", SyntaxKind.NumberM},
    {"{#M}", SyntaxKind.NumberM},
  };
}
