#region using

using System;
using System.Collections.Generic;
using System.Text;
using Z.Expressions.CodeAnalysis;
using Z.Expressions.CodeAnalysis.CSharp;

#endregion

namespace Z.Expressions;

/// <summary>
/// Converts expression text into a flat token stream for the evaluator. The per-construct reading
/// is delegated to TokenizerExtensions.
/// </summary>
class Tokenizer
{
    #region methods

    /// <summary>
    /// Scans the whole buffer once, left to right, and returns tokens in source order with
    /// comments, whitespace and region directives removed. An empty buffer yields an empty list.
    /// </summary>
    internal static IEnumerable<TokenInfo> Tokenize(StringBuilder source)
    {
        List<TokenInfo> tokens = new();
        var position = 0;

        while (position < source.Length)
        {
            // The next token is matched against the fixed table below. Kinds that mark the start
            // of a longer construct are then re-read in full by the switch.
            var nextToken = TokenizerExtensions.ReadNextToken(source, position);

            var token = nextToken;
            var include = true;

            switch (token.Kind)
            {
                // Plain trivia such as whitespace only advances the position and is never emitted.
                case SyntaxKind.Trivia:
                    include = false;
                    break;

                case SyntaxKind.SingleLineCommentTrivia:
                    // The `//` marker token is replaced by the whole comment, so position skips
                    // past the comment body. It is dropped from the output rather than parsed as
                    // operators.
                    token = TokenizerExtensions.ReadSingleLineComment(source, token.blm);
                    include = false;
                    break;

                case SyntaxKind.MultiLineCommentTrivia:
                    token = TokenizerExtensions.ReadMultiLineComment(source, token.blm);
                    include = false;
                    break;

                // A single quote starts a character literal that is read to its closing quote. The
                // false passed to ReadRegularString below and the 0 passed to the verbatim readers
                // are handed through unchanged.
                case SyntaxKind.RegularStringSingleQuote:
                    token = TokenizerExtensions.ReadCharacterLiteral(source, token.blm);
                    break;

                case SyntaxKind.RegularStringDoubleQuote:
                    token = TokenizerExtensions.ReadRegularString(source, token.blm, false);
                    break;

                // A single-quoted verbatim literal (`@'`) is read as a whole, like the
                // double-quoted form below. Both are included in the output.
                case SyntaxKind.VerbatimStringSingleQuote:
                    token = TokenizerExtensions.ReadVerbatimCharacterString(source, token.blm, 0);
                    break;

                case SyntaxKind.VerbatimStringDoubleQuote:
                    token = TokenizerExtensions.ReadVerbatimString(source, token.blm, 0);
                    break;

                case SyntaxKind.InterpolatedStringSingleQuote:
                    // The interpolated reader returns its own sequence of tokens, which are added
                    // here directly. The first one is kept only so that its blk can set the next
                    // position. The caller indexes element 0, so the reader must return at least
                    // one token.
                    var characterTokens = TokenizerExtensions.TokenizeInterpolatedCharacterString(source, token.blm);

                    tokens.AddRange(characterTokens);

                    // include is false below, so this first token is not added a second time.
                    // Advancing from its blk relies on that first token's blk covering the whole
                    // interpolated literal.
                    token = characterTokens[0];

                    include = false;
                    break;

                case SyntaxKind.InterpolatedStringDoubleQuote:
                    var stringTokens = TokenizerExtensions.TokenizeInterpolatedVerbatimString(source, token.blm);

                    tokens.AddRange(stringTokens);

                    token = stringTokens[0];

                    include = false;
                    break;

                case SyntaxKind.HashToken:
                    // A single `#` is read first as a date/time literal. Only when that returns
                    // null is it treated as a region directive, whose text is skipped like a
                    // comment.
                    var dateTimeToken = TokenizerExtensions.ReadDateTimeLiteral(source, token.blm);

                    if (dateTimeToken == null)
                    {
                        // The directive token is excluded, so a `#region` or `#endregion` line
                        // adds nothing to the token list.
                        token = TokenizerExtensions.ReadRegionDirective(source, token.blm);

                        include = false;
                    }
                    else
                    {
                        token = dateTimeToken;
                    }

                    break;

                case SyntaxKind.HashHashToken:
                    // `##` opens a time expression. Its reader supplies the full token, and that
                    // token is included in the output.
                    token = TokenizerExtensions.ReadTimeExpression(source, token.blm);
                    break;
            }

            // Every branch leaves token.blk at the last character it consumed, so scanning resumes
            // one past it. For example, a token spanning 4..7 moves position to 8. Each reader
            // must return a token whose blk is at or after the current position, or the loop
            // repeats forever.
            position = token.blk + 1;

            if (include)
            {
                tokens.Add(token);
            }
        }

        return tokens;
    }

    #endregion

    #region fields

    /// <summary>
    /// This table maps keywords, operators and the opening markers of literals, comments and
    /// directives to their kinds. Several spellings share one kind, for example `&lt;&gt;` and
    /// `!=`, and `$@"`, `@$"` and `$"`. The `{#…}` entries give numeric suffix kinds in both letter
    /// cases, and both orders for unsigned long.
    /// </summary>
    internal static readonly Dictionary<string, SyntaxKind> KeywordKinds = new Dictionary<string, SyntaxKind>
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
        { "{#M}", SyntaxKind.NumberM },
    };

    #endregion
}
