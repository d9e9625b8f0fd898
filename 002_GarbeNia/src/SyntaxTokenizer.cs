using System.Collections.Generic;
using System.Linq;
using System.Text;
using Persistence.Internal.CodeAnalysis;
using Persistence.Internal.CodeAnalysis.CSharp;

internal class SyntaxTokenizer
{
    /// <summary>
    /// Maps source text to the token kind TokenFactory reports. Several spellings share one kind
    /// ("!=" and "&lt;&gt;", "@$\"" and "$@\""), and operators map to expression kinds rather than
    /// token kinds. Keys must stay unique: the collection initializer calls Add, so a duplicate
    /// throws when the type initializes.
    /// </summary>
    internal static readonly Dictionary<string, SyntaxKind> TokenKindsByText = new Dictionary<string, SyntaxKind>
    {
        { "false", SyntaxKind.FalseKeyword },
        { "null", SyntaxKind.NullKeyword },
        { "true", SyntaxKind.TrueKeyword },
        { "bool", SyntaxKind.BoolKeyword },
        { "byte", SyntaxKind.ByteKeyword },
        { "char", SyntaxKind.CharKeyword },
        { "decimal", SyntaxKind.DecimalKeyword },
        { "double", SyntaxKind.DoubleKeyword },
        { "float", SyntaxKind.FloatKeyword },
        { "int", SyntaxKind.IntKeyword },
        { "long", SyntaxKind.LongKeyword },
        { "object", SyntaxKind.ObjectKeyword },
        { "sbyte", SyntaxKind.SByteKeyword },
        { "short", SyntaxKind.ShortKeyword },
        { "string", SyntaxKind.StringKeyword },
        { "uint", SyntaxKind.UIntKeyword },
        { "ulong", SyntaxKind.ULongKeyword },
        { "ushort", SyntaxKind.UShortKeyword },
        { "void", SyntaxKind.VoidKeyword },
        { "as", SyntaxKind.AsKeyword },
        { "await", SyntaxKind.AwaitKeyword },
        { "break", SyntaxKind.BreakKeyword },
        { "case", SyntaxKind.CaseKeyword },
        { "catch", SyntaxKind.CatchKeyword },
        { "checked", SyntaxKind.CheckedKeyword },
        { "const", SyntaxKind.ConstKeyword },
        { "continue", SyntaxKind.ContinueKeyword },
        { "default", SyntaxKind.DefaultKeyword },
        { "do", SyntaxKind.DoKeyword },
        { "else", SyntaxKind.ElseKeyword },
        { "finally", SyntaxKind.FinallyKeyword },
        { "for", SyntaxKind.ForKeyword },
        { "foreach", SyntaxKind.ForEachKeyword },
        { "goto", SyntaxKind.GotoKeyword },
        { "if", SyntaxKind.IfKeyword },
        { "in", SyntaxKind.InKeyword },
        { "is", SyntaxKind.IsKeyword },
        { "new", SyntaxKind.NewKeyword },
        { "out", SyntaxKind.OutKeyword },
        { "ref", SyntaxKind.RefKeyword },
        { "return", SyntaxKind.ReturnKeyword },
        { "sizeof", SyntaxKind.SizeOfKeyword },
        { "switch", SyntaxKind.SwitchKeyword },
        { "this", SyntaxKind.ThisKeyword },
        { "throw", SyntaxKind.ThrowKeyword },
        { "try", SyntaxKind.TryKeyword },
        { "typeof", SyntaxKind.TypeOfKeyword },
        { "unchecked", SyntaxKind.UncheckedKeyword },
        { "using", SyntaxKind.UsingKeyword },
        { "while", SyntaxKind.WhileKeyword },
        { "defined", SyntaxKind.DefinedKeyword },
        { "not", SyntaxKind.NotKeyword },
        { "abstract", SyntaxKind.AbstractKeyword },
        { "base", SyntaxKind.BaseKeyword },
        { "class", SyntaxKind.ClassKeyword },
        { "delegate", SyntaxKind.DelegateKeyword },
        { "enum", SyntaxKind.EnumKeyword },
        { "event", SyntaxKind.EventKeyword },
        { "explicit", SyntaxKind.ExplicitKeyword },
        { "extern", SyntaxKind.ExternKeyword },
        { "fixed", SyntaxKind.FixedKeyword },
        { "implicit", SyntaxKind.ImplicitKeyword },
        { "interface", SyntaxKind.InterfaceKeyword },
        { "internal", SyntaxKind.InternalKeyword },
        { "lock", SyntaxKind.LockKeyword },
        { "nameof", SyntaxKind.NameofKeyword },
        { "namespace", SyntaxKind.NamespaceKeyword },
        { "operator", SyntaxKind.OperatorKeyword },
        { "override", SyntaxKind.OverrideKeyword },
        { "params", SyntaxKind.ParamsKeyword },
        { "private", SyntaxKind.PrivateKeyword },
        { "protected", SyntaxKind.ProtectedKeyword },
        { "public", SyntaxKind.PublicKeyword },
        { "readonly", SyntaxKind.ReadOnlyKeyword },
        { "sealed", SyntaxKind.SealedKeyword },
        { "stackalloc", SyntaxKind.StackAllocKeyword },
        { "static", SyntaxKind.StaticKeyword },
        { "struct", SyntaxKind.StructKeyword },
        { "unsafe", SyntaxKind.UnsafeKeyword },
        { "virtual", SyntaxKind.VirtualKeyword },
        { "volatile", SyntaxKind.VolatileKeyword },
        { "async", SyntaxKind.AsyncKeyword },
        { "~", SyntaxKind.TildeToken },
        { "!", SyntaxKind.ExclamationToken },
        { "(", SyntaxKind.OpenParenToken },
        { ")", SyntaxKind.CloseParenToken },
        { "-", SyntaxKind.MinusToken },
        { "+", SyntaxKind.PlusToken },
        { "=", SyntaxKind.EqualsToken },
        { "{", SyntaxKind.OpenBraceToken },
        { "}", SyntaxKind.CloseBraceToken },
        { "[", SyntaxKind.OpenBracketToken },
        { "]", SyntaxKind.CloseBracketToken },
        { ":", SyntaxKind.ColonToken },
        { ";", SyntaxKind.SemicolonToken },
        { "<", SyntaxKind.LessThanToken },
        { ",", SyntaxKind.CommaToken },
        { ">", SyntaxKind.GreaterThanToken },
        { ".", SyntaxKind.DotToken },
        { "?", SyntaxKind.QuestionToken },
        { "++", SyntaxKind.PlusPlusToken },
        { "--", SyntaxKind.MinusMinusToken },
        { "+=", SyntaxKind.AddAssignmentExpression },
        { "-=", SyntaxKind.SubtractAssignmentExpression },
        { "*=", SyntaxKind.MultiplyAssignmentExpression },
        { "/=", SyntaxKind.DivideAssignmentExpression },
        { "%=", SyntaxKind.ModuloAssignmentExpression },
        { "&=", SyntaxKind.AndAssignmentExpression },
        { "^=", SyntaxKind.ExclusiveOrAssignmentExpression },
        { "|=", SyntaxKind.OrAssignmentExpression },
        { "<<=", SyntaxKind.LeftShiftAssignmentExpression },
        { ">>=", SyntaxKind.RightShiftAssignmentExpression },
        { "??", SyntaxKind.CoalesceExpression },
        { "=>", SyntaxKind.SimpleLambdaExpression },
        { "||", SyntaxKind.LogicalOrExpression },
        { "&&", SyntaxKind.LogicalAndExpression },
        { "|", SyntaxKind.BitwiseOrExpression },
        { "^", SyntaxKind.ExclusiveOrExpression },
        { "&", SyntaxKind.BitwiseAndExpression },
        { "==", SyntaxKind.EqualsExpression },
        { "!=", SyntaxKind.NotEqualsExpression },
        { "<=", SyntaxKind.LessThanOrEqualExpression },
        { ">=", SyntaxKind.GreaterThanOrEqualExpression },
        { "<<", SyntaxKind.LeftShiftExpression },
        { "*", SyntaxKind.MultiplyExpression },
        { "/", SyntaxKind.DivideExpression },
        { "%", SyntaxKind.ModuloExpression },
        { "?.", SyntaxKind.ConditionalMemberAccessExpression },
        { "?[", SyntaxKind.ConditionalIndexAccessExpression },
        { "\'", SyntaxKind.RegularStringSingleQuote },
        { "\"", SyntaxKind.RegularStringDoubleQuote },
        { "@\'", SyntaxKind.VerbatimStringSingleQuote },
        { "@\"", SyntaxKind.VerbatimStringDoubleQuote },
        { "$\'", SyntaxKind.InterpolatedStringSingleQuote },
        { "$\"", SyntaxKind.InterpolatedStringDoubleQuote },
        { "$$\'", SyntaxKind.MultiInterpolatedStringSingleQuote },
        { "$$\"", SyntaxKind.MultiInterpolatedStringDoubleQuote },
        { "@$$", SyntaxKind.InvalidVerbatimInterpolated },
        { "$$@", SyntaxKind.InvalidVerbatimInterpolated },
        { "//", SyntaxKind.SingleLineCommentTrivia },
        { "/*", SyntaxKind.MultiLineCommentTrivia },
        { "#", SyntaxKind.HashToken },
        { "::", SyntaxKind.ColonColonToken },
        { "->", SyntaxKind.MinusGreaterThanToken },
        { "AddMethodKeywordZZZ", SyntaxKind.AddMethodKeyword },
        { "^|", SyntaxKind.ExclusiveOrAlternativeExpression },
        { "^|=", SyntaxKind.ExclusiveOrAlternativeExpression },
        { "^^", SyntaxKind.ExponentExpression },
        { "^^=", SyntaxKind.ExponentAssignmentExpression },
        { "<>", SyntaxKind.NotEqualsExpression },
        { "..", SyntaxKind.RangeArrayExpression },
        { "@$\'", SyntaxKind.InterpolatedStringSingleQuote },
        { "@$\"", SyntaxKind.InterpolatedStringDoubleQuote },
        { "$@\'", SyntaxKind.InterpolatedStringSingleQuote },
        { "$@\"", SyntaxKind.InterpolatedStringDoubleQuote },
        { "##", SyntaxKind.HashHashToken },
        { "{#u}", SyntaxKind.NumberU },
        { "{#U}", SyntaxKind.NumberU },
        { "{#l}", SyntaxKind.NumberL },
        { "{#L}", SyntaxKind.NumberL },
        { "{#ul}", SyntaxKind.NumberUL },
        { "{#uL}", SyntaxKind.NumberUL },
        { "{#Ul}", SyntaxKind.NumberUL },
        { "{#UL}", SyntaxKind.NumberUL },
        { "{#lu}", SyntaxKind.NumberUL },
        { "{#lU}", SyntaxKind.NumberUL },
        { "{#Lu}", SyntaxKind.NumberUL },
        { "{#LU}", SyntaxKind.NumberUL },
        { "{#f}", SyntaxKind.NumberF },
        { "{#F}", SyntaxKind.NumberF },
        { "{#d}", SyntaxKind.NumberD },
        { "{#D}", SyntaxKind.NumberD },
        { "{#m}", SyntaxKind.NumberM },
        { "{#M}", SyntaxKind.NumberM }
    };

    /// <summary>
    /// Copies the text into a StringBuilder and drops trivia, so comments and unrecognized
    /// characters never reach the result. The list is built eagerly.
    /// </summary>
    internal static List<TokenInfo> Tokenize(string code)
    {
        return TokenizeCore(new StringBuilder(code), ignoreTrivia: true).ToList();
    }

    /// <summary>
    /// Scans left to right. Each step resumes one past the EndIndex of the token just handled, so
    /// EndIndex is inclusive. Every token must end at or after its start, or the loop stops
    /// advancing.
    /// </summary>
    internal static IEnumerable<TokenInfo> TokenizeCore(StringBuilder code, bool ignoreTrivia = false)
    {
        var lastIndex = default(int);
        TokenInfo lastToken = null;
        var tokens = new List<TokenInfo>();

        while (lastIndex < code.Length)
        {
            // A null token means nothing is recognized at this position. When trivia is ignored,
            // that one character is skipped and the scan retries at the next index.
            if ((lastToken = TokenFactory.Create(code, lastIndex)) == null && ignoreTrivia)
            {
                lastIndex++;
                continue;
            }

            // SplitToken may replace lastToken with a token covering a longer span, such as a
            // whole comment or string. The next index is then taken from that replacement, not
            // from the opening marker.
            var tempTokens = SplitToken(code, ref lastToken);
            tokens.AddRange(tempTokens);

            // Example: a token starting at 4 with EndIndex 6 covers three characters, so scanning
            // resumes at 7.
            lastIndex = lastToken.EndIndex + 1;
        }

        return tokens;
    }

    /// <summary>
    /// Expands an opening marker into its full token or tokens. The token is passed by ref so the
    /// caller can continue after what was consumed. The result holds only the tokens to emit, which
    /// may be none.
    /// </summary>
    internal static IEnumerable<TokenInfo> SplitToken(StringBuilder code, ref TokenInfo token)
    {
        var ignoreTrivia = false;
        var tokens = new List<TokenInfo>();
        var kind = token.Kind;

        switch (kind)
        {
            case SyntaxKind.HashToken:
                // A "#" either starts a recognized hash token or, when TryEatHashToken returns
                // null, a run of trivia that is consumed and not emitted.
                var hashToken = TokenFactory.TryEatHashToken(code, token.StartIndex);
                if (hashToken == null)
                {
                    token = TokenFactory.EatHashTrivia(code, token.StartIndex);
                    ignoreTrivia = true;
                }
                else
                {
                    token = hashToken;
                }
                break;
            // Plain trivia is consumed but never emitted.
            case SyntaxKind.Trivia:
                ignoreTrivia = true;
                break;
            case SyntaxKind.SingleLineCommentTrivia:
                // Comments are read to their end so the scan skips their whole content. They are
                // never emitted.
                token = TokenFactory.EatSingleLineTrivia(code, token.StartIndex);
                ignoreTrivia = true;
                break;
            case SyntaxKind.MultiLineCommentTrivia:
                token = TokenFactory.EatMultiLineTrivia(code, token.StartIndex);
                ignoreTrivia = true;
                break;
            case SyntaxKind.RegularStringSingleQuote:
                // String cases only widen the token to cover the literal. The token is still
                // emitted below.
                token = TokenFactory.EatRegularStringSingleQuote(code, token.StartIndex, false);
                break;
            case SyntaxKind.RegularStringDoubleQuote:
                token = TokenFactory.EatRegularStringDoubleQuote(code, token.StartIndex, false, false);
                break;
            case SyntaxKind.VerbatimStringSingleQuote:
                token = TokenFactory.EatVerbatimStringSingleQuote(code, token.StartIndex, 0);
                break;
            case SyntaxKind.VerbatimStringDoubleQuote:
                token = TokenFactory.EatVerbatimStringDoubleQuote(code, token.StartIndex, 0);
                break;
            case SyntaxKind.InvalidVerbatimInterpolated:
                // Reached only for the "@$$" and "$$@" prefixes. Tokenizing stops with a position
                // error instead of returning a token.
                throw SyntaxErrorMessages.CreatePositionError("Sequence of '@' characters is not allowed. A verbatim string or identifier can only have one '@' character and a raw string cannot have any. The error happened at position {1} near \"{2}\".", code, token.StartIndex);
            case SyntaxKind.InterpolatedStringSingleQuote:
                // Interpolated strings yield several tokens, which are already added here.
                // ignoreTrivia is set only to stop the token from being added a second time below.
                // The first element becomes token, so the caller resumes after that element's
                // EndIndex.
                var tempTokens = TokenFactory.EatInterpolatedStringSingleQuote(code, token.StartIndex);

                token = tempTokens[0];
                ignoreTrivia = true;
                tokens.AddRange(tempTokens);
                break;
            case SyntaxKind.MultiInterpolatedStringSingleQuote:
                // Same handling as the single-interpolation case: the first element sets where
                // scanning resumes.
                var tempTokens2 = TokenFactory.EatMultiInterpolatedStringSingleQuote(code, token.StartIndex);

                token = tempTokens2[0];
                ignoreTrivia = true;
                tokens.AddRange(tempTokens2);
                break;
            case SyntaxKind.InterpolatedStringDoubleQuote:
                var tempTokens3 = TokenFactory.EatInterpolatedStringDoubleQuote(code, token.StartIndex);

                token = tempTokens3[0];
                ignoreTrivia = true;
                tokens.AddRange(tempTokens3);
                break;
            case SyntaxKind.MultiInterpolatedStringDoubleQuote:
                var tempTokens4 = TokenFactory.EatMultiInterpolatedStringDoubleQuote(code, token.StartIndex);

                token = tempTokens4[0];
                ignoreTrivia = true;
                tokens.AddRange(tempTokens4);
                break;
            case SyntaxKind.HashHashToken:
                // "##" consumes the rest via EatSlashComment, but the result is still emitted
                // because ignoreTrivia stays false.
                token = TokenFactory.EatSlashComment(code, token.StartIndex);
                break;
        }

        // Kinds not listed in the switch pass through unchanged as a single token.
        if (!ignoreTrivia)
        {
            tokens.Add(token);
        }

        return tokens;
    }
}
