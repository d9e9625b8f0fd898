/*
 * Holds one lexed token: its SyntaxKind, optional text value, the StringBuilder it was read from,
 * and inclusive start and end indexes. ToString shows the value, or the kind name when the value
 * is null.
 */
using System.Text;
namespace Z.Internal.CodeAnalysis.CSharp
{
    public class TokenInfo
    {
        internal TokenInfo(SyntaxKind kind, string s, StringBuilder stringBuilder, int startIndex, int endIndex)
        {
            EndIndex = endIndex;
            Kind = kind;
            Value = s;
            ParserText = stringBuilder;
            StartIndex = startIndex;
        }


        internal int EndIndex;
        public SyntaxKind Kind;
        internal SyntaxKind KindHint;
        public StringBuilder ParserText;
        internal string RawText;
        internal int StartIndex;
        public string Value;

        public override string ToString()
        {
            return Value ?? Kind.ToString();
        }
    }
}
