/*
 * Splits text held in a StringBuilder into a flat list of TokenInfo values. TokenizeBuilder walks
 * the buffer and asks LexerExtensions.ReadNextToken for the token starting at the current
 * position. It passes that token to ExpandToken, which may re-read it with a more specific reader,
 * split it into several parts, or drop it. ExpandToken replaces the token through its ref
 * parameter, and the scan resumes just past that replacement, so the reader chosen there decides
 * how much input is consumed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Z.Internal.CodeAnalysis;
using Z.Internal.CodeAnalysis.CSharp;

internal partial class SyntaxTokenizer
{
    /// <summary>
    /// Wraps the string in a new StringBuilder and tokenizes with inInterpolation set, so positions
    /// where no token can be read are skipped rather than stopping the scan.
    /// </summary>
    internal static List<TokenInfo> Tokenize(string i)
    {
        return TokenizeBuilder(new StringBuilder(i), true).ToList();
    }

    internal static IEnumerable<TokenInfo> TokenizeBuilder(StringBuilder i, bool inInterpolation = false)
    {
        int position = 0;
        TokenInfo token = null;
        var tokens = new List<TokenInfo>();

        // EndPosition is treated as inclusive: a token starting at 3 with EndPosition 5 makes the
        // next read start at 6.
        while (position < i.Length)
        {
            token = LexerExtensions.ReadNextToken(i, position);

            // When inInterpolation is set, a null token means nothing starts at this position, so
            // the scan advances by a single character and tries again.
            if (inInterpolation && token == null)
            {
                position++;
                continue;
            }

            // ExpandToken may reassign token, so the next line must use the reassigned token's
            // EndPosition and not the one ReadNextToken returned.
            var expanded = ExpandToken(i, ref token);
            tokens.AddRange(expanded);
            position = token.EndPosition + 1;
        }

        return tokens;
    }

    /// <summary>
    /// Returns the tokens to emit for s, possibly none. On return, s holds the token whose end
    /// marks where the caller resumes scanning. Trivia and comments are consumed in full but left
    /// out of the result.
    /// </summary>
    internal static IEnumerable<TokenInfo> ExpandToken(StringBuilder i, ref TokenInfo s)
    {
        var tokens = new List<TokenInfo>();
        bool include = true;
        List<TokenInfo> parts;

        switch (s.Kind)
        {
            case SyntaxKind.Trivia:
                {
                    include = false;
                    break;
                }
            case SyntaxKind.RegularStringSingleQuote:
                {
                    s = LexerExtensions.ReadRawCharLiteral(i, s.Position, false);
                    break;
                }
            case SyntaxKind.RegularStringDoubleQuote:
                {
                    s = LexerExtensions.ReadRawStringLiteral(i, s.Position, false, false);
                    break;
                }
            case SyntaxKind.VerbatimStringSingleQuote:
                {
                    s = LexerExtensions.ReadVerbatimCharLiteral(i, s.Position, 0);
                    break;
                }
            case SyntaxKind.VerbatimStringDoubleQuote:
                {
                    s = LexerExtensions.ReadInterpolatedVerbatimString(i, s.Position, 0);
                    break;
                }
            case SyntaxKind.InvalidVerbatimInterpolated:
                {
                    // A run of '@' characters is rejected by throwing at the token's position, so
                    // tokenizing stops there.
                    throw EvalErrorMessages.CreateEvalExceptionAtPosition("Sequence of '@' characters is not allowed. A verbatim string or identifier can only have one '@' character and a raw string cannot have any. The error happened at position {1} near \"{2}\".", i, s.Position);
                }
            case SyntaxKind.InterpolatedStringSingleQuote:
                {
                    // The parts are emitted as returned. s becomes parts[0], so include is cleared
                    // to keep that first part from being added twice, and the caller resumes one
                    // character after parts[0].EndPosition.
                    parts = LexerExtensions.TokenizeInterpolatedVerbatimCharTokens(i, s.Position);
                    tokens.AddRange(parts);
                    s = parts[0];
                    include = false;
                    break;
                }
            case SyntaxKind.InterpolatedStringDoubleQuote:
                {
                    parts = LexerExtensions.TokenizeInterpolatedVerbatimStringTokens(i, s.Position);
                    tokens.AddRange(parts);
                    s = parts[0];
                    include = false;
                    break;
                }
            case SyntaxKind.MultiInterpolatedStringDoubleQuote:
                {
                    parts = LexerExtensions.TokenizeInterpolatedRawStringTokens(i, s.Position);
                    tokens.AddRange(parts);
                    s = parts[0];
                    include = false;
                    break;
                }
            case SyntaxKind.MultiInterpolatedStringSingleQuote:
                {
                    parts = LexerExtensions.TokenizeInterpolatedRawCharTokens(i, s.Position);
                    tokens.AddRange(parts);
                    s = parts[0];
                    include = false;
                    break;
                }
            case SyntaxKind.HashHashToken:
                {
                    s = LexerExtensions.ReadTimeExpression(i, s.Position);
                    break;
                }
            case SyntaxKind.HashToken:
                {
                    // A '#' is first tried as a date-time expression. If ReadDateTimeExpression
                    // returns null, it is read as a region directive instead, which advances past
                    // it but emits nothing.
                    var dateTime = LexerExtensions.ReadDateTimeExpression(i, s.Position);
                    if (dateTime == null)
                    {
                        s = LexerExtensions.ReadRegionDirective(i, s.Position);
                        include = false;
                        break;
                    }

                    s = dateTime;
                    break;
                }
            case SyntaxKind.SingleLineCommentTrivia:
                {
                    s = LexerExtensions.ReadSingleLineComment(i, s.Position);
                    include = false;
                    break;
                }
            case SyntaxKind.MultiLineCommentTrivia:
                {
                    s = LexerExtensions.ReadMultiLineComment(i, s.Position);
                    include = false;
                    break;
                }
            // Any other kind is emitted exactly as ReadNextToken produced it.
            default:
                {
                    break;
                }
        }

        if (include)
        {
            tokens.Add(s);
        }

        return tokens;
    }
}
