/*
 * Turns source text into a flat list of TokenInfo values. Tokenize wraps a string in a
 * StringBuilder and passes it to EnumerateTokens. EnumerateTokens walks the text from index zero,
 * asks StringBuilderTokenReaders for the token at each index, and hands that token to ReadTokenAt.
 * ReadTokenAt picks, by kind, whether a wider reader must consume more text and which tokens to
 * emit. It replaces the token through its ref parameter, so the loop resumes just past the
 * consumed text. KeywordKinds maps keyword, operator and string-opener spellings to SyntaxKind
 * values.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Text;
using Z.Internal.CodeAnalysis;
using Z.Internal.CodeAnalysis.CSharp;

/// <summary>
/// Every member is static and each call keeps its position and results in locals, so separate calls
/// share only the KeywordKinds table.
/// </summary>
internal class TokenLexer
{
    /// <summary>
    /// Uses the default case-sensitive string comparer, which is why upper- and lower-case variants
    /// such as "{#u}" and "{#U}" are separate keys. Keys must be unique, since a repeated key makes
    /// the initializer throw when the class is first used. Values may repeat: "!=" and "&lt;&gt;"
    /// both give NotEqualsExpression, and "^=" and "^|=" both give ExclusiveOrAssignmentExpression.
    /// Besides keywords it holds punctuation tokens, operators mapped straight to expression kinds,
    /// and the string and comment openers ReadTokenAt switches on.
    /// </summary>
    internal static readonly Dictionary<string, SyntaxKind> KeywordKinds = new Dictionary<string, SyntaxKind>()
        {
 #region Keywords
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
                   {"AddMethodKeywordZZZ", SyntaxKind.AddMethodKeyword},

                   // Alternative operators
                   {"^|", SyntaxKind.ExclusiveOrAlternativeExpression},
                   {"^|=", SyntaxKind.ExclusiveOrAssignmentExpression},
                   {"^^", SyntaxKind.ExponentExpression},
                   {"^^=", SyntaxKind.ExponentAssignmentExpression},
                   {"<>", SyntaxKind.NotEqualsExpression},
                   {"..", SyntaxKind.RangeArrayExpression},

                   // Alternative string
                   {"@$'", SyntaxKind.InterpolatedStringSingleQuote},
                   {"@$\"", SyntaxKind.InterpolatedStringDoubleQuote},
                   {"$@'", SyntaxKind.InterpolatedStringSingleQuote},
                   {"$@\"", SyntaxKind.InterpolatedStringDoubleQuote},

                   // Preprocessor
                   {"##", SyntaxKind.HashHashToken},

                   // Xtention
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

        #endregion
        };

    /// <summary>
    /// Sets skipUnmatched, so indexes where no token is read are stepped over. EnumerateTokens
    /// already returns a complete list, and ToList copies it into a fresh List.
    /// </summary>
    internal static List<TokenInfo> Tokenize(string text)
    {
        return EnumerateTokens(new StringBuilder(text), true).ToList();
    }

    /// <summary>
    /// Returns every emitted token in source order. The loop only moves forward: past the inclusive
    /// End of the token ReadTokenAt settled on, or by one character when skipUnmatched is set and
    /// nothing was read. The list is filled before returning, so despite the IEnumerable type no
    /// work is deferred.
    /// </summary>
    internal static IEnumerable<TokenInfo> EnumerateTokens(StringBuilder text, bool skipUnmatched = false)
    {
        // The loop ends once this reaches text.Length, so an empty builder yields an empty list.
        var position = default(int);
        var token = default(TokenInfo);
        var tokens = new List<TokenInfo>();

        while (position < text.Length)
        {
            // The check below treats a null result as nothing read at this index.
            token = StringBuilderTokenReaders.ReadNextToken(text, position);

            // When skipUnmatched is true a null token takes the else branch; otherwise the token
            // is always processed.
            if (!skipUnmatched || token != null)
            {
                // Passed by ref because ReadTokenAt may swap in a token covering more text, such
                // as a whole comment or string, and that token's End decides where scanning
                // resumes.
                var readTokens = ReadTokenAt(text, ref token);
                tokens.AddRange(readTokens);

                // End is inclusive, so a token spanning indexes 4 to 5, like "++", resumes the
                // scan at 6. For the interpolated kinds the resume point comes from the first
                // token in the returned list.
                position = token.End + 1;
            }
            else
            {
                // Steps over one unread character so the loop cannot stall on it.
                position++;
            }
        }

        return tokens;
    }

    /// <summary>
    /// Expands the token found at an index into the tokens to emit, returned as a new list. It
    /// leaves in token the one whose End marks the last consumed character. Kinds not named in the
    /// switch are emitted unchanged. The consuming cases swap in a token read by a dedicated
    /// StringBuilderTokenReaders method, starting at the original token.Position.
    /// </summary>
    internal static IEnumerable<TokenInfo> ReadTokenAt(StringBuilder text, ref TokenInfo token)
    {
        var tokens = new List<TokenInfo>();

        // Cleared by cases that emit nothing or have already added their own tokens, so the final
        // Add neither duplicates a token nor emits skipped text.
        var addToken = true;
        switch (token.Kind)
        {
            // A hash is first offered to ReadDateTimeExpression and kept as that token when it
            // returns non-null. Otherwise ReadPreprocessorDirective consumes the text and nothing
            // is emitted, though token still carries the directive's End for the caller.
            case SyntaxKind.HashToken:
            {
                var dateTimeToken = StringBuilderTokenReaders.ReadDateTimeExpression(text, token.Position);
                if (dateTimeToken != null)
                {
                    token = dateTimeToken;
                }
                else
                {
                    token = StringBuilderTokenReaders.ReadPreprocessorDirective(text, token.Position);
                    addToken = false;
                }

                break;
            }

            // Comments are read to their end so the caller skips the whole comment, but neither
            // comment form is emitted.
            case SyntaxKind.SingleLineCommentTrivia:
                token = StringBuilderTokenReaders.ReadSingleLineComment(text, token.Position);
                addToken = false;
                break;
            case SyntaxKind.MultiLineCommentTrivia:
                token = StringBuilderTokenReaders.ReadMultiLineComment(text, token.Position);
                addToken = false;
                break;
            // Trivia already arrives as a complete token, so no reader runs; it is dropped and
            // scanning resumes after its End.
            case SyntaxKind.Trivia:
                addToken = false;
                break;
            // The two regular quote forms and the two verbatim forms each call a body reader with
            // fixed extra arguments and emit the resulting full-literal token.
            case SyntaxKind.RegularStringSingleQuote:
                token = StringBuilderTokenReaders.ReadInterpolatedCharBody(text, token.Position, false);
                break;
            case SyntaxKind.RegularStringDoubleQuote:
                token = StringBuilderTokenReaders.ReadInterpolatedStringBody(text, token.Position, false, false);
                break;
            case SyntaxKind.VerbatimStringSingleQuote:
                token = StringBuilderTokenReaders.ReadVerbatimCharLiteral(text, token.Position, default(int));
                break;
            case SyntaxKind.VerbatimStringDoubleQuote:
                token = StringBuilderTokenReaders.ReadVerbatimString(text, token.Position, default(int));
                break;
            // KeywordKinds maps "@$$" and "$$@" to this kind, so either opener ends the whole scan
            // with an exception carrying the position.
            case SyntaxKind.InvalidVerbatimInterpolated:
                throw ErrorMessages.CreatePositionError("Sequence of '@' characters is not allowed. A verbatim string or identifier can only have one '@' character and a raw string cannot have any. The error happened at position {1} near \"{2}\".", text, token.Position);
            // The interpolated forms, including the "@$" and "$@" spellings that map to the same
            // kinds, get a list of tokens from their reader. All of them are added here, and
            // addToken is cleared so the first is not added twice.
            case SyntaxKind.InterpolatedStringSingleQuote:
            {
                var interpolatedTokens = StringBuilderTokenReaders.ReadVerbatimInterpolatedCharTokens(text, token.Position);
                tokens.AddRange(interpolatedTokens);
                // Only the first returned token becomes the ref result, so the caller resumes
                // after its End; an empty list would fail this indexing.
                token = interpolatedTokens[0];
                addToken = false;
                break;
            }

            case SyntaxKind.InterpolatedStringDoubleQuote:
            {
                var interpolatedTokens = StringBuilderTokenReaders.ReadVerbatimInterpolatedStringTokens(text, token.Position);
                tokens.AddRange(interpolatedTokens);
                token = interpolatedTokens[0];
                addToken = false;
                break;
            }

            // The "$$" forms use their own readers but follow the same add-all-and-keep-first
            // pattern as the single-dollar forms above.
            case SyntaxKind.MultiInterpolatedStringSingleQuote:
            {
                var interpolatedTokens = StringBuilderTokenReaders.ReadSingleQuoteInterpolatedTokens(text, token.Position);
                tokens.AddRange(interpolatedTokens);
                token = interpolatedTokens[0];
                addToken = false;
                break;
            }

            case SyntaxKind.MultiInterpolatedStringDoubleQuote:
            {
                var interpolatedTokens = StringBuilderTokenReaders.ReadDoubleQuoteInterpolatedTokens(text, token.Position);
                tokens.AddRange(interpolatedTokens);
                token = interpolatedTokens[0];
                addToken = false;
                break;
            }

            // A double hash is read by ReadTimeExpression and, unlike a single hash, is emitted
            // with no fallback reader.
            case SyntaxKind.HashHashToken:
                token = StringBuilderTokenReaders.ReadTimeExpression(text, token.Position);
                break;
        }

        // For the interpolated kinds the list already holds the reader's tokens; for every other
        // non-throwing case it holds at most this one.
        if (addToken)
        {
            tokens.Add(token);
        }

        return tokens;
    }
}
