using System.Text;

namespace Z.Expressions.CodeAnalysis.CSharp
{
    public class TokenInfo
    {
        internal TokenInfo(SyntaxKind kind, string value, StringBuilder parserText, int startPosition, int endPosition)
        {
            this.endPosition = endPosition;

            Kind = kind;

            Value = value;

            ParserText = parserText;

            this.startPosition = startPosition;
        }

        public override string ToString()
        {
            // Punctuation tokens may have no text, so the kind name stands in for null values.
            return Value ?? Kind.ToString();
        }

        public SyntaxKind Kind;

        public string Value;

        public StringBuilder ParserText;

        /// <summary>
        /// The index of the token's last character in ParserText (inclusive).
        /// </summary>
        internal int endPosition;

        /// <summary>
        /// The "0x" of a hexadecimal literal.
        /// </summary>
        internal string Prefix;

        internal int startPosition;

        /// <summary>
        /// The kind of a number's suffix (NumberU, NumberL, NumberF...), or None.
        /// </summary>
        internal SyntaxKind SuffixKind;
    }
}
