/*
 * Splits a statement held in a StringBuilder into TokenInfo items. EnumerateTokens moves a
 * position through the text and asks TokenScanner.ReadNextToken for the token that starts there.
 * It then hands that token to ExpandToken, which keeps it, drops it (trivia, comments, region
 * directives) or replaces it with a longer token from a specialised TokenScanner reader (strings,
 * chars, date and time literals, interpolated pieces). ExpandToken takes the token by ref, so the
 * replacement's EndIndex decides where scanning resumes. Tokenize is the string entry point and
 * always skips positions where no token is found.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Z.Internal.CodeAnalysis;
using Z.Internal.CodeAnalysis.CSharp;

internal class Lexer
{
    /// <summary>
    /// Maps source spellings to SyntaxKind values: keywords, punctuation, operators, string and
    /// char openers with their @ and $ prefixes, comment starters, and the {#...} suffix forms.
    /// Several spellings share one kind; for example "&lt;&gt;" and "!=" both map to
    /// NotEqualsExpression, and "@$\"" and "$@\"" both map to InterpolatedStringDoubleQuote. The
    /// dictionary uses the default case-sensitive string comparer, so each letter-case form of a
    /// {#...} suffix needs its own entry.
    /// </summary>
    internal static readonly Dictionary<string, SyntaxKind> KeywordKinds = new Dictionary<string, SyntaxKind>
    {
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

        {"AddMethodKeywordDRALAVEL", SyntaxKind.AddMethodKeyword},

        // alternative operators
        {"^|", SyntaxKind.ExclusiveOrAlternativeExpression},
        {"^|=", SyntaxKind.ExclusiveOrAlternativeExpression},
        {"^^", SyntaxKind.ExponentExpression },
        {"^^=", SyntaxKind.ExponentAssignmentExpression },
        {"<>", SyntaxKind.NotEqualsExpression},
        {"..", SyntaxKind.RangeArrayExpression},

        {"@$'", SyntaxKind.InterpolatedStringSingleQuote},
        {"@$\"", SyntaxKind.InterpolatedStringDoubleQuote},
        {"$@'", SyntaxKind.InterpolatedStringSingleQuote},
        {"$@\"", SyntaxKind.InterpolatedStringDoubleQuote},

        {"##", SyntaxKind.HashHashToken},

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
        {"{#M}", SyntaxKind.NumberM}
    };


    /// <summary>
    /// Copies the string into a new StringBuilder and runs EnumerateTokens with skipEmptyTokens
    /// set, so positions where ReadNextToken yields null are stepped over one character at a time.
    /// </summary>
    internal static List<TokenInfo> Tokenize(string statement)
    {
        // The query is an identity projection; ToList materialises the result into a fresh list.
        var tokens = from ti in EnumerateTokens(new StringBuilder(statement), true) select ti;
        return tokens.ToList();
    }

    /// <summary>
    /// Scans from index 0 to the end of statement and returns every kept token in order. The list
    /// is filled eagerly rather than yielded, so any exception from a TokenScanner reader or
    /// ExpandToken surfaces when this method is called, not during enumeration.
    /// </summary>
    internal static IEnumerable<TokenInfo> EnumerateTokens(StringBuilder statement, bool skipEmptyTokens = false)
    {
        var position = 0;
        TokenInfo last;
        var o = new List<TokenInfo>();
        while (position < statement.Length)
        {
            // Reads the token that starts at position; a null result means nothing could be read
            // there.
            last = TokenScanner.ReadNextToken(statement, position);
            // With skipEmptyTokens set, an unreadable position is passed over by advancing one
            // character and trying again at the next index.
            if (skipEmptyTokens && last == null)
            {
                position++;
                continue;
            }
            // ExpandToken may replace last with a longer token, such as the whole literal that a
            // quote opened. It may add zero, one or several tokens to the output.
            o.AddRange(ExpandToken(statement, ref last));
            // EndIndex is inclusive: a token "if" at indexes 0..1 has EndIndex 1, so scanning
            // resumes at 2. Because this reads the possibly replaced last, the loop skips the
            // whole literal or comment that ExpandToken consumed.
            position = last.EndIndex + 1;
        }
        return o;
    }


    /// <summary>
    /// Turns the raw token found by ReadNextToken into the tokens to emit; kinds not handled in the
    /// switch come back unchanged as a one-item list. The ref parameter returns the token whose
    /// EndIndex the caller uses to resume. That token may not be emitted at all, as with comments
    /// that are read to their end and then dropped.
    /// </summary>
    internal static IEnumerable<TokenInfo> ExpandToken(StringBuilder statement, ref TokenInfo last)
    {
        // Cleared when the token must not be emitted, or when the emitted tokens were already
        // added from a parts list.
        var addLast = true;
        var o = new List<TokenInfo>();
        List<TokenInfo> parts;
        switch (last.Kind)
        {
            // Trivia is dropped, but its own span still drives the caller's advance.
            case SyntaxKind.Trivia:
                addLast = false;
                break;
            // A '#' starts either a date-time literal or, if none can be read at that index, a
            // region directive. The directive is read to its end and then discarded.
            case SyntaxKind.HashToken:
                var dateTime = TokenScanner.ReadDateTimeLiteral(statement, last.StartIndex);
                if (dateTime == null)
                {
                    last = TokenScanner.ReadRegionDirective(statement, last.StartIndex);
                    addLast = false;
                }
                else
                {
                    last = dateTime;
                }
                break;
            // Comments are read to their end so scanning continues after them, and they are not
            // emitted.
            case SyntaxKind.SingleLineCommentTrivia:
                last = TokenScanner.ReadSingleLineComment(statement, last.StartIndex);
                addLast = false;
                break;
            case SyntaxKind.MultiLineCommentTrivia:
                last = TokenScanner.ReadMultiLineComment(statement, last.StartIndex);
                addLast = false;
                break;
            // Each quote opener is replaced by the complete literal read from its start index, so
            // the contents and closing quote are consumed in one step.
            case SyntaxKind.RegularStringSingleQuote:
                last = TokenScanner.ReadRawCharLiteral(statement, last.StartIndex, false);
                break;
            case SyntaxKind.RegularStringDoubleQuote:
                last = TokenScanner.ReadStringLiteral(statement, last.StartIndex, false, false);
                break;
            case SyntaxKind.VerbatimStringSingleQuote:
                last = TokenScanner.ReadVerbatimChar(statement, last.StartIndex, 0);
                break;
            case SyntaxKind.VerbatimStringDoubleQuote:
                last = TokenScanner.ReadVerbatimString(statement, last.StartIndex, 0);
                break;
            // Both "@$$" and "$$@" map to this kind, so either prefix stops tokenization with an
            // error located at the token's start index.
            case SyntaxKind.InvalidVerbatimInterpolated:
                throw ErrorFactory.CreateErrorAtPosition("Sequence of '@' characters is not allowed. A verbatim string or identifier can only have one '@' character and a raw string cannot have any. The error happened at position {1} near \"{2}\".", statement, last.StartIndex);
            // Interpolated forms yield a list of parts, all of which are added to the output.
            // parts[0] becomes last, so the list must be non-empty, and its EndIndex sets where
            // scanning resumes.
            case SyntaxKind.InterpolatedStringSingleQuote:
                parts = TokenScanner.ReadInterpolatedChar(statement, last.StartIndex);
                o.AddRange(parts);
                last = parts[0];
                addLast = false;
                break;
            case SyntaxKind.MultiInterpolatedStringSingleQuote:
                parts = TokenScanner.TokenizeInterpolatedRawChar(statement, last.StartIndex);
                o.AddRange(parts);
                last = parts[0];
                addLast = false;
                break;
            case SyntaxKind.MultiInterpolatedStringDoubleQuote:
                parts = TokenScanner.TokenizeInterpolatedRawString(statement, last.StartIndex);
                o.AddRange(parts);
                last = parts[0];
                addLast = false;
                break;
            case SyntaxKind.InterpolatedStringDoubleQuote:
                parts = TokenScanner.ReadInterpolatedString(statement, last.StartIndex);
                o.AddRange(parts);
                last = parts[0];
                addLast = false;
                break;
            // A "##" pair begins a time literal, which replaces the token and is emitted.
            case SyntaxKind.HashHashToken:
                last = TokenScanner.ReadTimeLiteral(statement, last.StartIndex);
                break;
        }

        // Emitted only when no case above suppressed it or already added parts.
        if (addLast)
            o.Add(last);

        return o;
    }
}
