/*
 * Turns source text held in a StringBuilder into a flat list of TokenInfo values. TokenizeStream
 * walks the text from index 0 and asks TokenExtensions.NextToken for the token at the current
 * position. It then passes that token to ExpandStringToken, which may swap an opener (a comment
 * start, a quote, a hash) for the full token read by a TokenExtensions reader, drop trivia and
 * comments, or split interpolated and raw strings into several tokens. The scan resumes one past
 * the giv of whatever token ExpandStringToken left in place. KeywordKinds maps keyword and
 * punctuation text to SyntaxKind values, and RegexOptionsProvider caches one RegexOptions value
 * resolved by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Z.Internal.CodeAnalysis;
using Z.Internal.CodeAnalysis.CSharp;

internal class TokenLexer
{
    /// <summary>
    /// Wraps the string in a new StringBuilder and tokenizes with skipUnrecognized set to true. Any
    /// character where NextToken finds no token is stepped over one at a time instead of reaching
    /// ExpandStringToken. An empty string never enters the loop and gives an empty list; ToList
    /// copies the list that TokenizeStream already built.
    /// </summary>
    internal static List<TokenInfo> TokenizeToList(string content)
    {
        return TokenizeStream(new StringBuilder(content), true).ToList();
    }

    /// <summary>
    /// Builds the whole token list eagerly before returning. The text is read from index 0 to its
    /// end, and each pass consumes one token's span. The expanded tokens are appended in source
    /// order, so the result can hold fewer or more entries than the number of NextToken calls.
    /// </summary>
    internal static IEnumerable<TokenInfo> TokenizeStream(StringBuilder text, bool skipUnrecognized = false)
    {
        // Index into text where the next NextToken call starts. It only changes by stepping one
        // character past an unmatched position or by jumping past a token's giv.
        int position = 0;
        TokenInfo token = null;
        List<TokenInfo> tokens = new List<TokenInfo>();
        while (position < text.Length)
        {
            // NextToken returns null when nothing is recognised at this index; the check below
            // relies on that.
            token = TokenExtensions.NextToken(text, position);
            // Only when skipUnrecognized is true does a null token advance the index by a single
            // character. For example, with an unmatched character at index 5, the next attempt is
            // made at index 6.
            if (skipUnrecognized && token == null)
            {
                position++;
                continue;
            }
            // The token is passed by ref because ExpandStringToken may replace it with a longer
            // token read from the same text, such as a full comment, string or directive. The
            // returned sequence, which may be empty, holds what is actually emitted.
            IEnumerable<TokenInfo> expanded = ExpandStringToken(text, ref token);
            tokens.AddRange(expanded);
            // Uses the token left after expansion, not the one NextToken returned. This lets a
            // whole comment or string literal be consumed in one step. For the interpolated and
            // raw string kinds, that token is the first element of the parts list.
            position = token.giv + 1;
        }
        return tokens;
    }

    /// <summary>
    /// Lookup from exact source text to SyntaxKind, covering keywords, punctuators, compound
    /// operators, string openers, comment openers, preprocessor hashes and the brace-wrapped suffix
    /// entries. Several keys share one kind: "&lt;&gt;" and "!=" both give NotEqualsExpression, and
    /// "@$'" and "$@'" give the same kind as "$'". Both "@$$" and "$$@" give
    /// InvalidVerbatimInterpolated, which ExpandStringToken turns into an error. Keys must stay
    /// distinct, because a duplicate in this initializer throws when the type is first initialised.
    /// </summary>
    internal static readonly Dictionary<string, SyntaxKind> KeywordKinds = new Dictionary<string, SyntaxKind>
    {
        {
            "false",
            SyntaxKind.FalseKeyword
        },
        {
            "null",
            SyntaxKind.NullKeyword
        },
        {
            "true",
            SyntaxKind.TrueKeyword
        },
        {
            "bool",
            SyntaxKind.BoolKeyword
        },
        {
            "byte",
            SyntaxKind.ByteKeyword
        },
        {
            "char",
            SyntaxKind.CharKeyword
        },
        {
            "decimal",
            SyntaxKind.DecimalKeyword
        },
        {
            "double",
            SyntaxKind.DoubleKeyword
        },
        {
            "float",
            SyntaxKind.FloatKeyword
        },
        {
            "int",
            SyntaxKind.IntKeyword
        },
        {
            "long",
            SyntaxKind.LongKeyword
        },
        {
            "object",
            SyntaxKind.ObjectKeyword
        },
        {
            "sbyte",
            SyntaxKind.SByteKeyword
        },
        {
            "short",
            SyntaxKind.ShortKeyword
        },
        {
            "string",
            SyntaxKind.StringKeyword
        },
        {
            "uint",
            SyntaxKind.UIntKeyword
        },
        {
            "ulong",
            SyntaxKind.ULongKeyword
        },
        {
            "ushort",
            SyntaxKind.UShortKeyword
        },
        {
            "void",
            SyntaxKind.VoidKeyword
        },
        {
            "as",
            SyntaxKind.AsKeyword
        },
        {
            "await",
            SyntaxKind.AwaitKeyword
        },
        {
            "break",
            SyntaxKind.BreakKeyword
        },
        {
            "case",
            SyntaxKind.CaseKeyword
        },
        {
            "catch",
            SyntaxKind.CatchKeyword
        },
        {
            "checked",
            SyntaxKind.CheckedKeyword
        },
        {
            "const",
            SyntaxKind.ConstKeyword
        },
        {
            "continue",
            SyntaxKind.ContinueKeyword
        },
        {
            "default",
            SyntaxKind.DefaultKeyword
        },
        {
            "do",
            SyntaxKind.DoKeyword
        },
        {
            "else",
            SyntaxKind.ElseKeyword
        },
        {
            "finally",
            SyntaxKind.FinallyKeyword
        },
        {
            "for",
            SyntaxKind.ForKeyword
        },
        {
            "foreach",
            SyntaxKind.ForEachKeyword
        },
        {
            "goto",
            SyntaxKind.GotoKeyword
        },
        {
            "if",
            SyntaxKind.IfKeyword
        },
        {
            "in",
            SyntaxKind.InKeyword
        },
        {
            "is",
            SyntaxKind.IsKeyword
        },
        {
            "new",
            SyntaxKind.NewKeyword
        },
        {
            "out",
            SyntaxKind.OutKeyword
        },
        {
            "ref",
            SyntaxKind.RefKeyword
        },
        {
            "return",
            SyntaxKind.ReturnKeyword
        },
        {
            "sizeof",
            SyntaxKind.SizeOfKeyword
        },
        {
            "switch",
            SyntaxKind.SwitchKeyword
        },
        {
            "this",
            SyntaxKind.ThisKeyword
        },
        {
            "throw",
            SyntaxKind.ThrowKeyword
        },
        {
            "try",
            SyntaxKind.TryKeyword
        },
        {
            "typeof",
            SyntaxKind.TypeOfKeyword
        },
        {
            "unchecked",
            SyntaxKind.UncheckedKeyword
        },
        {
            "using",
            SyntaxKind.UsingKeyword
        },
        {
            "while",
            SyntaxKind.WhileKeyword
        },
        {
            "defined",
            SyntaxKind.DefinedKeyword
        },
        {
            "not",
            SyntaxKind.NotKeyword
        },
        {
            "abstract",
            SyntaxKind.AbstractKeyword
        },
        {
            "base",
            SyntaxKind.BaseKeyword
        },
        {
            "class",
            SyntaxKind.ClassKeyword
        },
        {
            "delegate",
            SyntaxKind.DelegateKeyword
        },
        {
            "enum",
            SyntaxKind.EnumKeyword
        },
        {
            "event",
            SyntaxKind.EventKeyword
        },
        {
            "explicit",
            SyntaxKind.ExplicitKeyword
        },
        {
            "extern",
            SyntaxKind.ExternKeyword
        },
        {
            "fixed",
            SyntaxKind.FixedKeyword
        },
        {
            "implicit",
            SyntaxKind.ImplicitKeyword
        },
        {
            "interface",
            SyntaxKind.InterfaceKeyword
        },
        {
            "internal",
            SyntaxKind.InternalKeyword
        },
        {
            "lock",
            SyntaxKind.LockKeyword
        },
        {
            "nameof",
            SyntaxKind.NameofKeyword
        },
        {
            "namespace",
            SyntaxKind.NamespaceKeyword
        },
        {
            "operator",
            SyntaxKind.OperatorKeyword
        },
        {
            "override",
            SyntaxKind.OverrideKeyword
        },
        {
            "params",
            SyntaxKind.ParamsKeyword
        },
        {
            "private",
            SyntaxKind.PrivateKeyword
        },
        {
            "protected",
            SyntaxKind.ProtectedKeyword
        },
        {
            "public",
            SyntaxKind.PublicKeyword
        },
        {
            "readonly",
            SyntaxKind.ReadOnlyKeyword
        },
        {
            "sealed",
            SyntaxKind.SealedKeyword
        },
        {
            "stackalloc",
            SyntaxKind.StackAllocKeyword
        },
        {
            "static",
            SyntaxKind.StaticKeyword
        },
        {
            "struct",
            SyntaxKind.StructKeyword
        },
        {
            "unsafe",
            SyntaxKind.UnsafeKeyword
        },
        {
            "virtual",
            SyntaxKind.VirtualKeyword
        },
        {
            "volatile",
            SyntaxKind.VolatileKeyword
        },
        {
            "async",
            SyntaxKind.AsyncKeyword
        },
        {
            "~",
            SyntaxKind.TildeToken
        },
        {
            "!",
            SyntaxKind.ExclamationToken
        },
        {
            "(",
            SyntaxKind.OpenParenToken
        },
        {
            ")",
            SyntaxKind.CloseParenToken
        },
        {
            "-",
            SyntaxKind.MinusToken
        },
        {
            "+",
            SyntaxKind.PlusToken
        },
        {
            "=",
            SyntaxKind.EqualsToken
        },
        {
            "{",
            SyntaxKind.OpenBraceToken
        },
        {
            "}",
            SyntaxKind.CloseBraceToken
        },
        {
            "[",
            SyntaxKind.OpenBracketToken
        },
        {
            "]",
            SyntaxKind.CloseBracketToken
        },
        {
            ":",
            SyntaxKind.ColonToken
        },
        {
            ";",
            SyntaxKind.SemicolonToken
        },
        {
            "<",
            SyntaxKind.LessThanToken
        },
        {
            ",",
            SyntaxKind.CommaToken
        },
        {
            ">",
            SyntaxKind.GreaterThanToken
        },
        {
            ".",
            SyntaxKind.DotToken
        },
        {
            "?",
            SyntaxKind.QuestionToken
        },
        {
            "++",
            SyntaxKind.PlusPlusToken
        },
        {
            "--",
            SyntaxKind.MinusMinusToken
        },
        {
            "+=",
            SyntaxKind.AddAssignmentExpression
        },
        {
            "-=",
            SyntaxKind.SubtractAssignmentExpression
        },
        {
            "*=",
            SyntaxKind.MultiplyAssignmentExpression
        },
        {
            "/=",
            SyntaxKind.DivideAssignmentExpression
        },
        {
            "%=",
            SyntaxKind.ModuloAssignmentExpression
        },
        {
            "&=",
            SyntaxKind.AndAssignmentExpression
        },
        {
            "^=",
            SyntaxKind.ExclusiveOrAssignmentExpression
        },
        {
            "|=",
            SyntaxKind.OrAssignmentExpression
        },
        {
            "<<=",
            SyntaxKind.LeftShiftAssignmentExpression
        },
        {
            ">>=",
            SyntaxKind.RightShiftAssignmentExpression
        },
        {
            "??",
            SyntaxKind.CoalesceExpression
        },
        {
            "=>",
            SyntaxKind.SimpleLambdaExpression
        },
        {
            "||",
            SyntaxKind.LogicalOrExpression
        },
        {
            "&&",
            SyntaxKind.LogicalAndExpression
        },
        {
            "|",
            SyntaxKind.BitwiseOrExpression
        },
        {
            "^",
            SyntaxKind.ExclusiveOrExpression
        },
        {
            "&",
            SyntaxKind.BitwiseAndExpression
        },
        {
            "==",
            SyntaxKind.EqualsExpression
        },
        {
            "!=",
            SyntaxKind.NotEqualsExpression
        },
        {
            "<=",
            SyntaxKind.LessThanOrEqualExpression
        },
        {
            ">=",
            SyntaxKind.GreaterThanOrEqualExpression
        },
        {
            "<<",
            SyntaxKind.LeftShiftExpression
        },
        {
            "*",
            SyntaxKind.MultiplyExpression
        },
        {
            "/",
            SyntaxKind.DivideExpression
        },
        {
            "%",
            SyntaxKind.ModuloExpression
        },
        {
            "?.",
            SyntaxKind.ConditionalMemberAccessExpression
        },
        {
            "?[",
            SyntaxKind.ConditionalIndexAccessExpression
        },
        {
            "'",
            SyntaxKind.RegularStringSingleQuote
        },
        {
            "\"",
            SyntaxKind.RegularStringDoubleQuote
        },
        {
            "@'",
            SyntaxKind.VerbatimStringSingleQuote
        },
        {
            "@\"",
            SyntaxKind.VerbatimStringDoubleQuote
        },
        {
            "$'",
            SyntaxKind.InterpolatedStringSingleQuote
        },
        {
            "$\"",
            SyntaxKind.InterpolatedStringDoubleQuote
        },
        {
            "$$'",
            SyntaxKind.MultiInterpolatedStringSingleQuote
        },
        {
            "$$\"",
            SyntaxKind.MultiInterpolatedStringDoubleQuote
        },
        {
            "@$$",
            SyntaxKind.InvalidVerbatimInterpolated
        },
        {
            "$$@",
            SyntaxKind.InvalidVerbatimInterpolated
        },
        {
            "//",
            SyntaxKind.SingleLineCommentTrivia
        },
        {
            "/*",
            SyntaxKind.MultiLineCommentTrivia
        },
        {
            "#",
            SyntaxKind.HashToken
        },
        {
            "::",
            SyntaxKind.ColonColonToken
        },
        {
            "->",
            SyntaxKind.MinusGreaterThanToken
        },
        {
            "AddMethodKeywordDRALAVEL",
            SyntaxKind.AddMethodKeyword
        },
        {
            "^|",
            SyntaxKind.ExclusiveOrAlternativeExpression
        },
        {
            "^|=",
            SyntaxKind.ExclusiveOrAlternativeExpression
        },
        {
            "^^",
            SyntaxKind.ExponentExpression
        },
        {
            "^^=",
            SyntaxKind.ExponentAssignmentExpression
        },
        {
            "<>",
            SyntaxKind.NotEqualsExpression
        },
        {
            "..",
            SyntaxKind.RangeArrayExpression
        },
        {
            "@$'",
            SyntaxKind.InterpolatedStringSingleQuote
        },
        {
            "@$\"",
            SyntaxKind.InterpolatedStringDoubleQuote
        },
        {
            "$@'",
            SyntaxKind.InterpolatedStringSingleQuote
        },
        {
            "$@\"",
            SyntaxKind.InterpolatedStringDoubleQuote
        },
        {
            "##",
            SyntaxKind.HashHashToken
        },
        {
            "{#u}",
            SyntaxKind.NumberU
        },
        {
            "{#U}",
            SyntaxKind.NumberU
        },
        {
            "{#l}",
            SyntaxKind.NumberL
        },
        {
            "{#L}",
            SyntaxKind.NumberL
        },
        {
            "{#ul}",
            SyntaxKind.NumberUL
        },
        {
            "{#uL}",
            SyntaxKind.NumberUL
        },
        {
            "{#Ul}",
            SyntaxKind.NumberUL
        },
        {
            "{#UL}",
            SyntaxKind.NumberUL
        },
        {
            "{#lu}",
            SyntaxKind.NumberUL
        },
        {
            "{#lU}",
            SyntaxKind.NumberUL
        },
        {
            "{#Lu}",
            SyntaxKind.NumberUL
        },
        {
            "{#LU}",
            SyntaxKind.NumberUL
        },
        {
            "{#f}",
            SyntaxKind.NumberF
        },
        {
            "{#F}",
            SyntaxKind.NumberF
        },
        {
            "{#d}",
            SyntaxKind.NumberD
        },
        {
            "{#D}",
            SyntaxKind.NumberD
        },
        {
            "{#m}",
            SyntaxKind.NumberM
        },
        {
            "{#M}",
            SyntaxKind.NumberM
        }
    };

    /// <summary>
    /// Turns the single token NextToken found into the tokens to emit, and may replace token
    /// through the ref parameter so the caller knows how far the read went. The result is empty for
    /// comments, trivia and dropped directives, and holds one token in the plain cases. For
    /// interpolated and raw strings it holds every part the reader produced. Any kind not handled
    /// by the switch is emitted unchanged.
    /// </summary>
    internal static IEnumerable<TokenInfo> ExpandStringToken(StringBuilder text, ref TokenInfo token)
    {
        List<TokenInfo> tokens = new List<TokenInfo>();
        // Cleared by cases that either emit nothing or have already added their own parts, so the
        // token is not appended a second time at the end.
        bool addToken = true;
        SyntaxKind kind = token.Kind;
        switch (kind)
        {
            case SyntaxKind.HashToken:
            {
                // A hash first tries to read a date-time expression starting at the hash token's
                // gix. The directive reader is used only when that attempt returns null.
                TokenInfo dateToken = TokenExtensions.ReadDateTimeExpression(text, token.gix);
                if (dateToken == null)
                {
                    // The directive read here replaces token, so the caller skips its whole span,
                    // but the directive itself is not added to the output.
                    token = TokenExtensions.ReadRegionDirective(text, token.gix);
                    addToken = false;
                }
                else
                {
                    token = dateToken;
                }
                break;
            }
            case SyntaxKind.SingleLineCommentTrivia:
                // The whole single-line comment is read so that the scan resumes after it. Nothing
                // is emitted for it.
                token = TokenExtensions.ReadSingleLineComment(text, token.gix);
                addToken = false;
                break;
            case SyntaxKind.MultiLineCommentTrivia:
                // The same applies to block comments: the reader's token only moves the scan past
                // the comment, and it is never added.
                token = TokenExtensions.ReadMultiLineComment(text, token.gix);
                addToken = false;
                break;
            // Trivia keeps the original token, so the caller still advances past its giv, but it
            // produces no output.
            case SyntaxKind.Trivia:
                addToken = false;
                break;
            case SyntaxKind.RegularStringSingleQuote:
                // A plain single quote is read as a character literal with the flag false. The
                // verbatim variant below uses a separate reader with 0.
                token = TokenExtensions.ReadRawCharLiteral(text, token.gix, false);
                break;
            case SyntaxKind.RegularStringDoubleQuote:
                // A plain double-quoted string goes through the interpolated-string reader with
                // both flags false, which returns a single token rather than a list of parts.
                token = TokenExtensions.ReadInterpolatedString(text, token.gix, false, false);
                break;
            case SyntaxKind.VerbatimStringSingleQuote:
                token = TokenExtensions.ReadVerbatimCharLiteral(text, token.gix, 0);
                break;
            case SyntaxKind.VerbatimStringDoubleQuote:
                token = TokenExtensions.ReadVerbatimString(text, token.gix, 0);
                break;
            case SyntaxKind.InvalidVerbatimInterpolated:
                // Kinds mapped from "@$$" or "$$@" stop tokenization with an error. The message's
                // {1} and {2} placeholders are filled by ParserErrors from the text and the
                // token's gix.
                throw ParserErrors.CreateErrorAtPosition("Sequence of '@' characters is not allowed. A verbatim string or identifier can only have one '@' character and a raw string cannot have any. The error happened at position {1} near \"{2}\".", text, token.gix);
            case SyntaxKind.InterpolatedStringSingleQuote:
            {
                // The reader returns all parts of the literal, and every one is added here. token
                // is then set to parts[0] so the caller has a position to resume from. This
                // requires the reader to return at least one part, because indexing an empty list
                // throws.
                List<TokenInfo> parts = TokenExtensions.TokenizeInterpolatedChar(text, token.gix);
                tokens.AddRange(parts);
                token = parts[0];
                addToken = false;
                break;
            }
            case SyntaxKind.MultiInterpolatedStringSingleQuote:
            {
                // Same pattern as above for the "$$'" opener: add all parts returned by the
                // raw-string reader, and point token at the first one.
                List<TokenInfo> parts = TokenExtensions.ReadRawStringTokens(text, token.gix);
                tokens.AddRange(parts);
                token = parts[0];
                addToken = false;
                break;
            }
            case SyntaxKind.InterpolatedStringDoubleQuote:
            {
                // Same pattern for "$\"", "@$\"" and "$@\"" openers, all of which share this kind
                // in KeywordKinds.
                List<TokenInfo> parts = TokenExtensions.TokenizeInterpolatedString(text, token.gix);
                tokens.AddRange(parts);
                token = parts[0];
                addToken = false;
                break;
            }
            case SyntaxKind.MultiInterpolatedStringDoubleQuote:
            {
                // Same pattern for "$$\"" openers, using the reader for dollar-prefixed raw
                // strings.
                List<TokenInfo> parts = TokenExtensions.ReadDollarRawStringTokens(text, token.gix);
                tokens.AddRange(parts);
                token = parts[0];
                addToken = false;
                break;
            }
            case SyntaxKind.HashHashToken:
                // A double hash is always read as a time expression and then emitted. Unlike the
                // single hash, it has no fallback.
                token = TokenExtensions.ReadTimeExpression(text, token.gix);
                break;
        }
        // True for the original token in unhandled kinds and for the replacement token in the
        // literal and date or time cases. False where nothing should be emitted or the parts are
        // already in the list.
        if (addToken)
        {
            tokens.Add(token);
        }

        return tokens;
    }
}

internal static class RegexOptionsProvider
{
    /// <summary>
    /// Set once by the static constructor and only read afterwards through CompiledRegexOptions.
    /// </summary>
    private static readonly RegexOptions _compiledOptions;

    static RegexOptionsProvider()
    {
        RegexOptions regexOptions;
        // Resolves the flag by its enum member name. If the name "Compiled" is not defined on
        // RegexOptions, TryParse fails and RegexOptions.None is used instead, so the value is
        // always a valid member.
        _compiledOptions = Enum.TryParse<RegexOptions>("Compiled", out regexOptions) ? regexOptions : RegexOptions.None;
    }

    /// <summary>
    /// Returns the cached value without parsing again; the static constructor has run before this
    /// first access.
    /// </summary>
    public static RegexOptions CompiledRegexOptions
    {
        get
        {
            return _compiledOptions;
        }
    }
}
