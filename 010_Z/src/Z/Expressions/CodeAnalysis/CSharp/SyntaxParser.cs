using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Z.Expressions.Compiler.Shared;

namespace Z.Expressions.CodeAnalysis.CSharp
{
    /// <summary>
    /// The cursor ExpressionParser walks over the tokens of one text, and the entry points that turn
    /// a text into tokens or into a tree.
    /// </summary>
    public class SyntaxParser
    {
        private readonly List<TokenInfo> tokens;

        internal SyntaxParser(List<TokenInfo> tokens, SyntaxParserOptions context)
        {
            this.tokens = tokens;
            Context = context;
        }

        internal SyntaxParserOptions Context;

        /// <summary>The index of the current token; equal to the token count once all are consumed.</summary>
        internal int Position;

        internal TokenInfo CurrentToken => Position >= 0 && Position < tokens.Count ? tokens[Position] : null;

        internal bool HasMoreTokens => CurrentToken != null;

        /// <summary>The token offset + 1 places after the current one (PeekToken(0) is the next token), or null.</summary>
        internal TokenInfo PeekToken(int offset)
        {
            var index = Position + 1 + offset;
            return index >= 0 && index < tokens.Count ? tokens[index] : null;
        }

        internal TokenInfo PeekNextToken()
        {
            return PeekToken(0);
        }

        internal bool IsCurrentToken(SyntaxKind kind)
        {
            var token = CurrentToken;
            return token != null && token.Kind == kind;
        }

        internal bool IsNextToken(SyntaxKind kind)
        {
            var token = PeekNextToken();
            return token != null && token.Kind == kind;
        }

        /// <summary>Whether a token of that kind comes anywhere after the current one.</summary>
        internal bool HasTokenAhead(SyntaxKind kind)
        {
            for (var i = Position + 1; i < tokens.Count; i++)
            {
                if (tokens[i].Kind == kind)
                    return true;
            }

            return false;
        }

        internal void MoveNext()
        {
            Position++;
        }

        internal void StepBack()
        {
            Position--;
        }

        internal void ResetPosition(int position)
        {
            Position = position;
        }

        /// <summary>Moves past a token of that kind; a missing token throws only when isRequired.</summary>
        internal void ConsumeToken(SyntaxKind kind, bool isRequired)
        {
            if (IsCurrentToken(kind))
            {
                MoveNext();
                return;
            }

            if (isRequired)
            {
                var text = SourceTokenizer.KeywordKinds.FirstOrDefault(x => x.Value == kind).Key ?? kind.ToString();
                throw ParserErrors.FormatTokenError(ParserErrors.MissingTokenMessage, text, CurrentToken ?? tokens[tokens.Count - 1]);
            }
        }

        /// <summary>Moves past a token of that kind, or throws the given error.</summary>
        internal void RequireToken(SyntaxKind kind, Func<EvalException> error)
        {
            ExpectToken(kind, error);
            MoveNext();
        }

        /// <summary>Throws the given error unless the current token has that kind; does not move.</summary>
        internal void ExpectToken(SyntaxKind kind, Func<EvalException> error)
        {
            if (!IsCurrentToken(kind))
                throw error();
        }

        /// <summary>A cursor over the same tokens that moves on its own.</summary>
        internal SyntaxParser Clone()
        {
            return new SyntaxParser(tokens, Context) { Position = Position };
        }

        /// <summary>
        /// The tokens of a text, without comments and whitespace. With ForceCharAsString, a
        /// one-character literal in single quotes becomes a string.
        /// </summary>
        public static List<TokenInfo> Tokenize(SyntaxParserOptions options, string code, bool skipNullTokens)
        {
            var tokens = SourceTokenizer.EnumerateTokens(new StringBuilder(code), skipNullTokens).ToList();

            if (options.ForceCharAsString)
            {
                foreach (var token in tokens.Where(x => x.Kind == SyntaxKind.Char))
                    token.Kind = SyntaxKind.String;
            }

            return tokens;
        }

        /// <summary>
        /// Parses a text into a Root node holding its statements. A token that no statement takes,
        /// such as an extra ')', is an error.
        /// </summary>
        internal static SyntaxNode Parse(SyntaxParserOptions options, string code)
        {
            var parser = new SyntaxParser(Tokenize(options, code, true), options);
            var statements = ExpressionParser.ParseExpressionList(parser, null);

            if (parser.CurrentToken != null)
                throw ParserErrors.FormatTokenInfoError(ParserErrors.UnexpectedParserEndMessage, parser.CurrentToken);

            return new SyntaxNode(SyntaxKind.Root, statements);
        }
    }
}
