/*
 * Carries one token from the lexer: its kind, text value, the builder it came from, and start and
 * inclusive end indexes into that builder.
 */
using System.Text;
using Z.Internal.CodeAnalysis;

namespace Z.Internal.CodeAnalysis.CSharp
{
    public class TokenInfo
    {
        internal TokenInfo(SyntaxKind kind, string value, StringBuilder parserText, int position, int end)
        {
            Kind = kind;
            ParserText = parserText;
            Value = value;
            Position = position;
            End = end;
        }

        internal int End;
        public SyntaxKind Kind;
        public StringBuilder ParserText;
        internal string RawText;
        internal int Position;

        internal SyntaxKind KindHint;

        public string Value;

        public override string ToString()
        {
            // Falls back to the kind's enum name when Value is null.
            return Value ?? Kind.ToString();
        }
    }
}
