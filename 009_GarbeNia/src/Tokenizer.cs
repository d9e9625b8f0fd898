/*
 * Splits source text into a list of TokenInfo objects. A static table maps exact spellings of
 * keywords, operators, literal openers, comment starts and number-suffix placeholders to
 * SyntaxKind values. Tokenize wraps the text in a StringBuilder and calls EnumerateTokens with
 * trivia skipping on. EnumerateTokens repeatedly asks TokenizerExtensions.NextToken for the token
 * at the current index, hands it to ReadTokenParts, and resumes just past the end of the token
 * that comes back. ReadTokenParts switches on the token kind: literal, date, time, region and
 * comment openers are re-read from their start by dedicated TokenizerExtensions methods, and the
 * widened token flows back through the ref parameter so the loop skips the whole construct.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

#region

using Z.Internal.CodeAnalysis;
using Z.Internal.CodeAnalysis.CSharp;

#endregion

/// <summary>
///     Represents a source code splitter (tokenizer).
/// </summary>
internal class Tokenizer
{
    /// <summary>
    /// Keys use the default string comparer, so they are case-sensitive; this is why both "{#u}"
    /// and "{#U}" are listed. Dictionary.Add throws on a duplicate key, so adding an existing
    /// spelling here makes the static constructor fail and the type unusable. Several spellings
    /// deliberately share one kind, such as "!=" and "&lt;&gt;", or "^|" and "^|=".
    /// </summary>
    internal static readonly Dictionary<string, SyntaxKind> Keywords = new Dictionary<string, SyntaxKind>();

    /// <summary>
    ///     Initializes static members of the <see cref="Tokenizer" /> class.
    /// </summary>
    static Tokenizer()
    {
        // Word entries: literal keywords, predefined type names, statement keywords, "defined" and
        // "not", then modifiers and declaration keywords.
        Keywords.Add("false", SyntaxKind.FalseKeyword);
        Keywords.Add("null", SyntaxKind.NullKeyword);
        Keywords.Add("true", SyntaxKind.TrueKeyword);
        Keywords.Add("bool", SyntaxKind.BoolKeyword);
        Keywords.Add("byte", SyntaxKind.ByteKeyword);
        Keywords.Add("char", SyntaxKind.CharKeyword);
        Keywords.Add("decimal", SyntaxKind.DecimalKeyword);
        Keywords.Add("double", SyntaxKind.DoubleKeyword);
        Keywords.Add("float", SyntaxKind.FloatKeyword);
        Keywords.Add("int", SyntaxKind.IntKeyword);
        Keywords.Add("long", SyntaxKind.LongKeyword);
        Keywords.Add("object", SyntaxKind.ObjectKeyword);
        Keywords.Add("sbyte", SyntaxKind.SByteKeyword);
        Keywords.Add("short", SyntaxKind.ShortKeyword);
        Keywords.Add("string", SyntaxKind.StringKeyword);
        Keywords.Add("uint", SyntaxKind.UIntKeyword);
        Keywords.Add("ulong", SyntaxKind.ULongKeyword);
        Keywords.Add("ushort", SyntaxKind.UShortKeyword);
        Keywords.Add("void", SyntaxKind.VoidKeyword);
        Keywords.Add("as", SyntaxKind.AsKeyword);
        Keywords.Add("await", SyntaxKind.AwaitKeyword);
        Keywords.Add("break", SyntaxKind.BreakKeyword);
        Keywords.Add("case", SyntaxKind.CaseKeyword);
        Keywords.Add("catch", SyntaxKind.CatchKeyword);
        Keywords.Add("checked", SyntaxKind.CheckedKeyword);
        Keywords.Add("const", SyntaxKind.ConstKeyword);
        Keywords.Add("continue", SyntaxKind.ContinueKeyword);
        Keywords.Add("default", SyntaxKind.DefaultKeyword);
        Keywords.Add("do", SyntaxKind.DoKeyword);
        Keywords.Add("else", SyntaxKind.ElseKeyword);
        Keywords.Add("finally", SyntaxKind.FinallyKeyword);
        Keywords.Add("for", SyntaxKind.ForKeyword);
        Keywords.Add("foreach", SyntaxKind.ForEachKeyword);
        Keywords.Add("goto", SyntaxKind.GotoKeyword);
        Keywords.Add("if", SyntaxKind.IfKeyword);
        Keywords.Add("in", SyntaxKind.InKeyword);
        Keywords.Add("is", SyntaxKind.IsKeyword);
        Keywords.Add("new", SyntaxKind.NewKeyword);
        Keywords.Add("out", SyntaxKind.OutKeyword);
        Keywords.Add("ref", SyntaxKind.RefKeyword);
        Keywords.Add("return", SyntaxKind.ReturnKeyword);
        Keywords.Add("sizeof", SyntaxKind.SizeOfKeyword);
        Keywords.Add("switch", SyntaxKind.SwitchKeyword);
        Keywords.Add("this", SyntaxKind.ThisKeyword);
        Keywords.Add("throw", SyntaxKind.ThrowKeyword);
        Keywords.Add("try", SyntaxKind.TryKeyword);
        Keywords.Add("typeof", SyntaxKind.TypeOfKeyword);
        Keywords.Add("unchecked", SyntaxKind.UncheckedKeyword);
        Keywords.Add("using", SyntaxKind.UsingKeyword);
        Keywords.Add("while", SyntaxKind.WhileKeyword);
        Keywords.Add("defined", SyntaxKind.DefinedKeyword);
        Keywords.Add("not", SyntaxKind.NotKeyword);
        Keywords.Add("abstract", SyntaxKind.AbstractKeyword);
        Keywords.Add("base", SyntaxKind.BaseKeyword);
        Keywords.Add("class", SyntaxKind.ClassKeyword);
        Keywords.Add("delegate", SyntaxKind.DelegateKeyword);
        Keywords.Add("enum", SyntaxKind.EnumKeyword);
        Keywords.Add("event", SyntaxKind.EventKeyword);
        Keywords.Add("explicit", SyntaxKind.ExplicitKeyword);
        Keywords.Add("extern", SyntaxKind.ExternKeyword);
        Keywords.Add("fixed", SyntaxKind.FixedKeyword);
        Keywords.Add("implicit", SyntaxKind.ImplicitKeyword);
        Keywords.Add("interface", SyntaxKind.InterfaceKeyword);
        Keywords.Add("internal", SyntaxKind.InternalKeyword);
        Keywords.Add("lock", SyntaxKind.LockKeyword);
        Keywords.Add("nameof", SyntaxKind.NameofKeyword);
        Keywords.Add("namespace", SyntaxKind.NamespaceKeyword);
        Keywords.Add("operator", SyntaxKind.OperatorKeyword);
        Keywords.Add("override", SyntaxKind.OverrideKeyword);
        Keywords.Add("params", SyntaxKind.ParamsKeyword);
        Keywords.Add("private", SyntaxKind.PrivateKeyword);
        Keywords.Add("protected", SyntaxKind.ProtectedKeyword);
        Keywords.Add("public", SyntaxKind.PublicKeyword);
        Keywords.Add("readonly", SyntaxKind.ReadOnlyKeyword);
        Keywords.Add("sealed", SyntaxKind.SealedKeyword);
        Keywords.Add("stackalloc", SyntaxKind.StackAllocKeyword);
        Keywords.Add("static", SyntaxKind.StaticKeyword);
        Keywords.Add("struct", SyntaxKind.StructKeyword);
        Keywords.Add("unsafe", SyntaxKind.UnsafeKeyword);
        Keywords.Add("virtual", SyntaxKind.VirtualKeyword);
        Keywords.Add("volatile", SyntaxKind.VolatileKeyword);
        Keywords.Add("async", SyntaxKind.AsyncKeyword);

        // Punctuation and operators. Compound operators map to expression kinds rather than token
        // kinds, so "+=" yields AddAssignmentExpression and "&&" yields LogicalAndExpression.
        Keywords.Add("~", SyntaxKind.TildeToken);
        Keywords.Add("!", SyntaxKind.ExclamationToken);
        Keywords.Add("(", SyntaxKind.OpenParenToken);
        Keywords.Add(")", SyntaxKind.CloseParenToken);
        Keywords.Add("-", SyntaxKind.MinusToken);
        Keywords.Add("+", SyntaxKind.PlusToken);
        Keywords.Add("=", SyntaxKind.EqualsToken);
        Keywords.Add("{", SyntaxKind.OpenBraceToken);
        Keywords.Add("}", SyntaxKind.CloseBraceToken);
        Keywords.Add("[", SyntaxKind.OpenBracketToken);
        Keywords.Add("]", SyntaxKind.CloseBracketToken);
        Keywords.Add(":", SyntaxKind.ColonToken);
        Keywords.Add(";", SyntaxKind.SemicolonToken);
        Keywords.Add("<", SyntaxKind.LessThanToken);
        Keywords.Add(",", SyntaxKind.CommaToken);
        Keywords.Add(">", SyntaxKind.GreaterThanToken);
        Keywords.Add(".", SyntaxKind.DotToken);
        Keywords.Add("?", SyntaxKind.QuestionToken);
        Keywords.Add("++", SyntaxKind.PlusPlusToken);
        Keywords.Add("--", SyntaxKind.MinusMinusToken);
        Keywords.Add("+=", SyntaxKind.AddAssignmentExpression);
        Keywords.Add("-=", SyntaxKind.SubtractAssignmentExpression);
        Keywords.Add("*=", SyntaxKind.MultiplyAssignmentExpression);
        Keywords.Add("/=", SyntaxKind.DivideAssignmentExpression);
        Keywords.Add("%=", SyntaxKind.ModuloAssignmentExpression);
        Keywords.Add("&=", SyntaxKind.AndAssignmentExpression);
        Keywords.Add("^=", SyntaxKind.ExclusiveOrAssignmentExpression);
        Keywords.Add("|=", SyntaxKind.OrAssignmentExpression);
        Keywords.Add("<<=", SyntaxKind.LeftShiftAssignmentExpression);
        Keywords.Add(">>=", SyntaxKind.RightShiftAssignmentExpression);
        Keywords.Add("??", SyntaxKind.CoalesceExpression);
        Keywords.Add("=>", SyntaxKind.SimpleLambdaExpression);
        Keywords.Add("||", SyntaxKind.LogicalOrExpression);
        Keywords.Add("&&", SyntaxKind.LogicalAndExpression);
        Keywords.Add("|", SyntaxKind.BitwiseOrExpression);
        Keywords.Add("^", SyntaxKind.ExclusiveOrExpression);
        Keywords.Add("&", SyntaxKind.BitwiseAndExpression);
        Keywords.Add("==", SyntaxKind.EqualsExpression);
        Keywords.Add("!=", SyntaxKind.NotEqualsExpression);
        Keywords.Add("<=", SyntaxKind.LessThanOrEqualExpression);
        Keywords.Add(">=", SyntaxKind.GreaterThanOrEqualExpression);
        Keywords.Add("<<", SyntaxKind.LeftShiftExpression);
        Keywords.Add("*", SyntaxKind.MultiplyExpression);
        Keywords.Add("/", SyntaxKind.DivideExpression);
        Keywords.Add("%", SyntaxKind.ModuloExpression);
        Keywords.Add("?.", SyntaxKind.ConditionalMemberAccessExpression);
        Keywords.Add("?[", SyntaxKind.ConditionalIndexAccessExpression);
        // Quote openers map to the kinds ReadTokenParts switches on, so each spelling picks its
        // literal reader there; for example "@\"" gives VerbatimStringDoubleQuote and is read by
        // TokenizeVerbatimString.
        Keywords.Add("'", SyntaxKind.RegularStringSingleQuote);
        Keywords.Add("\"", SyntaxKind.RegularStringDoubleQuote);
        Keywords.Add("@'", SyntaxKind.VerbatimStringSingleQuote);
        Keywords.Add("@\"", SyntaxKind.VerbatimStringDoubleQuote);
        Keywords.Add("$'", SyntaxKind.InterpolatedStringSingleQuote);
        Keywords.Add("$\"", SyntaxKind.InterpolatedStringDoubleQuote);
        Keywords.Add("$$'", SyntaxKind.MultiInterpolatedStringSingleQuote);
        Keywords.Add("$$\"", SyntaxKind.MultiInterpolatedStringDoubleQuote);

        // Both orders of '@' next to "$$" map to InvalidVerbatimInterpolated, which ReadTokenParts
        // turns into a parser exception instead of a token.
        Keywords.Add("@$$", SyntaxKind.InvalidVerbatimInterpolated);
        Keywords.Add("$$@", SyntaxKind.InvalidVerbatimInterpolated);

        Keywords.Add("//", SyntaxKind.SingleLineCommentTrivia);
        Keywords.Add("/*", SyntaxKind.MultiLineCommentTrivia);
        Keywords.Add("#", SyntaxKind.HashToken);
        Keywords.Add("::", SyntaxKind.ColonColonToken);
        Keywords.Add("->", SyntaxKind.MinusGreaterThanToken);

        Keywords.Add("AddMethodKeywordDRALAVEL", SyntaxKind.AddMethodKeyword);
        // Operators beyond standard C#: an alternative exclusive-or, an exponent operator with its
        // assignment form, "<>" as not-equals and ".." as a range.
        Keywords.Add("^|", SyntaxKind.ExclusiveOrAlternativeExpression);
        Keywords.Add("^|=", SyntaxKind.ExclusiveOrAlternativeExpression);
        Keywords.Add("^^", SyntaxKind.ExponentExpression);
        Keywords.Add("^^=", SyntaxKind.ExponentAssignmentExpression);
        Keywords.Add("<>", SyntaxKind.NotEqualsExpression);
        Keywords.Add("..", SyntaxKind.RangeArrayExpression);
        // "@$" and "$@" openers share the kinds of "$'" and "$\"", so they take the same
        // interpolated branches in ReadTokenParts; "$\"", "@$\"" and "$@\"" all reach
        // TokenizeInterpolatedVerbatimString.
        Keywords.Add("@$'", SyntaxKind.InterpolatedStringSingleQuote);
        Keywords.Add("@$\"", SyntaxKind.InterpolatedStringDoubleQuote);
        Keywords.Add("$@'", SyntaxKind.InterpolatedStringSingleQuote);
        Keywords.Add("$@\"", SyntaxKind.InterpolatedStringDoubleQuote);
        // "##" maps to HashHashToken, which ReadTokenParts reads with TokenizeTimeLiteral and
        // keeps as a token.
        Keywords.Add("##", SyntaxKind.HashHashToken);
        // Number-suffix placeholders in braces. Each suffix letter is listed in both cases, and UL
        // covers all eight orderings and casings (ul, uL, Ul, UL, lu, lU, Lu, LU), so every
        // combination resolves to the single kind NumberUL.
        Keywords.Add("{#u}", SyntaxKind.NumberU);
        Keywords.Add("{#U}", SyntaxKind.NumberU);
        Keywords.Add("{#l}", SyntaxKind.NumberL);
        Keywords.Add("{#L}", SyntaxKind.NumberL);
        Keywords.Add("{#ul}", SyntaxKind.NumberUL);
        Keywords.Add("{#uL}", SyntaxKind.NumberUL);
        Keywords.Add("{#Ul}", SyntaxKind.NumberUL);
        Keywords.Add("{#UL}", SyntaxKind.NumberUL);
        Keywords.Add("{#lu}", SyntaxKind.NumberUL);
        Keywords.Add("{#lU}", SyntaxKind.NumberUL);
        Keywords.Add("{#Lu}", SyntaxKind.NumberUL);
        Keywords.Add("{#LU}", SyntaxKind.NumberUL);
        Keywords.Add("{#f}", SyntaxKind.NumberF);
        Keywords.Add("{#F}", SyntaxKind.NumberF);
        Keywords.Add("{#d}", SyntaxKind.NumberD);
        Keywords.Add("{#D}", SyntaxKind.NumberD);
        Keywords.Add("{#m}", SyntaxKind.NumberM);
        Keywords.Add("{#M}", SyntaxKind.NumberM);
    }

    #region Internal Methods

    /// <summary>
    ///     Return a list of the tokens.
    /// </summary>
    /// <param name="value">Text to parse.</param>
    /// <returns>List of tokens.</returns>
    internal static List<TokenInfo> Tokenize(string value)
    {
        // Trivia skipping is on, so positions where NextToken finds nothing advance one character
        // instead of reaching ReadTokenParts. A null string yields an empty StringBuilder and so
        // an empty list. The result is already a List, but ToList returns a separate copy.
        return EnumerateTokens(new StringBuilder(value), true).ToList();
    }

    /// <summary>
    ///     Split all the tokens.
    /// </summary>
    /// <param name="input">Text to parse.</param>
    /// <param name="parseTrivia">Flag to skip the characters where no token starts.</param>
    /// <returns>Enumeration of the tokens.</returns>
    internal static IEnumerable<TokenInfo> EnumerateTokens(StringBuilder input, bool parseTrivia = false)
    {
        // Tokens are collected eagerly into a list rather than yielded, so a parser exception from
        // ReadTokenParts is raised during this call, and no partial result is returned.
        var result = new List<TokenInfo>();
        var index = 0;
        while (index < input.Length)
        {
            var ti = TokenizerExtensions.NextToken(input, index);
            // When parseTrivia is false, callers must ensure NextToken returns a token at every
            // position it is asked about, because ReadTokenParts reads ti.Kind straight away.
            if (parseTrivia && ti == null)
            {
                // Characters that start no token, such as whitespace, are passed over one at a
                // time.
                index++;
                continue;
            }

            // ReadTokenParts may replace ti with a token covering the whole literal, comment or
            // region, so the index update below must run after this call and use the replaced
            // token.
            result.AddRange(ReadTokenParts(input, ref ti));
            // EndIndex is inclusive: a token spanning positions 3 to 5 resumes the scan at 6. An
            // EndIndex below the current index would make the loop revisit the same text.
            index = ti.EndIndex + 1;
        }

        return result;
    }

    /// <summary>
    ///     Parse one token.
    /// </summary>
    /// <param name="input">Text to parse.</param>
    /// <param name="ti">The token found at the current position; receives the token that ends the parsed part.</param>
    /// <returns>The parsed tokens.</returns>
    internal static IEnumerable<TokenInfo> ReadTokenParts(StringBuilder input, ref TokenInfo ti)
    {
        // Returns zero, one or many tokens. Through ti it also reports the token whose EndIndex
        // the caller uses to continue scanning, even when that token itself is not returned.
        var result = new List<TokenInfo>();
        // Kinds without a case below, such as keywords, operators and identifiers, are returned
        // unchanged as a single token.
        var addToken = true;
        List<TokenInfo> parts;

        switch (ti.Kind)
        {
            case SyntaxKind.Trivia:
                // Trivia yields no token, but ti stays set so the caller still skips past it.
                addToken = false;
                break;
            case SyntaxKind.RegularStringSingleQuote:
                // Quote-based literals are re-read from the opener's StartIndex, and the returned
                // token replaces ti. It is both emitted and used to advance past the closing
                // quote.
                ti = TokenizerExtensions.TokenizeRawCharacterLiteral(input, ti.StartIndex, false);
                break;
            case SyntaxKind.RegularStringDoubleQuote:
                ti = TokenizerExtensions.TokenizeRawStringLiteral(input, ti.StartIndex, false, false);
                break;
            case SyntaxKind.VerbatimStringSingleQuote:
                ti = TokenizerExtensions.TokenizeCharacterLiteral(input, ti.StartIndex, 0);
                break;
            case SyntaxKind.VerbatimStringDoubleQuote:
                ti = TokenizerExtensions.TokenizeVerbatimString(input, ti.StartIndex, 0);
                break;
            case SyntaxKind.InvalidVerbatimInterpolated:
                // EnumerateTokens does not catch this, so an invalid '@' sequence aborts the whole
                // tokenization.
                throw ErrorFactory.CreateParserException("Sequence of '@' characters is not allowed. A verbatim string or identifier can only have one '@' character and a raw string cannot have any. The error happened at position {1} near \"{2}\".", input, ti.StartIndex);
            case SyntaxKind.InterpolatedStringSingleQuote:
                // Interpolated forms produce several parts, which are all returned. parts[0]
                // becomes ti only to set where scanning resumes, and addToken is cleared so it is
                // not added twice. The helper must return at least one part, and parts[0] must end
                // where the whole literal ends, otherwise the caller would resume inside the
                // literal.
                parts = TokenizerExtensions.TokenizeInterpolatedCharacterLiteral(input, ti.StartIndex);
                result.AddRange(parts);
                ti = parts[0];
                addToken = false;
                break;
            case SyntaxKind.MultiInterpolatedStringDoubleQuote:
                // "$$\"" goes to TokenizeDollarRawInterpolatedString while "$$'" goes to
                // TokenizeRawInterpolatedString; both follow the same parts[0] rule as above.
                parts = TokenizerExtensions.TokenizeDollarRawInterpolatedString(input, ti.StartIndex);
                result.AddRange(parts);
                ti = parts[0];
                addToken = false;
                break;
            case SyntaxKind.MultiInterpolatedStringSingleQuote:
                parts = TokenizerExtensions.TokenizeRawInterpolatedString(input, ti.StartIndex);
                result.AddRange(parts);
                ti = parts[0];
                addToken = false;
                break;
            case SyntaxKind.InterpolatedStringDoubleQuote:
                // Reached by "$\"", "@$\"" and "$@\"" alike, because all three map to
                // InterpolatedStringDoubleQuote.
                parts = TokenizerExtensions.TokenizeInterpolatedVerbatimString(input, ti.StartIndex);
                result.AddRange(parts);
                ti = parts[0];
                addToken = false;
                break;
            case SyntaxKind.HashToken:
            {
                // A '#' is tried as a date literal first; a null result means it is not one.
                var dateTime = TokenizerExtensions.TokenizeDateTimeLiteral(input, ti.StartIndex);
                if (dateTime != null)
                {
                    ti = dateTime;
                }
                else
                {
                    // Otherwise it is read as a region directive, which is skipped through its end
                    // but not emitted.
                    ti = TokenizerExtensions.TokenizeRegionDirective(input, ti.StartIndex);
                    addToken = false;
                }

                break;
            }
            case SyntaxKind.HashHashToken:
                // The time literal replaces the "##" token and is emitted.
                ti = TokenizerExtensions.TokenizeTimeLiteral(input, ti.StartIndex);
                break;
            case SyntaxKind.SingleLineCommentTrivia:
                // Comments are consumed up to their end so their contents are never tokenized, and
                // nothing is emitted for them.
                ti = TokenizerExtensions.TokenizeSingleLineComment(input, ti.StartIndex);
                addToken = false;
                break;
            case SyntaxKind.MultiLineCommentTrivia:
                ti = TokenizerExtensions.TokenizeMultiLineComment(input, ti.StartIndex);
                addToken = false;
                break;
        }

        // Cleared for trivia, regions, comments and interpolated forms, whose parts were already
        // added above.
        if (addToken)
        {
            result.Add(ti);
        }

        return result;
    }

    #endregion
}
